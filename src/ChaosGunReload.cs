/*
 * Adds a host-authoritative magazine and reload cycle to QuotaGun through Harmony patches. On the
 * host, each spawned gun gets a HostGun record keyed by net id, holding a GunMagazine whose ammo
 * is stored per save slot through GunAmmoJournal. Client requests (query, shot, reload) arrive
 * through ChaosNetwork, are sequence-checked per connection, and are answered with GunState
 * snapshots. On the owning client, Tick tracks the held gun, polls the host, predicts shots in
 * GunClientMagazine and starts reloads, while LateTick and DrawHud animate the gun and draw the
 * ammo panel. Server command invokers open a thread-static CommandScope so the damage and effect
 * prefixes can charge the magazine of the sending connection.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ChaosNight.Core;
using System.Reflection;
using System.Collections.Generic;

namespace ChaosNight;

/// <summary>Host-owned, per-spawn magazine authority for Gwyf's native quota gun.</summary>
public sealed class ChaosGunReload : System.IDisposable
{
    /// <summary>
    /// Harmony id for this instance's patches, so UnpatchSelf in Dispose removes only these.
    /// </summary>
    public const string HarmonyOwner = "co.quasaza.gwyf.chaosnight.gun-reload";
    /// <summary>
    /// The live instance that the static patch classes route to; while it is null every prefix lets
    /// the native method run, and while it is set any state where Enabled is false makes the
    /// prefixes refuse the shot.
    /// </summary>
    static ChaosGunReload current;

    readonly Harmony reloadHarmony;
    readonly ChaosNetwork network;
    readonly System.Func<bool> allowed, reducedMotion, overlayOpen;
    readonly System.Func<string> saveIdentity;
    readonly System.Action<string> log;
    readonly GunAmmoJournal journal;
    /// <summary>
    /// The gun's private shootCooldown field, read in Request and passed to Reserve; the
    /// constructor throws if it cannot be found.
    /// </summary>
    static readonly FieldInfo NativeCooldown = AccessTools.Field(typeof(QuotaGun), "shootCooldown");
    QuotaGun localGun;
    /// <summary>
    /// sequence counts requests this client has sent; pendingReload holds the sequence of the
    /// reload request still awaiting a reply, or 0 when there is none.
    /// </summary>
    int sequence, pendingReload;
    /// <summary>
    /// Times in unscaled seconds: local reload end and start, and when the next status poll is due.
    /// </summary>
    double reloadUntil, reloadBegan, nextQuery;
    string selectedSave;
    /// <summary>
    /// wasServer remembers whether the server was active on the previous Tick, so host shutdown can
    /// be detected.
    /// </summary>
    bool faulted, disposed, wasServer;
    /// <summary>
    /// Transform and local pose saved by LateTick so RestorePose can undo the reload offset on the
    /// next frame.
    /// </summary>
    Transform pose, poseParent;
    Vector3 posePosition;
    Quaternion poseRotation;
    GUIStyle titleStyle, hintStyle;

    /// <summary>
    /// Host record for one spawned gun: Slot is its journal key, while Connection and Sequence come
    /// from the last accepted request and address Reply.
    /// </summary>
    sealed class HostGun
    {
        public QuotaGun Gun;
        public GunMagazine Magazine;
        public string Slot;
        public NetworkConnectionToClient Connection;
        public int Sequence;
    }
    /// <summary>
    /// Per-connection last accepted sequence and the earliest time another status query is
    /// answered.
    /// </summary>
    sealed class PeerSequence
    {
        public NetworkConnectionToClient Connection;
        public int Sequence;
        public double NextQuery;
    }

    /// <summary>
    /// Lookups also compare the stored Gun reference, so an entry under the same id but for another
    /// object is not used.
    /// </summary>
    readonly Dictionary<uint, HostGun> guns = new Dictionary<uint, HostGun>();
    /// <summary>
    /// Keyed by connectionId and capped at 128 entries by Request.
    /// </summary>
    readonly Dictionary<int, PeerSequence> peers = new Dictionary<int, PeerSequence>();
    /// <summary>
    /// Scratch list reused by HostTick so guns is not modified while it is being enumerated.
    /// </summary>
    readonly List<uint> remove = new List<uint>();
    readonly GunClientMagazine display = new GunClientMagazine();

    /// <summary>
    /// Handlers are subscribed before patching; if the cooldown field is missing or patching
    /// throws, Dispose unsubscribes and unpatches before the exception is rethrown.
    /// </summary>
    internal ChaosGunReload(ChaosNetwork network, System.Func<bool> allowed, System.Func<bool> reducedMotion,
        System.Func<bool> overlayOpen, System.Func<string> saveIdentity, string configRoot, System.Action<string> log)
    {
        this.network = network;
        this.allowed = allowed;
        this.reducedMotion = reducedMotion;
        this.overlayOpen = overlayOpen;
        this.saveIdentity = saveIdentity;
        this.log = log;
        journal = new GunAmmoJournal(configRoot);
        current = this;
        network.GunRequested += Request;
        network.GunStateReceived += Receive;
        try
        {
            if (NativeCooldown == null) throw new System.InvalidOperationException("Native gun cooldown unavailable.");
            reloadHarmony = new Harmony(HarmonyOwner);
            InitializePatches();
        }
        catch { Dispose(); throw; }
    }

    bool Enabled { get { return !disposed && !faulted && allowed(); } }
    /// <summary>
    /// Unscaled time, so reload timing ignores Time.timeScale.
    /// </summary>
    static double Now { get { return Time.unscaledTimeAsDouble; } }
    int ammo { get { return display.Ammo; } }
    bool synced { get { return display.Synced; } }

    /// <summary>
    /// Returns the gun only when the local player's inventory holds it as holder, it is not
    /// pocketed and it is active; otherwise null.
    /// </summary>
    QuotaGun Held()
    {
        var player = NetworkClient.localPlayer;
        var inventory = player == null ? null : player.GetComponent<PlayerInventory>();
        var gun = inventory == null ? null : inventory.holdingItem as QuotaGun;
        return gun != null && inventory.isLocalPlayer && gun.NetworkHolder == inventory && !gun.isInPocket && gun.gameObject.activeInHierarchy ? gun : null;
    }

    public void Tick()
    {
        if (disposed) return;
        try
        {
            // Host just stopped: unbind every magazine and drop all host records and peers.
            if (wasServer && !NetworkServer.active)
            {
                foreach (var state in guns.Values) state.Magazine.Bind(0);
                guns.Clear();
                peers.Clear();
            }
            wasServer = NetworkServer.active;
            if (NetworkServer.active) HostTick();
            var gun = Enabled ? Held() : null;
            // Held gun changed: undo the pose and reset the display, using the next sequence that
            // Send would use (held at int.MaxValue once exhausted).
            if (localGun != gun)
            {
                RestorePose();
                localGun = gun;
                display.Reset(sequence == int.MaxValue ? sequence : sequence + 1);
                reloadUntil = reloadBegan = 0;
                pendingReload = 0;
                nextQuery = 0;
            }
            if (localGun == null) return;

            var now = Now;
            // Status query (action 0) every half second; its reply is also what first makes the
            // display synced.
            if (now >= nextQuery)
            {
                nextQuery = now + .5;
                Send(0);
            }
            // Auto-reload when the magazine reads empty or F is pressed, but only when synced, no
            // reload is running, no input layer, overlay or emote wheel is active and no predicted
            // shot is unresolved.
            if (synced && reloadUntil <= now && InputEvents.ActiveLayer == InputLayer.Unbound && !overlayOpen()
                && display.PendingCount == 0 && !InputEvents.IsEmoteWheelPressed
                && (ammo == 0 || (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame)))
                Reload();
        }
        catch (System.Exception error) { Fail(error); }
    }

    /// <summary>
    /// Prunes records whose gun is gone or no longer spawned under that id, unbinds magazines whose
    /// holder fails ActorOwns, binds the rest to the holder's player netId and completes due
    /// reloads, committing and replying. Then drops peers that GunPeerAllowed rejects.
    /// </summary>
    void HostTick()
    {
        remove.Clear();
        var now = Now;
        // With records present but no save identity yet, the whole tick is skipped, including peer
        // pruning.
        if (Enabled && guns.Count > 0 && !SelectSave()) return;
        foreach (var item in guns)
        {
            var state = item.Value;
            var gun = state.Gun;
            NetworkIdentity identity;
            if (gun == null || !NetworkServer.spawned.TryGetValue(item.Key, out identity)
                || !ReferenceEquals(identity, gun.netIdentity)) { remove.Add(item.Key); continue; }
            var connection = gun.NetworkHolder == null ? null : gun.NetworkHolder.connectionToClient;
            uint actor;
            // When Enabled is false every magazine is unbound rather than left with its last
            // owner.
            if (!Enabled || !ActorOwns(connection, gun, out actor))
            {
                state.Magazine.Bind(0);
                continue;
            }
            state.Magazine.Bind(actor);
            if (state.Magazine.CompleteReload(actor, now))
            {
                journal.Commit(state.Slot, state.Magazine.Ammo);
                Reply(state);
            }
        }
        foreach (var key in remove) guns.Remove(key);
        List<int> stale = null;
        foreach (var peer in peers)
            if (!network.GunPeerAllowed(peer.Value.Connection))
            {
                if (stale == null) stale = new List<int>();
                stale.Add(peer.Key);
            }
        if (stale != null) foreach (var id in stale) peers.Remove(id);
    }

    /// <summary>
    /// Confirms the connection is authenticated, ready, allowed and registered under its own id,
    /// that its player identity and the gun are both spawned under their ids, and that the player
    /// has a body, is unlocked and holds this unpocketed, active gun. On success actor is the
    /// player's netId.
    /// </summary>
    bool ActorOwns(NetworkConnectionToClient connection, QuotaGun gun, out uint actor)
    {
        actor = 0;
        if (connection == null || gun == null || !gun.isServer || !connection.isAuthenticated
            || !connection.isReady || !network.GunPeerAllowed(connection) || connection.identity == null
            || connection.identity.netId == 0) return false;
        NetworkConnectionToClient registered;
        if (!NetworkServer.connections.TryGetValue(connection.connectionId, out registered)
            || !ReferenceEquals(registered, connection)
            || !ReferenceEquals(connection.identity.connectionToClient, connection)) return false;
        NetworkIdentity identity;
        if (!NetworkServer.spawned.TryGetValue(connection.identity.netId, out identity)
            || !ReferenceEquals(identity, connection.identity)) return false;
        if (gun.netId == 0 || !NetworkServer.spawned.TryGetValue(gun.netId, out identity)
            || !ReferenceEquals(identity, gun.netIdentity)) return false;
        var inventory = connection.identity.GetComponent<PlayerInventory>();
        var owner = connection.identity.GetComponent<PlayerProfile>();
        var body = connection.identity.GetComponent<PlayerController>();
        if (inventory == null || owner == null || owner.steamId == 0 || body == null || !body.hasBody || body.IsLocked
            || inventory.holdingItem != gun || gun.NetworkHolder != inventory
            || gun.isInPocket || !gun.gameObject.activeInHierarchy) return false;
        actor = connection.identity.netId;
        return true;
    }

    /// <summary>
    /// Builds a journal key "spawnableID:index": counts the gun's spawnable in currentItems and
    /// picks the lowest index not used by another live record. Two guns of one spawnable get ":0"
    /// and ":1". Returns null when the gun is not among spawned instances, the count is 0 or above
    /// 512, or every index is taken.
    /// </summary>
    string Slot(QuotaGun gun, out int owned)
    {
        owned = 0;
        var manager = Extensions.NetworkSingleton<ItemManager>.Instance;
        if (manager == null || manager.spawnedItemInstances == null || manager.currentItems == null || gun.spawnableSo == null) return null;
        bool spawned = false;
        foreach (var item in manager.spawnedItemInstances) if (ReferenceEquals(item, gun)) { spawned = true; break; }
        foreach (var spawnable in manager.currentItems) if (spawnable == gun.spawnableSo) owned++;
        if (!spawned || owned <= 0 || owned > 512) return null;
        for (var i = 0; i < owned; i++)
        {
            var candidate = gun.spawnableSo.spawnableID + ":" + i;
            bool used = false;
            foreach (var item in guns.Values)
                if (item.Gun != null && item.Slot == candidate && !ReferenceEquals(item.Gun, gun)) { used = true; break; }
            if (!used) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns false while no save identity exists; switching to a new save unbinds and clears all
    /// records and resets the client display and reload state.
    /// </summary>
    bool SelectSave()
    {
        var save = saveIdentity();
        if (string.IsNullOrEmpty(save)) return false;
        if (save == selectedSave) return true;
        journal.Select(save);
        foreach (var state in guns.Values) state.Magazine.Bind(0);
        guns.Clear();
        selectedSave = save;
        display.Reset(sequence == int.MaxValue ? sequence : sequence + 1);
        reloadUntil = 0;
        pendingReload = 0;
        return true;
    }

    /// <summary>
    /// Gets or creates the host record; a new record starts from the journal's stored ammo for its
    /// slot and is committed at once. Throws once 512 records exist.
    /// </summary>
    HostGun State(QuotaGun gun)
    {
        if (!SelectSave()) return null;
        HostGun state;
        if (guns.TryGetValue(gun.netId, out state) && ReferenceEquals(state.Gun, gun)) return state;
        if (guns.Count >= 512)
            throw new System.InvalidOperationException("Magazine gun limit exceeded.");
        int owned;
        var slot = Slot(gun, out owned);
        if (slot == null) return null;
        state = new HostGun { Gun = gun, Slot = slot, Magazine = new GunMagazine(journal.Read(slot, owned)) };
        journal.Commit(slot, state.Magazine.Ammo);
        guns[gun.netId] = state;
        return state;
    }

    /// <summary>
    /// Checks run in order: peer allowed, sequence accepted against the peer's last, gun ownership,
    /// then query throttling. The peer's sequence advances before the ownership checks, so a
    /// rejected request still consumes its number.
    /// </summary>
    void Request(NetworkConnectionToClient connection, ChaosNetwork.GunRequest request)
    {
        try
        {
            if (!Enabled || !NetworkServer.active || !network.GunPeerAllowed(connection)) return;
            PeerSequence peer;
            if (!peers.TryGetValue(connection.connectionId, out peer) || !ReferenceEquals(peer.Connection, connection))
            {
                if (peers.Count >= 128) return;
                peers[connection.connectionId] = peer = new PeerSequence { Connection = connection };
            }
            if (!GunMagazine.AcceptSequence(request.Sequence, peer.Sequence)) return;
            peer.Sequence = request.Sequence;
            NetworkIdentity identity;
            if (!NetworkServer.spawned.TryGetValue(request.Gun, out identity)) return;
            var gun = identity.GetComponent<QuotaGun>();
            uint actor;
            if (!ActorOwns(connection, gun, out actor)) return;
            var now = Now;
            // Only queries (action 0) are throttled to one per 0.25 seconds, though shots and
            // reloads also push NextQuery forward.
            if (request.Action == 0 && now < peer.NextQuery) return;
            peer.NextQuery = now + .25;
            var state = State(gun);
            if (state == null) return;
            state.Magazine.Bind(actor);
            state.Connection = connection;
            state.Sequence = request.Sequence;
            int accepted = 0;
            // Shot: any earlier reserved shot is invalidated, and a successful reservation is
            // committed and echoed back as AcceptedShot.
            if (request.Action == 1)
            {
                state.Magazine.InvalidateShot();
                float cooldown = (float)NativeCooldown.GetValue(gun);
                if (state.Magazine.Reserve(actor, now, cooldown))
                {
                    journal.Commit(state.Slot, state.Magazine.Ammo);
                    accepted = request.Sequence;
                }
            }
            else if (request.Action == 2) state.Magazine.BeginReload(actor, now);
            Reply(state, accepted);
        }
        catch (System.Exception error) { Fail(error); }
    }

    /// <summary>
    /// Sends nothing until a request has set a connection and sequence and the magazine is bound.
    /// Remaining reload time is clamped to between 0 and ReloadSeconds.
    /// </summary>
    void Reply(HostGun state, int acceptedShot = 0)
    {
        if (state.Connection == null || state.Sequence <= 0 || state.Magazine.Owner == 0) return;
        network.ReplyGun(state.Connection, new ChaosNetwork.GunState {
            Gun = state.Gun.netId, Owner = state.Magazine.Owner, Sequence = state.Sequence,
            AcceptedShot = acceptedShot, Ammo = (byte)state.Magazine.Ammo,
            Reload = state.Magazine.Reloading
                ? (float)System.Math.Max(0, System.Math.Min(GunMagazine.ReloadSeconds, state.Magazine.ReloadUntil - Now))
                : 0
        });
    }

    /// <summary>
    /// Advances sequence even when RequestGun fails; returns the number sent, or 0 on failure or
    /// once sequence reaches int.MaxValue, so callers compare it with what they expected.
    /// </summary>
    int Send(byte action)
    {
        if (localGun == null || sequence == int.MaxValue) return 0;
        var next = sequence + 1;
        sequence = next;
        if (!network.RequestGun(localGun.netId, next, action)) return 0;
        return next;
    }

    /// <summary>
    /// Accepts a snapshot only for the local gun and player, when the reload sequence check and the
    /// display both accept it. A reported reload extends reloadUntil but keeps reloadBegan if a
    /// reload was already running, so the animation continues; no reported reload clears the timer
    /// once no predicted shot is pending.
    /// </summary>
    void Receive(ChaosNetwork.GunState state)
    {
        if (localGun == null || state.Gun != localGun.netId || NetworkClient.localPlayer == null
            || state.Owner != NetworkClient.localPlayer.netId
            || !GunMagazine.AcceptReloadSnapshot(state.Sequence, pendingReload)
            || !display.Snapshot(state.Sequence, state.Ammo, state.AcceptedShot, Now)) return;
        pendingReload = 0;
        if (state.Reload > 0)
        {
            if (reloadUntil <= Now) reloadBegan = Now;
            reloadUntil = Now + state.Reload;
        }
        else if (display.PendingCount == 0) reloadUntil = 0;
    }

    /// <summary>
    /// Client gate for native Shoot: an empty magazine starts a reload instead. The next shot is
    /// predicted in the display before sending action 1; if Send returns another number the
    /// prediction is cancelled and the shot blocked.
    /// </summary>
    bool Shoot(QuotaGun gun)
    {
        if (!Enabled || localGun != gun || Held() != gun || !synced || pendingReload > 0
            || reloadUntil > Now || InputEvents.ActiveLayer != InputLayer.Unbound || overlayOpen()) return false;
        if (ammo <= 0) { Reload(); return false; }
        int next = sequence + 1;
        if (sequence == int.MaxValue || !display.Predict(next)) return false;
        if (Send(1) != next) { display.CancelPrediction(next); return false; }
        return true;
    }

    /// <summary>
    /// Starts the local timer optimistically and marks the reload pending under the next sequence;
    /// both are rolled back if Send fails.
    /// </summary>
    void Reload()
    {
        if (!Enabled || localGun == null || !synced || display.PendingCount > 0
            || ammo >= GunMagazine.Capacity || pendingReload > 0 || reloadUntil > Now) return;
        reloadBegan = Now;
        reloadUntil = Now + GunMagazine.ReloadSeconds;
        pendingReload = sequence + 1;
        if (Send(2) == 0) { reloadUntil = 0; pendingReload = 0; }
    }

    /// <summary>
    /// Scopes nest: each records the one it replaced and Dispose restores it exactly once.
    /// </summary>
    sealed class CommandScope : System.IDisposable
    {
        public QuotaGun Gun;
        public NetworkConnectionToClient Connection;
        public bool Allowed;
        readonly CommandScope previous;
        bool disposed;
        public CommandScope(QuotaGun gun, NetworkConnectionToClient connection)
        {
            Gun = gun; Connection = connection; previous = command; command = this;
        }
        public void Dispose() { if (disposed) return; disposed = true; command = previous; }
    }
    /// <summary>
    /// Thread-static so command scopes on different threads stay separate.
    /// </summary>
    [System.ThreadStatic] static CommandScope command;

    /// <summary>
    /// Route values 1, 2 and 4 come from the damage, hit-effect and shoot-effect prefixes. The
    /// command must come from the gun's owner inside its open scope, with finite vectors and an
    /// existing host record; the magazine's TakeRoute result is also stored in the scope.
    /// </summary>
    bool Authorize(QuotaGun gun, int route, object target, Vector3 direction, Vector3 point)
    {
        var scope = command;
        if (!Enabled || !NetworkServer.active || scope == null || scope.Gun != gun || scope.Connection == null
            || !Finite(direction) || !Finite(point)) return false;
        uint actor;
        HostGun state;
        if (!ActorOwns(scope.Connection, gun, out actor) || !guns.TryGetValue(gun.netId, out state)
            || !ReferenceEquals(state.Gun, gun)) return false;
        // Damage also needs a spawned network target and a near-unit direction: squared length 0.9
        // to 1.1, a length of roughly 0.95 to 1.05.
        if (route == 1)
        {
            var behaviour = target as NetworkBehaviour;
            NetworkIdentity registered;
            if (behaviour == null || behaviour.netId == 0 || !NetworkServer.spawned.TryGetValue(behaviour.netId, out registered)
                || !ReferenceEquals(registered, behaviour.netIdentity)
                || direction.sqrMagnitude < .9f || direction.sqrMagnitude > 1.1f) return false;
        }
        bool result = state.Magazine.TakeRoute(actor, Now, route);
        scope.Allowed = result;
        return result;
    }
    /// <summary>
    /// True when no instance exists; otherwise only inside a command scope for this gun whose last
    /// Authorize passed while still Enabled.
    /// </summary>
    public static bool NativeShotAllowed(QuotaGun gun)
    {
        return current == null || (command != null && command.Gun == gun && command.Allowed && current.Enabled);
    }
    static bool Finite(Vector3 value)
    {
        return GunMagazine.Finite(value.x) && GunMagazine.Finite(value.y) && GunMagazine.Finite(value.z);
    }

    static class LocalShootPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance) { return current == null || current.Shoot(__instance); }
    }
    static class LocalUsePatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance, bool __0)
        {
            if (!__0 || current == null) return true;
            if (!current.Enabled || current.localGun != __instance || !current.synced || current.pendingReload > 0
                || current.reloadUntil > Now || InputEvents.ActiveLayer != InputLayer.Unbound || current.overlayOpen()) return false;
            if (current.ammo <= 0) { current.Reload(); return false; }
            return true;
        }
    }
    static class NativeInvokerPatch
    {
        /// <summary>
        /// Mirror-generated command invokers for the gun's shoot and effect commands.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] {"InvokeUserCode_CmdShootPlayer__PlayerController__Vector3__Vector3",
                "InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3",
                "InvokeUserCode_CmdShootItem__Item__Vector3__Vector3",
                "InvokeUserCode_CmdPlayShootEffects__Vector3", "InvokeUserCode_CmdPlayHitEffects__Boolean__Vector3"})
                yield return AccessTools.Method(typeof(QuotaGun), name);
        }
        [HarmonyPriority(Priority.First)]
        static void Prefix(NetworkBehaviour __0, NetworkConnectionToClient __2, out CommandScope __state)
        {
            __state = new CommandScope(__0 as QuotaGun, __2);
        }
        static void Postfix(CommandScope __state) { if (__state != null) __state.Dispose(); }
        static System.Exception Finalizer(System.Exception __exception, CommandScope __state)
        {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }
    static class NativeDamagePatch
    {
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(QuotaGun), "UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3");
            yield return AccessTools.Method(typeof(QuotaGun), "UserCode_CmdShootNpc__NPC__Vector3__Vector3");
            yield return AccessTools.Method(typeof(QuotaGun), "UserCode_CmdShootItem__Item__Vector3__Vector3");
        }
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance, object __0, Vector3 __1, Vector3 __2)
        {
            return current == null || current.Authorize(__instance, 1, __0, __1, __2);
        }
    }
    static class NativeShootEffectsPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance, Vector3 __0) { return current == null || current.Authorize(__instance, 4, null, Vector3.forward, __0); }
    }
    static class NativeHitEffectsPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(QuotaGun __instance, Vector3 __1) { return current == null || current.Authorize(__instance, 2, null, Vector3.forward, __1); }
    }
    static class GunSpawnPatch
    {
        /// <summary>
        /// Registers each QuotaGun on the host as soon as it starts on the server.
        /// </summary>
        static void Postfix(Item __instance)
        {
            if (current == null || !NetworkServer.active || !(__instance is QuotaGun)) return;
            try { current.State((QuotaGun)__instance); }
            catch (System.Exception error) { current.Fail(error); }
        }
    }
    static class GunDestroyPatch
    {
        /// <summary>
        /// Forgets the record and the local gun before the item is destroyed.
        /// </summary>
        static void Prefix(Item __instance)
        {
            if (current == null || !(__instance is QuotaGun)) return;
            HostGun state;
            if (current.guns.TryGetValue(__instance.netId, out state) && ReferenceEquals(state.Gun, __instance))
                current.guns.Remove(__instance.netId);
            if (current.localGun == __instance)
            {
                current.RestorePose();
                current.localGun = null;
                current.display.Reset(current.sequence == int.MaxValue ? current.sequence : current.sequence + 1);
            }
        }
    }

    /// <summary>
    /// Undoes last frame's offset first, then, during a reload while the gun sits in the holder's
    /// hand, offsets it by GunMagazine.Motion of the elapsed fraction. At motion 1 it moves by
    /// (-0.035, -0.085, -0.045) and rotates 18, -12 and 22 degrees.
    /// </summary>
    public void LateTick()
    {
        RestorePose();
        if (!Enabled || localGun == null || Held() != localGun || reloadUntil <= Now || reducedMotion()) return;
        var transform = localGun.transform;
        if (transform.parent == null || localGun.NetworkHolder == null || transform.parent != localGun.NetworkHolder.handTransform) return;
        var progress = Mathf.Clamp01((float)((Now - reloadBegan) / GunMagazine.ReloadSeconds));
        var motion = (float)GunMagazine.Motion(progress, false);
        pose = transform;
        poseParent = transform.parent;
        posePosition = transform.localPosition;
        poseRotation = transform.localRotation;
        transform.localPosition = posePosition + new Vector3(-.035f, -.085f, -.045f) * motion;
        transform.localRotation = poseRotation * Quaternion.Euler(18f * motion, -12f * motion, 22f * motion);
    }
    void RestorePose()
    {
        // Restores only when the gun is still under the same parent, so a reparented gun is not
        // snapped back.
        if (pose != null && pose.parent == poseParent) { pose.localPosition = posePosition; pose.localRotation = poseRotation; }
        pose = null; poseParent = null;
    }

    public void DrawHud()
    {
        if (!Enabled || localGun == null || Held() != localGun || overlayOpen() || InputEvents.ActiveLayer != InputLayer.Unbound
            || InputEvents.IsEmoteWheelPressed) return;
        if (titleStyle == null)
        {
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft };
            titleStyle.normal.textColor = new Color(.65f, .78f, .91f);
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            hintStyle.normal.textColor = new Color(.82f, .86f, .9f);
        }
        var baseWidth = 218f;
        // Scale is the smallest of HudScale and what fits the panel with 24 pixels of margin; on a
        // screen 242 pixels wide the width term alone caps it at 1.
        var scale = Mathf.Min((float)GunMagazine.HudScale(Screen.height), Mathf.Max(1, Screen.width - 24f) / baseWidth);
        scale = Mathf.Min(scale, Mathf.Max(1, Screen.height - 24f) / 104f);
        var width = baseWidth * scale;
        var height = 104f * scale;
        titleStyle.fontSize = hintStyle.fontSize = GunMagazine.SmallFont(scale);
        var x = Mathf.Clamp(Screen.width * .77f, 8f, Screen.width - width - 12f);
        var y = Mathf.Clamp(Screen.height * .79f, 8f, Screen.height - height - 12f);
        var color = GUI.color;
        GUI.color = new Color(.035f, .055f, .085f, .92f);
        GUI.DrawTexture(new Rect(x, y, width, height), Texture2D.whiteTexture);
        GUI.color = new Color(.26f, .68f, .93f, .95f);
        GUI.DrawTexture(new Rect(x, y, 3f * scale, height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 14f * scale, y + 5f * scale, width - 24f * scale, 21f * scale),
            synced ? "AMMO  " + ammo + " / " + GunMagazine.Capacity : "AMMO  Syncing", titleStyle);
        for (var i = 0; i < GunMagazine.Capacity; i++)
        {
            var cx = x + (17 + i * 18) * scale;
            var cy = y + 33f * scale;
            // Gold for displayed rounds, dim for rounds the host still counts but the client has
            // predicted as spent, dark for empty slots.
            var colour = !synced ? new Color(.24f, .29f, .35f)
                : i < ammo ? new Color(1f, .83f, .39f)
                : i < display.AuthoritativeAmmo ? new Color(.53f, .49f, .35f) : new Color(.2f, .27f, .34f);
            DrawCartridge(cx, cy, scale, colour);
            // A round being spent is redrawn fading out, sliding down and right unless reduced
            // motion is on.
            var spend = display.SpendProgress(i, Now);
            if (spend >= 0)
            {
                var progress = (float)spend;
                DrawCartridge(cx + (reducedMotion() ? 0f : 5f * progress * scale),
                    cy + (reducedMotion() ? 0f : 14f * progress * scale), scale,
                    new Color(1f, .83f, .39f, 1 - progress));
            }
        }
        var remaining = System.Math.Max(0, reloadUntil - Now);
        GUI.Label(new Rect(x + 14f * scale, y + 76f * scale, width - 24f * scale, 22f * scale),
            pendingReload > 0 && remaining <= 0 ? "Reloading"
            : remaining > 0 ? "Reloading  " + remaining.ToString("0.0") + "s" : "F  Reload",
            hintStyle);
        if (remaining > 0)
        {
            GUI.color = new Color(.25f, .72f, .98f);
            GUI.DrawTexture(new Rect(x, y + height - 3f * scale,
                width * Mathf.Clamp01(1f - (float)(remaining / GunMagazine.ReloadSeconds)), 3f * scale),
                Texture2D.whiteTexture);
        }
        GUI.color = color;
    }

    /// <summary>
    /// Four stacked rectangles form the cartridge; GUI.color is reset to white afterwards.
    /// </summary>
    static void DrawCartridge(float x, float y, float scale, Color colour)
    {
        GUI.color = colour;
        GUI.DrawTexture(new Rect(x + 3f * scale, y, 3f * scale, 2f * scale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(x + 1.5f * scale, y + 2f * scale, 6f * scale, 4f * scale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(x, y + 6f * scale, 9f * scale, 18f * scale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(x - scale, y + 24f * scale, 11f * scale, 3f * scale), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// faulted is never cleared here, so Enabled stays false until disposal; host reloads and
    /// reserved shots are cancelled.
    /// </summary>
    void Fail(System.Exception error)
    {
        faulted = true; RestorePose();
        foreach (var state in guns.Values) { state.Magazine.CancelReload(); state.Magazine.InvalidateShot(); }
        if (log != null) log("Gun reload held: " + error.GetBaseException().Message);
    }
    /// <summary>
    /// Idempotent: later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; RestorePose();
        guns.Clear(); peers.Clear();
        display.Reset(sequence);
        network.GunRequested -= Request;
        network.GunStateReceived -= Receive;
        if (current == this) current = null;
        if (reloadHarmony != null) reloadHarmony.UnpatchSelf();
    }

    /// <summary>
    /// Returns a no-op unless hosting with a save. Otherwise it captures the journal's recovery now
    /// and returns a delegate that applies it and clears selectedSave so the save is reselected on
    /// next use; a failure in it faults this instance and rethrows.
    /// </summary>
    internal System.Action CaptureResetRecovery()
    {
        if (!NetworkServer.active || !SelectSave()) return delegate { };
        var files = journal.CaptureRecovery();
        return delegate {
            try { files(); selectedSave = null; guns.Clear(); display.Reset(sequence == int.MaxValue ? sequence : sequence + 1); reloadUntil = 0; pendingReload = 0; }
            catch (System.Exception error) { Fail(error); throw; }
        };
    }
    /// <summary>
    /// Throws unless hosting with a save identity; starts fresh journal data for that save and
    /// drops all current records.
    /// </summary>
    internal void StartFreshRun()
    {
        var save = saveIdentity();
        if (!NetworkServer.active || string.IsNullOrEmpty(save)) throw new System.InvalidOperationException("Fresh magazines need a native save.");
        journal.StartFresh(save);
        selectedSave = save;
        foreach (var state in guns.Values) state.Magazine.Bind(0);
        guns.Clear();
        display.Reset(sequence == int.MaxValue ? sequence : sequence + 1);
        reloadUntil = 0; pendingReload = 0;
    }

    void InitializePatches()
    {
        Patch(typeof(LocalShootPatch), "Shoot");
        Patch(typeof(LocalUsePatch), "OnUseItem");
        foreach (var method in NativeInvokerPatch.TargetMethods())
            reloadHarmony.Patch(method, prefix: Hook(typeof(NativeInvokerPatch), "Prefix"),
                postfix: Hook(typeof(NativeInvokerPatch), "Postfix"), finalizer: Hook(typeof(NativeInvokerPatch), "Finalizer"));
        foreach (var method in NativeDamagePatch.TargetMethods())
            reloadHarmony.Patch(method, prefix: Hook(typeof(NativeDamagePatch), "Prefix"));
        Patch(typeof(NativeShootEffectsPatch), "UserCode_CmdPlayShootEffects__Vector3");
        Patch(typeof(NativeHitEffectsPatch), "UserCode_CmdPlayHitEffects__Boolean__Vector3");
        reloadHarmony.Patch(AccessTools.Method(typeof(Item), "OnDestroy"), prefix: Hook(typeof(GunDestroyPatch), "Prefix"));
        reloadHarmony.Patch(AccessTools.Method(typeof(Item), "OnStartServer"), postfix: Hook(typeof(GunSpawnPatch), "Postfix"));
    }
    /// <summary>
    /// Every hook runs with first priority.
    /// </summary>
    static HarmonyMethod Hook(System.Type type, string name)
    {
        return new HarmonyMethod(AccessTools.Method(type, name)) { priority = Priority.First };
    }
    void Patch(System.Type patch, string name)
    {
        reloadHarmony.Patch(AccessTools.Method(typeof(QuotaGun), name), prefix: Hook(patch, "Prefix"));
    }
}
