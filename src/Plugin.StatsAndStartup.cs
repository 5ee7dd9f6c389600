/*
 * Tracks wagers and payouts from casino games in a per-run stats ledger kept by the host, and
 * mirrors each player's own settlements into a lifetime ledger kept on their own computer. Both
 * ledgers are persisted through a queued writer, and they are turned into stats views that are
 * shown locally or sent to a client who asks for them. On the host, timed negative risk tasks are
 * ticked and cash penalties are taken from the shared balance. Paid and penalty notices are
 * grouped and broadcast as popups. Awake builds the config, engine, UI, network and patches in
 * order, and Update drives all of these ticks on throttled intervals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MoreMountains.Tools;
using Mirror;
using Newtonsoft.Json;
using Steamworks;
using TMPro;
using UnityEngine;
using System.Text.RegularExpressions;
using System.Text;
using ChaosNight.Core;
namespace ChaosNight {
public sealed partial class Plugin:BaseUnityPlugin {
/// <summary>
/// Cancellation is keyed by the game object's instance id, the same key ObserveStatsResult uses
/// when it consumes a wager, so a cancelled game can no longer settle.
/// </summary>
private void CancelStatsWagers(GameBase game) { if (Mirror.NetworkServer.active && game != null) statsWagers.Cancel(game.GetInstanceID()); }
/// <summary>
/// A result is recorded only if a wager with the same player, game instance, game type and amount
/// is consumed, so each bet settles at most once. The receipt id is the stream followed by the next
/// paid sequence; for example, stream S at sequence 41 yields "S:42". The host's own settlement
/// goes straight into its lifetime ledger, and any other player's settlement is sent to that
/// player's connection.
/// </summary>
private void ObserveStatsResult(BigNumber bet, BigNumber payout, PlayerProfile profile, CasinoGameType game) { if (bet <= BigNumber.Zero || payout < BigNumber.Zero || StatsResultContext == null || !StatsTrackingReady(profile)) return; StatsSafe(() => { if (statsRun == null || !statsWagers.Consume(profile.steamId, StatsResultContext.GetInstanceID(), (int)game, StatsCash(bet))) return; if (statsPaidSequence == long.MaxValue) return; string stream=network.StatsStream; if (!ValidStatsRunId(stream)) return; var settlement=new StatsSettlement{ReceiptId=stream+":"+(++statsPaidSequence).ToString(System.Globalization.CultureInfo.InvariantCulture),RunId=statsRun.State.RunId,Stream=stream,Sequence=statsPaidSequence,Player=profile.steamId,PlayerName=StatsLedger.CleanName(profile.playerName),Game=(int)game,Bet=StatsCash(bet),Payout=StatsCash(payout)}; string error;if(!statsRun.ApplyPaidSettlement(settlement,out error)){statsError=error;return;} if(settlement.Player==StatsLocalPlayer()) ReceiveStatsPaid(settlement); else network.SendStatsPaid(profile.connectionToClient,settlement); }); }
/// <summary>
/// The client accepts a settlement only if it is for the current stream and addressed to the local
/// player, and then adds it to its lifetime ledger. The apply error is discarded.
/// </summary>
private void ReceiveStatsPaid(StatsSettlement paid) { StatsSafe(() => { if (network==null||!network.ReadyForChaos||!ChaosNetwork.ValidStatsSettlement(paid)||paid.Stream!=network.StatsStream||paid.Player!=StatsLocalPlayer()) return; EnsureStatsLifetime(); if (statsLifetime==null) return; string ignored; statsLifetime.ApplyPaidSettlement(paid,out ignored); }); }
/// <summary>
/// Pending saves are queued before the fresh-run flag is set, so the outgoing run's last changes
/// are not lost.
/// </summary>
private void NewStatsRun() { QueueStatsPersistence();statsForceFresh=true;statsWagers.Clear(); }
/// <summary>
/// Saves are queued first, because every reference to the run and index stores is dropped
/// afterwards. Resetting the saved revision to -1 forces the next run to save once.
/// </summary>
private void ReleaseStatsRun() { QueueStatsPersistence();statsRun=null;statsRunStore=null;statsRunPath=null;statsSaveKey=null;statsIndexStore=null;statsIndexPath=null;statsIndexDirty=false;statsRunSaved=-1;statsWagers.Clear(); }
/// <summary>
/// Each ledger is enqueued only when its revision differs from the last one queued. A saved marker
/// advances only if Enqueue accepts the snapshot, so a refused write is retried on a later tick.
/// The index entry is an empty ledger that carries only the run id.
/// </summary>
private void QueueStatsPersistence() { if(statsIndexDirty&&statsRun!=null&&statsIndexStore!=null&&statsWriter.Enqueue(statsIndexPath,statsIndexStore,new StatsLedger(0,statsRun.State.RunId).Snapshot()))statsIndexDirty=false; if(statsLifetime!=null&&statsLifetimeStore!=null&&statsLifetime.State.Revision!=statsLifetimeSaved&&statsWriter.Enqueue(statsLifetimePath,statsLifetimeStore,statsLifetime.Snapshot()))statsLifetimeSaved=statsLifetime.State.Revision; if(statsRun!=null&&statsRunStore!=null&&statsRun.State.Revision!=statsRunSaved&&statsWriter.Enqueue(statsRunPath,statsRunStore,statsRun.Snapshot()))statsRunSaved=statsRun.State.Revision; }
/// <summary>
/// Persistence runs at most every 5 unscaled seconds. After a writer error, every saved marker is
/// reset and the index is marked dirty, so all three stores are queued again in full.
/// </summary>
private void TickStats() { if(statsArt!=null)statsArt.Tick(ui!=null&&ui.StatsVisible);if(Time.unscaledTime<statsNextSave)return;statsNextSave=Time.unscaledTime+5;string e=statsWriter.TakeError();if(e!=null){statsError="Recent stats were not saved. Saved history was preserved; try Refresh.";statsLifetimeSaved=-1;statsRunSaved=-1;statsIndexDirty=true;Logger.LogWarning(e);} try{QueueStatsPersistence();}catch(Exception ex){statsError="Recent stats could not be saved; check the BepInEx log.";Logger.LogWarning(ex.GetBaseException().Message);} }
/// <summary>
/// A final round of saves is queued, then the writer is given 1000 as its finish bound before the
/// art is disposed.
/// </summary>
private void DisposeStats() { StatsSafe(QueueStatsPersistence);statsWriter.Finish(1000);if(statsArt!=null)statsArt.Dispose(); }
/// <summary>
/// Takes a snapshot of the run-side fields and returns a closure that puts them back. The open-runs
/// map is copied, so later edits do not change the snapshot. Wagers are cleared rather than
/// restored, and the lifetime ledger is not part of the snapshot.
/// </summary>
private Action CaptureStatsRecovery() { var beforeRun=statsRun;var beforeStore=statsRunStore;var beforeIndex=statsIndexStore;var beforeIndexPath=statsIndexPath;var beforeIndexDirty=statsIndexDirty;var beforePath=statsRunPath;var beforeKey=statsSaveKey;var beforeError=statsError;var beforeSaved=statsRunSaved;var beforeFresh=statsForceFresh;var beforeOpen=new Dictionary<string,StatsLedger>(statsOpenRuns,StringComparer.Ordinal);return ()=>{statsRun=beforeRun;statsRunStore=beforeStore;statsRunPath=beforePath;statsSaveKey=beforeKey;statsIndexStore=beforeIndex;statsIndexPath=beforeIndexPath;statsIndexDirty=beforeIndexDirty;statsRunSaved=beforeSaved;statsForceFresh=beforeFresh;statsError=beforeError;statsOpenRuns.Clear();foreach(var pair in beforeOpen)statsOpenRuns.Add(pair.Key,pair.Value);statsWagers.Clear();}; }
/// <summary>
/// Player scope always reads the local lifetime ledger. A host reads its own run ledger, and a
/// client asks over the network, showing an empty view if it cannot send the request. When
/// statsError is set, a view that shows the error is presented afterwards.
/// </summary>
private void RequestStats(StatsQuery query) { StatsSafe(() => { ulong local=StatsLocalPlayer();if(query.Scope==StatsQueryScope.Player){EnsureStatsLifetime();ui.PresentStats(BuildStatsView(query,statsLifetime,local));return;}if(NetworkServer.active){EnsureStatsRun();ui.PresentStats(BuildStatsView(query,statsRun,local));return;}if(network==null||!network.RequestStats(query))ui.PresentStats(BuildStatsView(query,null,local)); }); if(!string.IsNullOrEmpty(statsError))ui.PresentStats(BuildStatsView(query,null,StatsLocalPlayer())); }
/// <summary>
/// A requester whose session proof does not resolve gets no reply at all. The view is built for the
/// resolved id, not for any id named in the query.
/// </summary>
private void ReceiveStatsQuery(StatsQuery query,NetworkConnectionToClient connection) { ulong requester;if(!ChaosNight.Core.SessionIdentity.TryResolve(SessionPlayerProof(connection),out requester))return;StatsSafe(()=>{EnsureStatsRun();network.ReplyStats(connection,BuildStatsView(query,statsRun,requester));});if(!string.IsNullOrEmpty(statsError))network.ReplyStats(connection,BuildStatsView(query,null,requester)); }
/// <summary>
/// Drops views built for a different local player id.
/// </summary>
private void ReceiveStatsView(StatsView view) { if(ui!=null&&view.LocalPlayerId==StatsLocalPlayer())ui.PresentStats(view); }
private StatsView BuildStatsView(StatsQuery query,StatsLedger ledger,ulong local) {
// Players already in the ledger come first and are deduplicated through seen. A blank name becomes
// "Player", and only the local player is marked as having lifetime stats.
var options=new List<StatsPlayerOption>();var seen=new HashSet<ulong>();if(ledger!=null)foreach(var row in ledger.State.Rows)if(seen.Add(row.Player))options.Add(new StatsPlayerOption{Id=row.Player,Name=string.IsNullOrEmpty(row.PlayerName)?"Player":row.PlayerName,LifetimeAvailable=row.Player==local});
// For a host-scope query on the server, connected players are added until the list holds 32
// entries. Connections that don't resolve, or that are already listed, are skipped.
if(NetworkServer.active&&query.Scope==StatsQueryScope.Host)foreach(var conn in NetworkServer.connections.Values){ulong id;if(options.Count>=32||!ChaosNight.Core.SessionIdentity.TryResolve(SessionPlayerProof(conn),out id)||!seen.Add(id))continue;var profile=conn.identity.GetComponent<PlayerProfile>();options.Add(new StatsPlayerOption{Id=id,Name=StatsLedger.CleanName(profile.playerName),LifetimeAvailable=id==local});}
// The local player is added as "You" when missing and there is room. An id of 0 is never added.
if(local!=0&&!seen.Contains(local)&&options.Count<32)options.Add(new StatsPlayerOption{Id=local,Name="You",LifetimeAvailable=true});
// Player scope ignores query.PlayerId and always targets the local player.
ulong target=query.Scope==StatsQueryScope.Player?local:query.PlayerId;
// The status uses the first that applies: the stored error, then no ledger, then loaded. The
// summary asks the ledger for game -1, while the per-game rows below use 0 up to
// NativeGameTypes-1. A missing ledger yields all-zero rows.
var view=new StatsView{RequestId=query.RequestId,Scope=query.Scope,PlayerId=target,LocalPlayerId=local,Status=!string.IsNullOrEmpty(statsError)?statsError:ledger==null?"Join a compatible lobby to view this run.":"Stats loaded. Refresh after more games.",PeriodLabel=query.Scope==StatsQueryScope.Player?"Your lifetime · all saves and hosts":"Current run · includes restarted-day attempts",PrivacyHint="Your lifetime stats stay on this computer across runs and hosts.",Players=options.ToArray(),Summary=StatsTotalsFor(ledger==null?new StatsRow():ledger.Summarize(target,-1)),Games=new StatsGameView[StatsLedger.NativeGameTypes]};
for(int game=0;game<view.Games.Length;game++)view.Games[game]=new StatsGameView{GameId=game,Name=StatsGameName(game),Totals=StatsTotalsFor(ledger==null?new StatsRow():ledger.Summarize(target,game))};
return view; }
/// <summary>
/// Underscores become spaces and a space is put between a lowercase letter and the capital after
/// it, so AbcDef becomes "Abc Def". Unknown values get "Casino game".
/// </summary>
private static string StatsGameName(int game) { string name=Enum.GetName(typeof(CasinoGameType),game)??"Casino game";return Regex.Replace(name.Replace('_',' '),"([a-z])([A-Z])","$1 $2"); }
/// <summary>
/// The sign of the net value comes from the mantissa: "+" if it is positive, "−" if it is negative,
/// nothing if it is zero. StatsMoney always formats the magnitude.
/// </summary>
private static StatsTotals StatsTotalsFor(StatsRow row) { return new StatsTotals{Played=row.Plays,Wins=row.Wins,Losses=row.Losses,Ties=row.Ties,BigWins=row.BigWins,Net=(row.Net.Mantissa>0?"+":row.Net.Mantissa<0?"−":"")+StatsMoney(row.Net),PositiveNet=StatsMoney(row.GrossProfit),NegativeNet=StatsMoney(row.GrossLoss),Wagered=StatsMoney(row.Wager),Payout=StatsMoney(row.Payout),BestNetWin=StatsMoney(row.LargestNetWin),LargestBet=StatsMoney(row.LargestStake),WinRate=StatsRate(row.Wins,row.Plays),BigWinRate=StatsRate(row.BigWins,row.Plays)}; }
/// <summary>
/// Returns a percentage with at most one decimal: 1 of 3 gives "33.3%", and 3 of 8 gives "37.5%".
/// Zero plays give "—" rather than dividing by zero.
/// </summary>
private static string StatsRate(long count,long played) { return played==0?"—":((double)count/played*100).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"%"; }
/// <summary>
/// Tries the game's money formatter on the absolute value first. If that throws, or its text runs
/// past 64 characters, it falls back to mantissa and exponent; for example, mantissa -1.5 and
/// exponent 3 give "$1.5e3".
/// </summary>
private static string StatsMoney(StatsAmount amount) { amount.Mantissa=Math.Abs(amount.Mantissa);try{string exact=MoneyFormatter.FormatWithDollar(new BigNumber(amount.Mantissa,amount.Exponent),false);if(exact.Length<=64)return exact;}catch{}return "$"+amount.Mantissa.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+"e"+amount.Exponent.ToString(System.Globalization.CultureInfo.InvariantCulture); }
internal void ClearStatsWagers(){ statsWagers.Clear(); }
/// <summary>
/// lastNegativeTime is updated before any guard, so time spent held, paused or suspended is never
/// charged to a countdown later.
/// </summary>
private void TickDailyNegatives(){ float now=Time.time;double elapsed=Math.Max(0,now-lastNegativeTime);lastNegativeTime=now;
if(!(NetworkServer.active&&compatible&&inDay&&!daySuspended&&!sessionResetActive&&engine!=null&&String.IsNullOrEmpty(holdReason)))return;
// A scale of zero or below, or a native transition in progress, counts as not running. The
// transition flag is read by reflection from the game manager.
GameManager game=Extensions.NetworkSingleton<GameManager>.Instance;if(game==null||game.state!=GameState.Casino||!game.HasDayStarted||Time.timeScale<=0||NativeTransitionField==null||(bool)NativeTransitionField.GetValue(game)||network==null||!network.ReadyForChaos)return;
// Countdowns tick only while some timed risk is still open. Pending penalties are applied from a
// copy, because confirming a penalty removes it from the engine's list. While risks are active,
// the view refreshes at most once a second.
Safe(()=>{bool active=false;foreach(var pending in engine.State.Negatives)if(pending.Timed&&!pending.Completed&&!pending.Failed){active=true;break;}if(active){var expired=engine.TickNegatives(elapsed);if(expired.Count>0){Apply(expired);Changed();}}if(engine.State.PendingPenaltyRewards.Count>0)Apply(new List<Reward>(engine.State.PendingPenaltyRewards));if(active&&now>=nextNegativePresentation){nextNegativePresentation=now+1;Changed();}});
}
/// <summary>
/// Returns "" when there are no risks and "Risks resolved" once every risk is completed or failed.
/// Otherwise it counts open risks, so 2 gives "2 risk tasks · Tab for details".
/// </summary>
private static string NegativeHud(RunState state){if(state==null||state.Negatives==null||state.Negatives.Count==0)return "";int pending=0;foreach(var risk in state.Negatives)if(!risk.Completed&&!risk.Failed)pending++;return pending==0?"Risks resolved":pending+(pending==1?" risk task":" risk tasks")+" · Tab for details";}
/// <summary>
/// Every field is cut to its network byte cap before display. Gun purchases use their own popup,
/// and other notices are worded as a loss or a gain by the penalty flag.
/// </summary>
private void ReceiveCompletion(CompletionNotice notice){ if(ui==null||notice==null)return;string task=DisplayText(notice.Task,ChaosNetwork.MaxCompletionTaskBytes);string actor=DisplayText(notice.Actor,ChaosNetwork.MaxCompletionActorBytes);string amount=DisplayText(notice.Amount,ChaosNetwork.MaxCompletionAmountBytes);if(notice.IsGunPurchase()){ui.ShowGunPurchaseCompletion("Gun purchased",actor+" bought a gun for 1 ticket.\nCollect it from the elevator item guy. Pickup is free.");return;}ui.ShowCompletion(notice.Penalty?"Daily task missed":"Bonus paid",task+"\n"+actor+(notice.Penalty?" · Team lost ":" · Added ")+amount+" shared cash",notice.Penalty); }
/// <summary>
/// A name already set is kept. A missing player gives "Team" for actor 0 and "A starting player"
/// otherwise, and the same fallback is used if sanitizing leaves the name empty.
/// </summary>
private void PrepareRewardActor(Reward reward){ if(!string.IsNullOrEmpty(reward.ActorName))return;var player=ResolveRewardPlayer(reward.Actor);reward.ActorName=player==null?(reward.Actor==0?"Team":"A starting player"):DisplayText(player.playerName,ChaosNetwork.MaxCompletionActorBytes);if(string.IsNullOrEmpty(reward.ActorName))reward.ActorName="A starting player"; }
/// <summary>
/// Only penalties and a fixed set of public rewards produce notices. Notices with the same day,
/// round, description, actor and penalty flag are merged and their cash is summed. The 17th
/// distinct key flushes the batch first. A completed non-kill task label has " complete" removed
/// and " completed" appended, so "X complete" becomes "X completed".
/// </summary>
private void QueuePaidNotice(Reward reward,BigNumber actual,bool penalty){ bool publicReward=reward.TaskCompleted||reward.Description=="Vault cash grant"||reward.Description=="Golden Payout"||reward.Description=="House Refund"||reward.Description=="House Credit";if(!penalty&&!publicReward)return;var key=reward.Day+"/"+reward.Round+"/"+reward.Description+"/"+reward.Actor+"/"+penalty;PaidNotice notice;if(!paidNotices.TryGetValue(key,out notice)){if(paidNotices.Count>=16)FlushPaidNotices();string label=reward.Description??"Chaos reward";if(!penalty&&reward.TaskCompleted&&!reward.NpcKill)label=label.Replace(" complete","")+" completed";notice=new PaidNotice{Task=DisplayText(label,ChaosNetwork.MaxCompletionTaskBytes),Actor=reward.ActorName??"Team",Cash=BigNumber.Zero,Penalty=penalty};paidNotices.Add(key,notice);}notice.Cash+=actual; }
/// <summary>
/// A failure to send one notice is logged and does not stop the others. The batch is cleared
/// afterwards in every case.
/// </summary>
private void FlushPaidNotices(){foreach(var notice in paidNotices.Values){try{if(network!=null)network.BroadcastCompletion(new CompletionNotice{Task=notice.Task,Actor=notice.Actor,Amount=MoneyFormatter.FormatWithDollar(notice.Cash,false),Penalty=notice.Penalty});}catch(Exception ex){Logger.LogWarning("Completion popup could not be sent: "+ex.Message);}}paidNotices.Clear();}
private void ApplyPenalty(Reward reward, MoneyManager money) {
    // Matches by reference, so only the very instance held in the engine's pending list passes,
    // not a copy with the same id.
    bool pending=false;foreach(var owned in engine.State.PendingPenaltyRewards){if(ReferenceEquals(owned,reward)){pending=true;break;}}
    // Rejects penalties from another round or day, and any amount that is not positive and finite.
    if(!pending||!reward.CashBound||reward.Round!=engine.State.Round||reward.Day!=engine.State.Day||reward.Amount<=0||reward.CashMantissa<=0||double.IsNaN(reward.CashMantissa)||double.IsInfinity(reward.CashMantissa)) throw new InvalidOperationException("Invalid current-day cash penalty.");
    // With no money manager the method returns before confirming, so the penalty stays pending and
    // is retried on a later tick.
    if(money==null)return;
    // The request is capped at the current balance, so the shared cash cannot go below zero.
    BigNumber current=money.balance,raw=new BigNumber(reward.CashMantissa,reward.CashExponent),request=raw>current?current:raw,removed=BigNumber.Zero;
    if(originalQuota<=BigNumber.Zero) throw new InvalidOperationException("Cash penalty has no original target.");
    // BigNumber subtraction can round, so allowed is the amount that would really leave the
    // balance. If that exceeds the raw penalty, the request is shrunk by a factor of
    // 0.999999999999, up to three times.
    BigNumber allowed=current-(current-request); for(int attempt=0;allowed>raw&&attempt<3;attempt++){request*=0.999999999999;allowed=current-(current-request);}
    double fraction=(allowed/originalQuota).ToDouble();
    // The removal must stay within the reserved share of the original quota, plus a tolerance of
    // 1e-9.
    bool feasible=allowed>BigNumber.Zero && allowed<=raw && !double.IsNaN(fraction) && !double.IsInfinity(fraction) && fraction>=0 && fraction<=reward.ReservedAmount+1e-9;
    // If the request is not feasible nothing is removed, but the penalty is still confirmed below
    // with a delivered amount of 0. The amount removed is measured from the balance change, not
    // taken from the request.
    if(request>BigNumber.Zero){ if(feasible){if(!money.TryChangeBalance(-request,null,ChangeType.LOSS))throw new InvalidOperationException("Native shared penalty was not accepted.");removed=current-money.balance;if(removed<BigNumber.Zero||money.balance<BigNumber.Zero)throw new InvalidOperationException("Native penalty changed the shared balance incorrectly.");}}
    // The delivered amount is a fraction of the original quota; for example, removing 500 from a
    // quota of 10000 gives 0.05.
    double actual=originalQuota<=BigNumber.Zero?0d:(removed/originalQuota).ToDouble(); if(double.IsNaN(actual)||double.IsInfinity(actual)||actual<0) throw new InvalidOperationException("Invalid delivered penalty amount.");
    // The reward now records what was actually taken, which the popup and the log report.
    reward.CashMantissa=removed.Mantissa;reward.CashExponent=removed.Exponent;
    engine.ConfirmPenalty(reward.Id,actual);
    // The receipt must now be listed as applied and must no longer be pending, or the commit is
    // treated as failed.
    if(!engine.State.AppliedRewardIds.Contains(reward.Id) || engine.FindPendingPenalty(reward.Id)!=null)throw new InvalidOperationException("Cash penalty receipt was not committed.");
    nativeChaosCashDay-=removed;QueuePaidNotice(reward,removed,true);
    Logger.LogInfo("Chaos penalty paid: "+reward.Description+" | "+MoneyFormatter.FormatWithDollar(removed,false)+" | shared team cash | receipt "+reward.Id);
    Changed();
}
private static string DisplayText(string value,int maximumBytes) { if(string.IsNullOrEmpty(value))return "";var result=new System.Text.StringBuilder();int bytes=0;for(int i=0;i<value.Length;i++){char c=value[i];if(char.IsControl(c))continue;string piece;if(char.IsHighSurrogate(c)){if(i+1>=value.Length||!char.IsLowSurrogate(value[i+1]))continue;piece=value.Substring(i,2);i++;}else if(char.IsLowSurrogate(c)){continue;}else piece=c.ToString();int pieceBytes=System.Text.Encoding.UTF8.GetByteCount(piece);if(bytes+pieceBytes>maximumBytes)break;result.Append(piece);bytes+=pieceBytes;}return result.ToString().Trim(); }
/// <summary>
/// The order matters. Config values must exist before ReadRules builds the engine, and the UI
/// exists before any early return so the hold can be presented. An unverified game stops before
/// networking or Harmony patching. Network handlers are attached before Initialize, and native
/// features are set up before PatchAll.
/// </summary>
private void Awake() {
    Instance=this;
    chaosEnabled=Config.Bind("Host","Enabled",true,"Enable Chaos on the next casino day. All players need this mod.");
    intensity=Config.Bind("Host","Intensity",5,new ConfigDescription("Chaos intensity.",new AcceptableValueRange<int>(1,10)));
    jackpot=Config.Bind("Host","JackpotPercent",3f,new ConfigDescription("Chance per eligible day, after meaningful casino participation.",new AcceptableValueRange<float>(0,20)));
    bonusCap=Config.Bind("Host","BonusCap",0.35f,new ConfigDescription("Combined cash reward cap as a fraction of the original quota.",new AcceptableValueRange<float>(0.05f,0.5f)));
    closing=Config.Bind("Host","ClosingTime",true,"Permit the ONLY clock modifier: 20% shorter day with a 20% lower target.");
    contracts=Config.Bind("Host","Contracts",true,"Offer optional bonus goals for extra shared cash.");
    negatives=Config.Bind("Host","NegativeModifiers",true,"On risk days, add one penalty task per modifier. Bonus goals never carry penalties.");
    riskDayChance=Config.Bind("Host","RiskDayPercent",50f,new ConfigDescription("Chance that a new casino day has cash-risk tasks. On selected days one task accompanies each positive modifier; bonus goals stay positive.",new AcceptableValueRange<float>(0f,100f)));
    timedNegatives=Config.Bind("Host","TimedNegativeTasks",false,"Allow negative tasks with a countdown. This never changes the native day's duration.");
    penaltySeverity=Config.Bind("Host","PenaltySeverity",2,new ConfigDescription("1 Gentle (half), 2 Balanced (matching positive values), 3 Harsh (one-and-a-half). Penalties cannot overdraw shared cash.",new AcceptableValueRange<int>(1,3)));
    seed=Config.Bind("Host","DirectorSeed",0,"0 derives Chaos seed from the native save; other values use your chosen seed.");
    excluded=Config.Bind("Host","DisabledModifiers","","Comma-separated modifier IDs excluded from selection.");
    reducedMotion=Config.Bind("Local","ReducedMotion",false,"Disable decorative UI fades on this computer.");
    showHud=Config.Bind("Local","ShowHud",true,"Show the compact left-side Chaos HUD on this computer. F9 toggles it and remembers your choice; this does not change anyone else's display.");
    engine=new Engine(ReadRules());
    saves=new ChaosSave(Paths.ConfigPath);
    ui=new ChaosUi(OnAction,OnSetting,OnFreshRun);
    ui.Initialize(transform);
    ui.SetHudVisible(showHud.Value);
    // The game counts as compatible only if the required methods are found and the assembly hash
    // matches.
    compatible=VerifyGame();
    if(!compatible){holdReason="This game build has not been verified. Chaos gameplay is held.";Present();return;}
    network=new ChaosNetwork(ReceiveSnapshot,MakeSnapshot,m=>Logger.LogInfo(m));
    network.HostVote+=ReceiveVote;
    network.HostAction+=ReceiveAction;
    network.CompletionReceived+=ReceiveCompletion;
    network.Initialize();
    InitializePoliceBail();
    InitializeStats();
    Logger.LogInfo("Network serializer self-test: "+ChaosNetwork.SelfTest());
    Logger.LogInfo("Network completion handler self-test: "+ChaosNetwork.OfflineHandlerSelfTest());
    VerifySerialization();
    harmony=new Harmony(Guid);
    InitializeNativeFeatures();
    harmony.PatchAll(typeof(Plugin).Assembly);
    Logger.LogInfo("Native Home scene-ready self-test: "+(NativeSessionReset.SceneReadySelfTest()?"PASS":"FAIL"));
    Logger.LogInfo("Chaos Night 0.6.4 loaded; game API verified. Tab controls / F9 HUD. Timed negative tasks are host controlled.");
    Present();
}
private bool VerifyGame(){
    try {
        if(SetQuotaMethod==null||AccessTools.Method(typeof(GameManager),"StartDay")==null||AccessTools.Method(typeof(GameResultsManager),"RegisterResult")==null)return false;
        // The hash is compared as lowercase hex without dashes, and any exception counts as
        // incompatible.
        using(var sha=System.Security.Cryptography.SHA256.Create())using(var stream=File.OpenRead(typeof(GameManager).Assembly.Location)) { string hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();Logger.LogInfo("Game assembly SHA256: "+hash);return hash==SupportedAssemblyHash; }
    } catch(Exception ex){Logger.LogError("Compatibility check: "+ex.Message);return false;}
}
/// <summary>
/// Reads the current config values; purchases are always marked as supported.
/// </summary>
private Rules ReadRules()=>new Rules{Enabled=chaosEnabled.Value,Intensity=intensity.Value,JackpotPercent=jackpot.Value,ContractsEnabled=contracts.Value,ClosingTimeEnabled=closing.Value,MaxBonusQuotaFraction=bonusCap.Value,NegativesEnabled=negatives.Value,TimedNegativesEnabled=timedNegatives.Value,PenaltySeverity=penaltySeverity.Value,NegativeDayPercent=riskDayChance.Value,Seed=seed.Value,DisabledModifiers=excluded.Value,PurchasesSupported=true};
private void Update(){
    // ui is set during Awake, so nothing runs until that has happened.
    if(ui==null)return;
    if(!firstUpdate){firstUpdate=true;Logger.LogInfo("Chaos update loop active; native input update mode: "+UnityEngine.InputSystem.InputSystem.settings.updateMode);}
    ui.Tick();
    if(PoliceBailReceiptVisible)ui.CloseForSessionReload();
    TickPoliceBailInput();
    RefreshOverlayInput();
    if(network!=null)network.Tick();
    TickStats();
    if(gunReload!=null)gunReload.Tick();
    // Losing host status resets the run once, on the frame the server stops.
    if(wasHost&&!NetworkServer.active)ResetRun();
    wasHost=NetworkServer.active;
    // The view is rebuilt at most every 0.25 unscaled seconds, however often Changed is reported.
    if(viewDirty&&Time.unscaledTime>=nextView){viewDirty=false;nextView=Time.unscaledTime+.25f;Present();}
    // The remaining checks run every 0.5 unscaled seconds.
    if(Time.unscaledTime>=nextStatusCheck) {
        nextStatusCheck=Time.unscaledTime+.5f;
        TickSessionControls();
        TickPoliceBail();
        TickDailyNegatives();
        TickNativeFeatures();
        // The session holds also read the party's readiness, which no Changed() reports, so they rebuild the view too.
        string status=(network==null?"Compatibility hold":network.Status)+SessionControlHold(true)+SessionControlHold(false);
        if(status!=lastNetworkStatus){lastNetworkStatus=status;Present();}
        if(NetworkServer.active&&inDay&&!daySuspended){
            // An active day is suspended when networking is missing, or when it is not ready and
            // not waiting on a peer handshake.
            if(network==null||(!network.ReadyForChaos&&!network.WaitingForPeerHandshake)){SuspendDay();}
            else if(network.ReadyForChaos){
                livePlayers.Clear();
                foreach(var c in NetworkServer.connections.Values) {
                    if(c==null||c.identity==null)continue;
                    var profile=c.identity.GetComponent<PlayerProfile>();
                    if(profile!=null&&profile.steamId!=0)livePlayers.Add(profile.steamId);
                }
                // Players are waived only if at least one connected profile has a Steam id, so an
                // empty scan cannot waive every owner.
                if(livePlayers.Count>0) {
                    foreach(var owner in engine.State.Players)if(!livePlayers.Contains(owner)){engine.WaivePlayer(owner);}
                }
            }
        }
        // Pending cash is paid only on a ready, compatible host whose day is neither held nor
        // suspended.
        if(NetworkServer.active&&compatible&&engine!=null&&engine.State.PendingCashRewards.Count>0&&string.IsNullOrEmpty(holdReason)&&!daySuspended&&network!=null&&network.ReadyForChaos)Safe(ApplyPendingCash);
        // Snapshots are broadcast at most every half second, and only when a change has marked one
        // as pending.
        if(Mirror.NetworkServer.active&&network!=null&&broadcastPending&&Time.unscaledTime>=nextBroadcast){
            nextBroadcast=Time.unscaledTime+.5f;broadcastPending=false;network.Broadcast();
        }
    }
}
}}
