/*
 * Holds the gating rules for readying and travelling between rounds, plus an enumerator wrapper
 * that guards a native countdown. The policy methods are pure checks over flags the caller
 * gathers. RoundTravelCountdownGuard wraps an IEnumerator and checks a readiness callback before
 * each step. When it stops, it reports the stop through a cancel or failure callback and disposes
 * the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChaosNight
{
    public static class RoundTravelPolicy
    {
        public const int MaximumParty = 32;

        public static bool CanReady(
            bool enabled, bool server, bool roundSummary, bool skippable, bool completedHostHold,
            bool nativeHostReady, bool sceneReady, bool wagersIdle)
        {
            return enabled && server && roundSummary && skippable && completedHostHold &&
                nativeHostReady && sceneReady && wagersIdle;
        }

        public static bool CanCallPhone(
            bool enabled, bool server, bool home, bool initialized, bool partyReady,
            bool alreadyCalled, bool doorsOpen)
        {
            return enabled && server && home && initialized && partyReady && !alreadyCalled && !doorsOpen;
        }

        /// <summary>
        /// Returns true only when both lists hold the same number of ids, from 1 to 32. The
        /// connections must be distinct, non-negative and include the host, and the native players
        /// must be distinct and each connected, which makes the two sets equal. For example,
        /// connections {0,3}, native {3,0} and host 0 give true, while native {3,3} gives false.
        /// </summary>
        public static bool SameParty(
            IList<int> connections, IList<int> nativePlayers, int host)
        {
            if (connections == null || nativePlayers == null || connections.Count == 0 ||
                connections.Count > MaximumParty || connections.Count != nativePlayers.Count)
                return false;
            var connected = new HashSet<int>();
            foreach (int id in connections)
                if (id < 0 || !connected.Add(id)) return false;
            if (!connected.Contains(host)) return false;
            var native = new HashSet<int>();
            foreach (int id in nativePlayers)
                if (!native.Add(id) || !connected.Contains(id)) return false;
            return native.Count == connected.Count;
        }

        /// <summary>
        /// Treats the current delay as the applied one when it is finite and within 0.00001 of it;
        /// a NaN or infinite current gives false.
        /// </summary>
        public static bool OwnsDelay(float current, float applied)
        {
            return !float.IsNaN(current) && !float.IsInfinity(current) &&
                   Math.Abs(current - applied) <= 0.00001f;
        }

        public static bool CanRecoverCountdown(
            bool enabled, bool server, bool sameHost, bool sameScene, bool ownedZone,
            bool ownsHandle, bool appropriatePhase, bool transitioning, bool loadingScene)
        {
            return enabled && server && sameHost && sameScene && ownedZone && ownsHandle &&
                   appropriatePhase && !transitioning && !loadingScene;
        }

        public static bool CanRecoverProgression(
            bool ownedTarget, bool initiallyReady, bool home, bool stillInteractable)
        {
            return ownedTarget && initiallyReady && (home || stillInteractable);
        }

        /// <summary>
        /// Returns null for a delay that is zero, negative or non-finite, so there is no text to
        /// show. Otherwise it formats one decimal in the current culture; for example, 2.46 becomes
        /// "2.5", or "2,5" in cultures that use a decimal comma.
        /// </summary>
        public static string IdleCountdownText(float delay)
        {
            if (float.IsNaN(delay) || float.IsInfinity(delay) || delay <= 0f) return null;
            return delay.ToString("0.0", CultureInfo.CurrentCulture);
        }
    }

    internal sealed class RoundTravelCountdownGuard : System.Collections.IEnumerator, IDisposable
    {
        private readonly System.Collections.IEnumerator native;
        private readonly Func<bool> ready;
        private readonly Action cancel;
        private readonly Action<Exception> failed;
        private bool started, stopped, pendingStop, disposed;
        private Exception pendingError;
        private object current;

        public RoundTravelCountdownGuard( System.Collections.IEnumerator source, Func<bool> canDepart,
                                          Action cancellation, Action<Exception> failure )
        {
            native = source; ready = canDepart; cancel = cancellation; failed = failure;
        }

        public object Current { get { return current; } }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// On the first call, if readiness fails or the source throws, it yields one null step and
        /// puts off the stop until the next call, so that first call returns true. Later failures
        /// stop at once. A stop calls cancel when not ready, or failed with the exception when the
        /// source threw, and then disposes. A source that simply ends is disposed without either
        /// callback. Once stopped or disposed, the method returns false.
        /// </summary>
        public bool MoveNext()
        {
            if (stopped || disposed) return false;
            if (pendingStop) { Stop(pendingError); return false; }
            bool first = !started; started = true;
            try
            {
                if (!ready()) { if (first) { pendingStop = true; current = null; return true; } Stop(null); return false; }
                if (!native.MoveNext()) { stopped = true; Dispose(); return false; }
                current = native.Current;
                return true;
            }
            catch (Exception error)
            {
                if (first) { pendingStop = true; pendingError = error; current = null; return true; }
                Stop(error);
                return false;
            }
        }

        private void Stop(Exception error)
        {
            stopped = true;
            // The finally block disposes the source even if the cancel or failure callback throws.
            try { if (error == null) cancel(); else failed(error); }
            finally { Dispose(); }
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. An exception from disposing the source
        /// goes to the failure callback instead of being thrown.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            var resource = native as IDisposable;
            if (resource != null) { try { resource.Dispose(); } catch (Exception error) { failed(error); } }
        }
    }
}
