/*
 * Replaces each tracked player's neckwear mesh with a copy whose vertices have been run through a
 * NeckwearEnvelope built from the visible clothing meshes, expressed in the neck's local space.
 * Harmony hooks on cosmetic apply and clear calls route into the single static Active instance.
 * The prefix puts the original meshes back before a cosmetic is applied, and the postfixes rebuild
 * the fit afterwards. A per-player Wear record stores the inputs each fit was built from, so a
 * refresh that finds nothing changed does no work. Tick, throttled to every half second, drops
 * destroyed players, restores every mesh when use is not allowed, and otherwise refreshes; Dispose
 * restores all meshes and releases Active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using MoreMountains.Tools;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ChaosNight
{
    [Serializable]
    public sealed class CompletionNotice
    {
        public const string GunPurchaseTask = "Gun ready for pickup";
        public const string GunPurchaseAmount = "1 ticket";

        public string Session;
        public long Sequence;
        public string Task;
        public string Actor;
        public string Amount;
        public bool Penalty;

        /// <summary>
        /// True only for a notice that is not a penalty and whose Task and Amount match the two
        /// constants exactly, compared ordinally and so case-sensitively.
        /// </summary>
        public bool IsGunPurchase()
        {
            return !Penalty && string.Equals(Task, GunPurchaseTask, StringComparison.Ordinal) && string.Equals(Amount, GunPurchaseAmount, StringComparison.Ordinal);
        }
    }

    public sealed class ChaosNeckwear : IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose; the static patch classes do nothing while
        /// it is null, and a second instance cannot be constructed while one is active.
        /// </summary>
        internal static ChaosNeckwear Active;
        /// <summary>
        /// Reflected private fields of PlayerCustomization; the constructor throws if any of them
        /// could not be resolved.
        /// </summary>
        private static readonly FieldInfo Neck = AccessTools.Field(typeof(PlayerCustomization), "neckwear");
        private static readonly FieldInfo Clothing = AccessTools.Field(typeof(PlayerCustomization), "clothing");
        private static readonly FieldInfo Shadows = AccessTools.Field(typeof(PlayerCustomization), "shadowOnlyClones");

        /// <summary>
        /// Per-player snapshot: Source is the mesh before fitting, Fitted is the modified copy or
        /// null, and Relative and the Part arrays record the neck-local transforms that the cached
        /// fit depends on.
        /// </summary>
        private sealed class Wear
        {
            internal MeshFilter Neck;
            internal MeshFilter Clothing;
            internal MeshFilter Shadow;
            internal Mesh Source;
            internal Mesh Fitted;
            internal Mesh Garment;
            internal Mesh ShadowSource;
            internal Matrix4x4 Relative;
            internal bool Prepared;
            internal MeshFilter[] Parts;
            internal Mesh[] PartMeshes;
            internal Matrix4x4[] PartRelative;
        }

        [HarmonyPatch(typeof(PlayerCustomization), "ApplyCosmetic")]
        private static class Apply
        {
            /// <summary>
            /// Runs first, so the fitted copy is swapped back to the original before the game or
            /// other patches replace the neck mesh.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(PlayerCustomization __instance)
            {
                if (Active != null) Active.Before(__instance);
            }

            /// <summary>
            /// Runs last and after the named patch, so fitting sees the final neck and clothing
            /// meshes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("co.oasistechnologies.gwyf.itsthepolice")]
            private static void Postfix(PlayerCustomization __instance)
            {
                if (Active != null) Active.Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(PlayerCustomization), "UserCode_RpcClearCategory__CosmeticType")]
        private static class ClearCategory
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(PlayerCustomization __instance)
            {
                if (Active != null) Active.Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(PlayerCustomization), "ClearAllCosmetics")]
        private static class ClearAll
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(PlayerCustomization __instance)
            {
                if (Active != null) Active.Refresh(__instance);
            }
        }

        /// <summary>
        /// Capped at 24 players by Refresh; stale is a reused buffer so destroyed keys can be
        /// removed outside the enumeration.
        /// </summary>
        private readonly Dictionary<PlayerCustomization, Wear> wears = new Dictionary<PlayerCustomization, Wear>();
        private readonly List<PlayerCustomization> stale = new List<PlayerCustomization>();
        private readonly Func<bool> allowed;
        private readonly Action<string> log;
        private float nextTick;
        private bool disposed;
        /// <summary>
        /// Limits logging to the first fitting failure for the lifetime of this instance.
        /// </summary>
        private bool reported;

        public ChaosNeckwear(Func<bool> canUse, Action<string> logger)
        {
            if (canUse == null || Neck == null || Clothing == null || Shadows == null) throw new InvalidOperationException("Native neckwear attachments are unavailable.");
            if (Active != null) throw new InvalidOperationException("Neckwear presentation already initialized.");
            allowed = canUse;
            log = logger;
            Active = this;
        }

        internal void Before(PlayerCustomization player)
        {
            Wear wear;
            if (player != null && wears.TryGetValue(player, out wear)) Restore(wear);
        }

        internal void Refresh(PlayerCustomization player)
        {
            // Skipped silently when disposed, when no Mirror client is active, or when the
            // caller's predicate refuses.
            if (disposed || player == null || !NetworkClient.active || !allowed()) return;
            try
            {
                Wear wear;
                if (!wears.TryGetValue(player, out wear))
                {
                    if (wears.Count >= 24) return;
                    wear = new Wear();
                    wears.Add(player, wear);
                }

                var neck = Neck.GetValue(player) as MeshFilter;
                var garment = Clothing.GetValue(player) as MeshFilter;
                // Missing meshes mean nothing to fit; the filters are still recorded, and Prepared
                // is false after Restore, so the next refresh rebuilds.
                if (neck == null || garment == null || neck.sharedMesh == null || garment.sharedMesh == null)
                {
                    Restore(wear);
                    wear.Neck = neck;
                    wear.Clothing = garment;
                    return;
                }
                // Inactive objects keep whatever fit they already have.
                if (!neck.gameObject.activeInHierarchy || !garment.gameObject.activeInHierarchy) return;

                var relative = neck.transform.worldToLocalMatrix * garment.transform.localToWorldMatrix;
                var parts = VisibleClothing(garment);
                // The neck shows Source when a previous fit produced no change, because Fitted
                // stays null then; any transform drift over the tolerance or a changed part forces
                // a rebuild.
                if (wear.Neck == neck && wear.Clothing == garment && wear.Prepared &&
                    neck.sharedMesh == (wear.Fitted != null ? wear.Fitted : wear.Source) && garment.sharedMesh == wear.Garment && Same(relative, wear.Relative) && SameParts(wear, parts, neck.transform)) return;

                // The snapshot is stored before the readability and size checks, so an unusable
                // mesh is not retried until one of the inputs changes.
                Restore(wear);
                wear.Neck = neck;
                wear.Clothing = garment;
                wear.Source = neck.sharedMesh;
                wear.Garment = garment.sharedMesh;
                wear.Relative = relative;
                wear.Prepared = true;
                wear.Parts = parts;
                wear.PartMeshes = new Mesh[parts.Length];
                wear.PartRelative = new Matrix4x4[parts.Length];
                if (!wear.Source.isReadable || !wear.Garment.isReadable || wear.Source.vertexCount > NeckwearEnvelope.MaximumVertices || wear.Garment.vertexCount > NeckwearEnvelope.MaximumVertices) return;

                // Clothing parts are merged into one point list in neck space, with triangle
                // indices offset by each part's start; for example, if the first part has 100
                // vertices, index 0 of the second part becomes 100.
                var body = new List<NeckPoint>();
                var indices = new List<int>();
                for (int i = 0; i < parts.Length; i++)
                {
                    var source = parts[i].sharedMesh;
                    var part = neck.transform.worldToLocalMatrix * parts[i].transform.localToWorldMatrix;
                    wear.PartMeshes[i] = source;
                    wear.PartRelative[i] = part;
                    // Unreadable child parts stay in the snapshot but contribute no geometry.
                    if (!source.isReadable) continue;
                    if (body.Count + source.vertexCount > NeckwearEnvelope.MaximumVertices) throw new ArgumentException("Clothing detail vertex limit.");
                    var start = body.Count;
                    foreach (var vertex in source.vertices)
                    {
                        var value = part.MultiplyPoint3x4(vertex);
                        body.Add(new NeckPoint(value.x, value.y, value.z));
                    }
                    var triangles = source.triangles;
                    // A further throw lands in the catch below, which restores the original mesh.
                    if (indices.Count + triangles.Length > 196608) throw new ArgumentException("Clothing detail triangle limit.");
                    foreach (var index in triangles) indices.Add(start + index);
                }
                // The neck's vertex array is reused as the output buffer for the fitted positions.
                var neckVertices = wear.Source.vertices;
                var points = new NeckPoint[neckVertices.Length];
                for (int i = 0; i < neckVertices.Length; i++) points[i] = new NeckPoint(neckVertices[i].x, neckVertices[i].y, neckVertices[i].z);
                var fitted = new NeckwearEnvelope(body.ToArray(), indices.ToArray()).Fit(points);
                var changed = false;
                for (int i = 0; i < fitted.Length; i++)
                {
                    var adjusted = new Vector3((float)fitted[i].X, (float)fitted[i].Y, (float)fitted[i].Z);
                    // A squared threshold of 1e-10 means a vertex counts as moved only if it
                    // shifted by more than about 1e-5 units.
                    if ((adjusted - neckVertices[i]).sqrMagnitude > 1e-10f) changed = true;
                    neckVertices[i] = adjusted;
                }
                // If nothing moved, no copy is made and the original mesh stays in place.
                if (!changed) return;
                // A copy is edited so the shared source mesh is never modified; Restore destroys
                // this copy.
                wear.Fitted = Object.Instantiate(wear.Source);
                wear.Fitted.name = "Chaos fitted neckwear";
                wear.Fitted.vertices = neckVertices;
                wear.Fitted.RecalculateBounds();
                wear.Fitted.RecalculateNormals();
                neck.sharedMesh = wear.Fitted;

                // The shadow-only clone of the neck slot gets the same fitted mesh, so its shadow
                // matches; its previous mesh is kept for Restore.
                var shadowClones = Shadows.GetValue(player) as Dictionary<CosmeticType, GameObject>;
                GameObject shadowObject;
                if (shadowClones != null && shadowClones.TryGetValue(CosmeticType.Neck, out shadowObject) && shadowObject != null)
                {
                    wear.Shadow = shadowObject.GetComponent<MeshFilter>();
                    if (wear.Shadow != null)
                    {
                        wear.ShadowSource = wear.Shadow.sharedMesh;
                        wear.Shadow.sharedMesh = wear.Fitted;
                    }
                }
            }
            catch (Exception error)
            {
                Wear wear;
                if (wears.TryGetValue(player, out wear)) Restore(wear);
                if (!reported)
                {
                    reported = true;
                    if (log != null) log("Neckwear fitting kept original presentation: " + error.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Compares all 16 matrix elements with an absolute tolerance of 0.0002 each.
        /// </summary>
        private static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > 0.0002f) return false;
            return true;
        }

        /// <summary>
        /// Returns the garment first, followed by active descendants that have a mesh and an
        /// enabled renderer that does not only cast shadows. The garment plus 15 extra parts is
        /// allowed; a 16th extra part throws.
        /// </summary>
        private static MeshFilter[] VisibleClothing(MeshFilter garment)
        {
            var result = new List<MeshFilter>();
            result.Add(garment);
            foreach (var candidate in garment.GetComponentsInChildren<MeshFilter>(false))
            {
                if (candidate == garment || candidate.sharedMesh == null) continue;
                var renderer = candidate.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled || renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                if (result.Count >= 16) throw new ArgumentException("Clothing detail part limit.");
                result.Add(candidate);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Order-sensitive: the same parts found in a different order count as changed.
        /// </summary>
        private static bool SameParts(Wear wear, MeshFilter[] parts, Transform neck)
        {
            if (wear.Parts == null || parts.Length != wear.Parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != wear.Parts[i] || parts[i].sharedMesh != wear.PartMeshes[i] || !Same(neck.worldToLocalMatrix * parts[i].transform.localToWorldMatrix, wear.PartRelative[i])) return false;
            return true;
        }

        /// <summary>
        /// Each original mesh is put back only if the filter still shows the fitted copy, so a mesh
        /// the game assigned meanwhile is left alone. Clearing the snapshot makes the next Refresh
        /// rebuild.
        /// </summary>
        private static void Restore(Wear wear)
        {
            if (wear.Fitted != null)
            {
                if (wear.Neck != null && wear.Neck.sharedMesh == wear.Fitted) wear.Neck.sharedMesh = wear.Source;
                if (wear.Shadow != null && wear.Shadow.sharedMesh == wear.Fitted) wear.Shadow.sharedMesh = wear.ShadowSource;
                Object.Destroy(wear.Fitted);
            }
            wear.Fitted = null;
            wear.Shadow = null;
            wear.ShadowSource = null;
            wear.Prepared = false;
            wear.Parts = null;
            wear.PartMeshes = null;
            wear.PartRelative = null;
        }

        public void Tick()
        {
            // Uses unscaled time, so the half-second throttle still runs when game time is paused
            // or scaled.
            if (disposed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            stale.Clear();
            // Destroyed players compare equal to null through Unity's overloaded equality, even
            // though the dictionary still holds their references.
            foreach (var pair in wears) if (pair.Key == null) stale.Add(pair.Key);
            foreach (var player in stale)
            {
                Restore(wears[player]);
                wears.Remove(player);
            }
            // Entries are kept while use is disallowed, so fits resume on a later tick once it is
            // allowed again.
            if (!NetworkClient.active || !allowed())
            {
                foreach (var wear in wears.Values) Restore(wear);
                return;
            }
            // Enumerates a copy of the keys rather than the dictionary itself while each player is
            // refreshed.
            foreach (var player in new List<PlayerCustomization>(wears.Keys)) Refresh(player);
        }

        /// <summary>
        /// Repeated calls do nothing; Active is cleared only if it still points to this instance.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var wear in wears.Values) Restore(wear);
            wears.Clear();
            if (Active == this) Active = null;
        }
    }
}
