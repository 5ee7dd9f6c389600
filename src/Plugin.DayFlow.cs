/*
 * Runs the server side of each casino day for the Chaos layer, and gates world input behind the
 * overlay. Begin chooses between starting or resuming an engine day and holding the native day.
 * PaidWager queues a stamp for each paid bet, and Result later matches and settles it. End closes
 * the engine day, and Apply turns engine rewards into native cash, tickets, quota and duration
 * changes. Shared fields such as inDay, daySuspended, skippedNativeDay, originalQuota,
 * adjustedQuota, originalDuration, the wagers map and the preDayEngineJson snapshot tie these
 * calls together. They assume Begin, then wagers and results, then End.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using Mirror;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ChaosNight.Core;
using UnityEngine;

namespace ChaosNight
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Detects edges in the blocked state. When blocking starts, it zeroes move and aim and
        /// releases every held button so nothing stays pressed under the overlay, and it remembers
        /// the layer. While blocked, it forces UI_INPUT. When blocking ends, it restores the
        /// remembered layer only if the layer is still UI_INPUT, so a layer set by other code in
        /// the meantime is kept.
        /// </summary>
        private void RefreshOverlayInput()
        {
            // World input is blocked if the overlay asks for it or police bail blocks input, even
            // when ui is null.
            bool blocked=
                (ui!=null&&ui.WantsWorldInputBlocked)||PoliceBailBlocksInput;
            if(blocked&&!inputWasBlocked)
            {
                if(InputEvents.OnMoveEvent!=null)
                    InputEvents.OnMoveEvent(Vector2.zero);
                if(InputEvents.OnAimEvent!=null)
                    InputEvents.OnAimEvent(Vector2.zero);
                if(InputEvents.IsInteractPressed)
                    InputEvents.UpdateInteract(false);
                if(InputEvents.IsUseItemPressed)
                    InputEvents.UpdateUseItem(false);
                if(InputEvents.IsThrowItemPressed)
                    InputEvents.UpdateThrowItem(false);
                if(InputEvents.IsZoomPressed)
                    InputEvents.UpdateZoom(false);
                if(InputEvents.IsJumpPressed)
                    InputEvents.UpdateJump(false);
                if(InputEvents.IsCrouchPressed)
                    InputEvents.UpdateCrouch(false);
                if(InputEvents.IsSprintPressed)
                    InputEvents.UpdateSprint(false);
                if(InputEvents.IsEmoteWheelPressed)
                    InputEvents.UpdateEmoteWheel(false);
                // This is recorded before the UI_INPUT write below, so the layer restored later is
                // the one that was active before the overlay took over.
                previousLayer=InputEvents.ActiveLayer;
            }
            else if(blocked&&InputEvents.ActiveLayer!=InputLayer.UI_INPUT)
            {
                // Native Cancel (Escape) may change the layer while an
                // overlay restores its lease. Capture the new non-UI
                // layer so the next refresh does not discard it.
                previousLayer=InputEvents.ActiveLayer;
            }
            // This is written on every blocked frame, not only on the first one, so any other
            // layer switch during the block is overwritten again.
            if(blocked)
                InputEvents.ActiveLayer=InputLayer.UI_INPUT;
            else if(inputWasBlocked&&InputEvents.ActiveLayer==
                InputLayer.UI_INPUT)
                InputEvents.ActiveLayer=previousLayer;
            // inputWasBlocked holds the previous frame's blocked state for edge detection.
            inputWasBlocked=blocked;
        }

        /// <summary>
        /// The layer is refreshed before the cursor lease so the lease runs with UI_INPUT already
        /// in place. The gun reload tick runs last.
        /// </summary>
        private void LateUpdate()
        {
            RefreshOverlayInput();
            // The cursor lease is kept only while the overlay is open.
            if(ui!=null&&ui.IsOpen)
                ui.MaintainCursorLease();
            // Late in Unity's frame so the overlay's cursor write wins.
            if(gunReload!=null)
                gunReload.LateTick();
        }

        /// <summary>
        /// Returns false and changes nothing when there is no overlay or it is closed. Otherwise it
        /// refreshes the input layer and the cursor lease, then returns true.
        /// </summary>
        internal bool MaintainOverlayCursor()
        {
            if(ui==null||!ui.IsOpen)
                return false;
            // Patch order must not matter: native post-shots can run
            // between LateUpdate and Cursor.lockState patches. Reassert
            // the native UI layer as the authority immediately before
            // vanilla cursor logic reads Interact's update view.
            RefreshOverlayInput();
            ui.MaintainCursorLease();
            return true;
        }

        /// <summary>
        /// Acts only on the server, only when compatible, only when no day is already running and
        /// only while the native game is in the Casino state. Every exit inside the delegate either
        /// holds the native day, returns for a skipped day, or sets inDay and starts or resumes the
        /// engine day.
        /// </summary>
        internal void Begin(GameManager manager)
        {
            if(!NetworkServer.active||!compatible||inDay||
                manager.state!=GameState.Casino)
                return;
            Safe(delegate {
                LoadCheckpoint();
                // The native day number is one-based: with daysPassed at 4, this is day 5.
                int nativeDay=manager.daysPassed+1;
                // The day resumes only if the checkpoint holds an open, unended engine day whose
                // number equals the upcoming native day. An engine Day of 5 with daysPassed at 4
                // resumes; an engine Day of 4 does not.
                bool resumes=engine.State.DayOpen&&
                    !engine.State.DayEnded&&
                    engine.State.Day==manager.daysPassed+1;
                // A new day first puts back any quota this mod changed, so the baseline captured
                // next reads the native target.
                if(!resumes)
                    RestoreNativeTarget(manager);
                // Every ordinary and resumed day restarts from its exact
                // native baseline. Resume changes only computed presentation
                // and rewards, never native state versus a vanilla shutdown.
                if(!resumes)
                    CaptureRestartBaseline(manager);
                // For a resumed day or a held day, the native day-start balance and tickets are
                // overwritten from the loaded baseline. Without a loaded baseline, or without a
                // MoneyManager, they are left as they are.
                if(resumes||IsSkippedNativeDay(skippedNativeDay,
                    manager.daysPassed))
                {
                    // A missing SaveManager baseline is a forbidden state,
                    // not permission to keep an in-day replacement base.
                    if(nativeBaselineLoaded&&
                        MoneyManager.Instance!=null)
                    {
                        MoneyManager.Instance.Network_dayStartBalanceM=
                            nativeStartBalance.Mantissa;
                        MoneyManager.Instance.Network_dayStartBalanceE=
                            nativeStartBalance.Exponent;
                        MoneyManager.Instance.
                            NetworkdayStartTicketBalance=
                            nativeStartTickets;
                    }
                }
                // A day already held for this native day number stays held. The engine is not
                // touched again; only the presentation is refreshed.
                if(IsSkippedNativeDay(skippedNativeDay,
                    manager.daysPassed))
                {
                    // Skip day zero and this exact native attempt, including
                    // direct advancement into a native shop. Any tickets are
                    // later ordinary purchases, never Chaos staged spend.
                    daySuspended=true;
                    Present();
                    return;
                }
                // Suspension carries over only into a resumed day. Any new day starts unsuspended.
                daySuspended=resumes&&daySuspended;
                // The hold reason is chosen in this order: an existing holdReason, then a
                // suspended saved day, then Chaos being disabled, then no network, then the
                // network's own status. The disabled setting is checked only for new days, so a
                // resumed day continues even when Chaos is turned off.
                if(daySuspended||
                    (!resumes&&!chaosEnabled.Value)||
                    !string.IsNullOrEmpty(holdReason)||network==null||
                    !network.ReadyForChaos)
                {
                    HoldNativeDay(manager,nativeDay,holdReason??
                        (daySuspended?
                        "This saved day was already suspended.":
                        !chaosEnabled.Value ?"Disabled for this day.":
                        network==null?"Waiting for network.":network.Status));
                    return;
                }
                // The day is going ahead, so the skip marker is cleared.
                skippedNativeDay=-1;
                if(!resumes)
                {
                    // The native quota and duration are captured only at the start of a new day. A
                    // resumed day keeps the values already held in these fields, and Apply and
                    // Ratio treat them as the unmodified target.
                    originalQuota=manager.currentQuota;
                    originalDuration=GetDuration(manager);
                    nativeChaosCashDay=BigNumber.Zero;
                }
                // A zero or negative quota would make every ratio meaningless. Setting holdReason
                // also makes later Begin calls hold at the check above until it is cleared.
                if(originalQuota<=BigNumber.Zero)
                {
                    holdReason="Native quota is unavailable.";
                    HoldNativeDay(manager,nativeDay,holdReason);
                    return;
                }
                // Only synced profiles with a non-zero Steam id count, and duplicates are dropped.
                // Each one is also cached in rewardPlayers for ResolveRewardPlayer.
                List<ulong> players=new List<ulong>();
                PlayerProfile[] profiles=UnityEngine.Object.
                    FindObjectsByType<PlayerProfile>(FindObjectsSortMode.None);
                foreach(PlayerProfile profile in profiles)
                {
                    if(profile.hasSynced&&profile.steamId!=0)
                    {
                        // The cache entry is overwritten even for duplicate ids, so the last
                        // profile found for an id wins.
                        rewardPlayers[profile.steamId]=profile;
                        if(!players.Contains(profile.steamId))
                            players.Add(profile.steamId);
                    }
                }
                // Inactive game objects are included. Each unlocked game type appears once,
                // however many tables of that type exist. An empty game list does not hold the
                // day; only an empty player list does.
                List<int> games=new List<int>();
                GameBase[] available=UnityEngine.Object.
                    FindObjectsByType<GameBase>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
                foreach(GameBase game in available)
                {
                    if(IsNativeUnlockedGameFloor(game.casinoLevel,
                        manager.currentFloor,manager.EndlessMode)&&
                        !games.Contains((int)game.GameType))
                        games.Add((int)game.GameType);
                }
                // Never substitute only the host. Shutdown can synchronise
                // profiles after BeginDay, making the day naturally complete
                // a frame later, so defer native control until profiles and
                // unlocked minigame identities are genuinely available.
                if(players.Count==0)
                {
                    HoldNativeDay(manager,nativeDay,
                        "Waiting for native player profiles; Chaos rechecks next day.");
                    return;
                }
                // Closing time stays enabled only if both the rules and the native round timer
                // allow it.
                Core.Rules nativeRules=ReadRules();
                nativeRules.ClosingTimeEnabled=nativeRules.ClosingTimeEnabled&&
                    manager.RoundTimerEnabled;
                engine.SetRules(nativeRules);
                // Pending cash from earlier days is paid while originalQuota holds this day's
                // native target, before BeginDay adds new rewards.
                ApplyPendingCash();
                if(!resumes)
                {
                    // AtDayStart applies its jackpot before Changed queries
                    // ticket gates. Use the immutable native day-start total,
                    // not ticketBalance after that reward, as purchase share.
                    dayStartTickets=
                        !MoneyManager.Instance?1L:
                        Math.Max(1L,MoneyManager.Instance.ticketBalance+
                            stagedShopSpend);
                }
                // inDay is set before any Apply below, because closing-time rewards are only
                // applied while inDay is true.
                inDay=true;
                lastNegativeTime=Time.time;
                wagers.Clear();
                SaveData save=GetSaveData();
                // A resumed day does not call BeginDay again. It re-applies the saved quota factor
                // and closing time to the native values, and only when the day is not suspended.
                if(resumes)
                {
                    if(!daySuspended)
                    {
                        // For example, a native quota of 1000 with a factor of 1.2 becomes 1200.
                        // quotaChanged is set only when the factor differs from 1, so
                        // RestoreNativeTarget leaves an untouched quota alone.
                        adjustedQuota=originalQuota*
                            engine.State.QuotaFactor;
                        SetQuota(manager,adjustedQuota);
                        quotaChanged=engine.State.QuotaFactor!=1;
                        // A closing-time factor below 1 always shortens the round to the fixed 80
                        // percent that IsOwnedClosingDuration later recognises.
                        if(manager.RoundTimerEnabled&&
                            engine.State.ClosingTimeFactor<1d)
                            manager.Network_dayDuration=
                                originalDuration*.8f;
                    }
                }
                else
                {
                    // The engine state and staged spend from before BeginDay are snapshotted so
                    // RetryDay can roll this day back exactly.
                    preDayEngineJson=ChaosJson.Write(engine.State);
                    preDayShopSpend=stagedShopSpend;
                    // Without save data the seed is 0.
                    Apply(engine.BeginDay(manager.daysPassed+1,
                        manager.currentFloor,players.ToArray(),games.ToArray(),
                        save==null?0:save.seed,originalDuration));
                }
                // Staged shop spend becomes a purchase fraction of dayStartTickets. On a resumed
                // day dayStartTickets is not recomputed, so the value already held is used.
                if(stagedShopSpend>0)
                    engine.RecordPurchase((double)stagedShopSpend/
                        dayStartTickets);
                stagedShopSpend=0;
                Logger.LogInfo("Chaos day started: "+engine.BuildSummary());
                Changed();
                if(allIn!=null)
                    allIn.RefreshLabels();
            });
        }

        /// <summary>
        /// Stats always see the charge. A wager is queued only on the server during an active,
        /// unsuspended day, and only for a successful negative GAMBLE charge with a player and a
        /// known BetContext. The bet stored is the positive magnitude; for example, an amount of
        /// -50 stores 50.
        /// </summary>
        internal void PaidWager(BigNumber amount,PlayerProfile player,
            ChangeType kind,bool success)
        {
            ObserveStatsCharge(amount,player,kind,success);
            if(!NetworkServer.active||!inDay||daySuspended||
                !success||kind!=ChangeType.GAMBLE||amount>=BigNumber.Zero||
                player==null||BetContext==null)
                return;
            // Losing the network suspends the whole day rather than leaving this bet unstamped
            // while others are stamped.
            if(network==null||!network.ReadyForChaos)
            {
                // Revert the native refund before settling its failed round.
                SuspendDay();
                return;
            }
            Queue<WagerStamp> queue;
            if(!wagers.TryGetValue(player.steamId,out queue))
            {
                queue=new Queue<WagerStamp>();
                wagers[player.steamId]=queue;
            }
            // Each player's queue holds at most 32 stamps. The oldest is dropped first, so a
            // result for a dropped bet later finds no stamp and is ignored.
            if(queue.Count>=32)
                queue.Dequeue();
            // The effects mask and featured game are captured at bet time, so Result settles
            // against the conditions that were active when the bet was placed, not when it
            // resolved.
            queue.Enqueue(new WagerStamp{
                Game=(int)BetContext.GameType,Mask=engine.GetEffectsMask(),
                Featured=engine.GetFeaturedGame(),
                SourceId=BetContext.GetInstanceID(),
                Bet=-amount});
        }

        /// <summary>
        /// Cancelled stats are handled on every peer, but the stamps from this game instance are
        /// removed from every player's queue only on the server.
        /// </summary>
        internal void CancelGameWagers(GameBase game)
        {
            CancelStatsWagers(game);
            if(!NetworkServer.active||game==null)
                return;
            int id=game.GetInstanceID();
            foreach(Queue<WagerStamp> queue in wagers.Values)
                RemoveCancelledWagers(queue,id);
        }

        /// <summary>
        /// Each stamp is dequeued once and re-enqueued unless it came from the source, so the
        /// survivors keep their order. For example, [A(1), B(2), C(1)] with source 1 leaves [B].
        /// </summary>
        private static void RemoveCancelledWagers(Queue<WagerStamp> queue,
            int sourceId)
        {
            // Queue has no RemoveAll. Rotate once in FIFO order.
            int count=queue.Count;
            for(int i=0;i<count;i++)
            {
                WagerStamp stamp=queue.Dequeue();
                if(stamp.SourceId!=sourceId)
                    queue.Enqueue(stamp);
            }
        }

        /// <summary>
        /// Finds the wager stamp for a native result, removes it, and settles the result through
        /// the engine using that stamp's mask and featured game. Results without a matching stamp
        /// are ignored.
        /// </summary>
        internal void Result(BigNumber bet,BigNumber payout,
            PlayerProfile player,CasinoGameType game)
        {
            ObserveStatsResult(bet,payout,player,game);
            // Only positive bets are settled. Stats still observe every result.
            if(!NetworkServer.active||!inDay||daySuspended||player==null||
                bet<=BigNumber.Zero)
                return;
            if(network==null||!network.ReadyForChaos)
            {
                SuspendDay();
                return;
            }
            Safe(delegate {
                WagerStamp stamp=null;
                Queue<WagerStamp> queue;
                if(wagers.TryGetValue(player.steamId,out queue))
                {
                    // First pass: the oldest stamp whose game matches, or whose game is -1, and
                    // whose bet exactly equals this bet is taken. Every other stamp is rotated
                    // back in order.
                    int count=queue.Count;
                    for(int i=0;i<count;i++)
                    {
                        WagerStamp candidate=queue.Dequeue();
                        if(stamp==null&&(candidate.Game==-1||
                            candidate.Game==(int)game)&&
                            candidate.Bet==bet)
                            stamp=candidate;
                        else
                            queue.Enqueue(candidate);
                    }
                    // Native payout can round an uneven split through
                    // Expand(); the queued wagers are authoritative.
                    if(stamp==null)
                    {
                        // Fallback: the oldest same-game stamps are summed until the total reaches
                        // the bet, and the total must match exactly. Stamps of 30 and 30 against a
                        // bet of 60 form a group. Against a bet of 70, 30+30+40 = 100 overshoots,
                        // so nothing matches.
                        BigNumber accumulated=BigNumber.Zero;
                        List<WagerStamp> sharedGroup=
                            new List<WagerStamp>();
                        foreach(WagerStamp candidate in queue)
                        {
                            if(candidate.Game!=(int)game)
                                continue;
                            accumulated+=candidate.Bet;
                            sharedGroup.Add(candidate);
                            if(accumulated>=bet)
                                break;
                        }
                        // The group collapses into its first stamp, which takes the full bet and
                        // the AND of every member's mask.
                        if(accumulated==bet&&sharedGroup.Count>0)
                        {
                            stamp=sharedGroup[0];
                            stamp.Bet=bet;
                            // Any veto among the native wagers voids the
                            // whole group; do not let group[0]'s own
                            // effect draw promote {} to a random mask.
                            foreach(WagerStamp member in sharedGroup)
                                stamp.Mask&=member.Mask;
                            // The group members are removed by reference, and the remaining stamps
                            // keep their order.
                            count=queue.Count;
                            for(int i=0;i<count;i++)
                            {
                                WagerStamp candidate=queue.Dequeue();
                                if(!sharedGroup.Contains(candidate))
                                    queue.Enqueue(candidate);
                            }
                        }
                    }
                }
                if(stamp==null)
                    return;
                // All amounts become ratios of the native quota. The balance excludes Chaos cash
                // paid today, so rewards do not feed back into later results. The sequence number
                // continues from the engine's last one.
                ResultInput input=new ResultInput{
                    Sequence=engine.State.LastSequence+1,
                    Player=player.steamId,
                    Game=(int)game,
                    BetRatio=Ratio(bet),PayoutRatio=Ratio(payout),
                    BalanceRatio=MoneyManager.Instance==null?0:
                        Ratio(MoneyManager.Instance.balance-nativeChaosCashDay),
                    EffectsMask=stamp.Mask,
                    FeaturedGameAtStart=stamp.Featured};
                // Only Settle is timed. The ticks and count feed the average that End logs.
                long start=Stopwatch.GetTimestamp();
                Apply(engine.Settle(input));
                eventTicks+=Stopwatch.GetTimestamp()-start;
                eventCount++;
                Changed();
            });
        }

        /// <summary>
        /// Divides an amount by the native quota and clamps the result to [0, 1000000]. NaN, or a
        /// quota that is zero or below, gives 0. For example, a bet of 50 against a quota of 1000
        /// gives 0.05.
        /// </summary>
        private double Ratio(BigNumber amount)
        {
            if(originalQuota<=BigNumber.Zero)
                return 0;
            double value=(amount/originalQuota).ToDouble();
            if(double.IsNaN(value))
                return 0;
            return Math.Max(0,Math.Min(1000000,value));
        }

        internal void End(GameManager manager)
        {
            // Acts only on the server during an active day while the native game is in the Casino
            // state.
            if(!NetworkServer.active||!inDay||manager.state!=
                GameState.Casino)
                return;
            Safe(delegate {
                // Losing the network suspends the day first. A suspended day then skips negatives
                // and EndDay and is only marked closed.
                if(network==null||!network.ReadyForChaos)
                    SuspendDay();
                if(!daySuspended)
                    Apply(engine.ResolveNegativesAtDayEnd());
                // Compares against the quota as it stands now, including any adjustment this mod
                // made.
                bool quotaMet=MoneyManager.Instance!=null&&
                    MoneyManager.Instance.balance>=manager.currentQuota;
                if(!daySuspended)
                {
                    Apply(engine.EndDay(quotaMet));
                }
                else
                {
                    // The day is closed by hand without running EndDay, so no end-of-day rewards
                    // are produced.
                    engine.State.DayOpen=false;
                    engine.State.DayEnded=true;
                }
                inDay=false;
                wagers.Clear();
                // The shortened round is undone here. The quota is not restored here;
                // RestoreNativeTarget is called when a later day begins.
                RestoreDuration(manager);
                Logger.LogInfo("Chaos day completed: "+engine.BuildSummary());
                // The average is ticks × 1000 / Frequency / count. For example, 2000 ticks at a
                // Frequency of 10,000,000 over 4 events gives 0.05 ms.
                if(eventCount>0)
                    Logger.LogInfo("Chaos result processing average "+
                        (eventTicks*1000.0/Stopwatch.Frequency/eventCount).ToString("F4")+
                        " ms; "+eventCount+" events. This is not an FPS benchmark.");
                Changed();
            });
        }

        /// <summary>
        /// Merchant menus can nest. TicketSpent counts spending only while this depth is above
        /// zero.
        /// </summary>
        internal void EnterMerchant()
        {
            merchantDepth++;
        }

        internal void LeaveMerchant()
        {
            // The depth is clamped so an extra leave cannot make it negative.
            merchantDepth=Math.Max(0,merchantDepth-1);
        }

        internal void TraceTimerReturn(string message)
        {
            // Traces decisions only; the Harmony postfix performs any
            // native state mutation.
            Logger.LogInfo("Timer return: "+message);
        }

        /// <summary>
        /// A negative amount is a spend. long.MinValue is rejected because negating it overflows.
        /// During a day, the spend is recorded straight away as a fraction of the day-start
        /// tickets. Outside a day, it is staged for Begin. Staging is capped at 1,000,000 per call
        /// and in total: 999,990 staged plus 50 gives 1,000,000.
        /// </summary>
        internal void TicketSpent(long amount,bool success)
        {
            // Locked prices are still purchases. The only tickets excluded
            // here are the native day-start bonus and native ask reset,
            // neither of which passes through MerchantMenu or Ball.
            if(!NetworkServer.active||!success||merchantDepth==0||
                amount>=0||amount==long.MinValue)
                return;
            if(inDay)
            {
                Safe(delegate {
                    engine.RecordPurchase((double)(-amount)/dayStartTickets);
                    Changed();
                });
            }
            else
            {
                stagedShopSpend=Math.Min(1000000,
                    stagedShopSpend+Math.Min(1000000,-amount));
            }
        }

        internal void SaveLoaded()
        {
            // While a session reset is active, the loaded save is not read into the engine.
            if(NetworkServer.active&&!sessionResetActive)
                Safe(LoadCheckpoint);
        }

        /// <summary>
        /// On the server, stats start a new run, the native duration and quota are put back, and
        /// then the run is reset.
        /// </summary>
        internal void NativeSaveReset()
        {
            if(NetworkServer.active)
            {
                // Match the native button's SaveManager identity reset,
                // not only its visible cash/day values.
                NewStatsRun();
                if(GameManager.Instance!=null){RestoreDuration(GameManager.Instance);RestoreNativeTarget(GameManager.Instance);}
                ResetRun();
                Changed();
            }
        }

        /// <summary>
        /// Rolls the engine back to its pre-day snapshot, but only if one exists and the engine day
        /// is the upcoming native day. It clears all day state so the next Begin starts the day
        /// fresh.
        /// </summary>
        internal void RetryDay(GameManager manager)
        {
            if(!NetworkServer.active)
                return;
            Safe(delegate {
                // Retry is its own staging context, never the generic
                // day-resume path. Restore the original quota/duration
                // before destroying the race's repair marker.
                RestoreNativeTarget(manager);
                RestoreDuration(manager);
                if(HasMatchingRetrySnapshot(engine.State.Day,
                    manager.daysPassed,preDayEngineJson))
                {
                    // Records which day's Bet It All was already used, or -1 if it was not used
                    // today. The use is re-applied after the snapshot restore, so a retry cannot
                    // give it back.
                    int consumed=engine.State.BetItAllConsumedDay==
                        engine.State.Day?engine.State.Day:-1;
                    engine.Restore(
                        ChaosJson.Read<Core.RunState>(preDayEngineJson));
                    if(consumed>=0)
                        engine.PreserveBetItAllUseForDay(consumed);
                    // The shop spend staged before the day returns, so Begin records it again on
                    // the retried day.
                    stagedShopSpend=preDayShopSpend;
                }
                skippedNativeDay=-1;
                inDay=false;
                daySuspended=false;
                nativeChaosCashDay=BigNumber.Zero;
                wagers.Clear();
                // A fresh GUID separates NPC attempts on the retried day from those of the
                // discarded attempt.
                npcAttemptEpoch=System.Guid.NewGuid().ToString("N");
                if(npcCombat!=null)
                    npcCombat.ResetAuthoritativeDeaths();
                Changed();
            });
        }

        /// <summary>
        /// Delivers engine rewards in two passes. The first pass turns unapplied cash rewards given
        /// as fractions of the quota into absolute amounts. The second pass delivers each unapplied
        /// reward and marks it applied. An exception stops the loop, leaving the remaining rewards
        /// unapplied for the next pass, while paid notices are still flushed.
        /// </summary>
        private void Apply(List<Reward> rewards)
        {
            if(rewards==null)
                return;
            BigNumber nativeCash;
            foreach(Reward r in rewards)
            {
                if((r.Kind==RewardKind.Cash||
                    r.Kind==RewardKind.PenaltyCash)&&
                    !engine.State.AppliedRewardIds.Contains(r.Id))
                {
                    // Capture this actor on the unconditional prepass;
                    // final itemization can leave the raw cash behind.
                    PrepareRewardActor(r);
                    // Unbound rewards must belong to the current round, and the native quota must
                    // be known.
                    if(!r.CashBound)
                    {
                        // Records may still carry a relative amount. Convert
                        // it exactly once at first receipt while the original
                        // quota is still unmodified. Penalties persist their
                        // bound amount immediately.
                        if(r.Round!=engine.State.Round||
                            originalQuota<=BigNumber.Zero)
                            throw new InvalidOperationException(
                                "Unbound cash reward has no matching"+
                                " original target.");
                        // For example, an Amount of 0.1 against a native quota of 2000 binds 200.
                        nativeCash=originalQuota*r.Amount;
                        if(r.Kind==RewardKind.PenaltyCash)
                        {
                            // Persist the exact bound magnitude so a retried
                            // penalty uses the same amount even if intensity
                            // later changed.
                            if(!engine.BindPenalty(r.Id,
                                nativeCash.Mantissa,nativeCash.Exponent))
                                throw new InvalidOperationException(
                                    "Cash penalty could not bind to its"+
                                    " current-day record.");
                        }
                        else
                        {
                            // Only cash binds onto the record. Penalties are bound through the
                            // engine, so the amount the engine stores is the one that counts.
                            r.CashMantissa=nativeCash.Mantissa;
                            r.CashExponent=nativeCash.Exponent;
                            r.CashBound=true;
                        }
                    }
                }
            }
            // Missing receipts remain on the Engine and retry by stable
            // reward id on the next successful pass.
            try
            {
                foreach(Reward r in rewards)
                {
                    if(engine.State.AppliedRewardIds.Contains(r.Id))
                        continue;
                    // A non-finite amount aborts the whole pass instead of being skipped.
                    if(double.IsNaN(r.Amount)||double.IsInfinity(r.Amount))
                        throw new InvalidOperationException("Invalid Chaos reward.");
                    GameManager g=GameManager.Instance;
                    MoneyManager m=MoneyManager.Instance;
                    if(r.Kind==RewardKind.Cash&&r.Amount>0)
                    {
                        // Never accept a serialized record as authority.
                        // Only the current transient day's cash may be paid.
                        bool authoritative=false;
                        // Matched by reference, not by id. A copy with the same id, such as one
                        // read back from JSON, is rejected.
                        foreach(Reward candidate in
                            engine.State.PendingCashRewards)
                        {
                            if(object.ReferenceEquals(candidate,r))
                            {
                                authoritative=true;
                                break;
                            }
                        }
                        if(!authoritative)
                            throw new InvalidOperationException(
                                "Cash reward is not the director's pending record.");
                        PlayerProfile owner=ResolveRewardPlayer(r.Player);
                        // The reward is skipped without being marked, so it stays pending until
                        // its owner or the MoneyManager is found.
                        if(owner==null||m==null)
                            continue;
                        BigNumber requested=new BigNumber(r.CashMantissa,r.CashExponent);
                        if(!engine.State.RewardIds.Contains(r.Id)||
                            double.IsNaN(r.CashMantissa)||
                            double.IsInfinity(r.CashMantissa)||
                            r.CashMantissa<=0)
                            throw new InvalidOperationException("Cash receipt cannot be committed.");
                        // If there is no room for the amount, or if adding it would not change the
                        // balance, the reward is skipped unmarked and tried again later. Otherwise
                        // the accepted amount is what the balance actually gains. For example, 200
                        // requested with 150 accepted gives adjusted = 0.75, and Amount is scaled
                        // by 0.75.
                        BigNumber beforeCash=m.balance;
                        // Native accepts only the remaining headroom. Scale the
                        // reward to the amount the balance can actually take
                        // before payment.
                        if(requested>BigNumber.MaxValue-beforeCash||
                            beforeCash+requested==beforeCash)
                            continue;
                        BigNumber accepted=
                            (beforeCash+requested)-beforeCash;
                        double adjusted=(accepted/requested).ToDouble();
                        if(double.IsNaN(adjusted)||double.IsInfinity(adjusted)||
                            adjusted<=0d)
                            throw new InvalidOperationException(
                                "Cash delivery cannot be represented by the native balance.");
                        r.CashMantissa=accepted.Mantissa;
                        r.CashExponent=accepted.Exponent;
                        r.Amount*=adjusted;
                        // Prepare the snapshot rewrites first. Do not mutate
                        // native save state until the cash commit succeeds.
                        string preparedRetry=PrepareEarlierDayPayment(r,g);
                        string preparedDayStart=PrepareEarlierDayNativeRestart(
                            r,accepted,g);
                        if(!r.CashBound||requested<=BigNumber.Zero||
                            !m.TryChangeBalance(requested,owner,ChangeType.CHEAT))
                            throw new InvalidOperationException(
                                "Native cash reward was not accepted.");
                        // Marking and then checking confirms the receipt really landed before the
                        // day-start state is rewritten.
                        engine.MarkRewardApplied(r.Id);
                        if(!engine.State.AppliedRewardIds.Contains(r.Id))
                            throw new InvalidOperationException(
                                "Cash receipt was not committed.");
                        // The increase is measured from the actual balance. Adding it to
                        // nativeChaosCashDay keeps it out of the balance ratio in Result.
                        BigNumber nativeIncrease=m.balance-beforeCash;
                        nativeChaosCashDay+=nativeIncrease;
                        // Fold an earlier-day reward into the native day-start
                        // baseline so an interrupt cannot rewind it.
                        PreserveEarlierDayPayment(r,nativeIncrease,g,m,
                            preparedRetry);
                        if(preparedDayStart!=null)
                            dayStartNativeJson=preparedDayStart;
                        Logger.LogInfo("Chaos cash paid: "+r.Description+" | "+
                            MoneyFormatter.FormatWithDollar(nativeIncrease,false)+
                            " | player "+owner.steamId+" | receipt "+r.Id);
                        QueuePaidNotice(r,nativeIncrease,false);
                    }
                    else if(r.Kind==RewardKind.PenaltyCash&&r.Amount>0)
                    {
                        // continue skips the shared MarkRewardApplied and Changed below, so the
                        // penalty path decides for itself whether the reward is marked.
                        ApplyPenalty(r,m);
                        continue;
                    }
                    else if(r.Kind==RewardKind.Tickets&&r.Amount>0)
                    {
                        // At most 25 tickets per reward, truncated to a whole number.
                        if(m==null||!m.TryChangeTicketBalance((long)
                            Math.Min(25,r.Amount)))
                            throw new InvalidOperationException(
                                "Native ticket reward was not accepted.");
                    }
                    else if(r.Kind==RewardKind.QuotaFactor&&g!=null)
                    {
                        // The factor is clamped to [0.5, 1.3] of the native quota. A factor of 2.0
                        // sets 1.3 × quota.
                        adjustedQuota=originalQuota*Math.Max(.5,Math.Min(1.3,r.Amount));
                        SetQuota(g,adjustedQuota);
                        quotaChanged=true;
                    }
                    else if(r.Kind==RewardKind.ClosingTimeFactor&&
                        g!=null&&g.RoundTimerEnabled&&inDay)
                    {
                        // The fixed 0.8 factor is used, not the reward amount, so RestoreDuration
                        // can recognise the change.
                        g.Network_dayDuration=originalDuration*.8f;
                    }
                    engine.MarkRewardApplied(r.Id);
                    if(r.Kind==RewardKind.Cash)
                        Changed();
                }
            }
            finally
            {
                FlushPaidNotices();
            }
        }

        /// <summary>
        /// Does nothing when there is no engine or nothing is pending. Otherwise it hands Apply a
        /// copy, so the loop does not run over the engine's own list while rewards are being
        /// marked.
        /// </summary>
        private void ApplyPendingCash()
        {
            // Do not consult the broader applied-reward set here. A cash
            // grant that was accepted before native staging validation still
            // needs its first native payment, while any reward that reached
            // this pending queue can only have its own repeat become a no-op.
            if(engine!=null&&engine.State.PendingCashRewards.Count>0)
                Apply(new List<Reward>(engine.State.PendingCashRewards));
        }

        /// <summary>
        /// Id 0 never resolves. A cached profile is used only if it still exists and still carries
        /// that id. Otherwise the live connections are searched, and a hit refreshes the cache. If
        /// nothing is found, the result is null and Apply leaves the reward pending.
        /// </summary>
        private PlayerProfile ResolveRewardPlayer(ulong steamId)
        {
            if(steamId==0)
                return null;
            PlayerProfile profile;
            if(rewardPlayers.TryGetValue(steamId,out profile)&&
                profile!=null&&profile.steamId==steamId)
                return profile;
            // Fall back to the live connections and refresh the day cache.
            foreach(NetworkConnectionToClient connection in
                NetworkServer.connections.Values)
            {
                if(connection==null||connection.identity==null)
                    continue;
                profile=connection.identity.GetComponent<PlayerProfile>();
                if(profile!=null&&profile.steamId==steamId)
                {
                    rewardPlayers[steamId]=profile;
                    return profile;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies only to a reward from a day before the upcoming native day, while the native
        /// game is in the Casino state and a snapshot exists. For example, a reward from day 3 when
        /// daysPassed is 4. The snapshot is replayed on a throwaway engine with this reward bound
        /// and marked, and the serialized state is returned. The result is null if the snapshot
        /// does not hold the reward as pending.
        /// </summary>
        private string PrepareEarlierDayPayment(Reward reward,
            GameManager manager)
        {
            if(manager==null||manager.state!=GameState.Casino||
                reward.Day>=manager.daysPassed+1||
                string.IsNullOrEmpty(preDayEngineJson))
                return null;
            // Prepare the rewritten pre-day snapshot as one transaction on a
            // separate Engine, leaving the live one untouched.
            Core.Engine before=
                new Core.Engine(ReadRules());
            before.Restore(ChaosJson.Read<Core.RunState>(preDayEngineJson));
            foreach(Core.Reward candidate in before.State.PendingCashRewards)
            {
                if(candidate.Id==reward.Id)
                {
                    candidate.CashBound=reward.CashBound;
                    candidate.CashMantissa=reward.CashMantissa;
                    candidate.CashExponent=reward.CashExponent;
                    candidate.Amount=reward.Amount;
                    before.MarkRewardApplied(candidate.Id);
                    if(!before.State.AppliedRewardIds.Contains(candidate.Id))
                        throw new InvalidOperationException(
                            "Earlier-day retry receipt cannot be prepared.");
                    return ChaosJson.Write(before.State);
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same earlier-day gate as PrepareEarlierDayPayment. It swaps in the prepared
        /// snapshot, so a retry does not pay again, and raises the native day-start balance by the
        /// cash. For example, 1000 plus 200 gives 1200.
        /// </summary>
        private void PreserveEarlierDayPayment(Reward reward,BigNumber cash,
            GameManager manager,MoneyManager money,string preparedRetry)
        {
            if(manager==null||manager.state!=GameState.Casino||
                reward.Day>=manager.daysPassed+1)
                return;
            // Absorb the native increment into the day-start baseline so
            // the paid reward is not counted as earnings of this day.
            if(preparedRetry!=null)
                preDayEngineJson=preparedRetry;
            BigNumber adjustedBase=money.dayStartBalance+cash;
            money.Network_dayStartBalanceM=adjustedBase.Mantissa;
            money.Network_dayStartBalanceE=adjustedBase.Exponent;
        }

        /// <summary>
        /// Sets the quota through a cached reflection method, not through a field write.
        /// </summary>
        private static void SetQuota(GameManager manager,BigNumber value)
        {
            SetQuotaMethod.Invoke(manager,new object[]{value});
        }

        /// <summary>
        /// Reads the duration through a cached reflection method and casts the boxed result to
        /// float.
        /// </summary>
        private static float GetDuration(GameManager manager)
        {
            return (float)GetDurationMethod.Invoke(manager,null);
        }

        /// <summary>
        /// Returns null when there is no SaveManager. Otherwise it reads the save data through a
        /// cached reflection field.
        /// </summary>
        private static SaveData GetSaveData()
        {
            return SaveManager.Instance==null?null:
                (SaveData)SaveDataField.GetValue(SaveManager.Instance);
        }

        /// <summary>
        /// The quota is reset only if it still equals the value this mod wrote. The ownership flag
        /// is cleared either way, so a later call never restores it.
        /// </summary>
        internal void RestoreNativeTarget(GameManager manager)
        {
            // Only the exact value written by this mod may be replaced.
            // Another mod's change is already outside our custody.
            if(quotaChanged&&manager!=null&&
                manager.currentQuota==adjustedQuota)
                SetQuota(manager,originalQuota);
            quotaChanged=false;
        }

        private void RestoreDuration(GameManager manager)
        {
            // Acts only if the engine day used closing time.
            if(manager!=null&&engine!=null&&
                engine.State.ClosingTimeFactor<1)
            {
                float current=GetDuration(manager);
                // Only undo our own shorter round. Another plugin or a
                // native change after the short round must not be clobbered.
                if(IsOwnedClosingDuration(current,originalDuration))
                    manager.Network_dayDuration=originalDuration;
            }
        }

        /// <summary>
        /// Returns true only when the current duration is 80 percent of a finite, positive
        /// original, within a small tolerance for float rounding. For example, an original of 600
        /// expects 480 with a tolerance of max(0.00001, 480 × 0.0000005) = 0.00024.
        /// </summary>
        private static bool IsOwnedClosingDuration(float current,
            float original)
        {
            if(original<=0||float.IsNaN(original)||
                float.IsInfinity(original)||
                float.IsNaN(current)||float.IsInfinity(current))
                return false;
            double expected=original*(double).8f;
            return Math.Abs(current-expected)<=
                Math.Max(0.00001,Math.Abs(expected)*.0000005);
        }

        /// <summary>
        /// -1 means no day is held. Otherwise the held day matches only the upcoming native day,
        /// daysPassed + 1.
        /// </summary>
        private static bool IsSkippedNativeDay(int skipped,int daysPassed)
        {
            return skipped>=0&&skipped==daysPassed+1;
        }

        /// <summary>
        /// A snapshot counts only if it is non-empty and the engine day equals the upcoming native
        /// day.
        /// </summary>
        private static bool HasMatchingRetrySnapshot(int engineDay,
            int daysPassed,string beforeDay)
        {
            return !string.IsNullOrEmpty(beforeDay)&&
                engineDay==daysPassed+1;
        }

        /// <summary>
        /// Records the held native day so that every further Begin for it returns early, suspends
        /// and closes any open engine day, and saves a checkpoint at once.
        /// </summary>
        private void HoldNativeDay(GameManager manager,int nativeDay,string reason)
        {
            skippedNativeDay=nativeDay;
            daySuspended=true;
            inDay=false;
            wagers.Clear();
            // Hold always restores before presenting native money logic.
            RestoreDuration(manager);
            RestoreNativeTarget(manager);
            if(engine.State.DayOpen)
            {
                engine.State.DayOpen=false;
                engine.State.DayEnded=true;
            }
            Logger.LogInfo("Chaos held for native day "+nativeDay+": "+reason);
            Changed();
            // Publish the non-destructive checkpoint now rather than
            // relying on interval autosave.
            SaveCheckpoint(GetSaveData());
            Present();
        }

        private void OnSetting(string key,float value)
        {
            // HUD visibility and reduced motion are local settings, so they apply even on guests
            // before the host-only check.
            if(key=="hudvisible")
            {
                showHud.Value=value>.5f;
                if(ui!=null)
                    ui.SetHudVisible(showHud.Value);
                return;
            }
            if(key=="reducedmotion")
            {
                reducedMotion.Value=value>.5f;
                Present();
                return;
            }
            // The remaining settings are host-only, and a pure client ignores them. Each boolean
            // counts as on above 0.5.
            if(NetworkClient.active&&!NetworkServer.active)
                return;
            if(key=="enabled")
                chaosEnabled.Value=value>.5f;
            else if(key=="intensity")
                intensity.Value=Mathf.Clamp(Mathf.RoundToInt(value),1,10);
            else if(key=="jackpot")
                jackpot.Value=Mathf.Clamp(value,0,20);
            else if(key=="bonuscap")
                bonusCap.Value=Mathf.Clamp(value/100f,.05f,.5f);
            else if(key=="closingtime")
                closing.Value=value>.5f;
            else if(key=="contracts")
                contracts.Value=value>.5f;
            else if(key=="negatives")
                negatives.Value=value>.5f;
            else if(key=="riskChance")
                riskDayChance.Value=Mathf.Clamp(value,0,100);
            else if(key=="timednegatives")
                timedNegatives.Value=value>.5f;
            else if(key=="penaltyseverity")
                penaltySeverity.Value=Mathf.Clamp(Mathf.RoundToInt(value),1,3);
            else if(key=="preset")
            {
                // Preset 1 gives intensity 7, jackpot 10 and cap 0.45. Preset 2 gives 9, 2 and
                // 0.2. Every other value gives 5, 3 and 0.35.
                int slider=Mathf.RoundToInt(value);
                intensity.Value=slider==1?7:(slider==2?9:5);
                jackpot.Value=slider==2?2:(slider==1?10:3);
                bonusCap.Value=slider==2?.2f:(slider==1?.45f:.35f);
            }
            // Changed runs for every key that reaches this point, including unknown ones.
            Changed();
        }

        /// <summary>
        /// Actions 5 to 8 are handled wherever they arrive. Engine actions are 1 to choose, 2 and 3
        /// to reroll the modifier or contract (only during a day with no pending wagers), and 4 to
        /// reroll perks.
        /// </summary>
        private void OnAction(int action,int index)
        {
            if(action==6)
            {
                CastLocalVote(index==1);
                return;
            }
            if(action==5)
            {
                RequestRestartVote();
                return;
            }
            if(action==7)
            {
                CancelRestartVote();
                return;
            }
            if(action==8)
            {
                RepairAllPlayerBodies();
                return;
            }
            // Vote, restart and repair actions bypass the server and suspension checks above.
            // Engine actions do not; a guest's choice and rerolls go to the host.
            if(!NetworkServer.active&&network!=null)
                network.GuestSendAction(action,index);
            // After forwarding, a guest returns here. The host also ignores engine actions while
            // the day is held or suspended.
            if(!NetworkServer.active||!compatible||daySuspended||
                !string.IsNullOrEmpty(holdReason))
                return;
            if(network==null||!network.ReadyForChaos)
            {
                SuspendDay();
                return;
            }
            Safe(delegate {
                if(action==1)
                    Apply(engine.Choose(index));
                else if(action==2&&inDay&&!HasPendingWagers)
                    Apply(engine.RerollModifier());
                else if(action==3&&inDay&&!HasPendingWagers)
                    Apply(engine.RerollContract());
                else if(action==4)
                    Apply(engine.RerollPerks());
                // Changed runs even when no action matched or a reroll was refused.
                Changed();
            });
        }
    }
}
