/*
 * Runs one server-side gun stand that players buy from in the Home scene. The constructor finds
 * the catalog gun, builds an inactive, scene-independent template object and registers it with
 * Mirror under a fixed asset ID. Tick, throttled to every half second, checks scene, party and
 * game state and then spawns one instance beside the ItemShop checkout, or destroys it when any
 * check fails. An interaction routed into Purchase re-checks sender, actor, range, rate and line
 * of sight. Grant then adds the gun to the shared item list and charges one ticket, undoing
 * whichever step completed if the other fails. The static Active field allows a single live
 * instance, and Dispose removes the stand, the prefab registration and the template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosNight
{
    public sealed class ChaosGunShop : IDisposable
    {
        /// <summary>
        /// Mirror asset ID for the template; EnsureRegistered returns false when another prefab or
        /// a custom spawn handler already occupies it.
        /// </summary>
        public const uint VendorAssetId = 1129203539u;
        /// <summary>
        /// Set only at the end of a constructor that did not throw, and cleared by Dispose; while
        /// it is non-null a second construction throws.
        /// </summary>
        internal static ChaosGunShop Active;

        /// <summary>
        /// canUse gates placement and purchases; canGuardNativeItems gates Casino pruning and falls
        /// back to canUse when no separate guard is given.
        /// </summary>
        private readonly Func<bool> canUse, canGuardNativeItems;
        private readonly Func<List<NetworkConnectionToClient>> readyParty;
        /// <summary>
        /// Called with true just before the ticket charge and with false once the charge step ends,
        /// on both success and failure paths.
        /// </summary>
        private readonly Action<bool> merchantScope;
        /// <summary>
        /// compensated runs only after an exact one-ticket refund; purchased runs only after a
        /// confirmed charge, and its exceptions are reported without rolling back.
        /// </summary>
        private readonly Action compensated;
        private readonly Action<PlayerProfile> purchased;
        private readonly Action<string> log;
        /// <summary>
        /// Operation names already reported; Report logs each name once and stops logging after
        /// eight distinct names.
        /// </summary>
        private readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// Per-connection purchase rate state keyed by connectionId; the stored Connection
        /// reference detects an id reused by a different connection.
        /// </summary>
        private readonly Dictionary<int, Attempt> attempts = new Dictionary<int, Attempt>();
        /// <summary>
        /// Shared buffer for LineOfSight and TryGround; a query that fills all 24 slots may be
        /// truncated, so both methods treat it as a failure.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        /// <summary>
        /// Filled by TryPlacement with one ground height and normal y per support point: index 0 is
        /// the footprint center and higher indices are its corners.
        /// </summary>
        private readonly double[] supportHeights = new double[GunShopPolicy.SupportPoints];
        private readonly double[] supportNormals = new double[GunShopPolicy.SupportPoints];
        /// <summary>
        /// Reused by IsItemShopAnchor for transform names, from the button upward, up to
        /// MaximumAnchorDepth entries.
        /// </summary>
        private readonly List<string> anchorHierarchy = new List<string>(GunShopPolicy.MaximumAnchorDepth);
        /// <summary>
        /// template is the inactive registered prefab and lives until Dispose; vendor is the single
        /// spawned copy in the current scene, or null.
        /// </summary>
        private GameObject template, vendor;
        private InteractableEventTrigger vendorInteract;
        private BoxCollider vendorCollider;
        private SpawnableSO gun;
        private MerchantBuyButton anchor;
        private Transform itemShopRoot, busAnchor, signAnchor;
        private Renderer signRenderer;
        private Collider[] busColliders;
        /// <summary>
        /// Handle of the active scene at the last server tick. The value -1 forces a full reset on
        /// the next server tick, and TryGround accepts ground only from this scene.
        /// </summary>
        private int observedScene = -1;
        /// <summary>
        /// nextTick paces Tick at 0.5 s; nextPlacement spaces failed placement attempts
        /// PlacementRetrySeconds apart.
        /// </summary>
        private float nextTick, nextPlacement;
        /// <summary>
        /// buying is true only while Grant runs and rejects re-entrant purchases.
        /// </summary>
        private bool disposed, buying;
        /// <summary>
        /// Last message passed to Hold. Repeated identical messages are logged once, and the field
        /// is cleared on spawn and on scene change.
        /// </summary>
        private string lastHold;
        /// <summary>
        /// Next is the earliest unscaled time at which this connection's next purchase attempt is
        /// considered.
        /// </summary>
        private sealed class Attempt { public NetworkConnectionToClient Connection; public float Next; }

        /// <summary>
        /// Private singleton and state fields read by reflection; NativeApiAvailable checks that
        /// all of them resolved before the constructor goes further.
        /// </summary>
        private static readonly FieldInfo ManagerInstance = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo ItemInstance = AccessTools.Field(typeof(ItemManager), "_instance");
        private static readonly FieldInfo MoneyInstance = AccessTools.Field(typeof(MoneyManager), "_instance");
        private static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        private static readonly FieldInfo SceneReady = AccessTools.Field(typeof(GameManager), "_scenePlayReady");
        private static readonly FieldInfo ExpectedPlayers = AccessTools.Field(typeof(GameManager), "_expectedScenePlayers");
        private static readonly FieldInfo InteractLocked = AccessTools.Field(typeof(PlayerInteract), "_isLocked");
        private static readonly FieldInfo SpawnHandlers = AccessTools.Field(typeof(NetworkClient), "spawnHandlers");
        private static readonly FieldInfo UnspawnHandlers = AccessTools.Field(typeof(NetworkClient), "unspawnHandlers");

        /// <summary>
        /// Overload without compensation, separate item-guard or confirmation callbacks.
        /// </summary>
        public ChaosGunShop(Func<bool> canUseNativeFeatures, Func<List<NetworkConnectionToClient>> readyNativeParty,
            Action<bool> purchaseScope, Action<string> logger)
            : this(canUseNativeFeatures, readyNativeParty, purchaseScope, logger, null, null, null) { }
        public ChaosGunShop(Func<bool> canUseNativeFeatures, Func<List<NetworkConnectionToClient>> readyNativeParty,
            Action<bool> purchaseScope, Action<string> logger, Action compensatedPurchase,
            Func<bool> nativeItemLifecycleGuard = null, Action<PlayerProfile> purchaseConfirmed = null)
        {
            // The logger may be null because Write checks it; the three guards are required.
            if (canUseNativeFeatures == null || readyNativeParty == null || purchaseScope == null)
                throw new ArgumentNullException("Native gun shop guards");
            if (Active != null) throw new InvalidOperationException("Native gun shop already initialized.");
            if (!NativeApiAvailable()) throw new InvalidOperationException("Verified native gun shop API is unavailable.");
            canUse = canUseNativeFeatures; readyParty = readyNativeParty; merchantScope = purchaseScope; log = logger;
            canGuardNativeItems = nativeItemLifecycleGuard ?? canUseNativeFeatures;
            compensated = compensatedPurchase; purchased = purchaseConfirmed;
            // FindGun runs before BuildTemplate so the stand can borrow the gun's material and
            // meshes for its preview.
            try
            {
                FindGun();
                template = BuildTemplate();
                if (!EnsureRegistered()) throw new InvalidOperationException("Gun stand prefab ID is unavailable.");
                // Assigned last, so a throw in any earlier step leaves Active null.
                Active = this;
            }
            catch
            {
                // Removes the half-built template when registration or any earlier step throws,
                // then rethrows to the caller.
                if (template != null) UnityEngine.Object.Destroy(template);
                throw;
            }
        }

        public void Tick()
        {
            // Uses unscaled time, so pacing continues while Time.timeScale is zero.
            if (disposed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            try
            {
                // Without a running server, references are dropped rather than objects destroyed,
                // and observedScene = -1 makes the next server tick perform the scene-change
                // reset.
                if (!NetworkServer.active) { vendor = null; vendorInteract = null; vendorCollider = null; attempts.Clear(); observedScene = -1; return; }
                Scene scene = SceneManager.GetActiveScene();
                // On a new scene handle the stand, rate state, anchor and cached ItemShop parts
                // are all reset; nextPlacement = 0 allows placement on this tick.
                if (observedScene != (int)scene.handle)
                {
                    DestroyVendor(); attempts.Clear(); anchor = null; ClearBusAnchors();
                    lastHold = null;
                    observedScene = (int)scene.handle; nextPlacement = 0f;
                }
                GameManager manager = ManagerInstance.GetValue(null) as GameManager;
                // Each failed gate below destroys any existing stand and logs a hold reason, which
                // Hold deduplicates.
                if (scene.name != "HomeScene") { DestroyVendor(); Hold("Gun stand is available only in the Home item shop."); return; }
                if (!FeaturesEnabled()) { DestroyVendor(); Hold("Gun stand waiting: host compatibility or game-state readiness is held."); return; }
                List<NetworkConnectionToClient> party;
                if (!TryParty(out party)) { DestroyVendor(); Hold("Gun stand waiting: all current players must be authenticated, spawned and ready."); return; }
                if (!HomeReady(manager, party)) { DestroyVendor(); Hold("Gun stand waiting: native Home loading and player scene readiness are not complete."); return; }
                // Drops rate entries for connections that are no longer in the ready party.
                PruneAttempts(party);
                // A cached checkout that became inactive, moved scenes or was unspawned
                // invalidates both the stand and the cached bus and sign.
                if (anchor != null && !IsItemShopAnchor(anchor, scene)) { DestroyVendor(); anchor = null; ClearBusAnchors(); }
                // Only one stand exists at a time, and failed placements wait for nextPlacement.
                if (vendor != null || Time.unscaledTime < nextPlacement) return;
                // Advanced before any attempt, so every failure below waits a full retry interval.
                nextPlacement = Time.unscaledTime + GunShopPolicy.PlacementRetrySeconds;
                if (!EnsureRegistered()) return;
                // Retries the catalog lookup if it found no gun at construction.
                if (gun == null) FindGun();
                if (!GunRegistered()) { Hold("Gun stand waiting: the native gun prefab is not registered yet."); return; }
                FindAnchor(scene);
                if (anchor == null) { Hold("Gun stand waiting: the native ItemShop checkout is not available yet; retrying."); return; }
                if (!CacheBusAnchors()) { Hold("Gun stand waiting: the native ItemShop bus and Misfortune sign are not available yet; retrying."); return; }
                Vector3 position; Quaternion rotation;
                if (!TryPlacement(out position, out rotation)) { Hold("Gun stand waiting: no flat, unobstructed ground beneath the ItemShop Misfortune sign; retrying."); return; }
                // The copy starts inactive like the template, so its components only activate
                // after it is moved into the scene.
                GameObject instance = UnityEngine.Object.Instantiate(template, position, rotation);
                // Any failure from here on removes the new instance before the error reaches
                // Report, so no half-spawned stand is left.
                try
                {
                    instance.name = "Chaos Night Gun Stand";
                    // Moved explicitly into the active scene, because Purchase rejects a target
                    // whose scene handle differs from the active scene.
                    SceneManager.MoveGameObjectToScene(instance, scene);
                    instance.SetActive(true);
                    // A null owner connection spawns the stand as a server-owned object.
                    NetworkServer.Spawn(instance, (NetworkConnectionToClient)null);
                    if (!ServerSpawned(instance.GetComponent<NetworkIdentity>())) throw new InvalidOperationException("Native server did not register the gun stand.");
                    vendor = instance;
                    vendorInteract = instance.GetComponent<InteractableEventTrigger>();
                    vendorCollider = instance.GetComponent<BoxCollider>();
                    lastHold = null;
                    Write("Native gun stand available beneath ItemShop/Model/Signs/SM_Misfortune at " + position.ToString("F2")
                        + ": 1 ticket, unlimited stock.");
                }
                catch { DestroySpawn(instance); throw; }
            }
            catch (Exception error) { Report("gun stand lifecycle", error); }
        }

        internal bool EnsureRegistered()
        {
            // Fails without registering once disposed or after the template was dropped.
            if (disposed || template == null) return false;
            try
            {
                GameObject registered;
                // When the ID is already present, the result is true only if it holds this
                // template and no handler shadows it; a different prefab is never overwritten.
                if (NetworkClient.prefabs.TryGetValue(VendorAssetId, out registered))
                    return object.ReferenceEquals(registered, template) && !HasHandler(VendorAssetId);
                if (HasHandler(VendorAssetId)) throw new InvalidOperationException("Gun stand asset ID conflicts with a spawn handler.");
                NetworkClient.RegisterPrefab(template, VendorAssetId);
                // Re-reads the registry to confirm that RegisterPrefab stored exactly this
                // template.
                return NetworkClient.prefabs.TryGetValue(VendorAssetId, out registered) && object.ReferenceEquals(registered, template);
            }
            catch (Exception error) { Report("gun stand registration", error); return false; }
        }

        /// <summary>
        /// Reference comparison against the current stand's trigger; after DestroyVendor clears
        /// vendorInteract, no target matches.
        /// </summary>
        internal bool IsOwnVendor(NetworkBehaviour target) { return !disposed && vendor != null && vendorInteract != null && object.ReferenceEquals(target, vendorInteract); }

        internal void Purchase(InteractableEventTrigger target, PlayerInteract actor)
        {
            // The buying flag rejects a purchase re-entered from inside Grant's callbacks.
            if (disposed || buying || !NetworkServer.active || !IsOwnVendor(target)) return;
            try
            {
                GunShopCommandContext context = GunShopCommandContext.Current;
                // The command context supplies the sending connection; calls without one, or for a
                // different trigger, are ignored.
                if (context == null || !object.ReferenceEquals(context.Target, target) || context.Sender == null) return;
                List<NetworkConnectionToClient> party;
                GameManager game = ManagerInstance.GetValue(null) as GameManager;
                // Repeats Tick's gates at purchase time and also requires the sender in the party,
                // the actor owned by the sender, and the stand spawned in the active scene.
                if (!FeaturesEnabled() || !TryParty(out party) || !HomeReady(game, party)
                    || !party.Contains(context.Sender) || !ActorOwned(context.Sender, actor)
                    || !ServerSpawned(target.netIdentity) || target.gameObject.scene.handle != SceneManager.GetActiveScene().handle) return;
                float now = Time.unscaledTime;
                Attempt attempt;
                // A missing entry, or an id now held by a different connection object, gets a
                // fresh Attempt with Next = 0.
                if (!attempts.TryGetValue(context.Sender.connectionId, out attempt) || !object.ReferenceEquals(attempt.Connection, context.Sender))
                { attempt = new Attempt { Connection = context.Sender }; attempts[context.Sender.connectionId] = attempt; }
                // Distance is measured from 1.3 units above the actor to the nearest point of the
                // stand's collider; without a collider it is infinite.
                Vector3 origin = actor.transform.position + Vector3.up * 1.3f;
                double distance = vendorCollider == null ? double.PositiveInfinity : Vector3.Distance(origin, vendorCollider.ClosestPoint(origin));
                PlayerController controller = actor.GetComponent<PlayerController>();
                MoneyManager gateMoney = MoneyInstance.GetValue(null) as MoneyManager;
                // Input counts as ready only with a PlayerController that is unlocked and a false
                // reflected _isLocked on the actor.
                bool nativeInputReady = controller != null && !controller.IsLocked && !(bool)InteractLocked.GetValue(actor);
                // The rate window is checked and advanced before the policy and sight checks, so a
                // rejected attempt still costs MinimumInterval.
                if (now < attempt.Next || !GunShopPolicy.Finite(now)) return;
                attempt.Next = now + GunShopPolicy.MinimumInterval;
                // CanBuy gets fixed true flags, input readiness, the ticket balance (0 without a
                // money manager), the distance and the current time twice.
                if (!GunShopPolicy.CanBuy(true, true, true, true, nativeInputReady, gateMoney == null ? 0L : gateMoney.ticketBalance,
                        distance, now, now) || !LineOfSight(actor, origin)) return;
                ItemManager items = ItemInstance.GetValue(null) as ItemManager;
                PlayerProfile profile = context.Sender.identity.GetComponent<PlayerProfile>();
                // Both managers must be server instances and the gun prefab must still be
                // registered before anything is changed.
                if (items == null || !items.isServer || items.currentItems == null || gateMoney == null || !gateMoney.isServer
                    || !GunRegistered()) return;
                // The purchaser's profile must be a server object with a nonzero steamId on the
                // sender's own identity.
                if (profile == null || !profile.isServer || profile.steamId == 0UL || !object.ReferenceEquals(profile.netIdentity, context.Sender.identity)) return;
                // Cleared in finally, so an exception from Grant cannot leave purchases blocked.
                buying = true;
                try { Grant(items, gateMoney, profile); }
                finally { buying = false; }
            }
            catch (Exception error) { Report("gun purchase", error); }
        }

        private void Grant(ItemManager items, MoneyManager money, PlayerProfile purchaser)
        {
            // Snapshot used by the charge check and the refund; with a balance below one ticket,
            // Grant returns before the item list is touched.
            long before = money.ticketBalance;
            if (before < 1L) return;
            // Item count before the add, used to verify and roll back exactly one appended entry.
            int countBefore = items.currentItems.Count;
            bool merchantOpen = false, confirmed = false;
            try
            {
                QuotaGun nativeGun = gun.prefab.GetComponent<QuotaGun>();
                // Refuses to grant unless the prefab's QuotaGun points back at this same catalog
                // entry.
                if (nativeGun == null || !object.ReferenceEquals(nativeGun.spawnableSo, gun))
                    throw new InvalidOperationException("Gun prefab does not match its native catalog entry.");
                items.ServerAddItem(gun);
                // The add must have appended exactly this gun at index countBefore; otherwise the
                // throw sends control to the rollback.
                if (!GunShopPolicy.ExactAppend(items.currentItems, countBefore, gun))
                    throw new InvalidOperationException("Native item ownership was not recorded.");
                // Set before merchantScope(true), so if that call throws, the outer finally still
                // closes the scope.
                merchantOpen = true;
                merchantScope(true);
                try
                {
                    // A rejected charge returns with confirmed false, and the outer finally then
                    // removes the appended item.
                    if (!money.TryChangeTicketBalance(-1L)) return;
                    // Requires a drop of exactly one ticket, as in SelfTest: a balance of 2 to 1
                    // passes, 2 to 0 throws.
                    if (!GunShopPolicy.ExactCharge(before, money.ticketBalance))
                        throw new InvalidOperationException("Native ticket charge did not equal one ticket.");
                    // Set before the confirmation callback, so a callback failure is reported but
                    // does not undo the sale.
                    confirmed = true;
                    if (purchased != null)
                    {
                        try { purchased(purchaser); } catch (Exception error) { Report("gun purchase confirmation", error); }
                    }
                }
                finally
                {
                    // Clears merchantOpen, so the outer finally does not close the scope a second
                    // time.
                    if (merchantOpen) { merchantOpen = false; merchantScope(false); }
                }
                // Reached only after a confirmed charge; early returns and throws skip this
                // message.
                Write("Native gun purchased for 1 ticket; collect it free from the Casino elevator item guy. "
                    + "No gun spawned at Home; stock remains available.");
            }
            finally
            {
                // Still true only when merchantScope(true) itself threw, before the inner try was
                // entered.
                if (merchantOpen)
                {
                    try { merchantScope(false); } catch (Exception error) { Report("gun purchase scope", error); }
                }
                if (!confirmed)
                {
                    // Roll back only the single entry this attempt appended.
                    if (GunShopPolicy.ExactAppend(items.currentItems, countBefore, gun))
                        items.currentItems.RemoveAt(countBefore);
                    // A refund is attempted only if exactly one ticket left, for example a before
                    // value of 5 with a current balance of 4, and it must restore exactly 5.
                    if (GunShopPolicy.ExactCharge(before, money.ticketBalance))
                    {
                        bool refunded = money.TryChangeTicketBalance(1L)
                            && money.ticketBalance == before;
                        if (!refunded) Report("gun ticket compensation", new InvalidOperationException("Exact native ticket refund was rejected."));
                        else if (compensated != null)
                        {
                            try { compensated(); } catch (Exception error) { Report("gun refunded purchase bookkeeping", error); }
                        }
                    }
                }
            }
        }

        private bool TryParty(out List<NetworkConnectionToClient> party)
        {
            party = null;
            // The party must include the host's local connection, so a server without one has no
            // party.
            if (!NetworkServer.active || NetworkServer.localConnection == null) return false;
            List<NetworkConnectionToClient> expected = readyParty();
            // The expected list must be non-empty, within MaximumParty, contain the local
            // connection and match the server's connection count.
            if (expected == null || expected.Count == 0 || expected.Count > GunShopPolicy.MaximumParty || expected.Count != NetworkServer.connections.Count
                || !expected.Contains(NetworkServer.localConnection)) return false;
            // Duplicate connection ids fail, so a repeated entry cannot fill the count.
            HashSet<int> ids = new HashSet<int>();
            foreach (NetworkConnectionToClient connection in expected)
            {
                NetworkConnectionToClient actual;
                // Each entry must be authenticated, ready, identical to the server's record for
                // its id, the owner of its identity, and spawned.
                if (connection == null || !ids.Add(connection.connectionId) || !connection.isAuthenticated || !connection.isReady || connection.identity == null
                    || !NetworkServer.connections.TryGetValue(connection.connectionId, out actual) || !object.ReferenceEquals(actual, connection)
                    || !object.ReferenceEquals(connection.identity.connectionToClient, connection) || !ServerSpawned(connection.identity)) return false;
            }
            party = expected;
            return true;
        }

        private static bool ActorOwned(NetworkConnectionToClient sender, PlayerInteract actor)
        {
            // The actor must be the PlayerInteract on the sender's own spawned identity, and that
            // identity must point back to the sender.
            return sender != null && actor != null && actor.isServer && sender.identity != null
                && object.ReferenceEquals(actor.netIdentity, sender.identity)
                && object.ReferenceEquals(sender.identity.GetComponent<PlayerInteract>(), actor)
                && object.ReferenceEquals(sender.identity.connectionToClient, sender)
                && ServerSpawned(sender.identity);
        }

        private static bool HomeReady(GameManager manager, List<NetworkConnectionToClient> party)
        {
            // Requires a server GameManager in the Home state, the HomeScene active and no scene
            // transition in progress.
            if (manager == null || !manager.isServer || manager.state != GameState.Home
                || SceneManager.GetActiveScene().name != "HomeScene" || (bool)Transitioning.GetValue(manager)
                || party == null) return false;
            HashSet<int> ready = SceneReady.GetValue(manager) as HashSet<int>;
            // The ready set holds connection ids; the expected-player count must be positive and
            // every party id must appear in it.
            if ((int)ExpectedPlayers.GetValue(manager) <= 0 || ready == null || ready.Count < party.Count) return false;
            foreach (NetworkConnectionToClient connection in party)
                if (!ready.Contains(connection.connectionId)) return false;
            return true;
        }

        private bool LineOfSight(PlayerInteract actor, Vector3 origin)
        {
            if (vendorCollider == null) return false;
            // Aims at the center of the stand's bounds from the same origin used for the distance
            // check.
            Vector3 target = vendorCollider.bounds.center;
            Vector3 delta = target - origin;
            // Closer than 0.1 units (squared length under 0.01) counts as visible without a
            // raycast.
            if (delta.sqrMagnitude < .01f) return true;
            // Uses the actor's own interaction layers and ignores triggers.
            int count = Physics.RaycastNonAlloc(origin, delta.normalized, hits, delta.magnitude, actor.raycastLayer, QueryTriggerInteraction.Ignore);
            // Never accept a possibly-truncated physics query as line-of-sight.
            if (count == hits.Length) return false;
            // Any hit that belongs to neither the actor nor the stand blocks the purchase.
            for (int i = 0; i < count; i++)
                if (hits[i].collider != null && !hits[i].transform.IsChildOf(actor.transform) && !hits[i].transform.IsChildOf(vendor.transform)) return false;
            return true;
        }

        private bool FeaturesEnabled()
        {
            if (disposed) return false;
            // An exception from the guard is reported once and treated as disabled.
            try { return canUse(); }
            catch (Exception error) { Report("gun shop guard", error); return false; }
        }

        // Only records of already destroyed item instances are pruned; inventory ownership is untouched.
        internal void PruneDestroyedCasinoItems(ElevatorManager elevator)
        {
            // Nothing runs after Dispose.
            if (disposed) return;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                GameManager game = ManagerInstance.GetValue(null) as GameManager;
                ItemManager manager = ItemInstance.GetValue(null) as ItemManager;
                bool nativeItemsReady = canGuardNativeItems();
                // All seven conditions go to CanPruneCasinoInstances: the item guard, server
                // active, a server GameManager in Casino state, a loaded CasinoScene, spawned
                // ItemManager and ElevatorManager with the elevator in that scene, and a non-null
                // instance list.
                if (!GunShopPolicy.CanPruneCasinoInstances(nativeItemsReady, NetworkServer.active,
                        game != null && game.isServer && game.state == GameState.Casino,
                        scene.IsValid() && scene.isLoaded && scene.name == "CasinoScene",
                        manager != null && manager.isServer && ServerSpawned(manager.netIdentity),
                        elevator != null && elevator.isServer && ServerSpawned(elevator.netIdentity)
                            && elevator.gameObject.scene.handle == scene.handle,
                        manager != null && manager.spawnedItemInstances != null)) return;
                // The predicate uses Unity's overloaded equality, under which a destroyed
                // ConsumableItem compares equal to null.
                int removed = GunShopPolicy.PruneDestroyedInstances<ConsumableItem>(
                    manager.spawnedItemInstances, item => item != null);
                if (removed > 0)
                    Write("Removed " + removed + " destroyed Casino item instance record(s) before native elevator transfer; inventory ownership retained.");
            }
            catch (Exception error) { Report("gun Casino instance cleanup", error); }
        }

        private void FindGun()
        {
            // Takes the first catalog entry whose prefab carries a QuotaGun; with no match, gun
            // keeps its previous value.
            SpawnableSettings settings = Resources.Load<SpawnableSettings>("SpawnableSettings");
            if (settings == null || settings.spawnables == null) return;
            foreach (SpawnableSO candidate in settings.spawnables)
                if (candidate != null && candidate.prefab != null && candidate.prefab.GetComponent<QuotaGun>() != null) { gun = candidate; return; }
        }

        private bool GunRegistered()
        {
            if (gun == null || gun.prefab == null) return false;
            NetworkIdentity identity = gun.prefab.GetComponent<NetworkIdentity>();
            GameObject registered;
            // The prefab needs a nonzero asset ID and no scene ID, and the registry must hold this
            // exact prefab under that ID.
            return identity != null && identity.assetId != 0 && identity.sceneId == 0UL
                && NetworkClient.prefabs.TryGetValue(identity.assetId, out registered) && object.ReferenceEquals(registered, gun.prefab);
        }

        private void FindAnchor(Scene scene)
        {
            // A cached checkout that still qualifies is kept without a new search.
            if (IsItemShopAnchor(anchor, scene)) return;
            anchor = null;
            ClearBusAnchors();
            // The search is unsorted, so when several buttons qualify, which one becomes the
            // anchor is not fixed.
            MerchantBuyButton[] buttons = UnityEngine.Object.FindObjectsByType<MerchantBuyButton>(FindObjectsSortMode.None);
            for (int i = 0; i < buttons.Length; i++)
                if (IsItemShopAnchor(buttons[i], scene)) { anchor = buttons[i]; break; }
        }

        private bool IsItemShopAnchor(MerchantBuyButton candidate, Scene scene)
        {
            // The button must be active, in the given scene and server-spawned before its
            // hierarchy is examined.
            if (candidate == null || !candidate.gameObject.activeInHierarchy
                || candidate.gameObject.scene.handle != scene.handle || !ServerSpawned(candidate.netIdentity)) return false;
            anchorHierarchy.Clear();
            Transform cursor = candidate.transform;
            // Collects names from the button itself upward, stopping at the root or after
            // MaximumAnchorDepth levels.
            for (int depth = 0; depth < GunShopPolicy.MaximumAnchorDepth && cursor != null; depth++, cursor = cursor.parent) anchorHierarchy.Add(cursor.name);
            return GunShopPolicy.IsItemShopHierarchy(anchorHierarchy);
        }

        private bool TryPlacement(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero; rotation = Quaternion.identity;
            // Requires the checkout, sign renderer, bus and template that CacheBusAnchors and the
            // constructor provide.
            if (anchor == null || signRenderer == null || busAnchor == null || busColliders == null || template == null) return false;
            BoxCollider shape = template.GetComponent<BoxCollider>();
            if (shape == null || shape.size.x <= 0f || shape.size.y <= 0f || shape.size.z <= 0f) return false;
            Vector3 sign = signRenderer.bounds.center;
            Vector3 forward = Vector3.ProjectOnPlane(signAnchor.forward, Vector3.up);
            // A sign facing almost straight up or down flattens to a vector shorter than 0.1 and
            // cannot give a direction.
            if (!Finite(sign) || !Finite(forward) || forward.sqrMagnitude < .01f) return false;
            forward.Normalize();
            // Points forward away from the bus: with the bus at the origin, the sign at z = -1 and
            // forward +z, the dot product is -1, so forward becomes -z.
            if (Vector3.Dot(sign - busAnchor.position, forward) < 0f) forward = -forward;
            rotation = Quaternion.LookRotation(forward, Vector3.up);
            Vector3 sideways = rotation * Vector3.right;
            Vector3 half = shape.size * .5f;
            // Padding widens and deepens the footprint but not its height.
            half.x += GunShopPolicy.ClearancePadding; half.z += GunShopPolicy.ClearancePadding;
            // With no blocking bus part, the stand's center sits half its depth plus BusGap in
            // front of the sign.
            float frontLimit = half.z + GunShopPolicy.BusGap;
            bool foundBus = false;
            for (int i = 0; i < busColliders.Length; i++)
            {
                Collider collider = busColliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                Bounds bounds = collider.bounds;
                if (!Finite(bounds.center) || !Finite(bounds.extents)) return false;
                double halfWidth = GunShopPolicy.ProjectedExtent(sideways.x, sideways.z, bounds.extents.x, bounds.extents.z);
                // Skips bus colliders whose sideways extent misses the stand's padded width around
                // the sign.
                if (!GunShopPolicy.OverlapsSignSlice(Vector3.Dot(bounds.center - sign, sideways), halfWidth, half.x)) continue;
                double depth = GunShopPolicy.ProjectedExtent(forward.x, forward.z, bounds.extents.x, bounds.extents.z);
                if (!GunShopPolicy.Finite(depth)) return false;
                float farFace = Vector3.Dot(bounds.center - sign, forward) + (float)depth;
                // Pushes the center past the farthest bus face in the forward direction, keeping
                // half the depth plus BusGap clear.
                frontLimit = Mathf.Max(frontLimit, farFace + half.z + GunShopPolicy.BusGap);
                foundBus = true;
            }
            // Fails unless at least one bus collider was used and the offset is at most 2 units
            // from the sign.
            if (!foundBus || !GunShopPolicy.Finite(frontLimit) || frontLimit > 2) return false;
            // Three front offsets are tried; each checks the center and all four footprint corners.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Offsets are 0, 0.18 and 0.36 units beyond frontLimit.
                Vector3 center = sign + forward * (frontLimit + attempt * .18f);
                bool support = true;
                for (int i = 0; i < GunShopPolicy.SupportPoints; i++)
                {
                    Vector3 point = center;
                    if (i > 0)
                    {
                        int corner = i - 1;
                        // Corner bits pick sides: 0 is (-x,-z), 1 is (+x,-z), 2 is (-x,+z) and 3
                        // is (+x,+z) in the stand's rotated frame.
                        point += rotation * new Vector3((corner & 1) == 0 ? -half.x : half.x, 0f, (corner & 2) == 0 ? -half.z : half.z);
                    }
                    // Ground must lie at least the stand's height plus 0.08 below the sign's
                    // center, so surfaces at the sign's own level are ignored.
                    if (!TryGround(point, sign.y, sign.y - shape.size.y - .08f, out supportHeights[i], out supportNormals[i]))
                    { support = false; break; }
                }
                double chosen;
                // The first offset whose points all found ground and pass TrySupportHeight
                // supplies the floor height.
                if (!support || !GunShopPolicy.TrySupportHeight(supportHeights, supportNormals, out chosen)) continue;
                Vector3 floor = new Vector3(center.x, (float)chosen + GunShopPolicy.GroundLift, center.z);
                // Overlap test over all layers, ignoring triggers, with the collider's offset
                // center rotated into place.
                if (Physics.CheckBox(floor + rotation * shape.center, half, rotation, ~0,
                        QueryTriggerInteraction.Ignore)) continue;
                position = floor; return true;
            }
            return false;
        }

        // Cache the ItemShop root, its sign and its truck once per anchor.
        private bool CacheBusAnchors()
        {
            // The cached parts are reused while they are active and still under the same ItemShop
            // root as the current anchor.
            if (itemShopRoot != null && signAnchor != null && busAnchor != null && signRenderer != null
                && signAnchor.gameObject.activeInHierarchy && busAnchor.gameObject.activeInHierarchy
                && signAnchor.IsChildOf(itemShopRoot) && busAnchor.IsChildOf(itemShopRoot) && anchor.transform.IsChildOf(itemShopRoot)) return true;
            ClearBusAnchors();
            Transform cursor = anchor.transform;
            // Walks up from the checkout to the nearest object named ItemShop or ItemShop(Clone),
            // stopping at the scene root.
            for (int depth = 0; cursor != null && depth < GunShopPolicy.MaximumAnchorDepth; depth++, cursor = cursor.parent)
            {
                if (cursor.name == "ItemShop" || cursor.name == "ItemShop(Clone)") { itemShopRoot = cursor; break; }
                if (cursor == anchor.transform.root) break;
            }
            if (itemShopRoot == null) return false;
            Transform sign = itemShopRoot.Find(GunShopPolicy.SignPath);
            Transform bus = itemShopRoot.Find(GunShopPolicy.BusPath);
            if (sign == null || bus == null || !sign.gameObject.activeInHierarchy || !bus.gameObject.activeInHierarchy) return false;
            Renderer renderer = sign.GetComponent<Renderer>();
            // Includes inactive children; TryPlacement later skips colliders that are disabled,
            // triggers or inactive.
            Collider[] colliders = bus.GetComponentsInChildren<Collider>(true);
            // The sign needs an enabled renderer, and the bus needs between one and
            // MaximumBusColliders colliders.
            if (renderer == null || !renderer.enabled || colliders.Length == 0 || colliders.Length > GunShopPolicy.MaximumBusColliders) return false;
            signAnchor = sign; busAnchor = bus; signRenderer = renderer; busColliders = colliders;
            return true;
        }

        private bool TryGround(Vector3 point, float signHeight, float maximumGround, out double height, out double normal)
        {
            height = normal = 0;
            // Casts 8 units straight down from half a unit above the sign's height, against all
            // layers and ignoring triggers.
            int count = Physics.RaycastNonAlloc(new Vector3(point.x, signHeight + .5f, point.z), Vector3.down, hits, 8f, ~0, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            bool found = false; float best = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                // Ignores moving bodies, the ItemShop itself, other scenes, players, items, steep
                // or non-finite hits and hits above maximumGround, and keeps the highest hit that
                // remains.
                if (collider == null || collider.attachedRigidbody != null || collider.transform.IsChildOf(itemShopRoot) || (int)collider.gameObject.scene.handle != observedScene
                    || collider.GetComponentInParent<PlayerController>() != null || collider.GetComponentInParent<ConsumableItem>() != null || !Finite(hits[i].point)
                    || !GunShopPolicy.Finite(hits[i].normal.y) || hits[i].normal.y < GunShopPolicy.MinimumGroundNormal || hits[i].point.y > maximumGround || hits[i].point.y <= best) continue;
                best = hits[i].point.y; height = best; normal = hits[i].normal.y; found = true;
            }
            return found;
        }

        private static bool Finite(Vector3 value)
        {
            return GunShopPolicy.Finite(value.x) && GunShopPolicy.Finite(value.y) && GunShopPolicy.Finite(value.z);
        }

        private void ClearBusAnchors()
        { itemShopRoot = null; busAnchor = null; signAnchor = null; signRenderer = null; busColliders = null; }

        private GameObject BuildTemplate()
        {
            GameObject root = new GameObject("Chaos Night Gun Stand Prefab");
            // Kept inactive so it never acts as a live object, and moved to DontDestroyOnLoad so
            // it survives scene loads until Dispose.
            root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root);
            int interact = LayerMask.NameToLayer("Interactable");
            // The Interactable layer is applied only when it exists.
            if (interact >= 0) root.layer = interact;
            // The NetworkIdentity makes the template registerable and spawnable as a Mirror
            // prefab.
            root.AddComponent<NetworkIdentity>();
            InteractableEventTrigger trigger = root.AddComponent<InteractableEventTrigger>();
            trigger.InteractableName = "Gun: 1 ticket (unlimited stock)";
            trigger.TooltipMessage = "Press [E] to buy a gun for 1 ticket. Collect it free from the casino elevator item guy.";
            trigger.HoldInteract = false; trigger.IsInteractable = true; trigger.MeetRequirements = true;
            root.AddComponent<ChaosGunShopMarker>();
            BoxCollider shape = root.AddComponent<BoxCollider>();
            // A center of 0.9 with height 1.8 puts the box's bottom at the root (0) and its top at
            // 1.8; this box drives interaction, ClosestPoint and the placement checks.
            shape.center = new Vector3(0, .9f, 0); shape.size = new Vector3(.82f, 1.8f, .82f); shape.isTrigger = false;
            Material shared = null;
            // Borrows the first renderer's material from the gun prefab, including inactive
            // children, to tint the stand's cubes.
            if (gun != null && gun.prefab != null)
            {
                Renderer renderer = gun.prefab.GetComponentInChildren<Renderer>(true);
                if (renderer != null) shared = renderer.sharedMaterial;
            }
            // Visual cubes only; Cube strips their colliders, so the root box is the only collider
            // on the stand.
            Cube(root.transform, "Stand", new Vector3(0, .45f, 0), new Vector3(.72f, .9f, .72f), shared);
            Cube(root.transform, "Shelf", new Vector3(0, .93f, 0), new Vector3(.85f, .08f, .85f), shared);
            Cube(root.transform, "Sign", new Vector3(0, 1.42f, -.29f), new Vector3(.85f, .72f, .06f), shared);
            // The price label is added only when TextMeshPro has a default font.
            if (TMP_Settings.defaultFontAsset != null)
            {
                GameObject price = new GameObject("Price");
                price.transform.SetParent(root.transform, false); price.layer = root.layer;
                price.transform.localPosition = new Vector3(0, 1.42f, -.25f);
                // The label is turned 180 degrees to face along -z, in front of the sign cube at z
                // = -0.29.
                price.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                TextMeshPro text = price.AddComponent<TextMeshPro>(); text.font = TMP_Settings.defaultFontAsset;
                text.text = "GUN\n1 TICKET\nUNLIMITED STOCK"; text.richText = false; text.fontSize = 3.3f; text.alignment = TextAlignmentOptions.Center;
                text.color = Color.white; text.rectTransform.sizeDelta = new Vector2(.8f, .65f);
            }
            AddGunPreview(root.transform);
            return root;
        }

        private static void Cube(Transform parent, string name, Vector3 position, Vector3 size, Material shared)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.name = name; cube.transform.SetParent(parent, false);
            cube.layer = parent.gameObject.layer; cube.transform.localPosition = position; cube.transform.localScale = size;
            // DestroyImmediate removes the primitive's collider at once instead of at the end of
            // the frame.
            Collider childCollider = cube.GetComponent<Collider>(); if (childCollider != null) UnityEngine.Object.DestroyImmediate(childCollider);
            if (shared != null) cube.GetComponent<Renderer>().sharedMaterial = shared;
        }

        private void AddGunPreview(Transform parent)
        {
            if (gun == null || gun.prefab == null) return;
            GameObject preview = new GameObject("Native gun display"); preview.transform.SetParent(parent, false);
            preview.transform.localPosition = new Vector3(0, 1.08f, 0);
            // Copies at most 12 meshes from the gun prefab, including inactive children, as a
            // static preview.
            MeshFilter[] filters = gun.prefab.GetComponentsInChildren<MeshFilter>(true);
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero); bool any = false; int count = 0;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshRenderer sourceRenderer = filters[i].GetComponent<MeshRenderer>();
                if (filters[i].sharedMesh == null || sourceRenderer == null || count >= 12) continue;
                GameObject copy = new GameObject("Gun mesh"); copy.transform.SetParent(preview.transform, false);
                copy.layer = parent.gameObject.layer;
                // Each mesh is positioned and rotated relative to the prefab root and takes its
                // world scale, keeping the gun's shape.
                copy.transform.localPosition = gun.prefab.transform.InverseTransformPoint(filters[i].transform.position);
                copy.transform.localRotation = Quaternion.Inverse(gun.prefab.transform.rotation) * filters[i].transform.rotation;
                copy.transform.localScale = filters[i].transform.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = filters[i].sharedMesh;
                MeshRenderer renderer = copy.AddComponent<MeshRenderer>(); renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                // The combined world bounds of the copies give the preview's largest dimension.
                if (!any) { bounds = renderer.bounds; any = true; } else bounds.Encapsulate(renderer.bounds);
                count++;
            }
            if (!any) return;
            float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Shrinks the preview so its largest side fits 0.62: a largest side of 1.24 gives
            // scale 0.5, and small guns are never enlarged.
            if (largest > .001f) preview.transform.localScale = Vector3.one * Mathf.Min(1f, .62f / largest);
        }

        private static bool ServerSpawned(NetworkIdentity identity)
        { NetworkIdentity registered; return identity != null && identity.netId != 0 && identity.isServer
            && NetworkServer.spawned.TryGetValue(identity.netId, out registered) && object.ReferenceEquals(registered, identity); }

        private static bool HasHandler(uint id)
        {
            IDictionary spawn = SpawnHandlers.GetValue(null) as IDictionary;
            IDictionary unspawn = UnspawnHandlers.GetValue(null) as IDictionary;
            // If either handler dictionary can't be read, this counts as a conflict, so
            // registration is refused.
            return spawn == null || unspawn == null || spawn.Contains(id) || unspawn.Contains(id);
        }

        private void PruneAttempts(List<NetworkConnectionToClient> party)
        {
            List<int> obsolete = null;
            // Stale keys are collected first because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (KeyValuePair<int, Attempt> pair in attempts)
                if (!party.Contains(pair.Value.Connection)) { if (obsolete == null) obsolete = new List<int>(); obsolete.Add(pair.Key); }
            if (obsolete != null) for (int i = 0; i < obsolete.Count; i++) attempts.Remove(obsolete[i]);
        }

        private static void DestroySpawn(GameObject instance)
        {
            if (instance == null) return;
            NetworkIdentity identity = instance.GetComponent<NetworkIdentity>();
            // A spawned object is removed through Mirror; anything else, including a copy that
            // failed to spawn, is destroyed locally.
            if (NetworkServer.active && ServerSpawned(identity)) NetworkServer.Destroy(instance); else UnityEngine.Object.Destroy(instance);
        }

        private void DestroyVendor()
        {
            if (vendor != null) DestroySpawn(vendor);
            vendor = null; vendorInteract = null; vendorCollider = null;
        }

        /// <summary>
        /// Exceptions from the logger are swallowed, so logging cannot break the caller.
        /// </summary>
        private void Write(string message) { if (log != null) try { log(message); } catch { } }
        private void Hold(string message) { if (lastHold != message) { lastHold = message; Write(message); } }
        private void Report(string operation, Exception error)
        {
            // Only the first error of each operation is logged, up to eight operations in total.
            if (errors.Count >= 8 || !errors.Add(operation)) return;
            Write("Native " + operation + " held: " + error.GetBaseException().Message);
        }

        private static bool NativeApiAvailable()
        {
            // The three singleton fields must be static, and two game methods must exist under
            // their exact names and signatures.
            return ManagerInstance != null && ManagerInstance.IsStatic
                && ItemInstance != null && ItemInstance.IsStatic && MoneyInstance != null && MoneyInstance.IsStatic
                && Transitioning != null && SceneReady != null && ExpectedPlayers != null && InteractLocked != null
                && SpawnHandlers != null && UnspawnHandlers != null
                && AccessTools.Method(typeof(InteractableBase), "InvokeUserCode_CmdOnInteract__PlayerInteract") != null
                && AccessTools.Method(typeof(ElevatorManager), "ServerElevatorRoutine", new Type[] { typeof(int) }) != null;
        }

        public static string SelfTest()
        {
            if (!NativeApiAvailable()) throw new InvalidOperationException("Native gun shop API shape changed.");
            // Each negative case changes one CanBuy argument (one flag, a zero balance, or a later
            // time), and ExactCharge is checked for a one-ticket and a two-ticket drop.
            if (!GunShopPolicy.CanBuy(true, true, true, true, true, 1, 1, 1f, 0f)
                || GunShopPolicy.CanBuy(true, true, true, false, true, 1, 1, 1f, 0f)
                || GunShopPolicy.CanBuy(true, true, true, true, true, 0, 1, 1f, 0f)
                || GunShopPolicy.CanBuy(true, true, true, true, true, 1, 1, 1f, 2f)
                || !GunShopPolicy.ExactCharge(2, 1) || GunShopPolicy.ExactCharge(2, 0))
                throw new InvalidOperationException("Native gun shop policy failed.");
            return "PASS: native gun shop API, fixed ticket price and authority/range/rate policy (offline)";
        }

        public void Dispose()
        {
            if (disposed) return;
            // Marked disposed after the stand is destroyed; from then on, Tick, Purchase and
            // pruning return at once.
            DestroyVendor(); attempts.Clear(); disposed = true;
            if (object.ReferenceEquals(Active, this)) Active = null;
            GameObject registered;
            // The registration is removed only when the slot still holds this template; if a spawn
            // handler also exists, only the prefab entry is removed directly.
            if (template != null && NetworkClient.prefabs.TryGetValue(VendorAssetId, out registered)
                && object.ReferenceEquals(registered, template))
            {
                if (!HasHandler(VendorAssetId)) NetworkClient.UnregisterPrefab(template);
                else NetworkClient.prefabs.Remove(VendorAssetId);
            }
            if (template != null) UnityEngine.Object.Destroy(template);
            // Clearing the template makes later EnsureRegistered calls return false.
            template = null; gun = null; anchor = null; ClearBusAnchors();
        }
    }
}
