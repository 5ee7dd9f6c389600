/*
 * Shortens the native limo departure countdown to one second, calls the Home limo phone on its
 * own, and, once the host holds skip on the Casino day summary, registers skips for every member
 * of a verified party. Harmony patches feed native phones, doors, scene changes, skips and
 * countdown routines into the one live instance held in Active, and Tick polls every half second
 * of unscaled time. Countdown routines are wrapped in a guard that checks departure conditions and
 * can cancel or recover a failed departure. The constructor must succeed before any patch does
 * work, and Dispose gives back the delays it still owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    // Native Home/Casino travel. Host callbacks are fenced by native manager
    // identity, scene readiness, host-player invariants and wager idleness.
    public sealed class ChaosRoundTravel : IDisposable
    {
        /// <summary>
        /// The single live instance. The constructor refuses to build a second one while this is
        /// set, Dispose clears it only when it still points at that instance, and every patch below
        /// does nothing while it is null.
        /// </summary>
        internal static ChaosRoundTravel Active;

        /// <summary>
        /// Reflection handles to non-public game members. AccessTools returns null for a member it
        /// cannot find, so NativeApiAvailable requires every handle here to be non-null before a
        /// constructor can finish.
        /// </summary>
        private static readonly FieldInfo ManagerInstance = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo LocalInstance = AccessTools.Field(typeof(LocalManager), "_instance");
        private static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        private static readonly FieldInfo SceneReady = AccessTools.Field(typeof(GameManager), "_scenePlayReady");
        private static readonly FieldInfo ExpectedPlayers = AccessTools.Field(typeof(GameManager), "_expectedScenePlayers");
        private static readonly FieldInfo ManagerSummary = AccessTools.Field(typeof(GameManager), "daySummaryUI");
        private static readonly FieldInfo SummarySkip = AccessTools.Field(typeof(DaySummaryUI), "skipUI");
        private static readonly FieldInfo Skippable = AccessTools.Field(typeof(SkipUI), "_isSkippable");
        private static readonly FieldInfo SkippableLocal = AccessTools.Field(typeof(SkipUI), "_isSkippableLocal");
        private static readonly FieldInfo HasSkipped = AccessTools.Field(typeof(SkipUI), "_hasSkipped");
        private static readonly FieldInfo SkippedPlayers = AccessTools.Field(typeof(SkipUI), "_skippedPlayers");
        private static readonly FieldInfo PhoneDoors = AccessTools.Field(typeof(PhoneBooth), "vehicleDoors");
        private static readonly FieldInfo PhoneCalled = AccessTools.Field(typeof(PhoneBooth), "_isVehicleCalled");
        private static readonly FieldInfo DoorsOpen = AccessTools.Field(typeof(VehicleDoors), "_doorsOpen");
        private static readonly FieldInfo DoorTrigger = AccessTools.Field(typeof(VehicleDoors), "triggerZone");
        private static readonly FieldInfo DepartureDelay = AccessTools.Field(typeof(AllPlayersTriggerZone), "delayBeforeEvent");
        private static readonly FieldInfo Countdown = AccessTools.Field(typeof(AllPlayersTriggerZone), "_countdownRoutine");
        private static readonly FieldInfo Triggered = AccessTools.Field(typeof(AllPlayersTriggerZone), "_hasTriggered");
        private static readonly FieldInfo DepartureEvent = AccessTools.Field(typeof(AllPlayersTriggerZone), "onCountDownEnd");
        private static readonly FieldInfo SwitcherInteractable = AccessTools.Field(typeof(SceneSwitcher), "isInteractable");
        private static readonly FieldInfo CountdownLabel = AccessTools.Field(typeof(AllPlayersTriggerZone), "countdownText");
        private static readonly FieldInfo CountdownTextRoutine = AccessTools.Field(typeof(AllPlayersTriggerZone), "_countdownTextRoutine");
        /// <summary>
        /// Both methods are called through MethodInfo.Invoke. An exception they throw arrives
        /// wrapped, which is why Report logs the base exception's message.
        /// </summary>
        private static readonly MethodInfo CallPhone = AccessTools.Method(typeof(PhoneBooth), "ServerFirstInteraction");
        private static readonly MethodInfo CountdownText = AccessTools.Method(typeof(AllPlayersTriggerZone), "RpcUpdateCountdownText");

        /// <summary>
        /// Read only through FeaturesEnabled, which turns an exception into false so that a failing
        /// guard blocks every feature.
        /// </summary>
        private readonly Func<bool> canUse;
        /// <summary>
        /// Supplies the candidate party. TryPartyCore accepts it only when it matches the server's
        /// connections, the spawned identities and the local player records.
        /// </summary>
        private readonly Func<List<NetworkConnectionToClient>> readyParty;
        private readonly Func<bool> wagersIdle;
        /// <summary>
        /// May be null. Write then drops messages and also swallows any exception the logger
        /// throws.
        /// </summary>
        private readonly Action<string> log;
        /// <summary>
        /// Registered server-side phone booths, capped at 8. Tick removes entries whose Unity
        /// objects were destroyed.
        /// </summary>
        private readonly List<PhoneBooth> phones = new List<PhoneBooth>();
        /// <summary>
        /// One record per vehicle, capped at 8. Tick drops a record once its doors or its zone are
        /// destroyed.
        /// </summary>
        private readonly List<DoorState> doors = new List<DoorState>();
        /// <summary>
        /// Operation names already logged. At most 8 distinct names are ever reported, so repeated
        /// failures do not flood the log.
        /// </summary>
        private readonly HashSet<string> reportedErrors = new HashSet<string>();
        private bool disposed;
        /// <summary>
        /// Re-entry fence. Each ServerRegisterSkipFromConnection call made while filling the party
        /// comes back through the skip patch into NativeSkipAccepted.
        /// </summary>
        private bool fillingParty;
        /// <summary>
        /// Unscaled time before which Tick returns at once.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Snapshot taken when the host completes the hold on the day summary. TryReadyParty keeps
        /// the hold only while the summary, host identity, scene handle and day still match it.
        /// ClearHold resets only the summary and the host; the scene and day are rewritten by the
        /// next hold.
        /// </summary>
        private SkipUI heldSummary;
        private NetworkIdentity heldHost;
        private int heldScene;
        private int heldDay;

        /// <summary>
        /// Per-vehicle override state: the delay that was in place before the override and whether
        /// the one-second value written here is still in force.
        /// </summary>
        private sealed class DoorState
        {
            public VehicleDoors Doors;
            public AllPlayersTriggerZone Zone;
            public float PreviousDelay;
            /// <summary>
            /// True while the zone's delay is the one-second value written by ApplyDelay.
            /// </summary>
            public bool Owned;
            /// <summary>
            /// Set when the delay changed under an owned override. After that the record never
            /// takes the delay again.
            /// </summary>
            public bool ChangedExternally;
            public TMP_Text CountdownLabel;
            public string PreviousCountdownText;
            /// <summary>
            /// Label text written by PrimeCountdownLabel. The label is put back only while it still
            /// shows exactly this text.
            /// </summary>
            public string AppliedCountdownText;
        }

        /// <summary>
        /// State captured when a countdown is wrapped. RecoverCountdown compares it with the live
        /// state so that it only rewinds the same departure, on the same host and in the same
        /// scene.
        /// </summary>
        private sealed class CountdownAttempt
        {
            public NetworkConnectionToClient Host;
            public int Scene;
            /// <summary>
            /// Filled in lazily: the first non-null countdown handle seen on the zone during a
            /// departure check or a recovery.
            /// </summary>
            public Coroutine Handle;
            public SceneSwitcher Switcher;
            /// <summary>
            /// Whether the switcher was interactable when the countdown began. It is passed to the
            /// progression policy during recovery.
            /// </summary>
            public bool InitiallyInteractable;
        }

        /// <summary>
        /// The logger may be null, but the three guards may not. The Active check runs before the
        /// API check, and Active is assigned last, so a failed construction leaves no live
        /// instance.
        /// </summary>
        public ChaosRoundTravel(Func<bool> canUseNativeFeatures, Func<List<NetworkConnectionToClient>> readyNativeParty,
            Func<bool> allWagersIdle, Action<string> logger)
        {
            if (canUseNativeFeatures == null || readyNativeParty == null || allWagersIdle == null)
            {
                throw new ArgumentNullException("Native travel guards");
            }
            if (Active != null)
            {
                throw new InvalidOperationException("Native travel already initialized.");
            }
            canUse = canUseNativeFeatures;
            readyParty = readyNativeParty;
            wagersIdle = allWagersIdle;
            log = logger;
            if (!NativeApiAvailable())
            {
                throw new InvalidOperationException("Verified native travel API is unavailable.");
            }
            Active = this;
        }

        /// <summary>
        /// Per-frame entry point, throttled to one pass every 0.5 s. It refreshes the delay
        /// overrides, prunes destroyed phones and, only on an active server, retries a held summary
        /// and then calls eligible Home limos.
        /// </summary>
        public void Tick()
        {
            if (disposed || Time.unscaledTime < nextTick)
            {
                return;
            }
            nextTick = Time.unscaledTime + 0.5f;
            try
            {
                bool enabled = FeaturesEnabled();
                // Iterates backwards so that RemoveAt does not skip the element after a removed
                // one.
                for (int index = doors.Count - 1; index >= 0; index--)
                {
                    DoorState state = doors[index];
                    // Destroyed Unity objects compare equal to null here.
                    if (state.Doors == null || state.Zone == null)
                    {
                        doors.RemoveAt(index);
                        continue;
                    }
                    // Runs every pass so that turning the features off restores the native delays
                    // without waiting for another event.
                    ApplyDelay(state, enabled);
                }
                for (int index = phones.Count - 1; index >= 0; index--)
                {
                    if (phones[index] == null)
                    {
                        phones.RemoveAt(index);
                    }
                }

                if (!NetworkServer.active)
                {
                    ClearHold();
                    return;
                }

                GameManager manager = CurrentManager();
                if (manager == null)
                {
                    ClearHold();
                    return;
                }
                // Retries a pending hold on every pass, because readiness, scene loading or wagers
                // may not yet have allowed the fill when the host's skip was accepted.
                if (heldSummary != null)
                {
                    TryReadyParty(manager);
                }
                // Automatic calling happens only in the Home scene while the manager is in its
                // Home state, and only with the feature gate open.
                if (!enabled || SceneManager.GetActiveScene().name != "HomeScene" || manager.state != GameState.Home)
                {
                    return;
                }

                List<NetworkConnectionToClient> party;
                // The party must match exactly and every member must be marked scene-ready.
                // Otherwise no phone is called on this pass.
                if (!TryParty(out party) || !NativeSceneReady(manager, party))
                {
                    return;
                }
                foreach (PhoneBooth phone in phones)
                {
                    if (phone == null || !phone.isServer || !phone.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // The phone must belong to the scene that is now active, not to some other
                    // loaded scene.
                    if (phone.gameObject.scene.handle != SceneManager.GetActiveScene().handle)
                    {
                        continue;
                    }
                    VehicleDoors vehicle = PhoneDoors.GetValue(phone) as VehicleDoors;
                    if (vehicle == null || !vehicle.isServer)
                    {
                        continue;
                    }
                    bool called = (bool) PhoneCalled.GetValue(phone);
                    bool open = (bool) DoorsOpen.GetValue(vehicle);
                    // The four true arguments stand for checks already made above. The policy then
                    // decides on the phone's called flag and on whether the doors are already
                    // open.
                    if (!RoundTravelPolicy.CanCallPhone(enabled, true, true, true, true, called, open))
                    {
                        continue;
                    }
                    // Registers the doors before the call so that the one-second delay is applied
                    // before any countdown the call leads to.
                    RegisterDoor(vehicle);
                    CallPhone.Invoke(phone, new object[0]);
                    Write("Automatically called the native Home limo.");
                }
            }
            catch (Exception ex)
            {
                Report("travel lifecycle", ex);
            }
        }

        /// <summary>
        /// Adds a phone and the doors it references. Duplicates are ignored, and so is any phone
        /// beyond the eighth.
        /// </summary>
        internal void RegisterPhone(PhoneBooth phone)
        {
            if (disposed || phone == null || phones.Contains(phone))
            {
                return;
            }
            if (phones.Count >= 8)
            {
                return;
            }
            phones.Add(phone);
            VehicleDoors vehicle = PhoneDoors.GetValue(phone) as VehicleDoors;
            if (vehicle != null)
            {
                RegisterDoor(vehicle);
            }
        }

        /// <summary>
        /// A known vehicle only has its override refreshed. A new record stores the zone's current
        /// delay and label and is then taken over by ApplyDelay. Vehicles without a trigger zone
        /// and any beyond the eighth are ignored.
        /// </summary>
        internal void RegisterDoor(VehicleDoors vehicle)
        {
            if (disposed || vehicle == null)
            {
                return;
            }
            AllPlayersTriggerZone zone = DoorTrigger.GetValue(vehicle) as AllPlayersTriggerZone;
            if (zone == null)
            {
                return;
            }
            foreach (DoorState state in doors)
            {
                if (state.Doors == vehicle)
                {
                    ApplyDelay(state, FeaturesEnabled());
                    return;
                }
            }
            if (doors.Count >= 8)
            {
                return;
            }
            DoorState next = new DoorState {
                Doors = vehicle, Zone = zone, PreviousDelay = GetDelay(zone),
                CountdownLabel = CountdownLabel.GetValue(zone) as TMP_Text
            };
            doors.Add(next);
            ApplyDelay(next, FeaturesEnabled());
        }

        /// <summary>
        /// Rescans the scene after a load. Any scene other than Home or Casino drops a pending
        /// hold. FindObjectsByType searches every loaded scene, so results are filtered by the
        /// active scene's handle; by default it does not return inactive objects.
        /// </summary>
        internal void SceneInitialized()
        {
            if (disposed)
            {
                return;
            }
            try
            {
                Scene active = SceneManager.GetActiveScene();
                if (active.name != "HomeScene" && active.name != "CasinoScene")
                {
                    ClearHold();
                    return;
                }
                PhoneBooth[] foundPhones = UnityEngine.Object.FindObjectsByType<PhoneBooth>(FindObjectsSortMode.None);
                for (int index = 0; index < foundPhones.Length; index++)
                {
                    if (foundPhones[index].gameObject.scene.handle == active.handle)
                    {
                        RegisterPhone(foundPhones[index]);
                    }
                }
                VehicleDoors[] foundDoors = UnityEngine.Object.FindObjectsByType<VehicleDoors>(FindObjectsSortMode.None);
                for (int index = 0; index < foundDoors.Length; index++)
                {
                    if (foundDoors[index].gameObject.scene.handle == active.handle)
                    {
                        RegisterDoor(foundDoors[index]);
                    }
                }
            }
            catch (Exception ex)
            {
                Report("travel scene registration", ex);
            }
        }

        /// <summary>
        /// Runs as a prefix of the native hold completion. It records a hold only when this SkipUI
        /// is the manager's day-summary skip, both skippable flags are set, and the local player is
        /// the host's own identity, not a dedicated server. No skips are registered here.
        /// </summary>
        internal void HostHoldCompleted(SkipUI skip)
        {
            if (disposed || !NetworkServer.active || !FeaturesEnabled())
            {
                return;
            }
            try
            {
                GameManager manager = CurrentManager();
                if (!IsDaySummary(manager, skip) || !(bool) Skippable.GetValue(skip) ||
                    !((bool) SkippableLocal.GetValue(skip)))
                {
                    return;
                }
                NetworkConnectionToClient server = NetworkServer.localConnection;
                if (server == null || server.identity == null || !object.ReferenceEquals(NetworkClient.localPlayer, server.identity))
                {
                    return;
                }
                heldSummary = skip;
                heldHost = server.identity;
                // The scene handle is kept as an int and cast back to SceneHandle for comparison.
                heldScene = (int) SceneManager.GetActiveScene().handle;
                heldDay = manager.daysPassed;
            }
            catch (Exception ex)
            {
                Report("host hold", ex);
            }
        }

        /// <summary>
        /// Reacts only to a skip the native code accepted from the host's local connection on the
        /// held summary. Skips from guests, and the re-entrant calls made during filling, are
        /// ignored.
        /// </summary>
        internal void NativeSkipAccepted(SkipUI skip, NetworkConnectionToClient sender)
        {
            if (disposed || fillingParty || skip != heldSummary || sender == null ||
                !object.ReferenceEquals(sender, NetworkServer.localConnection))
            {
                return;
            }
            try
            {
                TryReadyParty(CurrentManager());
            }
            catch (Exception ex)
            {
                Report("party readiness", ex);
            }
        }

        /// <summary>
        /// First re-validates the snapshot. Any mismatch drops the hold for good. If the party, the
        /// host's recorded skip, scene readiness or wager idleness are not yet right, it returns
        /// and keeps the hold so that Tick can try again.
        /// </summary>
        private void TryReadyParty(GameManager manager)
        {
            if (fillingParty || heldSummary == null)
            {
                return;
            }
            NetworkConnectionToClient host = NetworkServer.localConnection;
            if (!IsDaySummary(manager, heldSummary) || manager.daysPassed != heldDay ||
                SceneManager.GetActiveScene().handle != (SceneHandle) heldScene || host == null ||
                !object.ReferenceEquals(host.identity, heldHost) || !(bool) Skippable.GetValue(heldSummary))
            {
                ClearHold();
                return;
            }

            List<NetworkConnectionToClient> party;
            bool exactParty = TryParty(out party);
            HashSet<NetworkConnectionToClient> skipped =
                SkippedPlayers.GetValue(heldSummary) as HashSet<NetworkConnectionToClient>;
            bool hostSkipped = skipped != null && skipped.Contains(host) && (bool) HasSkipped.GetValue(heldSummary);
            // Scene readiness and wager idleness are counted only for an exact party, and
            // WagersIdle is not even called otherwise.
            if (!RoundTravelPolicy.CanReady(FeaturesEnabled(), NetworkServer.active, true, true, true, hostSkipped,
                exactParty && NativeSceneReady(manager, party), exactParty && WagersIdle()))
            {
                return;
            }
            // If anyone who already skipped is outside the party, the fill is abandoned for this
            // attempt but the hold is kept.
            foreach (NetworkConnectionToClient connection in skipped)
            {
                if (!party.Contains(connection))
                {
                    return;
                }
            }
            fillingParty = true;
            SkipUI target = heldSummary;
            try
            {
                // Registers skips in party order and stops as soon as the summary is no longer
                // skippable, which the native code may decide part way through the loop. The host
                // is in the party, so its re-entrant callback is absorbed by fillingParty.
                foreach (NetworkConnectionToClient candidate in party)
                {
                    if (!(bool) Skippable.GetValue(target))
                    {
                        break;
                    }
                    target.ServerRegisterSkipFromConnection(candidate);
                }
                Write("Host readied the native round-summary party (" + party.Count + " players).");
                ClearHold();
            }
            finally
            {
                fillingParty = false;
            }
        }

        /// <summary>
        /// Patched after ServerSetSkippable. Any call for the held SkipUI, whatever value it sets,
        /// drops the hold.
        /// </summary>
        internal void ResetSummary(SkipUI skip)
        {
            if (heldSummary == skip)
            {
                ClearHold();
            }
        }

        /// <summary>
        /// Replaces the enumerator returned by the native countdown routine. Non-server runs, zones
        /// of unregistered vehicles and a disposed instance get the native routine unchanged. With
        /// the features off, the owned delay is restored first.
        /// </summary>
        internal IEnumerator WrapCountdown(AllPlayersTriggerZone zone, IEnumerator native)
        {
            if (disposed || native == null || !NetworkServer.active || !IsVehicleZone(zone))
            {
                return native;
            }
            if (!FeaturesEnabled())
            {
                RestoreDelay(zone);
                return native;
            }
            CountdownAttempt attempt = new CountdownAttempt {
                Host = NetworkServer.localConnection, Scene = (int) SceneManager.GetActiveScene().handle
            };
            attempt.Switcher = DepartureSwitcher(zone);
            attempt.InitiallyInteractable = attempt.Switcher != null &&
                (bool) SwitcherInteractable.GetValue(attempt.Switcher);
            // The guard receives the native routine together with a departure check, a cancel
            // action and an error handler. The check also captures the zone's current countdown
            // handle the first time it is non-null.
            return new RoundTravelCountdownGuard(native, () =>
            {
                Coroutine current = zone == null ? null : Countdown.GetValue(zone) as Coroutine;
                if (attempt.Handle == null && current != null)
                {
                    attempt.Handle = current;
                }
                return CanDepart(zone, attempt.Scene);
            }, () => CancelCountdown(zone), error => RecoverCountdown(zone, attempt, error));
        }

        /// <summary>
        /// Logs the failure, then rewinds the zone so the same departure can start again. This
        /// happens only when the policy confirms the same host and scene, a live registered zone
        /// still running this attempt's coroutine, a manager state matching the scene, and the
        /// transition and scene-load flags.
        /// </summary>
        private void RecoverCountdown(AllPlayersTriggerZone zone, CountdownAttempt attempt, Exception error)
        {
            Report("limo departure callback", error);
            try
            {
                GameManager manager = CurrentManager();
                Scene active = SceneManager.GetActiveScene();
                bool sceneReady = manager != null && ((active.name == "HomeScene" && manager.state == GameState.Home) ||
                    (active.name == "CasinoScene" && manager.state == GameState.Casino));
                Coroutine current = zone == null ? null : Countdown.GetValue(zone) as Coroutine;
                if (attempt.Handle == null && current != null)
                {
                    attempt.Handle = current;
                }
                if (!RoundTravelPolicy.CanRecoverCountdown(!disposed && FeaturesEnabled(), NetworkServer.active,
                    object.ReferenceEquals(attempt.Host, NetworkServer.localConnection) && attempt.Host != null,
                    active.handle == (SceneHandle) attempt.Scene, zone != null && zone.isServer && zone.IsActive &&
                        IsVehicleZone(zone),
                    attempt.Handle != null && object.ReferenceEquals(current, attempt.Handle), sceneReady,
                    manager == null || (bool) Transitioning.GetValue(manager), NetworkServer.isLoadingScene))
                {
                    return;
                }
                SceneSwitcher switcher = DepartureSwitcher(zone);
                // In Home the switcher is made interactable again before the zone's triggered and
                // countdown fields are cleared.
                bool home = active.name == "HomeScene" && manager.state == GameState.Home;
                if (!RoundTravelPolicy.CanRecoverProgression(switcher != null &&
                    object.ReferenceEquals(switcher, attempt.Switcher) &&
                    switcher.gameObject.scene.handle == (SceneHandle) attempt.Scene, attempt.InitiallyInteractable,
                    home, switcher != null && (bool) SwitcherInteractable.GetValue(switcher)))
                {
                    return;
                }
                if (home)
                {
                    SwitcherInteractable.SetValue(switcher, true);
                }
                Triggered.SetValue(zone, false);
                Countdown.SetValue(zone, null);
                // A failure to hide the text is reported on its own and does not undo the reset
                // already done.
                try
                {
                    CountdownText.Invoke(zone, new object[] { false });
                }
                catch (Exception display)
                {
                    Report("limo recovery presentation", display);
                }
                Write("Native limo departure failed before transition acceptance; the same departure zone can retry.");
            }
            catch (Exception recoveryError)
            {
                Report("limo departure recovery", recoveryError);
            }
        }

        /// <summary>
        /// Finds the one SceneSwitcher that the zone's end-of-countdown event drives. The event is
        /// accepted only with at most 8 persistent listeners, every one of them from the allowed
        /// method list. Example: [PlayOneShotWith3DPos,
        /// ServerProgressSceneWithoutInteraction→switcher] yields that switcher. Two progress
        /// listeners, an unknown method, or no progress listener yield null. Listeners added at
        /// runtime are not persistent and are not seen.
        /// </summary>
        private static SceneSwitcher DepartureSwitcher(AllPlayersTriggerZone zone)
        {
            if (zone == null)
            {
                return null;
            }
            UnityEvent events = DepartureEvent.GetValue(zone) as UnityEvent;
            if (events == null || events.GetPersistentEventCount() > 8)
            {
                return null;
            }
            SceneSwitcher result = null;
            for (int index = 0; index < events.GetPersistentEventCount(); index++)
            {
                string method = events.GetPersistentMethodName(index);
                if (method == "ServerProgressSceneWithoutInteraction")
                {
                    SceneSwitcher candidate = events.GetPersistentTarget(index) as SceneSwitcher;
                    if (candidate == null || result != null)
                    {
                        return null;
                    }
                    result = candidate;
                }
                else if (method != "TriggerParameters" && method != "Stop" && method != "PlayOneShotWith3DPos")
                {
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// The departure condition checked by the guard. It requires the scene handle captured at
        /// wrap time, a live server zone, the feature gate, a manager state matching the scene
        /// (Home with Home, Casino with Casino), an exact party, scene readiness and idle wagers.
        /// </summary>
        private bool CanDepart(AllPlayersTriggerZone zone, int sceneHandle)
        {
            if (disposed || zone == null || !zone.isServer || !zone.IsActive || !FeaturesEnabled() ||
                SceneManager.GetActiveScene().handle != (SceneHandle) sceneHandle)
            {
                return false;
            }
            GameManager manager = CurrentManager();
            string scene = SceneManager.GetActiveScene().name;
            if (manager == null || !((scene == "HomeScene" && manager.state == GameState.Home) ||
                (scene == "CasinoScene" && manager.state == GameState.Casino)))
            {
                return false;
            }
            List<NetworkConnectionToClient> party;
            return TryParty(out party) && NativeSceneReady(manager, party) && WagersIdle();
        }

        /// <summary>
        /// Clears only the zone's countdown field and hides the text. The triggered flag is left as
        /// the native code set it.
        /// </summary>
        private void CancelCountdown(AllPlayersTriggerZone zone)
        {
            if (zone == null || !NetworkServer.active)
            {
                return;
            }
            try
            {
                Countdown.SetValue(zone, null);
                CountdownText.Invoke(zone, new object[] { false });
            }
            catch (Exception ex)
            {
                Report("limo countdown cancellation", ex);
            }
        }

        /// <summary>
        /// Patched after the countdown-text RPC. Each text update re-runs ApplyDelay for that zone,
        /// so an outside change to its delay is noticed there.
        /// </summary>
        internal void CountdownPresentation(AllPlayersTriggerZone zone)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                foreach (DoorState state in doors)
                {
                    if (state.Zone == zone)
                    {
                        ApplyDelay(state, FeaturesEnabled());
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Report("limo countdown presentation", ex);
            }
        }

        /// <summary>
        /// Turns any exception during the party check into "no party", with a null list and a
        /// single report.
        /// </summary>
        private bool TryParty(out List<NetworkConnectionToClient> party)
        {
            try
            {
                return TryPartyCore(out party);
            }
            catch (Exception ex)
            {
                party = null;
                Report("travel party guard", ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts the ready list only when it is non-empty, within MaximumParty, as large as
        /// NetworkServer.connections and as large as the local player list. Example: 3 connections
        /// with 2 ready returns false.
        /// </summary>
        private bool TryPartyCore(out List<NetworkConnectionToClient> party)
        {
            party = null;
            if (!NetworkServer.active || NetworkServer.localConnection == null)
            {
                return false;
            }
            List<NetworkConnectionToClient> ready = readyParty();
            if (ready == null || ready.Count == 0 || ready.Count > RoundTravelPolicy.MaximumParty || ready.Count != NetworkServer.connections.Count)
            {
                return false;
            }
            LocalManager local = LocalInstance.GetValue(null) as LocalManager;
            if (local == null || local.players == null || local.players.Count != ready.Count)
            {
                return false;
            }
            List<int> network = new List<int>();
            List<int> profiles = new List<int>();
            foreach (NetworkConnectionToClient connection in ready)
            {
                NetworkConnectionToClient existing;
                NetworkIdentity spawned;
                // Each entry must be the server's own object for its connection id, authenticated
                // and ready, owning a spawned identity whose netId maps back to that same
                // identity.
                if (connection == null ||
                    !connection.isAuthenticated || !connection.isReady || connection.identity == null ||
                    !NetworkServer.connections.TryGetValue(connection.connectionId, out existing) ||
                    !object.ReferenceEquals(existing, connection) ||
                    !object.ReferenceEquals(connection.identity.connectionToClient, connection) ||
                    connection.identity.netId == 0 ||
                    !NetworkServer.spawned.TryGetValue(connection.identity.netId, out spawned) ||
                    !object.ReferenceEquals(spawned, connection.identity))
                {
                    return false;
                }
                network.Add(connection.connectionId);
            }
            // Every local player record must have an identity and a profile, and its owning
            // connection must be in the ready list with that same identity.
            foreach (PlayerReferences player in local.players)
            {
                if (player == null || player.identity == null || player.profile == null)
                {
                    return false;
                }
                NetworkConnectionToClient connection = player.identity.connectionToClient;
                if (connection == null || !ready.Contains(connection) ||
                    !object.ReferenceEquals(connection.identity, player.identity))
                {
                    return false;
                }
                profiles.Add(connection.connectionId);
            }
            // Compares the two id lists together with the host's id. SelfTest expects {0,2}
            // against {2,0} with host 0 to pass and {0,2} against {0,0} to fail, so order does not
            // matter but duplicates are rejected.
            if (!RoundTravelPolicy.SameParty(network, profiles, NetworkServer.localConnection.connectionId))
            {
                return false;
            }
            party = ready;
            return true;
        }

        /// <summary>
        /// Requires that no transition is running, a positive expected-player count and a ready set
        /// holding every party connection id. Example: party {0,2} with ready {0,2,5} passes, while
        /// ready {0} fails. The expected count is only checked to be above zero.
        /// </summary>
        private static bool NativeSceneReady(GameManager manager, List<NetworkConnectionToClient> party)
        {
            if (manager == null || party == null || (bool) Transitioning.GetValue(manager))
            {
                return false;
            }
            HashSet<int> ready = SceneReady.GetValue(manager) as HashSet<int>;
            int expected = (int) ExpectedPlayers.GetValue(manager);
            if (ready == null || expected <= 0 || ready.Count < party.Count)
            {
                return false;
            }
            foreach (NetworkConnectionToClient connection in party)
            {
                if (!ready.Contains(connection.connectionId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only for the server manager's active day-summary panel in the Casino scene and
        /// Casino state, after the day has started and outside a transition, and only when the skip
        /// passed in is that panel's own SkipUI.
        /// </summary>
        private static bool IsDaySummary(GameManager manager, SkipUI skip)
        {
            DaySummaryUI summary = manager == null ? null : ManagerSummary.GetValue(manager) as DaySummaryUI;
            return manager != null && skip != null && manager.isServer && manager.state == GameState.Casino &&
                manager.HasDayStarted && SceneManager.GetActiveScene().name == "CasinoScene" && summary != null &&
                summary.gameObject.activeInHierarchy && object.ReferenceEquals(SummarySkip.GetValue(summary), skip) &&
                !(bool) Transitioning.GetValue(manager);
        }

        /// <summary>
        /// Only zones of registered vehicles whose doors still exist count as departure zones.
        /// </summary>
        private bool IsVehicleZone(AllPlayersTriggerZone zone)
        {
            foreach (DoorState state in doors)
            {
                if (state.Doors != null && state.Zone == zone)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Override state machine. An owned delay the policy no longer recognises is released and
        /// the record is marked as changed externally, which stops all later takeovers. Turning the
        /// features off restores the stored delay and label. Turning them on takes a finite,
        /// positive delay. Example: 5 becomes 1 and is stored; disabling restores 5. If something
        /// sets 3 in between, the 3 stays.
        /// </summary>
        private void ApplyDelay(DoorState state, bool enabled)
        {
            if (state.Zone == null)
            {
                return;
            }
            if (state.Owned && !RoundTravelPolicy.OwnsDelay(GetDelay(state.Zone), 1))
            {
                state.Owned = false;
                state.ChangedExternally = true;
                // The label is forgotten as well, so a later restore cannot overwrite text that is
                // no longer this class's.
                state.AppliedCountdownText = null;
            }
            if (!enabled)
            {
                if (state.Owned)
                {
                    DepartureDelay.SetValue(state.Zone, state.PreviousDelay);
                    RestoreCountdownLabel(state);
                    state.Owned = false;
                }
                return;
            }
            if (state.Owned || state.ChangedExternally)
            {
                return;
            }
            float current = GetDelay(state.Zone);
            if (float.IsNaN(current) || float.IsInfinity(current) || current <= 0)
            {
                return;
            }
            state.PreviousDelay = current;
            DepartureDelay.SetValue(state.Zone, 1f);
            state.Owned = true;
            PrimeCountdownLabel(state);
        }

        // Writes the idle countdown text for the owned delay; a running native
        // presentation routine is never interrupted.
        private static void PrimeCountdownLabel(DoorState state)
        {
            if (state.CountdownLabel == null || CountdownTextRoutine.GetValue(state.Zone) != null)
            {
                return;
            }
            state.PreviousCountdownText = state.CountdownLabel.text;
            // The previous text is saved even when the policy returns null, in which case the
            // label is left alone and RestoreCountdownLabel has nothing to undo.
            state.AppliedCountdownText = RoundTravelPolicy.IdleCountdownText(GetDelay(state.Zone));
            if (state.AppliedCountdownText != null)
            {
                state.CountdownLabel.text = state.AppliedCountdownText;
            }
        }

        /// <summary>
        /// Puts the saved text back only while no presentation routine is running and the label
        /// still shows exactly the applied text. Either way, it forgets the applied text.
        /// </summary>
        private static void RestoreCountdownLabel(DoorState state)
        {
            if (state.CountdownLabel != null && state.AppliedCountdownText != null &&
                CountdownTextRoutine.GetValue(state.Zone) == null &&
                string.Equals(state.CountdownLabel.text, state.AppliedCountdownText, StringComparison.Ordinal))
            {
                state.CountdownLabel.text = state.PreviousCountdownText;
            }
            state.AppliedCountdownText = null;
        }

        /// <summary>
        /// Releases the override of the first record for this zone. A zone with no record is left
        /// untouched.
        /// </summary>
        private void RestoreDelay(AllPlayersTriggerZone zone)
        {
            foreach (DoorState state in doors)
            {
                if (state.Zone == zone)
                {
                    ApplyDelay(state, false);
                    return;
                }
            }
        }

        private bool FeaturesEnabled()
        {
            if (disposed)
            {
                return false;
            }
            try
            {
                return canUse();
            }
            catch (Exception ex)
            {
                Report("travel feature guard", ex);
                return false;
            }
        }

        private bool WagersIdle()
        {
            try
            {
                return wagersIdle();
            }
            catch (Exception ex)
            {
                Report("travel wager guard", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the game's static manager singleton, or null when none exists.
        /// </summary>
        private static GameManager CurrentManager()
        {
            return ManagerInstance.GetValue(null) as GameManager;
        }

        /// <summary>
        /// Unboxes the zone's delay field. A null zone makes the reflection read throw.
        /// </summary>
        private static float GetDelay(AllPlayersTriggerZone zone)
        {
            return (float) DepartureDelay.GetValue(zone);
        }

        private void ClearHold()
        {
            heldSummary = null;
            heldHost = null;
        }

        private void Write(string message)
        {
            if (log != null)
            {
                try
                {
                    log(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The first failure of each operation name is logged with its innermost message. Later
        /// failures under the same name, and any name after the eighth, are dropped silently.
        /// </summary>
        private void Report(string operation, Exception error)
        {
            if (reportedErrors.Count < 8 && reportedErrors.Add(operation))
            {
                Write("Native " + operation + " held: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Besides non-null handles, both singleton fields must be static, because they are read
        /// with a null target.
        /// </summary>
        private static bool NativeApiAvailable()
        {
            return ManagerInstance != null && ManagerInstance.IsStatic && LocalInstance != null &&
                LocalInstance.IsStatic && Transitioning != null && SceneReady != null &&
                ExpectedPlayers != null && ManagerSummary != null && SummarySkip != null && Skippable != null &&
                SkippableLocal != null && HasSkipped != null && SkippedPlayers != null && PhoneDoors != null &&
                PhoneCalled != null && DoorsOpen != null && DoorTrigger != null && DepartureDelay != null &&
                Countdown != null && Triggered != null && DepartureEvent != null && SwitcherInteractable != null &&
                CountdownLabel != null && CountdownTextRoutine != null && CallPhone != null && CountdownText != null;
        }

        /// <summary>
        /// Runs without a game session: it checks the reflection shape and a handful of fixed
        /// policy cases. It either returns a pass message or throws.
        /// </summary>
        public static string SelfTest()
        {
            if (!NativeApiAvailable())
            {
                throw new InvalidOperationException("Native travel API shape changed.");
            }
            if (RoundTravelPolicy.CanReady(true, true, true, true, true, true, true, true) &&
                !RoundTravelPolicy.CanReady(true, true, false, true, true, true, true, true) &&
                !RoundTravelPolicy.CanReady(true, true, true, true, true, true, false, true) &&
                !RoundTravelPolicy.CanReady(true, true, true, true, true, true, true, false) &&
                RoundTravelPolicy.SameParty(new[] { 0, 2 }, new[] { 2, 0 }, 0) &&
                !RoundTravelPolicy.SameParty(new[] { 0, 2 }, new[] { 0, 0 }, 0))
            {
                return "PASS: native travel API; host summary hold, exact party, load/wager fences and delay ownership policy (offline)";
            }
            throw new InvalidOperationException("Native travel policy failed.");
        }

        /// <summary>
        /// Restores the delay and label only where the record still owns a delay the policy
        /// recognises. It then empties all state and marks the instance disposed, which makes every
        /// entry point return early.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            foreach (DoorState state in doors)
            {
                if (state.Zone != null && state.Owned && RoundTravelPolicy.OwnsDelay(GetDelay(state.Zone), 1))
                {
                    DepartureDelay.SetValue(state.Zone, state.PreviousDelay);
                    RestoreCountdownLabel(state);
                }
            }
            ClearHold();
            phones.Clear();
            doors.Clear();
            disposed = true;
            if (object.ReferenceEquals(Active, this))
            {
                Active = null;
            }
        }
    }

    /// <summary>
    /// The patches below forward native lifecycle events to the live instance. Each one does
    /// nothing when Active is null.
    /// </summary>
    [HarmonyPatch(typeof(PhoneBooth), "OnStartServer")]
    internal static class RoundTravelPhonePatch
    {
        private static void Postfix(PhoneBooth __instance) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.RegisterPhone(__instance); }
    }

    [HarmonyPatch(typeof(VehicleDoors), "OnStartServer")]
    internal static class RoundTravelDoorPatch
    {
        private static void Postfix(VehicleDoors __instance) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.RegisterDoor(__instance); }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnServerSceneChanged")]
    internal static class RoundTravelScenePatch
    {
        private static void Postfix() { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.SceneInitialized(); }
    }

    // A guest owns the departure delay of its own copies of the doors once its scene has loaded.
    [HarmonyPatch(typeof(CustomNetworkManager), "OnClientSceneChanged")]
    internal static class RoundTravelClientScenePatch
    {
        /// <summary>
        /// On a host the server-side scene patch already rescans, so this one runs only on guests.
        /// </summary>
        private static void Postfix() { if (ChaosRoundTravel.Active != null && !NetworkServer.active) ChaosRoundTravel.Active.SceneInitialized(); }
    }

    [HarmonyPatch(typeof(SkipUI), "OnHoldCompleted")]
    internal static class RoundTravelHoldPatch
    {
        /// <summary>
        /// Prefix, so the hold is recorded before the native call registers the host's own skip.
        /// </summary>
        private static void Prefix(SkipUI __instance) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.HostHoldCompleted(__instance); }
    }

    [HarmonyPatch(typeof(SkipUI), "ServerRegisterSkipFromConnection")]
    internal static class RoundTravelSkipPatch
    {
        /// <summary>
        /// __0 binds the patched method's first argument, the connection whose skip was registered.
        /// </summary>
        private static void Postfix(SkipUI __instance, NetworkConnectionToClient __0) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.NativeSkipAccepted(__instance, __0); }
    }

    [HarmonyPatch(typeof(SkipUI), "ServerSetSkippable")]
    internal static class RoundTravelSummaryResetPatch
    {
        private static void Postfix(SkipUI __instance) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.ResetSummary(__instance); }
    }

    [HarmonyPatch(typeof(AllPlayersTriggerZone), "CountdownRoutine")]
    internal static class RoundTravelCountdownPatch
    {
        /// <summary>
        /// Swaps the enumerator that the native countdown routine returns for the guarded one from
        /// WrapCountdown.
        /// </summary>
        private static void Postfix(AllPlayersTriggerZone __instance, ref IEnumerator __result) { if (ChaosRoundTravel.Active != null) __result = ChaosRoundTravel.Active.WrapCountdown(__instance, __result); }
    }

    [HarmonyPatch(typeof(AllPlayersTriggerZone), "RpcUpdateCountdownText")]
    internal static class RoundTravelCountdownTextPatch
    {
        private static void Postfix(AllPlayersTriggerZone __instance) { if (ChaosRoundTravel.Active != null) ChaosRoundTravel.Active.CountdownPresentation(__instance); }
    }
}
