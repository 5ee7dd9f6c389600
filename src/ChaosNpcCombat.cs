/*
 * Turns validated gun shots on casino NPCs into lasting, host-authoritative deaths and keeps those
 * deaths consistent across peers. Harmony patches wrap the gun's shoot-NPC command. The invoker
 * patch records the sending connection in a thread-static scope. The command prefix builds a
 * KillAttempt only when every check in Prepare passes, and the postfix hands it to Complete, which
 * records the key, makes a corpse, sprays blood and awards the shooter. Deaths are stored as
 * stable string keys mapped from each NPC's floor index and holder slot, and Tick and
 * SetAuthoritativeDeaths apply the host's key set. One static current instance links the patches
 * to their owner, so only one may exist until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using ChaosNight.Core;

namespace ChaosNight
{
    // Accepts only a server-authorized shot on one exact, spawned, registered
    // casino NPC.
    sealed class ChaosNpcCombat : IDisposable
    {
        /// <summary>
        /// The single live owner that every patch reads. The constructor sets it and Dispose clears
        /// it when it still points here.
        /// </summary>
        static ChaosNpcCombat current;
        /// <summary>
        /// Private game members are looked up by reflection. A lookup that fails leaves null, and
        /// for most of these that makes NativeSupported false.
        /// </summary>
        static readonly FieldInfo NpcsField =
            AccessTools.Field(typeof(NPCSpawner), "NPCs");
        static readonly FieldInfo SpawnerInstance =
            AccessTools.Field(typeof(NPCSpawner), "_instance");
        static readonly FieldInfo ControllerInstance =
            AccessTools.Field(typeof(NPCController), "_instance");
        static readonly FieldInfo RecoveryField =
            AccessTools.Field(typeof(NPC), "_ragdollRoutine");
        static readonly FieldInfo GunRangeField =
            AccessTools.Field(typeof(QuotaGun), "raycastDistance");
        static readonly FieldInfo GunMaskField =
            AccessTools.Field(typeof(QuotaGun), "rayMask");
        static readonly FieldInfo GunCooldownField =
            AccessTools.Field(typeof(QuotaGun), "shootCooldown");
        static readonly FieldInfo GunHitEffectField =
            AccessTools.Field(typeof(QuotaGun), "hitVFX");
        /// <summary>
        /// The command body and its network invoker are patched separately. The invoker sees the
        /// sending connection, and the body sees the NPC, the direction and the reported point.
        /// </summary>
        static readonly MethodInfo NpcCommand =
            AccessTools.Method(typeof(QuotaGun),
                "UserCode_CmdShootNpc__NPC__Vector3__Vector3");
        static readonly MethodInfo NpcInvoker =
            AccessTools.Method(typeof(QuotaGun),
                "InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3");
        /// <summary>
        /// NativeSupported also requires this method to return void and take no parameters.
        /// </summary>
        static readonly MethodInfo NativeQuotaAward =
            AccessTools.Method(typeof(QuotaGun), "AwardQuotaFraction");
        /// <summary>
        /// Thread-static, so the sender recorded by the invoker patch is seen only by the command
        /// body on the same thread. Scopes nest through CommandScope.previous.
        /// </summary>
        [ThreadStatic] static CommandScope command;
        /// <summary>
        /// Carries an accepted shot from the command prefix to its postfix through Harmony's
        /// __state. This lets Complete act on the same gun, NPC, sender and stable key that Prepare
        /// checked.
        /// </summary>
        sealed class KillAttempt
        {
            public QuotaGun Gun;
            public NPC Npc;
            public NetworkConnectionToClient Connection;
            public string Key;
            public Vector3 HitPoint;
            public Vector3 Direction;
        }
        /// <summary>
        /// Pushes itself as the current command when constructed and restores the previous one on
        /// Dispose, forming a per-thread stack. Dispose runs only once, so the Postfix and the
        /// Finalizer can both call it.
        /// </summary>
        sealed class CommandScope : IDisposable
        {
            public QuotaGun Gun;
            public NetworkConnectionToClient Connection;
            CommandScope previous;
            bool disposed;

            public CommandScope(QuotaGun gun, NetworkConnectionToClient connection)
            {
                Gun = gun;
                Connection = connection;
                previous = command;
                command = this;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                command = previous;
            }
        }
        readonly Func<bool> featureAllowed;
        readonly Func<bool> nativeQuotaOverrideAllowed;
        /// <summary>
        /// Called with the shooter's connection and the dead NPC's key once a kill is confirmed.
        /// Its exceptions are logged and do not stop the death from being recorded.
        /// </summary>
        readonly Func<NetworkConnectionToClient, string, bool> award;
        readonly Action<string> log;
        readonly Action deathChanged;
        readonly ChaosNpcPanic panic;
        /// <summary>
        /// killed holds the stable keys of dead NPCs for the current day token. fresh holds keys
        /// first learned in the same epoch whose corpse is not yet made, so Tick can play their
        /// blood once.
        /// </summary>
        readonly HashSet<string> killed =
            new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> fresh =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Marks objects already turned into corpses. The set-state, register and destroy patches
        /// consult it by object.
        /// </summary>
        readonly Dictionary<NPC, string> corpses =
            new Dictionary<NPC, string>();
        /// <summary>
        /// stableKeys and stableParents are rebuilt together by CacheStableKeys. A cached key is
        /// trusted only while the NPC's parent transform is still the remembered one.
        /// </summary>
        readonly Dictionary<NPC, string> stableKeys =
            new Dictionary<NPC, string>();
        readonly Dictionary<NPC, Transform> stableParents =
            new Dictionary<NPC, Transform>();
        /// <summary>
        /// NPCs whose corpse setup threw, so Tick does not retry them every frame.
        /// </summary>
        readonly HashSet<NPC> failedCorpses = new HashSet<NPC>();
        readonly NpcShotGate shots = new NpcShotGate();
        /// <summary>
        /// Spawned blood effects. Tick prunes destroyed entries, and BloodBurst allows at most
        /// eight at once.
        /// </summary>
        readonly List<GameObject> blood = new List<GameObject>();
        /// <summary>
        /// dayToken identifies the epoch of the current death list. active says whether the host
        /// enabled combat for it.
        /// </summary>
        string dayToken;
        bool active;
        bool disposed;
        /// <summary>
        /// The fallback Resources load of the blood prefab is tried at most once per instance.
        /// </summary>
        bool triedBloodResource;
        GameObject bloodPrefab;

        /// <summary>
        /// True only when every reflected member that combat needs was found and the quota method
        /// has the expected shape. Tick and the patches check it first, so a missing member turns
        /// combat off instead of failing inside reflection calls.
        /// </summary>
        public static bool NativeSupported
        {
            get
            {
                return NpcsField != null && SpawnerInstance != null &&
                    ControllerInstance != null && RecoveryField != null &&
                    GunRangeField != null && GunMaskField != null &&
                    GunCooldownField != null && NpcCommand != null &&
                    NpcInvoker != null && NativeQuotaAward != null &&
                    NativeQuotaAward.ReturnType == typeof(void) &&
                    NativeQuotaAward.GetParameters().Length == 0;
            }
        }

        /// <summary>
        /// featureAllowed and award are required, while log and deathChanged are optional. The
        /// quota-override check defaults to always allowing suppression of native quota cash. A
        /// second instance is refused while another one owns current.
        /// </summary>
        public ChaosNpcCombat(Func<bool> featureAllowed,
            Func<NetworkConnectionToClient, string, bool> award,
            Action<string> log,
            Func<bool> nativeQuotaOverrideAllowed = null,
            Action deathChanged = null)
        {
            if (featureAllowed == null || award == null)
                throw new ArgumentNullException();
            if (current != null)
                throw new InvalidOperationException(
                    "NPC combat already has an owner.");
            this.featureAllowed = featureAllowed;
            this.award = award;
            this.log = log;
            this.deathChanged = deathChanged;
            panic = new ChaosNpcPanic(IsDead, log);
            this.nativeQuotaOverrideAllowed = nativeQuotaOverrideAllowed ??
                delegate { return true; };
            current = this;
        }

        /// <summary>
        /// Applies the host's whole death list for a day token. A token over 128 characters, a
        /// missing list or more than 512 keys is ignored. One invalid or duplicate key drops the
        /// entire list and leaves state untouched.
        /// </summary>
        public void SetAuthoritativeDeaths(string token, string[] keys,
            bool enabled)
        {
            if (disposed || token == null || token.Length > 128 ||
                keys == null || keys.Length > 512) return;
            // When the policy reports this token, key count and flag as a cleared epoch, all death
            // state is reset instead of applied.
            if (NpcCombatPolicy.ClearDeathEpoch(token, keys.Length,
                enabled))
            {
                ResetAuthoritativeDeaths();
                return;
            }
            // An empty token that is not a cleared epoch carries nothing to apply.
            if (token.Length == 0) return;
            var next = new HashSet<string>(StringComparer.Ordinal);
            foreach (string value in keys)
            {
                if (!NpcCombatPolicy.ValidKey(value) || !next.Add(value))
                    return;
            }
            // A different epoch discards every per-object cache and all earlier deaths, so keys
            // from another day never mark these NPCs.
            bool sameEpoch = NpcCombatPolicy.SameDeathEpoch(dayToken, token);
            if (!sameEpoch)
            {
                panic.Reset(true);
                corpses.Clear();
                stableKeys.Clear();
                stableParents.Clear();
                failedCorpses.Clear();
                shots.Clear();
                fresh.Clear();
                killed.Clear();
            }
            // Only keys new within the same epoch become fresh and get a blood burst; a new epoch
            // makes its corpses silently. Example: killed holds {a}, the list is {a,b} and the
            // token is unchanged, so fresh gains only b.
            foreach (string key in next)
                if (sameEpoch && !killed.Contains(key)) fresh.Add(key);
            // Clients take the host's set as a whole.
            if (!NetworkServer.active) killed.Clear();
            // On the host the list is merged into killed, so its own kills stay. On clients killed
            // was just emptied, so it becomes exactly the list.
            foreach (string key in next) killed.Add(key);
            dayToken = token;
            active = enabled;
            if (!active) panic.Reset(false);
        }

        /// <summary>
        /// Sorted ordinally so the same set always produces the same array, whatever the hash-set
        /// order.
        /// </summary>
        public string[] GetAuthoritativeDeathKeys()
        {
            List<string> ordered = new List<string>(killed);
            ordered.Sort(StringComparer.Ordinal);
            return ordered.ToArray();
        }

        /// <summary>
        /// Returns to the state with no epoch: combat inactive, no token, no deaths and no
        /// per-object caches.
        /// </summary>
        public void ResetAuthoritativeDeaths()
        {
            if (disposed) return;
            panic.Reset(true);
            active = false;
            dayToken = null;
            killed.Clear();
            fresh.Clear();
            corpses.Clear();
            stableKeys.Clear();
            stableParents.Clear();
            failedCorpses.Clear();
            shots.Clear();
        }

        public NpcPanicEvent GetPanicEvent()
        {
            return panic.Snapshot;
        }

        /// <summary>
        /// Panic events received while combat is inactive or disposed only reset panic.
        /// </summary>
        public void SetAuthoritativePanic(NpcPanicEvent value)
        {
            if (disposed || !active) { panic.Reset(false); return; }
            panic.Receive(value, NativeNpcs());
        }

        /// <summary>
        /// A null NPC counts as dead. Otherwise the NPC is dead when it is already a corpse or its
        /// cached key is in killed.
        /// </summary>
        bool IsDead(NPC npc)
        {
            string key;
            return npc == null || corpses.ContainsKey(npc) ||
                (stableKeys.TryGetValue(npc, out key) && killed.Contains(key));
        }

        /// <summary>
        /// Static entry points for other code. They answer false when there is no live owner.
        /// </summary>
        internal static bool PanicControlsNpc(NPC npc)
        {
            return current != null && !current.disposed && current.panic.Controls(npc);
        }

        internal static bool ConfirmedDead(NPC npc)
        {
            return current != null && !current.disposed && current.IsDead(npc);
        }

        /// <summary>
        /// Per-frame driver. It prunes destroyed blood and stops panic when combat is off, outside
        /// the casino or unsupported. It then advances panic and makes a corpse of every listed NPC
        /// whose stable key is in killed, which is how deaths received from the host appear on
        /// clients.
        /// </summary>
        public void Tick(bool casinoActive)
        {
            if (disposed) return;
            for (int i = blood.Count - 1; i >= 0; i--)
                if (blood[i] == null) blood.RemoveAt(i);
            if (!active || !casinoActive || !NativeSupported)
            {
                panic.Reset(false);
                return;
            }
            SyncList<NPC> npcs = NativeNpcs();
            if (npcs == null || npcs.Count > NpcCombatPolicy.MaximumNpcs) { panic.Reset(false); return; }
            panic.Tick(true, npcs);
            // Corpses are made only when every listed NPC can be keyed. If the mapping fails, this
            // frame does nothing more.
            if (!CacheStableKeys(npcs)) return;
            foreach (NPC npc in npcs)
            {
                string key = StableKey(npc);
                if (key == null || !killed.Contains(key) ||
                    corpses.ContainsKey(npc) || failedCorpses.Contains(npc))
                    continue;
                try
                {
                    MakeCorpse(npc, key);
                    // fresh.Remove is true only for a key first learned in this epoch, so the
                    // burst plays once. It appears 0.6 above the NPC's position with no direction.
                    if (fresh.Remove(key))
                        BloodBurst(null, npc.transform.position +
                            Vector3.up * 0.6f, Vector3.zero);
                }
                catch (Exception error)
                {
                    // Failed NPCs are skipped by later ticks until they are destroyed or state is
                    // cleared.
                    failedCorpses.Add(npc);
                    Failure(error);
                }
            }
        }

        /// <summary>
        /// Reads the spawner singleton's NPC list by reflection. Returns null when the spawner or
        /// field is missing or the value is not a SyncList&lt;NPC&gt;.
        /// </summary>
        static SyncList<NPC> NativeNpcs()
        {
            NPCSpawner spawner = SpawnerInstance == null ? null :
                SpawnerInstance.GetValue(null) as NPCSpawner;
            if (spawner == null || NpcsField == null) return null;
            return NpcsField.GetValue(spawner) as SyncList<NPC>;
        }

        // A key stays bound to the parent slot it was mapped from.
        string StableKey(NPC npc)
        {
            // Only exact NPC objects with a parent are keyed. A cached key is returned only while
            // the parent is unchanged; otherwise null, so a reparented NPC is never taken for the
            // one mapped before.
            if (npc == null || npc.GetType() != typeof(NPC) ||
                npc.transform.parent == null) return null;
            string key;
            Transform parent;
            if (stableKeys.TryGetValue(npc, out key))
            {
                if (!stableParents.TryGetValue(npc, out parent) ||
                    parent != npc.transform.parent) return null;
                return key;
            }
            // An uncached NPC causes a remap of the whole current list before the lookup is
            // repeated.
            SyncList<NPC> npcs = NativeNpcs();
            if (!CacheStableKeys(npcs) || !stableKeys.TryGetValue(npc, out key))
                return null;
            return key;
        }

        /// <summary>
        /// Returns true when every NPC in the list has a key. The first pass fails on any null,
        /// subclassed or parentless NPC, or on one whose parent changed, and it skips the remap
        /// when every NPC is already known. Otherwise each slot's floor index, holder instance id
        /// and earlier key go to the policy, and the caches change only if that mapping succeeds.
        /// </summary>
        bool CacheStableKeys(SyncList<NPC> npcs)
        {
            if (npcs == null || npcs.Count > NpcCombatPolicy.MaximumNpcs) return false;
            bool stale = false;
            foreach (NPC npc in npcs)
            {
                if (npc == null || npc.GetType() != typeof(NPC) ||
                    npc.transform.parent == null)
                    return false;
                Transform rememberedParent;
                if (!stableParents.TryGetValue(npc, out rememberedParent))
                    stale = true;
                else if (rememberedParent != npc.transform.parent)
                    return false;
            }
            if (!stale) return true;

            int[] floors = new int[npcs.Count];
            int[] holderIds = new int[npcs.Count];
            bool[] registered = new bool[npcs.Count];
            string[] remembered = new string[npcs.Count];
            string[] output;
            Transform[] transformByIndex = new Transform[npcs.Count];
            HashSet<NPC> seenNpcs = new HashSet<NPC>();
            for (int i = 0; i < npcs.Count; i++)
            {
                NPC npc = npcs[i];
                Transform parent = npc.transform.parent;
                NPCHolder holder = parent.GetComponent<NPCHolder>();
                CasinoFloor floor = holder == null ? null :
                    holder.GetComponentInParent<CasinoFloor>();
                // An NPC that is not under a holder on a casino floor, or is listed twice, aborts
                // the remap with the caches unchanged.
                if (floor == null || !seenNpcs.Add(npc)) return false;
                floors[i] = floor.floorIndex;
                holderIds[i] = parent.GetInstanceID();
                registered[i] = true;
                // Earlier keys are passed so the policy sees existing bindings. An NPC with no
                // cached key passes null.
                stableKeys.TryGetValue(npc, out remembered[i]);
                transformByIndex[i] = parent;
            }
            if (!NpcCombatPolicy.TryMapSlots(floors, holderIds, registered,
                remembered, out output)) return false;

            // Both caches are replaced together so keys and parents stay in step. NPCs no longer
            // in the list drop out.
            stableKeys.Clear();
            stableParents.Clear();
            for (int i = 0; i < npcs.Count; i++)
            {
                stableKeys.Add(npcs[i], output[i]);
                stableParents.Add(npcs[i], transformByIndex[i]);
            }
            return true;
        }

        /// <summary>
        /// Server-side gate for one shot. It gathers evidence about the sender, its character, the
        /// held gun, the target NPC, the direction and the range, then asks the policy whether the
        /// shot is eligible and applies the per-gun cadence. Returning null blocks the native
        /// command.
        /// </summary>
        KillAttempt Prepare(QuotaGun gun, NPC npc, Vector3 direction,
            Vector3 reportedPoint)
        {
            // The sender is known only if the invoker patch opened a scope for this same gun.
            // Otherwise every connection-based check fails.
            NetworkConnectionToClient sender = command == null ||
                command.Gun != gun ? null : command.Connection;
            NetworkIdentity identity = sender == null ? null :
                sender.identity;
            PlayerInventory holder = gun == null ? null : gun.NetworkHolder;
            SyncList<NPC> npcs = NativeNpcs();
            string stableKey = StableKey(npc);
            NetworkConnectionToClient byId;
            // The connection must still be the one registered under its id, not another object
            // with the same id.
            bool currentConnection = sender != null &&
                NetworkServer.connections.TryGetValue(sender.connectionId,
                    out byId) && object.ReferenceEquals(byId, sender);
            NetworkIdentity owned;
            // The sender's identity must be spawned under its own netId, owned by this connection,
            // and carry a PlayerProfile.
            bool ownedSpawnedCharacter = identity != null &&
                identity.netId != 0 &&
                object.ReferenceEquals(identity.connectionToClient, sender) &&
                NetworkServer.spawned.TryGetValue(identity.netId, out owned) &&
                object.ReferenceEquals(owned, identity) &&
                identity.GetComponent<PlayerProfile>() != null;
            NetworkIdentity spawnedGun;
            // The gun must be spawned, held in the sender's player's hand and not in a pocket.
            bool heldSpawnedGun = gun != null && gun.netId != 0 &&
                holder != null && identity != null &&
                object.ReferenceEquals(holder.netIdentity, identity) &&
                holder.holdingItem == gun && !gun.isInPocket &&
                NetworkServer.spawned.TryGetValue(gun.netId, out spawnedGun) &&
                object.ReferenceEquals(spawnedGun, gun.netIdentity);
            NetworkIdentity spawnedNpc;
            // The NPC must be live on the server, spawned under its netId, present in the
            // spawner's list, keyed and carrying a Rigidbody. It must also not already be a corpse
            // or hold a killed key.
            bool registeredCasinoNpc = npc != null && npc.isServer &&
                npc.isActiveAndEnabled && npc.netId != 0 &&
                stableKey != null && npcs != null && npcs.Count <= NpcCombatPolicy.MaximumNpcs &&
                npcs.Contains(npc) &&
                npc.GetComponent<Rigidbody>() != null &&
                NetworkServer.spawned.TryGetValue(npc.netId,
                    out spawnedNpc) &&
                object.ReferenceEquals(spawnedNpc, npc.netIdentity) &&
                !corpses.ContainsKey(npc) && !killed.Contains(stableKey);
            // Accepts a near-unit direction: a squared length from 0.81 to 1.21 means a length
            // from 0.9 to 1.1. Example: (0,0,1.05) has a squared length of 1.1025 and passes.
            bool validDirection = Finite(direction) &&
                direction.sqrMagnitude >= 0.81f &&
                direction.sqrMagnitude <= 1.21f && Finite(reportedPoint);
            float range = gun == null ? 0f :
                (float)GunRangeField.GetValue(gun);
            float cooldown = gun == null ? -1f :
                (float)GunCooldownField.GetValue(gun);
            PlayerController controller = identity == null ? null :
                identity.GetComponent<PlayerController>();
            RaycastHit exact = default(RaycastHit);
            // Range must be finite, positive and at most 250. The reported point must lie within
            // range plus 0.4 of the shooter's head. Example: with range 100, a point 100.3 away
            // passes and one 100.5 away fails.
            bool withinRange = Finite(range) && range > 0f && range <= 250f &&
                controller != null && controller.head != null &&
                Vector3.Distance(controller.head.transform.position,
                    reportedPoint) <= range + 0.4f;
            // The server's own ray test runs only after the cheaper checks. Its result fills both
            // the hit and point-match evidence, and exact supplies the hit point used for blood.
            bool hitsNpc = validDirection && withinRange &&
                ChaosGunTargeting.TryValidateNpcShot(gun, sender, npc,
                    direction, reportedPoint, out exact);
            GameManager manager = Extensions.NetworkSingleton<GameManager>.Instance;
            NpcShotEvidence evidence = new NpcShotEvidence {
                HostActive = NetworkServer.active,
                CompatibleRoom = active && featureAllowed(),
                CasinoDay = manager != null && manager.state ==
                    GameState.Casino && manager.HasDayStarted,
                CurrentConnection = currentConnection,
                Authenticated = sender != null && sender.isAuthenticated,
                Ready = sender != null && sender.isReady,
                OwnedSpawnedCharacter = ownedSpawnedCharacter,
                HeldSpawnedGun = heldSpawnedGun,
                RegisteredCasinoNpc = registeredCasinoNpc,
                ValidDirection = validDirection,
                ServerRayHitsNpc = hitsNpc,
                WithinRange = withinRange,
                ReportedPointMatches = hitsNpc
            };
            if (!NpcCombatPolicy.Eligible(evidence)) return null;
            // Cadence is checked only for shots the policy accepts. A shot refused here also
            // returns null and blocks the native command.
            if (!shots.TryAccept(gun.GetInstanceID(), Time.time, cooldown))
                return null;
            return new KillAttempt {
                Gun = gun,
                Npc = npc,
                Connection = sender,
                Key = stableKey,
                HitPoint = exact.point,
                Direction = direction.normalized
            };
        }

        /// <summary>
        /// Runs after the native command body. The policy confirms the death from the NPC's native
        /// Dead state and whether the key is already killed. The key is then recorded, the corpse
        /// made, blood sprayed at the server's hit point, panic informed, the shooter awarded and
        /// listeners notified.
        /// </summary>
        void Complete(KillAttempt attempt)
        {
            if (attempt == null || attempt.Npc == null ||
                !NpcCombatPolicy.ConfirmDeath(true, NetworkServer.active,
                    attempt.Npc.State == NPC.NPCState.Dead,
                    killed.Contains(attempt.Key))) return;
            killed.Add(attempt.Key);
            fresh.Remove(attempt.Key);
            MakeCorpse(attempt.Npc, attempt.Key);
            BloodBurst(attempt.Gun, attempt.HitPoint, attempt.Direction);
            panic.ConfirmDeath(attempt.Npc, attempt.Key, NativeNpcs());
            // A failing award is logged, and the death notification still follows.
            try { award(attempt.Connection, attempt.Key); }
            catch (Exception error) { Failure(error); }
            if (deathChanged != null) deathChanged();
        }

        /// <summary>
        /// Records the corpse, stopping once 512 entries exist. On the server it forces Dead, stops
        /// the stored recovery coroutine, frees the NPC's behavior socket and unregisters it from
        /// the controller. On every peer it disables the animator, eyes and sound.
        /// </summary>
        void MakeCorpse(NPC npc, string key)
        {
            if (npc == null || corpses.Count >= 512) return;
            corpses[npc] = key;
            if (NetworkServer.active && npc.isServer)
            {
                // RecoveryPatch lets Dead through even for corpses. The check only avoids a
                // redundant set.
                if (npc.State != NPC.NPCState.Dead)
                    npc.State = NPC.NPCState.Dead;
                // A running recovery coroutine is stopped and its field nulled.
                Coroutine recovery = RecoveryField.GetValue(npc) as Coroutine;
                if (recovery != null)
                {
                    npc.StopCoroutine(recovery);
                    RecoveryField.SetValue(npc, null);
                }
                NPCController controller = ControllerInstance == null ? null :
                    ControllerInstance.GetValue(null) as NPCController;
                NPCBehaviorState state = controller == null ? null :
                    controller.GetNPCState(npc);
                if (state != null && state.currentSocket != null)
                {
                    // OnExit is called only if the NPC had entered the socket, and its failure is
                    // logged. The socket is still released and cleared afterwards.
                    try
                    {
                        if (state.hasEnteredSocket &&
                            state.currentSocket.Action != null)
                            state.currentSocket.Action.OnExit(npc,
                                state.currentSocket);
                    }
                    catch (Exception error) { Failure(error); }
                    state.currentSocket.Release();
                    state.currentSocket = null;
                    state.hasEnteredSocket = false;
                }
                // RegisterPatch then refuses any later registration of this corpse.
                if (controller != null) controller.UnregisterNPC(npc);
            }
            Animator animator = npc.GetComponent<Animator>();
            if (animator != null) animator.enabled = false;
            NPCEyes eyes = npc.GetComponent<NPCEyes>();
            if (eyes != null) eyes.enabled = false;
            if (npc.npcSfx != null) npc.npcSfx.enabled = false;
        }

        /// <summary>
        /// Spawns a short, purely visual blood spray, with at most eight alive at once. The prefab
        /// comes from the gun's hit effect or a single Resources load. It is refused if it holds a
        /// network identity, Rigidbody, Collider, any behaviour other than PlayVfxOnEnable, or
        /// anything but one to four particle systems.
        /// </summary>
        void BloodBurst(QuotaGun gun, Vector3 point,
            Vector3 direction = default(Vector3))
        {
            if (!Finite(point) || blood.Count >= 8) return;
            ObserveBloodPrefab(gun);
            if (!triedBloodResource && bloodPrefab == null)
            {
                triedBloodResource = true;
                bloodPrefab = Resources.Load<GameObject>("blood");
            }
            GameObject prefab = bloodPrefab;
            if (prefab == null ||
                prefab.GetComponentInChildren<NetworkIdentity>(true) != null ||
                prefab.GetComponentInChildren<Rigidbody>(true) != null ||
                prefab.GetComponentInChildren<Collider>(true) != null)
                return;
            MonoBehaviour[] behaviours =
                prefab.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null ||
                    behaviour.GetType() != typeof(PlayVfxOnEnable)) return;
            }
            ParticleSystem[] systems =
                prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0 || systems.Length > 4) return;
            // Aims the spray back along the shot and slightly upward. A near-zero direction, as
            // Tick passes, uses no rotation.
            Quaternion rotation = direction.sqrMagnitude > 0.01f ?
                Quaternion.LookRotation(-direction + Vector3.up * 0.35f) :
                Quaternion.identity;
            GameObject instance = UnityEngine.Object.Instantiate(prefab,
                point, rotation);
            blood.Add(instance);
            // All behaviours on the copy are disabled and destroyed, so it only shows what this
            // method emits.
            foreach (MonoBehaviour behaviour in
                instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.enabled = false;
                UnityEngine.Object.Destroy(behaviour);
            }
            foreach (ParticleSystem system in
                instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.loop = false;
                main.playOnAwake = false;
                main.maxParticles = 96;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 4.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.095f);
                main.gravityModifier = 1.2f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.stopAction = ParticleSystemStopAction.None;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                ParticleSystem.CollisionModule collision = system.collision;
                collision.enabled = false;
                ParticleSystem.TriggerModule trigger = system.trigger;
                trigger.enabled = false;
                ParticleSystem.SubEmittersModule subEmitters = system.subEmitters;
                subEmitters.enabled = false;
                ParticleSystem.LightsModule lights = system.lights;
                lights.enabled = false;
                ParticleSystem.TrailModule trails = system.trails;
                trails.enabled = false;
                system.gameObject.SetActive(true);
                system.Emit(72);
            }
            // Destroyed after two seconds, which outlasts the 0.55 to 1 second particle lifetimes.
            UnityEngine.Object.Destroy(instance, 2f);
        }

        /// <summary>
        /// Takes the first particle system under the gun's hit effect whose name contains "blood",
        /// ignoring case. Once a prefab is held, later calls return at once.
        /// </summary>
        void ObserveBloodPrefab(QuotaGun gun)
        {
            if (bloodPrefab != null || gun == null || GunHitEffectField == null)
                return;
            GameObject effect = GunHitEffectField.GetValue(gun) as GameObject;
            if (effect == null) return;
            ParticleSystem[] systems =
                effect.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                if (system.name.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0)
                { bloodPrefab = system.gameObject; return; }
            }
        }

        static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Logs the exception type and message without rethrowing. Nothing is logged when no log
        /// delegate was given.
        /// </summary>
        void Failure(Exception error)
        {
            if (log != null)
                log("NPC combat held: " + error.GetType().Name + ": " +
                    error.Message);
        }

        /// <summary>
        /// Runs once. It stops panic, destroys live blood, clears all state and frees current so a
        /// new owner can be constructed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            active = false;
            panic.Dispose();
            foreach (GameObject instance in blood)
                if (instance != null) UnityEngine.Object.Destroy(instance);
            blood.Clear();
            corpses.Clear();
            stableKeys.Clear();
            stableParents.Clear();
            failedCorpses.Clear();
            killed.Clear();
            fresh.Clear();
            shots.Clear();
            if (ReferenceEquals(current, this)) current = null;
        }

        /// <summary>
        /// Skips the gun's own quota award while this combat is live on the host and the policy
        /// says to suppress it. In every other case, including an exception, the native award runs.
        /// </summary>
        [HarmonyPatch]
        static class NativeQuotaCashPatch
        {
            static bool Prepare()
            {
                return NativeQuotaAward != null;
            }

            static MethodBase TargetMethod()
            {
                return NativeQuotaAward;
            }

            static bool Prefix()
            {
                ChaosNpcCombat owner = current;
                if (owner == null || owner.disposed || !NativeSupported ||
                    !NetworkServer.active) return true;
                try
                {
                    return !NpcCombatPolicy.SuppressNativeQuotaCash(
                        true, owner.disposed, NativeSupported,
                        NetworkServer.active,
                        owner.nativeQuotaOverrideAllowed());
                }
                catch (Exception error) { owner.Failure(error); return true; }
            }
        }

        /// <summary>
        /// Wraps the command invoker so the sending connection is in scope while the body runs. The
        /// first argument is the gun's behaviour and the third is the connection. The Finalizer
        /// closes the scope even when the invoker throws, and it returns the exception unchanged.
        /// </summary>
        [HarmonyPatch]
        static class ShooterPatch
        {
            static bool Prepare()
            {
                return NpcInvoker != null;
            }

            static MethodBase TargetMethod()
            {
                return NpcInvoker;
            }

            static void Prefix(NetworkBehaviour __0, NetworkConnectionToClient __2,
                out CommandScope __state)
            {
                __state = new CommandScope(__0 as QuotaGun, __2);
            }

            static void Postfix(CommandScope __state)
            {
                if (__state != null) __state.Dispose();
            }

            static Exception Finalizer(Exception __exception, CommandScope __state)
            {
                if (__state != null) __state.Dispose();
                return __exception;
            }
        }

        /// <summary>
        /// Guards the command body, and the reload gate can block any shot outright. When combat is
        /// not live, the native command runs untouched. When it is live, the body runs only with a
        /// KillAttempt, and any exception blocks it.
        /// </summary>
        [HarmonyPatch]
        static class ShootNpcPatch
        {
            static bool Prepare()
            {
                return NpcCommand != null;
            }

            static MethodBase TargetMethod()
            {
                return NpcCommand;
            }

            static bool Prefix(QuotaGun __instance, NPC __0, Vector3 __1,
                Vector3 __2, out KillAttempt __state)
            {
                __state = null;
                if (!ChaosGunReload.NativeShotAllowed(__instance)) return false;
                if (current == null || current.disposed || !NativeSupported ||
                    !NetworkServer.active || !current.active) return true;
                try
                {
                    if (!current.featureAllowed()) return true;
                    __state = current.Prepare(__instance, __0, __1, __2);
                    return __state != null;
                }
                catch (Exception error)
                { current.Failure(error); return false; }
            }

            /// <summary>
            /// Harmony runs postfixes even when the prefix skipped the body. A null attempt
            /// therefore reaches Complete and is ignored there.
            /// </summary>
            static void Postfix(KillAttempt __state)
            {
                if (current == null) return;
                try { current.Complete(__state); }
                catch (Exception error) { current.Failure(error); }
            }
        }

        // A corpse may only be set to Dead.
        [HarmonyPatch(typeof(NPC), "set_State")]
        static class RecoveryPatch
        {
            /// <summary>
            /// Returning false skips the setter, so any state other than Dead is dropped for a
            /// corpse. Without a live owner every change goes through.
            /// </summary>
            static bool Prefix(NPC __instance, NPC.NPCState __0)
            {
                return current == null || current.disposed ||
                    __0 == NPC.NPCState.Dead ||
                    !current.corpses.ContainsKey(__instance);
            }
        }

        // A corpse is never registered again.
        [HarmonyPatch(typeof(NPCController), "RegisterNPC")]
        static class RegisterPatch
        {
            /// <summary>
            /// Returning false skips registration. A null NPC goes to the native method unchanged.
            /// </summary>
            static bool Prefix(NPC __0)
            {
                return current == null || current.disposed || __0 == null ||
                    !current.corpses.ContainsKey(__0);
            }
        }

        [HarmonyPatch(typeof(NPC), "OnDestroy")]
        static class DestroyPatch
        {
            /// <summary>
            /// Drops per-object entries for the destroyed NPC. Its key stays in killed.
            /// </summary>
            static void Prefix(NPC __instance)
            {
                if (current != null)
                {
                    current.corpses.Remove(__instance);
                    current.stableKeys.Remove(__instance);
                    current.stableParents.Remove(__instance);
                    current.failedCorpses.Remove(__instance);
                }
            }
        }

        // Drops the per-gun cadence state when the gun is destroyed.
        [HarmonyPatch(typeof(Item), "OnDestroy")]
        static class GunDestroyPatch
        {
            static void Prefix(Item __instance)
            {
                // Keyed by instance id, matching the TryAccept call in Prepare.
                if (current != null && __instance is QuotaGun)
                    current.shots.Remove(__instance.GetInstanceID());
            }
        }

        // Learns the blood effect from the gun's native hit effects.
        [HarmonyPatch(typeof(QuotaGun), "PlayHitEffects")]
        static class BloodAssetPatch
        {
            static void Prefix(QuotaGun __instance)
            {
                // Runs on every hit effect, but ObserveBloodPrefab returns at once after a prefab
                // is found.
                if (current != null && !current.disposed)
                    current.ObserveBloodPrefab(__instance);
            }
        }
    }
}
