/*
 * Hooks the game's interaction, networking and gun code through Harmony so that the active
 * ChaosGunShop handles its own vendors and the QuotaGun aims from the camera centre. While the
 * native interact command runs, a thread-static context holds the shop vendor and its sender, and
 * a finalizer restores the earlier context afterwards. On the server, shop vendor interactions go
 * to Purchase instead of the native handler. The Shoot transpiler reroutes ray origin, direction,
 * hit body and raycast through ChaosGunTargeting, whose first-hit search is shared with the server
 * check that replays a claimed NPC hit from the player's head. ChaosJson fixes the serializer
 * settings for Chaos JSON.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChaosNight
{
    /// <summary>
    /// Holds the vendor and sending connection of the interact command being processed on the
    /// current thread.
    /// </summary>
    internal sealed class GunShopCommandContext
    {
        /// <summary>
        /// Set by GunShopNativeSenderPatch around one interact command; it is null when the
        /// interacted target is not one of the active shop's vendors.
        /// </summary>
        [ThreadStatic] internal static GunShopCommandContext Current;
        internal NetworkBehaviour Target;
        internal NetworkConnectionToClient Sender;
    }

    [HarmonyPatch(typeof(InteractableBase), "InvokeUserCode_CmdOnInteract__PlayerInteract")]
    internal static class GunShopNativeSenderPatch
    {
        /// <summary>
        /// The previous Current is saved in __state so a nested command gets the outer context
        /// back. A new context is made when the active shop owns __0; otherwise Current is set to
        /// null so a stale sender is not reused.
        /// </summary>
        private static void Prefix(NetworkBehaviour __0, NetworkConnectionToClient __2, out GunShopCommandContext __state)
        {
            __state = GunShopCommandContext.Current;
            var shop = ChaosGunShop.Active;
            GunShopCommandContext.Current = shop != null && shop.IsOwnVendor(__0)
                ? new GunShopCommandContext { Target = __0, Sender = __2 }
                : null;
        }

        /// <summary>
        /// Runs whether or not the command throws, restoring the saved context, and returns the
        /// exception unchanged so it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, GunShopCommandContext __state)
        {
            GunShopCommandContext.Current = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InteractableEventTrigger), "ServerOnInteract")]
    internal static class GunShopPurchasePatch
    {
        /// <summary>
        /// Returning false skips the native ServerOnInteract for the shop's own vendors so Purchase
        /// handles them; every other trigger runs the native code.
        /// </summary>
        private static bool Prefix(InteractableEventTrigger __instance, PlayerInteract __0)
        {
            var shop = ChaosGunShop.Active;
            if (shop == null || !shop.IsOwnVendor(__instance)) return true;
            shop.Purchase(__instance, __0);
            return false;
        }
    }

    [HarmonyPatch(typeof(CustomNetworkManager), "OnClientConnect")]
    internal static class GunShopClientRegistrationPatch
    {
        /// <summary>
        /// Asks the active shop to ensure its registration before the native connect logic runs;
        /// with no active shop nothing happens.
        /// </summary>
        private static void Prefix() { if (ChaosGunShop.Active != null) ChaosGunShop.Active.EnsureRegistered(); }
    }

    [HarmonyPatch(typeof(ElevatorManager), "ServerElevatorRoutine")]
    internal static class GunShopCasinoItemCleanupPatch
    {
        /// <summary>
        /// Gives the active shop the elevator manager so destroyed casino items are pruned before
        /// the native elevator routine starts.
        /// </summary>
        private static void Prefix(ElevatorManager __instance)
        {
            if (ChaosGunShop.Active != null) ChaosGunShop.Active.PruneDestroyedCasinoItems(__instance);
        }
    }

    public static class ChaosGunTargeting
    {
        public static event Action<NPC> NpcPanicTakingControl;

        public static bool NpcPanicControls(NPC npc) { return ChaosNpcCombat.PanicControlsNpc(npc); }
        public static bool NpcConfirmedDead(NPC npc) { return ChaosNpcCombat.ConfirmedDead(npc); }
        internal static void TakePanicControl(NPC npc)
        {
            // The handler is copied to a local before the null check so an unsubscribe between
            // check and call cannot leave a null delegate to invoke.
            var candidate = NpcPanicTakingControl;
            if (candidate != null) candidate(npc);
        }

        /// <summary>
        /// Each buffer is a shared static, one for client aiming and one for server validation, so
        /// one raycast must finish with its buffer before another uses it. A cast that fills all 64
        /// slots is treated as saturated.
        /// </summary>
        private const int MaximumHits = 64;
        private static readonly RaycastHit[] clientHits = new RaycastHit[MaximumHits];
        private static readonly RaycastHit[] serverHits = new RaycastHit[MaximumHits];
        /// <summary>
        /// Private QuotaGun fields read by reflection; if either lookup fails the field is null and
        /// TryValidateNpcShot rejects the shot.
        /// </summary>
        private static readonly System.Reflection.FieldInfo GunRange = AccessTools.Field(typeof(QuotaGun), "raycastDistance");
        private static readonly System.Reflection.FieldInfo GunMask = AccessTools.Field(typeof(QuotaGun), "rayMask");

        /// <summary>
        /// Climbs from the collider through at most MaximumNpcAncestorDepth transforms and returns
        /// the first NPC found. On each level the NPC check comes before the stop check, so an NPC
        /// that carries its own NetworkIdentity still resolves. A null collider or reaching the
        /// depth limit gives false.
        /// </summary>
        public static bool TryResolveNpc(Collider collider, out NPC npc)
        {
            npc = null;
            var current = collider == null ? null : collider.transform;
            for (int depth = 0; current != null && depth < Core.NpcCombatPolicy.MaximumNpcAncestorDepth; current = current.parent, depth++)
            {
                var candidate = current.GetComponent<NPC>();
                if (candidate != null) { npc = candidate; return true; }
                // Native NPC hits are detailed hitboxes under an NPC. Stop if we climb into a character,
                // item, or network object rather than treating it as the NPC.
                if (current.GetComponent<PlayerController>() != null || current.GetComponent<Item>() != null || current.GetComponent<NetworkIdentity>() != null) return false;
            }
            return false;
        }

        /// <summary>
        /// Stands in for the native attachedRigidbody read in Shoot: a hitbox under an NPC yields
        /// the NPC's own Rigidbody, other colliders keep attachedRigidbody, and null gives null.
        /// </summary>
        public static Rigidbody NativeHitBody(Collider collider)
        {
            NPC npc;
            return TryResolveNpc(collider, out npc) ? npc.GetComponent<Rigidbody>() : (collider == null ? null : collider.attachedRigidbody);
        }

        /// <summary>
        /// Replaces Shoot's first Transform.position read. With a Camera it uses the origin of the
        /// ray through viewport centre (0.5, 0.5); otherwise the transform position, or zero when
        /// the transform is null.
        /// </summary>
        public static Vector3 CameraRayOrigin(Transform cameraTransform)
        {
            var camera = cameraTransform == null ? null : cameraTransform.GetComponent<Camera>();
            return camera != null ? camera.ViewportPointToRay(new Vector3(.5f, .5f, 0f)).origin
                : (cameraTransform == null ? Vector3.zero : cameraTransform.position);
        }

        /// <summary>
        /// Replaces Shoot's first Transform.forward read, matching CameraRayOrigin; the fallbacks
        /// are the transform's forward, then Vector3.forward.
        /// </summary>
        public static Vector3 CameraRayDirection(Transform cameraTransform)
        {
            var camera = cameraTransform == null ? null : cameraTransform.GetComponent<Camera>();
            return camera != null ? camera.ViewportPointToRay(new Vector3(.5f, .5f, 0f)).direction
                : (cameraTransform == null ? Vector3.forward : cameraTransform.forward);
        }

        /// <summary>
        /// Takes the place of RaycastNonAlloc(Ray, ...) in Shoot, with the gun as an extra
        /// argument. Non-finite rays and ranges outside (0, 250] return 0. The triggers argument is
        /// unused because FirstHit ignores triggers. At most one hit, FirstHit's preferred one, is
        /// written to results[0], so the native code sees 0 or 1 hits.
        /// </summary>
        public static int ClientRaycast(Ray ray, RaycastHit[] results, float range, int mask,
            QueryTriggerInteraction triggers, QuotaGun gun)
        {
            if (results == null || results.Length == 0 || gun == null || !Finite(ray.origin) || !Finite(ray.direction)
                || !Finite(range) || range <= 0 || range > 250) return 0;
            RaycastHit closest;
            bool saturated;
            if (!FirstHit(ray.origin, ray.direction, range, mask, gun.NetworkHolder, gun, clientHits, out closest, out saturated)) return 0;
            results[0] = closest;
            return 1;
        }

        /// <summary>Server authority for successful QuotaGun network damage. The reported point must remain
        /// compatible with an unobstructed server-owned eye-to-hit ray.</summary>
        public static bool TryValidateNpcShot(QuotaGun gun, NetworkConnectionToClient connection, NPC npc,
            Vector3 direction, Vector3 reportedPoint, out RaycastHit hit)
        {
            hit = new RaycastHit();
            // The checks narrow step by step: server state, then a connection that is the live one
            // registered under its id and owns its player identity, then that identity being the
            // spawned one.
            if (!NetworkServer.active || gun == null || npc == null || connection == null || !gun.isServer || !npc.isServer
                || !connection.isAuthenticated || !connection.isReady || connection.identity == null || GunRange == null || GunMask == null) return false;
            NetworkConnectionToClient liveConnection;
            var playerIdentity = connection.identity;
            if (!NetworkServer.connections.TryGetValue(connection.connectionId, out liveConnection)
                || !object.ReferenceEquals(liveConnection, connection) || playerIdentity.netId == 0
                || !object.ReferenceEquals(playerIdentity.connectionToClient, connection)) return false;
            NetworkIdentity spawnedPlayerIdentity;
            if (!NetworkServer.spawned.TryGetValue(playerIdentity.netId, out spawnedPlayerIdentity)
                || !object.ReferenceEquals(spawnedPlayerIdentity, playerIdentity)) return false;
            var profile = playerIdentity.GetComponent<PlayerProfile>();
            var player = playerIdentity.GetComponent<PlayerController>();
            var holder = gun.NetworkHolder;
            NetworkIdentity gunIdentity, npcIdentity;
            // The gun must be spawned, held in hand and not pocketed by this same player; the NPC
            // must be spawned and active, and the player needs a nonzero steamId and a head.
            if (profile == null || profile.steamId == 0UL || player == null || player.head == null || holder == null
                || !object.ReferenceEquals(holder.netIdentity, playerIdentity)
                || holder.holdingItem != gun || gun.isInPocket || gun.netId == 0 || !NetworkServer.spawned.TryGetValue(gun.netId, out gunIdentity)
                || !object.ReferenceEquals(gunIdentity, gun.netIdentity) || npc.netId == 0 || !NetworkServer.spawned.TryGetValue(npc.netId, out npcIdentity)
                || !object.ReferenceEquals(npcIdentity, npc.netIdentity) || !npc.gameObject.activeInHierarchy
                || !Finite(direction) || !Finite(reportedPoint)) return false;
            // The eye comes from the server's own head transform, not from anything the client
            // sent.
            var eye = player.head.transform.position;
            var gunRange = (float)GunRange.GetValue(gun);
            double networkX, networkY, networkZ, rayRange;
            // TryCameraLine turns eye, reported point, direction and gun range into an offset from
            // the eye to the ray origin that is then used; failure means the report fits no
            // acceptable ray.
            if (!Core.NpcCombatPolicy.TryCameraLine(eye.x, eye.y, eye.z, reportedPoint.x, reportedPoint.y, reportedPoint.z,
                direction.x, direction.y, direction.z, gunRange, out networkX, out networkY, out networkZ, out rayRange)) return false;
            var networkOrigin = eye + new Vector3((float)networkX, (float)networkY, (float)networkZ);
            int mask = (int)(LayerMask)GunMask.GetValue(gun);
            RaycastHit prior;
            bool saturated;
            // Any hit between eye and the shifted origin, or a saturated buffer, rejects the shot
            // so the offset cannot pass through geometry. Offsets shorter than 0.01 units
            // (sqrMagnitude 1e-4) skip this check.
            var segment = networkOrigin - eye;
            if (segment.sqrMagnitude > 1e-4f && (FirstHit(eye, segment.normalized, segment.magnitude, mask,
                holder, gun, serverHits, out prior, out saturated) || saturated)) return false;
            // The range is extended by MaximumCameraOffset to allow for the shifted origin.
            if (!FirstHit(networkOrigin, direction.normalized, gunRange + (float)Core.NpcCombatPolicy.MaximumCameraOffset, mask, holder, gun, serverHits, out hit, out saturated)) return false;
            NPC hitNpc;
            // The preferred hit must resolve to the same NPC and lie within MaximumHitPointError
            // of the reported point.
            return TryResolveNpc(hit.collider, out hitNpc) && object.ReferenceEquals(hitNpc, npc)
                && Vector3.Distance(hit.point, reportedPoint) <= Core.NpcCombatPolicy.MaximumHitPointError;
        }
        /// <summary>
        /// Returns false on a full buffer, since a cast that fills it may have dropped the nearest
        /// hit. RaycastNonAlloc does not sort results, so each hit is passed to PreferObstruction
        /// with whether it has a collider, lies under the owner or gun, its distance and NPC
        /// status, against the current best. It returns true once any candidate has been accepted,
        /// which shows as best no longer being infinity.
        /// </summary>
        private static bool FirstHit(Vector3 origin, Vector3 direction, float range, int mask,
            PlayerInventory owner, QuotaGun gun, RaycastHit[] buffer, out RaycastHit closest, out bool saturated)
        {
            closest = new RaycastHit();
            int count = Physics.RaycastNonAlloc(origin, direction, buffer, range, mask, QueryTriggerInteraction.Ignore);
            saturated = count >= buffer.Length;
            if (saturated) return false;
            float best = float.PositiveInfinity; bool bestIsNpc = false;
            for (int index = 0; index < count; index++)
            {
                var candidate = buffer[index];
                var collider = candidate.collider;
                bool own = collider != null && ((owner != null && collider.transform.IsChildOf(owner.transform))
                    || (gun != null && collider.transform.IsChildOf(gun.transform)));
                NPC candidateNpc;
                bool candidateIsNpc = TryResolveNpc(collider, out candidateNpc);
                if (Core.NpcCombatPolicy.PreferObstruction(collider != null, own, candidate.distance, best, candidateIsNpc, bestIsNpc))
                {
                    closest = candidate; best = candidate.distance; bestIsNpc = candidateIsNpc;
                }
            }
            return !float.IsPositiveInfinity(best);
        }
        /// <summary>
        /// Rejects NaN and both infinities; the vector form needs all three components finite.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        [HarmonyPatch(typeof(QuotaGun), "Shoot")]
        private static class NativeCameraShotPatch
        {
            /// <summary>
            /// Every Transform.position getter is counted but only the first is replaced, and the
            /// same holds for forward. Each Collider.attachedRigidbody getter is replaced. The
            /// opcode becomes call because the replacements are static, and the Transform or
            /// Collider already on the stack becomes their argument.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                var code = new List<CodeInstruction>(original);
                int positions = 0, rotations = 0, bodies = 0, casts = 0;
                foreach (var instruction in code)
                {
                    var method = instruction.operand as System.Reflection.MethodInfo;
                    if (method == null) continue;
                    if (method.DeclaringType == typeof(Transform) && method.Name == "get_position"
                        && positions++ == 0) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = AccessTools.Method(typeof(ChaosGunTargeting), "CameraRayOrigin"); }
                    else if (method.DeclaringType == typeof(Transform) && method.Name == "get_forward"
                        && rotations++ == 0) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = AccessTools.Method(typeof(ChaosGunTargeting), "CameraRayDirection"); }
                    else if (method.DeclaringType == typeof(Collider) && method.Name == "get_attachedRigidbody")
                    { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = AccessTools.Method(typeof(ChaosGunTargeting), "NativeHitBody"); bodies++; }
                }
                // Before each RaycastNonAlloc(Ray, ...) call an ldarg.0 pushes the gun instance,
                // which becomes ClientRaycast's sixth argument. Labels and exception blocks move
                // to the inserted instruction so jumps still land before that push. i++ then steps
                // onto the original call.
                for (int i = 0; i < code.Count; i++)
                {
                    var method = code[i].operand as System.Reflection.MethodInfo;
                    if (method == null || method.DeclaringType != typeof(Physics) || method.Name != "RaycastNonAlloc"
                        || method.GetParameters().Length != 5 || method.GetParameters()[0].ParameterType != typeof(Ray)) continue;
                    var loadGun = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    loadGun.labels.AddRange(code[i].labels); code[i].labels.Clear();
                    loadGun.blocks.AddRange(code[i].blocks); code[i].blocks.Clear();
                    code.Insert(i, loadGun); i++;
                    code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(ChaosGunTargeting), "ClientRaycast");
                    casts++;
                }
                // Exactly one of each is required. For example, a second position getter leaves
                // positions at 2, and the patch throws rather than applying part of the rewrite.
                if (positions != 1 || rotations != 1 || bodies != 1 || casts != 1)
                    throw new InvalidOperationException("Native QuotaGun camera/hit layout changed; refusing partial aiming patch.");
                return code;
            }
        }
    }

    internal static class ChaosJson
    {
        /// <summary>
        /// No type names are honoured, nesting stops at 64 levels, content after the value is an
        /// error, and unknown members are ignored.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
            MaxDepth = 64,
            CheckAdditionalContent = true,
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
        };
        public static string Write(object value) { return Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None, Settings); }
        /// <summary>
        /// Null or empty input throws ArgumentException instead of yielding a default value.
        /// </summary>
        public static T Read<T>(string json) { if (string.IsNullOrEmpty(json)) throw new ArgumentException("Empty Chaos JSON."); return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings); }
    }
}
