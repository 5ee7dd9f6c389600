/*
 * Clears a day-end fade overlay whose canvas alpha stays above zero after its feedback sequence
 * has finished. A Harmony postfix on the game manager's day-end RPC handler passes the manager to
 * the most recently constructed instance. That instance checks the feedback setup and, if it
 * qualifies, arms a receipt and records the manager, player, final canvas stage, target canvas,
 * scene handles, day and start times. Each Tick checks that snapshot again and drops it on any
 * mismatch. Once the timing and alpha thresholds hold and nothing is playing, the receipt is
 * consumed once, alpha is set to zero and the result is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mirror;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    /// <summary>
    /// Flat record of every condition the recovery decision depends on, filled by Tick and judged
    /// by DayEndOverlayPolicy.CanRecover.
    /// </summary>
    public sealed class DayEndOverlayState
    {
        public bool Armed, Allowed, SameScene, SameManager, SameDay, PlayingGame, Expired,
            Transitioning, PlayerPlaying, AnyFeedbackPlaying, LoopOrScriptPause,
            ExactFinalStage, ExactTarget, NativeHierarchy, Forward, Consumed;
        /// <summary>
        /// Elapsed counts unscaled seconds and ScaledElapsed counts game-time seconds since the
        /// feedback was observed; Alpha is the target canvas alpha.
        /// </summary>
        public double Duration, Elapsed, ScaledElapsed, TimeScale, Alpha;
    }

    public static class DayEndOverlayPolicy
    {
        public static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Every flag must have its required value and every number must be finite; a null state
        /// returns false. Timing needs both clocks: with Duration 3, unscaled Elapsed must reach
        /// max(10, 8) = 10 and ScaledElapsed must reach 5; with Duration 7 the thresholds are 12
        /// and 9. Alpha must lie in (0.001, 1], so an overlay that is already nearly transparent is
        /// left alone.
        /// </summary>
        public static bool CanRecover(DayEndOverlayState state)
        {
            return state != null && state.Armed && state.Allowed && state.SameScene &&
                state.SameManager && state.SameDay && state.PlayingGame && state.Expired &&
                !state.Transitioning && !state.PlayerPlaying && !state.AnyFeedbackPlaying &&
                !state.LoopOrScriptPause && state.ExactFinalStage && state.ExactTarget &&
                state.NativeHierarchy && state.Forward && !state.Consumed && Finite(state.Duration) &&
                state.Duration > 0 && Finite(state.Elapsed) &&
                state.Elapsed >= Math.Max(10.0, state.Duration + 5.0) && Finite(state.ScaledElapsed) &&
                state.ScaledElapsed >= state.Duration + 2.0 && Finite(state.TimeScale) && state.TimeScale > 0 &&
                Finite(state.Alpha) && state.Alpha > 0.001 && state.Alpha <= 1.0;
        }
    }

    /// <summary>
    /// One-shot token that ties a recovery to a single play of a single player object, identified
    /// by reference and play count.
    /// </summary>
    public sealed class DayEndOverlayReceipt
    {
        private object player;
        private int playCount;
        public bool Armed { get; private set; }
        public bool Consumed { get; private set; }

        public bool Observe(object observedPlayer, int observedPlayCount)
        {
            if (observedPlayer == null || observedPlayCount <= 0) return false;
            // A repeat report for the same player and play count does not re-arm, so a play that
            // was consumed or cancelled stays finished until the count changes.
            if (ReferenceEquals(player, observedPlayer) && observedPlayCount == playCount) return false;
            player = observedPlayer;
            playCount = observedPlayCount;
            Armed = true;
            Consumed = false;
            return true;
        }

        /// <summary>
        /// Fails whenever the receipt is disarmed, so Tick treats a cancelled or consumed receipt
        /// as a mismatch.
        /// </summary>
        public bool Matches(object currentPlayer, int currentPlayCount)
        {
            return Armed && ReferenceEquals(player, currentPlayer) && playCount == currentPlayCount;
        }

        /// <summary>
        /// Consuming also disarms, so a second call for the same play returns false even if the
        /// state still qualifies.
        /// </summary>
        public bool TryConsume(DayEndOverlayState state)
        {
            if (!Armed || Consumed || !DayEndOverlayPolicy.CanRecover(state)) return false;
            Consumed = true;
            Armed = false;
            return true;
        }

        /// <summary>
        /// Leaves Consumed and the stored identity unchanged, which keeps Observe from re-arming
        /// the same play.
        /// </summary>
        public void Cancel()
        {
            Armed = false;
        }
    }

    internal sealed class ChaosDayEndOverlay : IDisposable
    {
        /// <summary>
        /// Private GameManager fields are read by reflection; ExactFields confirms each one was
        /// found with the expected type before any value is read.
        /// </summary>
        private static readonly FieldInfo FeedbackField = AccessTools.Field(typeof(GameManager), "dayEndFb");
        private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo ExpiredField = AccessTools.Field(typeof(GameManager), "_isTimeOver");
        private static readonly FieldInfo TransitionField = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        /// <summary>
        /// Static target of the Harmony postfix; constructing a new instance replaces any earlier
        /// one here.
        /// </summary>
        private static ChaosDayEndOverlay active;
        private readonly Func<bool> allowed;
        private readonly Action<string> log;
        private readonly DayEndOverlayReceipt receipt = new DayEndOverlayReceipt();
        private GameManager manager;
        private MMF_Player player;
        private MMF_CanvasGroup finalStage;
        private CanvasGroup target;
        private MMF_Feedback[] nativeFeedbacks;
        private int sceneHandle, managerSceneHandle, expiredDay;
        private bool serverReceipt;
        /// <summary>
        /// Unscaled time, scaled time and total duration at observation; Tick measures elapsed time
        /// from these and requires the duration to stay equal.
        /// </summary>
        private float observedAt, observedScaledAt, observedDuration;

        internal ChaosDayEndOverlay(Func<bool> allowed, Action<string> log)
        {
            // A null permission callback is replaced by one that always denies, so observation
            // never proceeds.
            this.allowed = allowed ?? delegate { return false; };
            this.log = log;
            active = this;
        }

        private static bool ExactFields()
        {
            return FeedbackField != null && FeedbackField.FieldType == typeof(MMF_Player) &&
                InstanceField != null && InstanceField.FieldType == typeof(GameManager) &&
                ExpiredField != null && ExpiredField.FieldType == typeof(bool) &&
                TransitionField != null && TransitionField.FieldType == typeof(bool);
        }

        /// <summary>
        /// On the server, the private time-over flag must be set; on a client, the check instead
        /// requires an active network client and a manager running as a client.
        /// </summary>
        private bool HasExpiryProof(GameManager owner, bool isServer)
        {
            return isServer ? (bool)ExpiredField.GetValue(owner) :
                (NetworkClient.active && owner.isClient);
        }

        /// <summary>
        /// Requires the player to be a direct child of the manager and the canvas a direct child of
        /// the player, all three in the same scene.
        /// </summary>
        private static bool ExactHierarchy(GameManager owner, MMF_Player feedback, CanvasGroup canvas)
        {
            if (owner == null || feedback == null || canvas == null) return false;
            return ReferenceEquals(feedback.transform.parent, owner.transform) &&
                ReferenceEquals(canvas.transform.parent, feedback.transform) &&
                owner.gameObject.scene.handle == feedback.gameObject.scene.handle &&
                feedback.gameObject.scene.handle == canvas.gameObject.scene.handle;
        }

        /// <summary>
        /// Walks the list backwards and stops at the first active entry. If that entry is not a
        /// canvas-group feedback, the result is null rather than an earlier canvas stage. For
        /// example, an active canvas fade followed by an active sound yields null.
        /// </summary>
        private static MMF_CanvasGroup FinalActiveStage(MMF_Player feedback)
        {
            if (feedback == null || feedback.FeedbacksList == null) return null;
            for (int index = feedback.FeedbacksList.Count - 1; index >= 0; index--)
            {
                MMF_Feedback item = feedback.FeedbacksList[index];
                if (item != null && item.Active) return item as MMF_CanvasGroup;
            }
            return null;
        }

        /// <summary>
        /// Accepts only a forward, over-time fade owned by this player that uses absolute values,
        /// has RemapOne equal to zero and has a target canvas set.
        /// </summary>
        private static bool ValidStage(MMF_Player feedback, MMF_CanvasGroup stage)
        {
            return stage != null && ReferenceEquals(stage.Owner, feedback) && stage.Active &&
                stage.NormalPlayDirection && stage.Mode == MMF_FeedbackBase.Modes.OverTime &&
                !stage.RelativeValues && stage.RemapOne == 0f && stage.TargetCanvasGroup != null;
        }

        /// <summary>
        /// A missing list, or any loop, script-driven pause, repeat or missing timing on any entry,
        /// counts as blocking.
        /// </summary>
        private static bool LoopOrPause(MMF_Player feedback)
        {
            if (feedback.ContainsLoop || feedback.InScriptDrivenPause || feedback.FeedbacksList == null) return true;
            foreach (MMF_Feedback item in feedback.FeedbacksList)
            {
                if (item != null && (item.ScriptDrivenPause || item.LooperPause || item.LooperStart ||
                    item.Timing == null || item.Timing.RepeatForever || item.Timing.NumberOfRepeats != 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the manager's day-end RPC body and reaches the live instance through the
        /// static field.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), "UserCode_RpcPlayDayEndFeedback")]
        private static class NativeDayEndFeedbackObservedPatch
        {
            private static void Postfix(GameManager __instance)
            {
                ChaosDayEndOverlay overlay = active;
                if (overlay != null) overlay.ObserveNativeFeedback(__instance);
            }
        }

        private void ObserveNativeFeedback(GameManager owner)
        {
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                // Returns unless the reflected fields are valid, the host allows it, the active
                // scene is CasinoScene, the owner is the manager singleton in casino state and no
                // transition is under way.
                if (!ExactFields() || !allowed() || owner == null || scene.name != "CasinoScene" ||
                    !ReferenceEquals(InstanceField.GetValue(null), owner) || owner.state != GameState.Casino ||
                    (bool)TransitionField.GetValue(owner)) return;
                bool isServer = owner.isServer;
                if (!HasExpiryProof(owner, isServer)) return;
                MMF_Player feedback = FeedbackField.GetValue(owner) as MMF_Player;
                MMF_CanvasGroup stage = FinalActiveStage(feedback);
                // stage may be null here; ValidStage rejects null before ExactHierarchy reads
                // stage.TargetCanvasGroup.
                if (feedback == null || feedback.Direction != MMFeedbacks.Directions.TopToBottom ||
                    LoopOrPause(feedback) || !ValidStage(feedback, stage) ||
                    !ExactHierarchy(owner, feedback, stage.TargetCanvasGroup)) return;
                float duration = feedback.TotalDuration;
                if (!DayEndOverlayPolicy.Finite(duration) || duration <= 0f ||
                    !DayEndOverlayPolicy.Finite(Time.unscaledTime) || !DayEndOverlayPolicy.Finite(Time.time)) return;
                // Only a new player or play count arms the receipt; a duplicate RPC for the same
                // play returns before any snapshot field is overwritten.
                if (!receipt.Observe(feedback, feedback.PlayCount)) return;
                manager = owner;
                player = feedback;
                finalStage = stage;
                target = stage.TargetCanvasGroup;
                // Copy of the entry list, so Tick can detect added, removed or replaced entries by
                // position and reference.
                nativeFeedbacks = feedback.FeedbacksList.ToArray();
                sceneHandle = (int)scene.handle;
                managerSceneHandle = (int)owner.gameObject.scene.handle;
                expiredDay = owner.daysPassed;
                serverReceipt = isServer;
                observedAt = Time.unscaledTime;
                observedScaledAt = Time.time;
                observedDuration = duration;
            }
            catch (Exception exception)
            {
                // Any exception drops the snapshot and disarms the receipt rather than leaving
                // partial state behind.
                Clear();
                Report("Day-end overlay observation held: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns at once unless a receipt is armed; each call checks the snapshot again and then
        /// clears it, waits, or applies the recovery.
        /// </summary>
        internal void Tick()
        {
            if (!receipt.Armed) return;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                // Every identity captured at observation must still hold: scene handle, singleton
                // manager, day, server role, expiry, play count and the player stored in the
                // manager's field, with no transition. Any change clears.
                if (!ExactFields() || !allowed() || manager == null || player == null || target == null ||
                    scene.name != "CasinoScene" || scene.handle != (SceneHandle)sceneHandle ||
                    !ReferenceEquals(InstanceField.GetValue(null), manager) || manager.daysPassed != expiredDay ||
                    manager.state != GameState.Casino || manager.isServer != serverReceipt ||
                    manager.gameObject.scene.handle != (SceneHandle)managerSceneHandle || (bool)TransitionField.GetValue(manager) ||
                    !HasExpiryProof(manager, serverReceipt) || !receipt.Matches(player, player.PlayCount) ||
                    !ReferenceEquals(FeedbackField.GetValue(manager), player))
                {
                    Clear(); return;
                }
                if (player.FeedbacksList == null || nativeFeedbacks == null || player.FeedbacksList.Count != nativeFeedbacks.Length)
                {
                    Clear(); return;
                }
                bool anyPlaying = false;
                // Also works out whether any child feedback is still playing.
                for (int index = 0; index < nativeFeedbacks.Length; index++)
                {
                    MMF_Feedback child = player.FeedbacksList[index];
                    if (!ReferenceEquals(child, nativeFeedbacks[index])) { Clear(); return; }
                    anyPlaying |= child != null && child.IsPlaying;
                }
                // Duration, final stage, target, hierarchy, direction and loop checks are repeated
                // here, so any change to the feedback setup after observation clears the snapshot.
                float duration = player.TotalDuration;
                if (!DayEndOverlayPolicy.Finite(duration) || duration <= 0f || duration != observedDuration ||
                    !ReferenceEquals(FinalActiveStage(player), finalStage) || !ValidStage(player, finalStage) ||
                    !ReferenceEquals(finalStage.TargetCanvasGroup, target) || !ExactHierarchy(manager, player, target) ||
                    player.Direction != MMFeedbacks.Directions.TopToBottom || LoopOrPause(player))
                { Clear(); return; }
                // Flags already proven by the checks above are filled in as constants; only play
                // status, timings, time scale and alpha are live inputs to the policy.
                DayEndOverlayState state = new DayEndOverlayState {
                    Armed = receipt.Armed, Allowed = true, SameScene = true, SameManager = true, SameDay = true,
                    PlayingGame = true, Expired = true, Transitioning = false, PlayerPlaying = player.IsPlaying,
                    AnyFeedbackPlaying = anyPlaying, LoopOrScriptPause = false, ExactFinalStage = true,
                    ExactTarget = true, NativeHierarchy = true, Forward = true, Consumed = receipt.Consumed,
                    Duration = duration, Elapsed = (double)Time.unscaledTime - observedAt,
                    ScaledElapsed = (double)Time.time - observedScaledAt, TimeScale = Time.timeScale, Alpha = target.alpha
                };
                // Returning without clearing keeps the receipt armed, so later ticks retry until
                // the timing thresholds are met.
                if (!receipt.TryConsume(state)) return;
                // Only the alpha changes; the feedback player and its entries are not stopped or
                // altered.
                target.alpha = 0f;
                Report("Cleared the exact native day-end overlay after completed feedback left stale alpha; day=" +
                    expiredDay + ", scene=" + sceneHandle + ", previousAlpha=" + state.Alpha + ".");
                // After recovery the snapshot is dropped, and Observe re-arms only for a new
                // player or play count.
                Clear();
            }
            catch (Exception exception)
            {
                Clear();
                Report("Day-end overlay recovery held: " + exception.GetBaseException().Message);
            }
        }

        private void Report(string message)
        {
            // Logging failures are swallowed, so a faulty logger cannot break observation or
            // ticking.
            if (log != null) try { log(message); } catch { }
        }

        /// <summary>
        /// Disarms the receipt and releases the references, so Tick returns early until the next
        /// observation.
        /// </summary>
        private void Clear()
        {
            receipt.Cancel();
            manager = null;
            player = null;
            finalStage = null;
            target = null;
            nativeFeedbacks = null;
        }

        public void Dispose()
        {
            Clear();
            // Resets the static hook only if no newer instance has replaced this one.
            if (ReferenceEquals(active, this)) active = null;
        }
    }
}
