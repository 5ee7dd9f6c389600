/*
 * Adds a server-side "BET IT ALL" option to the casino tables: one paid bet may equal the whole
 * crew bank even above a table's normal maximum, and each such bet spends one permission supplied
 * by the host. Harmony patches on starting a game, doubling or splitting, keypad input, percentage
 * bets, the ALL button and the balance change record the current call in a per-thread scope and
 * send it to the single active ChaosAllIn instance. That instance raises MaxBet to the bank when
 * AllInPolicy allows it and refuses starts or charges that exceed the cap without being the exact
 * bank. A full-bank debit is reserved in the charge prefix, consumed in its postfix and released
 * in its finalizer. The table then stays marked so the same hand cannot be doubled or split until
 * the game resets or is disabled.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    // Pure policy: feature on, reward available, free native reservation, valid table.
    public static class AllInPolicy
    {
        /// <summary>
        /// Every condition must hold for MaxBet or a 100% percentage bet to be raised to the bank;
        /// a free golden-chip bet or a percentage calculation already in progress keeps the native
        /// cap.
        /// </summary>
        public static bool CanExpand(bool enabled, bool available, bool reserved,
            bool correctTable, bool positiveBank, bool freeBet, bool percentageCalculation)
        {
            return enabled && available && !reserved && correctTable
                && positiveBank && !freeBet && !percentageCalculation;
        }

        // Extra hands reserve no bank; ordinary paid charges reserve exact full-bank stakes only.
        public static bool AcceptCharge(bool extraHand, bool outstandingAllIn, bool reserved,
            bool aboveOrdinaryCap, bool fullCurrentBank, bool available, bool authenticPlayer)
        {
            // A charge is refused while another full-bank charge holds the reservation, and a
            // double or split is refused on a table that already has an all-in outstanding.
            if (reserved || (extraHand && outstandingAllIn)) return false;
            // A whole-bank paid stake depends only on permission and on the player check, whatever
            // the ordinary cap is; with no permission left it is refused even when it fits under
            // the cap.
            if (!extraHand && fullCurrentBank) return available && authenticPlayer;
            return !aboveOrdinaryCap;
        }

        // Only a successful, reserved full-bank charge is consumed.
        public static bool Consume(bool nativeSuccess, bool reservedFullBank, bool extraHand)
        {
            // Doubles and splits are never consumed, so they never use up the permission.
            return nativeSuccess && reservedFullBank && !extraHand;
        }

        /// <summary>
        /// Plinko is given the stake as a long, so the amount must be non-negative, fit in a long
        /// and come back unchanged from that conversion.
        /// </summary>
        public static bool ExactNativeLong(bool nonnegative, bool withinLongRange, bool roundTrips)
        {
            return nonnegative && withinLongRange && roundTrips;
        }
    }

    public sealed class ChaosAllIn : IDisposable
    {
        /// <summary>
        /// The one live instance, read by every patch below; it is set by the constructor and
        /// cleared by Dispose.
        /// </summary>
        internal static ChaosAllIn Active;
        /// <summary>
        /// Every reflected member is checked by NativeApiAvailable before an instance can be
        /// created.
        /// </summary>
        private static readonly FieldInfo MoneyInstance = AccessTools.Field(typeof(MoneyManager), "_instance");
        private static readonly FieldInfo FreeBet = AccessTools.Field(typeof(GameBase), "isGoldenChipApplied");
        private static readonly FieldInfo LabelText = AccessTools.Field(typeof(Keypad), "minMaxBetText");
        private static readonly MethodInfo RouletteTotal = AccessTools.Method(typeof(Roulette), "GetTotalBet", Type.EmptyTypes);
        private static readonly FieldInfo RouletteBets = AccessTools.Field(typeof(Roulette), "_bets");
        private static readonly MethodInfo UpdateLabels = AccessTools.Method(typeof(Keypad), "UpdateMinMaxBetText", new Type[] { typeof(BigNumber), typeof(BigNumber) });
        private static readonly MethodInfo RenderLabels = AccessTools.Method(typeof(Keypad), "RequestRender", Type.EmptyTypes);
        /// <summary>
        /// Used by AfterCharge to write the paid stake back as the game's current bet.
        /// </summary>
        private static readonly MethodInfo CurrentBetSetter = AccessTools.PropertySetter(typeof(GameBase), "currentBet");
        // Binary64 DBL_MAX divided by 36.
        private static readonly BigNumber RouletteSafeBank = BigNumber.FromDouble(4.993592041279217E+306);

        /// <summary>
        /// Records the game call running on this thread: the table, the bet seen when the call
        /// began, and whether the call came from typed input, a double or split (Extra), or a
        /// percentage calculation.
        /// </summary>
        internal sealed class CallScope
        {
            internal GameBase Game;
            internal BigNumber Bet;
            internal bool Input;
            internal bool Extra;
            internal bool Percentage;
        }

        /// <summary>
        /// The last min and max passed to a keypad, kept so RefreshLabels can rebuild its label
        /// after the reservation changes.
        /// </summary>
        private sealed class LabelQuote
        {
            internal BigNumber Min;
            internal BigNumber Max;
        }

        /// <summary>
        /// Passed from the TryChangeBalance prefix to its postfix and finalizer through Harmony's
        /// __state; it exists only when a full-bank charge was reserved.
        /// </summary>
        internal sealed class ChargeState
        {
            internal bool Reserved;
            internal GameBase Game;
            internal BigNumber PaidStake;
        }

        /// <summary>
        /// Tables whose full-bank charge was consumed; doubles and splits are refused on them until
        /// ResetGame or OnDisable removes them.
        /// </summary>
        private readonly HashSet<GameBase> outstanding = new HashSet<GameBase>();
        /// <summary>
        /// Keyed by keypad reference; Label stops adding new keypads at 512 entries but still
        /// updates ones already held.
        /// </summary>
        private readonly Dictionary<Keypad, LabelQuote> labels = new Dictionary<Keypad, LabelQuote>();
        /// <summary>
        /// A reused snapshot of the label keys, so entries can be removed while the keys are
        /// walked.
        /// </summary>
        private readonly List<Keypad> scratch = new List<Keypad>();
        private readonly Func<bool> allowed;
        private readonly Func<bool> available;
        private readonly Func<bool> consume;
        private readonly Func<PlayerProfile, bool> authentic;
        private readonly Action<string> log;
        private bool disposed;
        /// <summary>
        /// True only between a BeforeCharge that reserved the full bank and the FinishCharge that
        /// follows it; while set, no further expansion or full-bank charge is allowed.
        /// </summary>
        private bool reserved;
        private bool reported;
        /// <summary>
        /// Set by Report after any error and never cleared; Enabled then returns false, so every
        /// method falls back to the native behaviour.
        /// </summary>
        private bool faulted;
        [ThreadStatic]
        private static int ordinaryDepth;
        [ThreadStatic]
        internal static CallScope Scope;

        /// <summary>
        /// The logger may be null, since Report checks it before use; the other callbacks are
        /// required.
        /// </summary>
        public ChaosAllIn(Func<bool> featureAllowed, Func<bool> permissionAvailable,
            Func<bool> consumePermission, Func<PlayerProfile, bool> authenticPlayer, Action<string> logger)
        {
            if (featureAllowed == null || permissionAvailable == null || consumePermission == null
                || authenticPlayer == null) throw new ArgumentNullException("callback");
            if (Active != null) throw new InvalidOperationException("BET IT ALL is already initialized.");
            // Creation fails unless every reflected member exists with the expected type, so the
            // patches never run against a changed game API.
            if (!NativeApiAvailable()) throw new InvalidOperationException("Verified BET IT ALL native API is unavailable.");
            allowed = featureAllowed;
            available = permissionAvailable;
            consume = consumePermission;
            authentic = authenticPlayer;
            log = logger;
            Active = this;
        }

        private bool Enabled() { return !disposed && !faulted && allowed(); }

        private MoneyManager Money()
        {
            return MoneyInstance.GetValue(null) as MoneyManager;
        }

        /// <summary>
        /// Accepts only an active table in the casino scene whose network identity is spawned, is
        /// not zero, belongs to this exact component and matches the registered spawn entry. This
        /// is checked in the server's spawned table while a server runs, and in the client's
        /// otherwise.
        /// </summary>
        private bool Table(GameBase game)
        {
            // On Host-and-Play the same process is both server and client, and the server
            // process is also the local display copy.
            if (game == null || !game.gameObject.activeInHierarchy) return false;
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded || scene.name != "CasinoScene") return false;
            NetworkIdentity identity = game.netIdentity;
            if (identity == null || identity.netId == 0 || !ReferenceEquals(identity.GetComponent<GameBase>(), game))
                return false;
            if (NetworkServer.active)
            {
                NetworkIdentity spawned;
                return game.isServer && NetworkServer.spawned.TryGetValue(identity.netId, out spawned)
                    && ReferenceEquals(spawned, identity);
            }
            NetworkIdentity visible;
            return NetworkClient.active && game.isClient
                && NetworkClient.spawned.TryGetValue(identity.netId, out visible) && ReferenceEquals(visible, identity);
        }

        private bool IsFree(GameBase game) { return (bool)FreeBet.GetValue(game); }

        /// <summary>
        /// Only Roulette and Plinko have limits, and every other game accepts any bank. On Plinko,
        /// 12.5 fails because ToLong does not return it unchanged, and 12 passes.
        /// </summary>
        private bool AmountSupported(GameBase game, BigNumber amount)
        {
            if (game is Roulette) return amount <= RouletteSafeBank;
            if (game is Plinko)
            {
                BigNumber max = long.MaxValue;
                if (amount < BigNumber.Zero || amount > max) return false;
                BigNumber longAmount = amount.ToLong();
                return AllInPolicy.ExactNativeLong(true, true, longAmount == amount);
            }
            return true;
        }

        private string AmountMessage(GameBase game)
        {
            return game is Plinko
                ? "BET IT ALL: use whole dollars up to 9.22E18 on Plinko."
                : "BET IT ALL: roulette payout would overflow.";
        }

        /// <summary>
        /// Returns the table's own cap: raising ordinaryDepth makes the MaxBet postfix return at
        /// once, and the finally block lowers it again even when the getter throws.
        /// </summary>
        private BigNumber OrdinaryMax(GameBase game)
        {
            ordinaryDepth++;
            try { return game.MaxBet; }
            finally { ordinaryDepth--; }
        }

        /// <summary>
        /// Roulette bets are counted as ordinary when each spot is within the cap, even if their
        /// sum is not. For example, with a cap of 100, spots of 60 and 70 total 130 but still pass.
        /// More than 128 spots, a missing dictionary or a negative wager does not count.
        /// </summary>
        private bool OrdinaryRoulette(GameBase game, BigNumber cap)
        {
            if (!(game is Roulette)) return false;
            Dictionary<string, BigNumber> bets = RouletteBets.GetValue(game) as Dictionary<string, BigNumber>;
            if (bets == null || bets.Count > 128) return false;
            foreach (BigNumber wager in bets.Values)
                if (wager > cap || wager < BigNumber.Zero) return false;
            return true;
        }

        /// <summary>
        /// Postfix result for get_MaxBet: it lifts the cap to the bank only when the policy allows
        /// it, and any error leaves the native value in place.
        /// </summary>
        internal void MaxBet(GameBase game, ref BigNumber result)
        {
            if (ordinaryDepth != 0 || disposed || faulted) return;
            try
            {
                MoneyManager money = Money();
                if (money != null && !AmountSupported(game, money.balance)) return;
                if (!AllInPolicy.CanExpand(Enabled(), available(), reserved, Table(game),
                    money != null && money.balance > BigNumber.Zero, game == null || IsFree(game),
                    Scope != null && Scope.Percentage)) return;
                BigNumber bank = money.balance;
                // When typed input or a plain start is under way for this table, the cap is raised
                // only if that bet is exactly the bank. With a bank of 500 and a native cap of
                // 100, typing 500 sees 500, while typing 300 sees 100 and is rejected natively.
                if (Scope != null && ReferenceEquals(Scope.Game, game) && (Scope.Input || !Scope.Extra)
                    && Scope.Bet != bank) return;
                result = BigNumber.Max(result, bank);
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// The caller patch has already saved the previous scope. If reading the roulette total or
        /// the current bet fails, the error is reported and the scope keeps a zero bet.
        /// </summary>
        internal CallScope EnterGame(GameBase game, bool extra)
        {
            CallScope previous = Scope;
            BigNumber bet = BigNumber.Zero;
            try { if (game != null) bet = game is Roulette ? (BigNumber)RouletteTotal.Invoke(game, null) : game.currentBet; }
            catch (Exception error) { Report(error); }
            Scope = new CallScope { Game = game, Bet = bet, Extra = extra };
            return previous;
        }

        /// <summary>
        /// Returning false makes the start patch skip the game's own method. It runs only on the
        /// server, and an error blocks the start instead of letting it through.
        /// </summary>
        internal bool BeforeStart(GameBase game)
        {
            if (disposed || !NetworkServer.active || game == null) return true;
            try
            {
                // A double or split on a table with a consumed all-in is refused before the other
                // checks.
                if (Scope != null && Scope.Extra && outstanding.Contains(game))
                {
                    Reject(game, "BET IT ALL cannot double or split.");
                    return false;
                }
                if (!Enabled() || !Table(game) || IsFree(game) || game.isPlaying || Scope == null || Scope.Extra)
                    return true;
                MoneyManager money = Money();
                if (money == null) return true;
                // A whole-bank bet needs permission left and a bank the table can represent, even
                // when the bet is within the normal cap.
                bool wholePaidBank = money.balance > BigNumber.Zero && Scope.Bet == money.balance;
                if (wholePaidBank && !available()) { Reject(game, "BET IT ALL used. Choose a smaller bet."); return false; }
                if (wholePaidBank && !AmountSupported(game, money.balance))
                { Reject(game, AmountMessage(game)); return false; }
                // Above the ordinary cap only the full wallet total is accepted.
                BigNumber cap = OrdinaryMax(game);
                // A bet within the native cap, or roulette spots that are each within it, starts
                // normally.
                if (Scope.Bet <= cap || OrdinaryRoulette(game, cap)) return true;
                // Above the cap, the start proceeds only when no charge is reserved, permission
                // remains and the bet is exactly the bank.
                if (reserved || !available() || Scope.Bet != money.balance)
                {
                    Reject(game, available() ? "BET IT ALL: press ALL for the full crew bank." : "BET IT ALL used. Choose a normal bet.");
                    return false;
                }
                return true;
            }
            catch (Exception error) { Report(error); return false; }
        }

        /// <summary>
        /// Feedback is shown only through a server-side keypad; a table without one is still
        /// refused by the caller, just without a message.
        /// </summary>
        private void Reject(GameBase game, string message)
        {
            Keypad keypad = game == null ? null : game.Keypad;
            if (keypad == null || !keypad.isServer) return;
            keypad.ServerInvalidBetAmountFb();
            keypad.Network_errorMessage = message;
            RenderLabels.Invoke(keypad, null);
        }

        internal CallScope EnterInput(Keypad keypad, string input)
        {
            CallScope previous = Scope;
            // The typed text is parsed as the bet, so MaxBet can compare it with the bank while
            // ApplyInput validates it.
            Scope = new CallScope { Game = keypad == null ? null : keypad.casinoGame,
                Bet = BigNumber.Parse(input), Input = true };
            return previous;
        }

        internal CallScope EnterPercentage(Keypad keypad)
        {
            CallScope previous = Scope;
            Scope = new CallScope { Game = keypad == null ? null : keypad.casinoGame, Percentage = true };
            return previous;
        }

        /// <summary>
        /// Only a 100% request capped by the bank is changed, and the result becomes the whole
        /// balance. The percentage scope set around this call keeps MaxBet at the native cap, so
        /// this is the one place a percentage bet reaches the bank.
        /// </summary>
        internal void Percentage(Keypad keypad, decimal percentage, bool bankCap, ref BigNumber result)
        {
            if (disposed || faulted || !NetworkServer.active || !bankCap || percentage != 1M) return;
            try
            {
                GameBase game = keypad == null ? null : keypad.casinoGame;
                MoneyManager money = Money();
                if (money != null && !AmountSupported(game, money.balance)) return;
                if (AllInPolicy.CanExpand(Enabled(), available(), reserved,
                    Table(game), money != null && money.balance > BigNumber.Zero,
                    game == null || IsFree(game), false))
                    result = money.balance;
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Returning false skips SetBetAll, so a roulette or Plinko bank that the table cannot
        /// represent shows its specific message instead of being clamped.
        /// </summary>
        internal bool BeforeAllButton(Keypad keypad)
        {
            if (disposed || !NetworkServer.active || keypad == null) return true;
            try
            {
                GameBase game = keypad.casinoGame;
                MoneyManager money = Money();
                // Show the honest native clamp near the table instead of a generic menu message.
                if (Enabled() && available() && Table(game) && !IsFree(game) && money != null
                    && !AmountSupported(game, money.balance))
                {
                    Reject(game, AmountMessage(game));
                    return false;
                }
                return true;
            }
            catch (Exception error) { Report(error); return false; }
        }

        /// <summary>
        /// Handles only server-side GAMBLE debits (negative amounts) made inside a start, double or
        /// split scope; typed input, percentage calculations and all other balance changes pass
        /// through unchanged.
        /// </summary>
        internal bool BeforeCharge(BigNumber amount, PlayerProfile player, ChangeType kind, out ChargeState state)
        {
            state = null;
            if (disposed || !NetworkServer.active || kind != ChangeType.GAMBLE || amount >= BigNumber.Zero
                || Scope == null || Scope.Input || Scope.Percentage || Scope.Game == null) return true;
            try
            {
                GameBase game = Scope.Game;
                bool extra = Scope.Extra;
                if (extra && outstanding.Contains(game))
                {
                    Reject(game, "BET IT ALL cannot double or split.");
                    return false;
                }
                if (!Enabled() || !Table(game) || IsFree(game)) return true;
                MoneyManager money = Money();
                // Without a money manager the gate cannot compare the stake with the bank, so the
                // charge is refused.
                if (money == null) return false;
                // The stake is the positive debit: an amount of -500 with a bank of 500 gives
                // fullBank true.
                BigNumber stake = -amount;
                BigNumber bank = money.balance;
                // Separate normal path; only reserve the exact full bank when native paid play remains.
                BigNumber cap = OrdinaryMax(game);
                bool fullBank = bank > BigNumber.Zero && stake == bank;
                bool permission = available();
                if (!extra && fullBank && permission && !AmountSupported(game, bank))
                {
                    Reject(game, AmountMessage(game));
                    return false;
                }
                // A double or split is never measured against the cap; an ordinary roulette layout
                // is also exempt.
                bool aboveOrdinary = !extra && stake > cap && !OrdinaryRoulette(game, cap);
                if (!AllInPolicy.AcceptCharge(extra, false, reserved, aboveOrdinary, fullBank,
                    permission, player != null && authentic(player)))
                {
                    Reject(game, "BET IT ALL needs the current full crew bank.");
                    return false;
                }
                // Only a non-extra full-bank charge with permission reserves the bank, and the
                // ChargeState carries that reservation to the postfix and finalizer.
                if (extra || !fullBank || !permission) return true;
                reserved = true;
                state = new ChargeState { Reserved = true, Game = game, PaidStake = stake };
                return true;
            }
            catch (Exception error) { Report(error); return false; }
        }

        /// <summary>
        /// After a successful reserved charge, the table is marked outstanding before the
        /// permission is spent, so a failed commit still blocks doubles and splits on it. Its
        /// current bet is then set to the paid stake.
        /// </summary>
        internal void AfterCharge(ChargeState state, bool success)
        {
            if (state == null || !AllInPolicy.Consume(success, state.Reserved, false)) return;
            try
            {
                outstanding.Add(state.Game);
                if (!consume()) throw new InvalidOperationException("Paid BET IT ALL permission could not be committed.");
                CurrentBetSetter.Invoke(state.Game, new object[] { state.PaidStake });
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Runs from the finalizer, so the reservation is released whether the charge succeeded,
        /// failed or threw. Labels are rebuilt because the BET IT ALL line depends on the
        /// reservation.
        /// </summary>
        internal void FinishCharge(ChargeState state)
        {
            if (state == null || !state.Reserved) return;
            reserved = false;
            RefreshLabels();
        }

        /// <summary>
        /// ReferenceEquals avoids Unity's overloaded null check, so a destroyed table is still
        /// removed from the set.
        /// </summary>
        internal void ForgetGame(GameBase game)
        {
            if (!ReferenceEquals(game, null)) outstanding.Remove(game);
        }

        internal void ForgetKeypad(Keypad keypad)
        {
            if (!ReferenceEquals(keypad, null)) labels.Remove(keypad);
        }

        internal void Label(Keypad keypad, BigNumber min, BigNumber max)
        {
            if (disposed || keypad == null) return;
            try
            {
                // Existing keypads are always updated; new ones are stored only below 512 entries.
                if (labels.Count < 512 || labels.ContainsKey(keypad))
                    labels[keypad] = new LabelQuote { Min = min, Max = max };
                GameBase game = keypad.casinoGame;
                MoneyManager money = Money();
                TextMeshPro text = LabelText.GetValue(keypad) as TextMeshPro;
                if (text == null || !Enabled() || !available() || reserved || !Table(game)
                    || money == null || money.balance <= BigNumber.Zero || IsFree(game)
                    || !AmountSupported(game, money.balance))
                {
                    return;
                }
                // Only the text after the last newline is replaced. For example, "MIN $1\nMAX
                // $100" becomes "MIN $1\nBET IT ALL: " followed by the bank, and text with no
                // newline is left as it is.
                string value = text.text;
                int split = value == null ? -1 : value.LastIndexOf('\n');
                if (split < 0) return;
                text.text = value.Substring(0, split + 1) + "BET IT ALL: "
                    + MoneyFormatter.FormatWithDollar(money.balance, false);
                RenderLabels.Invoke(keypad, null);
            }
            catch (Exception error) { Report(error); }
        }

        public void RefreshLabels()
        {
            if (disposed) return;
            // The bet display is refreshed only while a server runs.
            if (NetworkServer.active && ChaosBetDisplay.Active != null) ChaosBetDisplay.Active.RefreshAll();
            scratch.Clear();
            foreach (Keypad keypad in labels.Keys) scratch.Add(keypad);
            try
            {
                foreach (Keypad keypad in scratch)
                {
                    // A destroyed keypad compares equal to null under Unity's rules, yet its
                    // reference still matches its dictionary key, so it can be removed.
                    if (keypad == null) { labels.Remove(keypad); continue; }
                    LabelQuote quote = labels[keypad];
                    // Replaying the stored min and max lets the game rebuild the label from its
                    // own values.
                    UpdateLabels.Invoke(keypad, new object[] { quote.Min, quote.Max });
                    RenderLabels.Invoke(keypad, null);
                }
            }
            catch (Exception error) { Report(error); }
            finally { scratch.Clear(); }
        }

        /// <summary>
        /// Any error turns the feature off for this instance; only the first one is logged, and an
        /// exception from the logger is ignored.
        /// </summary>
        private void Report(Exception error)
        {
            faulted = true;
            if (reported) return;
            reported = true;
            if (log != null) try { log("BET IT ALL held after a native integration error: " + error.GetBaseException().Message); } catch { }
        }

        private static bool NativeApiAvailable()
        {
            return MoneyInstance != null && MoneyInstance.IsStatic && FreeBet != null && FreeBet.FieldType == typeof(bool)
                && LabelText != null && LabelText.FieldType == typeof(TextMeshPro) && RouletteTotal != null
                && RouletteTotal.ReturnType == typeof(BigNumber) && RouletteBets != null
                && RouletteBets.FieldType == typeof(Dictionary<string, BigNumber>) && UpdateLabels != null
                && RenderLabels != null && CurrentBetSetter != null
                && AccessTools.PropertyGetter(typeof(GameBase), "MaxBet") != null
                && AccessTools.Method(typeof(Keypad), "GetPercentageBet", new Type[] { typeof(decimal), typeof(bool) }) != null;
        }

        /// <summary>
        /// Checks the reflected API and four fixed policy cases without a running game. A full-bank
        /// stake above the cap is accepted, a non-bank stake above the cap is refused, a double on
        /// an outstanding table is refused, and a failed charge is not consumed.
        /// </summary>
        public static string SelfTest()
        {
            if (!NativeApiAvailable()) throw new InvalidOperationException("BET IT ALL native API changed.");
            if (!AllInPolicy.AcceptCharge(false, false, false, true, true, true, true)
                || AllInPolicy.AcceptCharge(false, false, false, true, false, true, true)
                || AllInPolicy.AcceptCharge(true, true, false, false, false, true, true)
                || AllInPolicy.Consume(false, true, false))
                throw new InvalidOperationException("BET IT ALL charge policy failed.");
            return "PASS: BET IT ALL native API and full-bankroll charge policy (offline)";
        }

        /// <summary>
        /// Active is cleared only if it still points at this instance, so disposing an older
        /// instance cannot detach a newer one.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            outstanding.Clear();
            labels.Clear();
            scratch.Clear();
            reserved = false;
            if (ReferenceEquals(Active, this)) Active = null;
        }
    }

    [HarmonyPatch(typeof(GameBase), "get_MaxBet")]
    internal static class AllInMaxBetPatch
    {
        private static void Postfix(GameBase __instance, ref BigNumber __result)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.MaxBet(__instance, ref __result);
        }
    }

    [HarmonyPatch]
    internal static class AllInStartScopePatch
    {
        /// <summary>
        /// The base method and the Poker and Roulette versions are all patched, so each start path
        /// opens a scope.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GameBase), "TryStartGame");
            yield return AccessTools.Method(typeof(Poker), "TryStartGame");
            yield return AccessTools.Method(typeof(Roulette), "TryStartGame");
        }

        /// <summary>
        /// The previous scope is saved before the new one is entered, and returning false from
        /// BeforeStart skips the start.
        /// </summary>
        private static bool Prefix(GameBase __instance, out ChaosAllIn.CallScope __state)
        {
            __state = ChaosAllIn.Scope;
            if (ChaosAllIn.Active == null) return true;
            ChaosAllIn.Active.EnterGame(__instance, false);
            return ChaosAllIn.Active.BeforeStart(__instance);
        }

        /// <summary>
        /// Runs even when the prefix skipped the method or the method threw, so the thread's scope
        /// is always restored; returning the exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(ChaosAllIn.CallScope __state, Exception __exception)
        {
            ChaosAllIn.Scope = __state;
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class AllInExtraScopePatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Blackjack), "PlayerDouble");
            yield return AccessTools.Method(typeof(Blackjack), "PlayerSplit");
        }

        /// <summary>
        /// These scopes are marked Extra, so BeforeStart and BeforeCharge treat them as doubles or
        /// splits and not as new bets.
        /// </summary>
        private static bool Prefix(GameBase __instance, out ChaosAllIn.CallScope __state)
        {
            __state = ChaosAllIn.Scope;
            if (ChaosAllIn.Active == null) return true;
            ChaosAllIn.Active.EnterGame(__instance, true);
            return ChaosAllIn.Active.BeforeStart(__instance);
        }

        private static Exception Finalizer(ChaosAllIn.CallScope __state, Exception __exception)
        {
            ChaosAllIn.Scope = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Keypad), "ApplyInput")]
    internal static class AllInInputScopePatch
    {
        /// <summary>
        /// The typed string is the first argument, and it is parsed into the scope so MaxBet can
        /// check it against the bank.
        /// </summary>
        private static void Prefix(Keypad __instance, string __0, out ChaosAllIn.CallScope __state)
        {
            __state = ChaosAllIn.Scope;
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.EnterInput(__instance, __0);
        }

        private static Exception Finalizer(ChaosAllIn.CallScope __state, Exception __exception)
        {
            ChaosAllIn.Scope = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Keypad), "GetPercentageBet")]
    internal static class AllInPercentagePatch
    {
        private static void Prefix(Keypad __instance, out ChaosAllIn.CallScope __state)
        {
            __state = ChaosAllIn.Scope;
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.EnterPercentage(__instance);
        }

        /// <summary>
        /// The first two arguments are the requested percentage and whether it is capped by the
        /// bank.
        /// </summary>
        private static void Postfix(Keypad __instance, decimal __0, bool __1, ref BigNumber __result)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.Percentage(__instance, __0, __1, ref __result);
        }

        private static Exception Finalizer(ChaosAllIn.CallScope __state, Exception __exception)
        {
            ChaosAllIn.Scope = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Keypad), "SetBetAll")]
    internal static class AllInAllButtonPatch
    {
        private static bool Prefix(Keypad __instance)
        {
            return ChaosAllIn.Active == null || ChaosAllIn.Active.BeforeAllButton(__instance);
        }
    }

    // Native ordinary and derived charges go through this affordability gate.
    [HarmonyPatch(typeof(MoneyManager), "TryChangeBalance")]
    internal static class AllInPaidChargePatch
    {
        /// <summary>
        /// Runs before other prefixes so the gate decides first. A refusal sets the result to false
        /// and skips the original, so the caller sees a failed charge.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(BigNumber amount, PlayerProfile changer,
            ChangeType changeType, ref bool __result, out ChaosAllIn.ChargeState __state)
        {
            __state = null;
            if (ChaosAllIn.Active == null || ChaosAllIn.Active.BeforeCharge(amount, changer, changeType, out __state)) return true;
            __result = false; return false;
        }

        /// <summary>
        /// If the prefix skipped the original, the state is null and nothing is consumed.
        /// </summary>
        private static void Postfix(ChaosAllIn.ChargeState __state, bool __result)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.AfterCharge(__state, __result);
        }

        /// <summary>
        /// Always clears the reservation made in the prefix, including when the balance change
        /// throws.
        /// </summary>
        private static Exception Finalizer(ChaosAllIn.ChargeState __state, Exception __exception)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.FinishCharge(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GameBase), "ResetGame")]
    internal static class AllInResetPatch
    {
        /// <summary>
        /// Once a game resets, doubles and splits are allowed on that table again.
        /// </summary>
        private static void Postfix(GameBase __instance)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.ForgetGame(__instance);
        }
    }

    [HarmonyPatch(typeof(GameBase), "OnDisable")]
    internal static class AllInDisablePatch
    {
        /// <summary>
        /// Removes the table when it is disabled, so the set keeps no disabled table.
        /// </summary>
        private static void Prefix(GameBase __instance)
        {
            if (ChaosAllIn.Active != null) ChaosAllIn.Active.ForgetGame(__instance);
        }
    }
}
