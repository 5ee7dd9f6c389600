/*
 * Rearranges the native cosmetic wardrobe's four rows of three preview walls into four rows of
 * five, working through CosmeticWardrobe's private members by reflection, and puts the native
 * layout back on disposal. Prepare checks the native geometry and records each wall in a Layout.
 * It then builds the two missing columns from copies of each row's middle wall and repositions
 * every slot. Only after that does it swap in the wardrobe's spawn array and per-page capacity.
 * FitPreview shrinks a spawned preview to the size limits stored on the slot's ChaosWardrobeSlot
 * marker, while Restore and Dispose revert events, transforms and paging. Prepare, FitPreview and
 * Dispose catch exceptions and log only the first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace ChaosNight
{
    /// <summary>
    /// Presentation-only migration from three native columns to five safely accessible columns; native cosmetic validation, effects, and syncing unchanged.
    /// </summary>
    public sealed class ChaosWardrobe : IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose; the constructor refuses to run while it
        /// is non-null, so at most one instance is live at a time.
        /// </summary>
        internal static ChaosWardrobe Active;
        /// <summary>
        /// Reflection handles into private CosmeticWardrobe members; the constructor throws if any
        /// of the eight lookups came back null, so later code uses them without null checks.
        /// </summary>
        private static readonly FieldInfo Slots = AccessTools.Field(typeof(CosmeticWardrobe), "spawnTransforms");
        private static readonly FieldInfo Capacity = AccessTools.Field(typeof(CosmeticWardrobe), "itemsPerPage");
        private static readonly FieldInfo Page = AccessTools.Field(typeof(CosmeticWardrobe), "currentPage");
        private static readonly FieldInfo Cosmetics = AccessTools.Field(typeof(CosmeticWardrobe), "currentCategoryCosmetics");
        private static readonly FieldInfo Spawned = AccessTools.Field(typeof(CosmeticWardrobe), "spawnedCosmetics");
        private static readonly FieldInfo Open = AccessTools.Field(typeof(CosmeticWardrobe), "isWardrobeOpen");
        private static readonly MethodInfo Clear = AccessTools.Method(typeof(CosmeticWardrobe), "ClearSpawnedCosmetics");
        private static readonly MethodInfo Reload = AccessTools.Method(typeof(CosmeticWardrobe), "LoadAndDisplayCosmetics");

        /// <summary>
        /// Snapshot of one native wall taken before expansion, plus the position, scale and event
        /// the expansion gave it; Restore compares the Owned values with the current ones so it
        /// only reverts what nothing else changed since.
        /// </summary>
        private sealed class Original
        {
            public Transform Root;
            public Vector3 Position, Scale, OwnedPosition, OwnedScale;
            public InteractableEventTrigger Interaction;
            public UnityEngine.Events.UnityEvent<PlayerInteract> Event, OwnedEvent;
            public ChaosWardrobeSlot Marker;
        }

        /// <summary>
        /// Per-wardrobe record of one expansion: the native spawn array and capacity to put back,
        /// the 20-entry array installed in their place, the native wall snapshots and the
        /// GameObjects created for the added columns. Width and Height are the preview limits given
        /// to every slot marker.
        /// </summary>
        private sealed class Layout
        {
            public CosmeticWardrobe Wardrobe;
            public Transform[] Native, Expanded;
            public int NativeCapacity;
            public readonly Original[] Originals = new Original[WardrobePolicy.NativeSlots];
            public readonly List<GameObject> Added = new List<GameObject>(8);
            public float Width, Height;
        }

        /// <summary>
        /// Consulted on every Ready call, including inside each replaced wall's equip listener, so
        /// returning false stops both new expansions and equipping through those walls.
        /// </summary>
        private readonly Func<bool> canUse;
        private readonly Action<string> log;
        /// <summary>
        /// Keyed by wardrobe; Unity-destroyed keys compare equal to null and are pruned at the
        /// start of Prepare.
        /// </summary>
        private readonly Dictionary<CosmeticWardrobe, Layout> layouts = new Dictionary<CosmeticWardrobe, Layout>();
        /// <summary>
        /// Scratch list that lets pruning collect dead keys first, since layouts cannot be modified
        /// while its keys are enumerated.
        /// </summary>
        private readonly List<CosmeticWardrobe> stale = new List<CosmeticWardrobe>();
        /// <summary>
        /// reported makes Report log only the first failure for the lifetime of the instance.
        /// </summary>
        private bool disposed, reported;

        public ChaosWardrobe(Func<bool> canUseLocalNativeFeatures, Action<string> logger)
        {
            // logger may be null; every use of log is guarded.
            if (canUseLocalNativeFeatures == null) throw new ArgumentNullException("canUseLocalNativeFeatures");
            if (Active != null) throw new InvalidOperationException("Wardrobe presentation already initialized.");
            if (Slots == null || Capacity == null || Page == null || Cosmetics == null || Spawned == null || Open == null || Clear == null || Reload == null) throw new InvalidOperationException("Native wardrobe API is unavailable.");
            canUse = canUseLocalNativeFeatures; log = logger; Active = this;
        }

        /// <summary>
        /// Shared gate for preparing and equipping: a live instance, an active Mirror client, a
        /// wardrobe in the scene named HomeScene and a true permission callback.
        /// </summary>
        internal bool Ready(CosmeticWardrobe wardrobe) => !disposed && wardrobe != null && NetworkClient.active && wardrobe.gameObject.scene.name == "HomeScene" && canUse();

        internal void Prepare(CosmeticWardrobe wardrobe)
        {
            try
            {
                if (!Ready(wardrobe)) return;
                // Prune stale entries before leaving one caller so abnormal destruction cannot stop future preparations.
                stale.Clear();
                foreach (var key in layouts.Keys) if (key == null) stale.Add(key);
                foreach (var key in stale) layouts.Remove(key);
                // A wardrobe already expanded is left alone, and at most eight layouts are kept at
                // once.
                if (layouts.ContainsKey(wardrobe) || layouts.Count >= 8) return;
                var natives = Slots.GetValue(wardrobe) as Transform[];
                // Expansion assumes exactly the native 12-slot shape (4 rows of 3) with a matching
                // per-page capacity; any other shape leaves the wardrobe native.
                if (natives == null || natives.Length != WardrobePolicy.NativeSlots || (int)Capacity.GetValue(wardrobe) != WardrobePolicy.NativeSlots) return;
                // Each spawn transform's parent is treated as the wall and the wall's parent as
                // the shelf that will also host the new slots; all 12 walls must share it and
                // carry an interaction trigger.
                var common = natives[0] == null || natives[0].parent == null ? null : natives[0].parent.parent;
                if (common == null) return;
                for (int i = 0; i < natives.Length; i++) if (natives[i] == null || natives[i].parent == null || natives[i].parent.parent != common || natives[i].parent.GetComponent<InteractableEventTrigger>() == null) return;
                for (int row = 0; row < WardrobePolicy.Rows; row++)
                {
                    var left = natives[row * WardrobePolicy.OriginalColumns].parent.localPosition;
                    var middle = natives[row * WardrobePolicy.OriginalColumns + 1].parent.localPosition;
                    var right = natives[row * WardrobePolicy.OriginalColumns + 2].parent.localPosition;
                    // Each row's three walls must share x and y within 0.02, spread at least 0.8
                    // apart along local z, and have the middle wall within 0.03 of the end walls'
                    // midpoint; this proves columns run along z, which the interpolation below and
                    // FitPreviewCore rely on.
                    if (Mathf.Abs(left.y - middle.y) > 0.02f || Mathf.Abs(right.y - middle.y) > 0.02f ||
                        Mathf.Abs(left.x - middle.x) > 0.02f || Mathf.Abs(right.x - middle.x) > 0.02f ||
                        Mathf.Abs(left.z - right.z) < 0.8f || Vector3.Distance(middle, (left + right) * .5f) > .03f) return;
                }

                // The capacity check above already made NativeCapacity 12.
                var result = new Layout { Wardrobe = wardrobe, Native = natives, Expanded = new Transform[WardrobePolicy.ExpandedSlots], NativeCapacity = (int)Capacity.GetValue(wardrobe) };
                try
                {
                    for (int i = 0; i < natives.Length; i++)
                    {
                        var wall = natives[i].parent;
                        result.Originals[i] = new Original
                        {
                            Root = wall, Position = wall.localPosition, Scale = wall.localScale,
                            Interaction = wall.GetComponent<InteractableEventTrigger>()
                        };
                        // The native event is kept by reference so Restore can reinstate that
                        // exact object.
                        result.Originals[i].Event = result.Originals[i].Interaction.onInteractEvent;
                    }

                    // Row 0's end-wall distance split into four gaps gives the five-column pitch;
                    // walls 2.0 apart give 0.5, so Width is 0.5 × 0.84 × 1.2 = 0.504.
                    float spacing = Mathf.Abs(natives[0].parent.localPosition.z - natives[2].parent.localPosition.z) / (WardrobePolicy.Columns - 1);
                    // Vertical pitch is the smallest y gap between consecutive rows' left walls,
                    // so Height fits the tightest shelf; a gap of 0.5 gives 0.5 × 0.82 × 1.2 =
                    // 0.492.
                    float verticalSpacing = float.PositiveInfinity;
                    for (int row = 1; row < WardrobePolicy.Rows; row++) verticalSpacing = Mathf.Min(verticalSpacing, Mathf.Abs(natives[row * WardrobePolicy.OriginalColumns].parent.localPosition.y - natives[(row - 1) * WardrobePolicy.OriginalColumns].parent.localPosition.y));
                    result.Width = spacing * .84f * 1.2f;
                    result.Height = verticalSpacing * .82f * 1.2f;
                    for (int row = 0; row < WardrobePolicy.Rows; row++)
                        for (int column = 0; column < WardrobePolicy.Columns; column++)
                        {
                            // Row-major index into the 20-slot array, also used as that slot's
                            // equip index.
                            int absolute = row * WardrobePolicy.Columns + column;
                            int original = WardrobePolicy.OriginalIndex(row, column);
                            // Added columns copy the row's middle wall, which the check above
                            // proved sits halfway between the ends.
                            var template = natives[row * WardrobePolicy.OriginalColumns + 1].parent;
                            Transform slot, spawn;
                            if (original >= 0)
                            {
                                // Native walls already have shape and collision; reuse them and add backing to new slots only.
                                var current = result.Originals[original];
                                slot = current.Root; spawn = natives[original];
                                // A fresh event replaces the native one instead of gaining a
                                // listener, so only this listener runs for the wall.
                                var ownedEvent = new UnityEngine.Events.UnityEvent<PlayerInteract>();
                                // Copied per iteration so each closure equips its own expanded
                                // slot.
                                int equipIndex = absolute;
                                ownedEvent.AddListener(actor =>
                                {
                                    // Only the local player's interaction equips, and only while
                                    // Ready still holds, so a disabled or disposed presentation
                                    // stops equipping through these walls.
                                    if (Ready(wardrobe) && actor != null && actor.netIdentity ==
                                        NetworkClient.localPlayer) wardrobe.TryEquipCosmetic(equipIndex);
                                });
                                current.OwnedEvent = ownedEvent;
                                current.Interaction.onInteractEvent = ownedEvent;
                                current.Marker = current.Root.gameObject.AddComponent<ChaosWardrobeSlot>();
                                current.Marker.Configure(wardrobe, absolute, result.Width, result.Height);
                            }
                            else
                            {
                                // The added slot's spawn point is a child placed like the middle
                                // wall's spawn transform.
                                slot = NewLocalSlot(template, natives[row * WardrobePolicy.OriginalColumns + 1], common, wardrobe, absolute, result.Width, result.Height, out spawn);
                                result.Added.Add(slot.gameObject);
                            }
                            // Interpolate from playable end columns; never invent body geometry from a center split.
                            var left = result.Originals[row * WardrobePolicy.OriginalColumns].Position;
                            var right = result.Originals[row * WardrobePolicy.OriginalColumns + WardrobePolicy.OriginalColumns - 1].Position;
                            var center = (left + right) * .5f;
                            // Positions are lerped between the row's end walls by column / 4, then
                            // pushed away from the row centre by HorizontalSpacing; with end walls
                            // at z −1 and 1, column 1 lands at −0.5 × 1.06 = −0.53 and column 0 at
                            // −1.06.
                            var wanted = center + (Vector3.Lerp(left, right, column / (float)(WardrobePolicy.Columns - 1)) - center) * (float)WardrobePolicy.HorizontalSpacing;
                            // Vertical spread is measured from the bottom and top rows' middle
                            // walls; with y 0 and 3 the midpoint is 1.5, and a row at 3 moves to
                            // 1.5 + 1.5 × 1.04 = 3.06.
                            float bottom = result.Originals[WardrobePolicy.OriginalIndex(0, 2)].Position.y;
                            float top = result.Originals[WardrobePolicy.OriginalIndex(3, 2)].Position.y;
                            float middle = (bottom + top) * .5f;
                            wanted.y = middle + (wanted.y - middle) * (float)WardrobePolicy.VerticalSpacing;
                            slot.localPosition = wanted;
                            // All five slots in a row take the middle wall's scale times
                            // PreviewScale, so the native end walls are resized to 0.72 of that
                            // scale too.
                            slot.localScale = result.Originals[row * WardrobePolicy.OriginalColumns + 1].Scale * (float)WardrobePolicy.PreviewScale;
                            // Recorded after placement so Restore can tell whether anything moved
                            // the wall later.
                            if (original >= 0) { result.Originals[original].OwnedPosition = slot.localPosition; result.Originals[original].OwnedScale = slot.localScale; }
                            result.Expanded[absolute] = spawn;
                        }

                    // Only mutate the target after every transform and interaction has been proven.
                    Slots.SetValue(wardrobe, result.Expanded);
                    // With capacity 20 the wardrobe pages by the new layout, and the current page
                    // is clamped to the 19-per-page range; page 3 with 40 cosmetics becomes page
                    // 2.
                    Capacity.SetValue(wardrobe, WardrobePolicy.ExpandedSlots);
                    var cosmeticsList = Cosmetics.GetValue(wardrobe) as List<CosmeticData>;
                    Page.SetValue(wardrobe, WardrobePolicy.ClampPage((int)Page.GetValue(wardrobe), cosmeticsList == null ? 0 : cosmeticsList.Count));
                    // The layout is recorded last, so a failure above leaves no entry and a later
                    // Prepare can try again.
                    layouts.Add(wardrobe, result);
                    if (log != null) log("Wardrobe expanded to four shelves of five positions: Reset plus 19 cosmetics per page; native locks/equip remain active.");
                }
                catch
                {
                    // Failure after visuals are ready remains a native presentation, never a half expansion.
                    Restore(result, false);
                    // Rethrown to the outer catch, which passes it to Report.
                    throw;
                }
            }
            catch (Exception exception) { Report(exception); }
        }

        /// <summary>
        /// Builds one added slot as a copy of a native wall: mesh, renderer, collider, direct
        /// sprite children, outline and tooltip, plus a spawn child named Empty mirroring the
        /// native spawn's local transform. Any failure destroys the partial object and rethrows.
        /// </summary>
        private static Transform NewLocalSlot(Transform source, Transform nativeSpawn, Transform common, CosmeticWardrobe wardrobe, int index, float width, float height, out Transform spawn)
        {
            var slot = new GameObject("Chaos Wardrobe slot " + index);
            // Build complete hierarchy offscreen; MonoBehaviours activate only after spawn/event wiring is complete.
            slot.SetActive(false);
            slot.layer = source.gameObject.layer;
            // worldPositionStays is false so local values are taken in the shelf's space; Prepare
            // sets position and scale afterwards.
            slot.transform.SetParent(common, false);
            slot.transform.localRotation = source.localRotation;
            try
            {
                var visual = source.GetComponent<MeshFilter>(); // Native body root owns the real visible cosmetic.
                var renderer = source.GetComponent<MeshRenderer>();
                var collision = source.GetComponent<MeshCollider>();
                // Throwing here aborts the whole Prepare, whose catch restores the native walls.
                if (visual == null || renderer == null || collision == null || visual.sharedMesh == null || collision.sharedMesh == null) throw new InvalidOperationException("Native wardrobe visual/target shape changed.");
                slot.AddComponent<MeshFilter>().sharedMesh = visual.sharedMesh;
                var copiedRenderer = slot.AddComponent<MeshRenderer>();
                copiedRenderer.sharedMaterials = renderer.sharedMaterials;
                copiedRenderer.shadowCastingMode = renderer.shadowCastingMode;
                copiedRenderer.receiveShadows = renderer.receiveShadows;
                var copiedCollider = slot.AddComponent<MeshCollider>();
                copiedCollider.sharedMesh = collision.sharedMesh;
                copiedCollider.convex = collision.convex;
                copiedCollider.isTrigger = collision.isTrigger;
                copiedCollider.sharedMaterial = collision.sharedMaterial;

                // Spawn transform keeps native orientation in the slot's coordinate space.
                var nativeEmpty = new GameObject("Empty"); nativeEmpty.layer = slot.layer;
                nativeEmpty.transform.SetParent(slot.transform, false);
                nativeEmpty.transform.localPosition = nativeSpawn.localPosition;
                nativeEmpty.transform.localRotation = nativeSpawn.localRotation;
                nativeEmpty.transform.localScale = nativeSpawn.localScale;
                spawn = nativeEmpty.transform;

                foreach (var image in source.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (image.transform.parent != source) continue; // Only native body decoration, not nested slot effects.
                    var copy = new GameObject(image.name); copy.layer = image.gameObject.layer;
                    copy.transform.SetParent(slot.transform, false);
                    copy.transform.localPosition = image.transform.localPosition;
                    copy.transform.localRotation = image.transform.localRotation;
                    copy.transform.localScale = image.transform.localScale;
                    var copiedImage = copy.AddComponent<SpriteRenderer>();
                    copiedImage.sprite = image.sprite; copiedImage.sharedMaterial = image.sharedMaterial;
                    copiedImage.color = image.color; copiedImage.flipX = image.flipX; copiedImage.flipY = image.flipY;
                    copiedImage.sortingLayerID = image.sortingLayerID; copiedImage.sortingOrder = image.sortingOrder; copiedImage.enabled = image.enabled;
                }

                // The marker lets FitPreviewCore recognise this slot and read its size limits.
                var backing = slot.AddComponent<ChaosWardrobeSlot>();
                backing.Configure(wardrobe, index, width, height);
                var outline = slot.AddComponent<Outline>();
                var sourceOutline = source.GetComponent<Outline>();
                if (sourceOutline != null) { outline.OutlineMode = sourceOutline.OutlineMode; outline.OutlineColor = sourceOutline.OutlineColor; outline.OutlineWidth = sourceOutline.OutlineWidth; }
                // Copied settings are kept but the outline starts off; it is handed to the
                // interaction component as HoverOutline.
                outline.enabled = false;
                var interaction = slot.AddComponent<ChaosWardrobeInteraction>();
                interaction.Owner = backing; interaction.HoverOutline = outline;
                // Not null-checked because Prepare required an InteractableEventTrigger on every
                // native wall, including this template.
                var sourceInteraction = source.GetComponent<InteractableEventTrigger>();
                interaction.TooltipMessage = sourceInteraction.TooltipMessage;
                interaction.CursorType = sourceInteraction.CursorType;
                slot.SetActive(true);
                return slot.transform;
            }
            catch { UnityEngine.Object.Destroy(slot); throw; }
        }

        /// <summary>
        /// Preview fitting never throws to its caller; failures go to Report.
        /// </summary>
        internal void FitPreview(CosmeticWardrobe wardrobe, Transform spawn)
        {
            try { FitPreviewCore(wardrobe, spawn); }
            catch (Exception exception) { Report(exception); }
        }

        private void FitPreviewCore(CosmeticWardrobe wardrobe, Transform spawn)
        {
            if (disposed || spawn == null || spawn.parent == null) return;
            // Only previews under a marked slot of this same, currently expanded wardrobe are
            // resized; native wardrobes are untouched.
            var backing = spawn.parent.GetComponent<ChaosWardrobeSlot>();
            if (backing == null || backing.Wardrobe != wardrobe || !layouts.ContainsKey(wardrobe)) return;
            var preview = Spawned.GetValue(wardrobe) as List<GameObject>;
            if (preview == null || preview.Count == 0) return;
            // The most recently spawned preview is taken as the one for this spawn point.
            var clone = preview[preview.Count - 1];
            if (clone == null || clone.transform.parent != spawn) return; // Never resize a user's persistent source.
            var parts = clone.GetComponentsInChildren<Renderer>(true);
            if (parts.Length > 64) { clone.transform.localScale *= .25f; return; } // Permanent safety fallback.
            // Bounds are measured in the shelf's space, where columns run along z and rows along
            // y.
            var local = spawn.parent.parent;
            var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var max = -min;
            bool found = false;
            foreach (var part in parts)
            {
                if (!part.enabled || !part.gameObject.activeInHierarchy) continue;
                var bounds = part.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner choose minus or plus extents on x, y and z,
                    // giving all eight corners of the world box; transforming corners keeps the
                    // local extents right under rotation.
                    var world = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    var point = local.InverseTransformPoint(world);
                    min = Vector3.Min(min, point); max = Vector3.Max(max, point); found = true;
                }
            }
            // With no enabled, active renderer there is nothing to measure, so the preview is left
            // as is.
            if (!found) return;
            float wall = spawn.parent.localPosition.z;
            // Twice the larger offset from the wall's z measures an off-centre preview as if
            // centred; offsets −0.1 and 0.3 give a depth of 0.6.
            float depth = 2f * Mathf.Max(Mathf.Abs(min.z - wall), Mathf.Abs(max.z - wall)); // Preview is reflected.
            float vertical = max.y - min.y;
            // Depth 1.0 and height 0.5 against limits 0.504 and 0.492 give min(0.504, 0.984) =
            // 0.504; FitScale returns 0 for invalid input and never more than 1, so only shrinking
            // is applied.
            float scale = (float)WardrobePolicy.FitScale(depth, vertical, backing.MaximumWidth, backing.MaximumHeight);
            if (scale > 0 && scale < 1) clone.transform.localScale *= scale;
        }

        /// <summary>
        /// Undoes one layout; refresh asks the wardrobe to reload its display when it is active and
        /// open, and Prepare's failure path passes false.
        /// </summary>
        private void Restore(Layout layout, bool refresh)
        {
            var wardrobe = layout.Wardrobe;
            // The wardrobe counts as still expanded only if its spawn field holds this layout's
            // array by reference; otherwise paging is left alone and only walls and added objects
            // are reverted.
            bool current = wardrobe != null && ReferenceEquals(Slots.GetValue(wardrobe), layout.Expanded);
            if (current)
            {
                // Spawned previews are cleared before the native spawn array goes back.
                Clear.Invoke(wardrobe, null);
                // A native page holds NativeCapacity − 1 cosmetics, 11 with 12 slots.
                int nativePages = Math.Max(1, layout.NativeCapacity - 1);
                // The page is rescaled by 19 / 11 and capped at the last native page; page 2 with
                // 50 cosmetics becomes min(49 / 11 = 4, 38 / 11 = 3) = 3.
                int oldPage = Math.Max(0, (int)Page.GetValue(wardrobe));
                var list = Cosmetics.GetValue(wardrobe) as List<CosmeticData>;
                int count = list == null ? 0 : list.Count;
                // Restore exact native semantics.
                Slots.SetValue(wardrobe, layout.Native);
                Capacity.SetValue(wardrobe, layout.NativeCapacity);
                // Keep the reachable position.
                Page.SetValue(wardrobe, Math.Min(Math.Max(0, (count - 1) / nativePages), oldPage * WardrobePolicy.CosmeticSlots / nativePages));
            }
            foreach (var original in layout.Originals)
            {
                // Preserve native movement made after the expansion.
                if (original == null || original.Root == null) continue;
                // Exact equality with the recorded values means nothing moved the wall after
                // expansion; a wall moved since keeps its new transform.
                if (original.Root.localPosition == original.OwnedPosition) original.Root.localPosition = original.Position;
                if (original.Root.localScale == original.OwnedScale) original.Root.localScale = original.Scale;
                // The native event goes back only while the expansion's event is still installed.
                if (original.Interaction != null && ReferenceEquals(original.Interaction.onInteractEvent, original.OwnedEvent)) original.Interaction.onInteractEvent = original.Event;
                if (original.Marker != null) UnityEngine.Object.Destroy(original.Marker);
            }
            // Deactivated first because Destroy takes effect at the end of the frame; this hides
            // and disables the added slots at once.
            foreach (var added in layout.Added) if (added != null) { added.SetActive(false); UnityEngine.Object.Destroy(added); }
            // Reload runs only when this call actually put the native spawn array back.
            if (refresh && current && wardrobe.gameObject.activeInHierarchy && (bool)Open.GetValue(wardrobe)) Reload.Invoke(wardrobe, null);
        }

        private void Report(Exception error)
        {
            // Later failures are dropped without logging.
            if (!reported) { reported = true; if (log != null) log("Wardrobe presentation kept native fallback: " + error.GetType().Name + ": " + error.Message); }
        }

        public void Dispose()
        {
            // Idempotent; each layout is restored with refresh in its own try, so one failing
            // wardrobe does not stop the others.
            if (disposed) return; disposed = true; if (Active == this) Active = null;
            foreach (var layout in layouts.Values) { try { Restore(layout, true); } catch (Exception exception) { Report(exception); } }
            layouts.Clear();
            stale.Clear();
        }
    }

    /// <summary>
    /// Marker placed on every wall the expansion owns, native or added, holding its wardrobe,
    /// expanded slot index and preview limits for FitPreviewCore; Restore destroys it on native
    /// walls, and added slots take it with them.
    /// </summary>
    public sealed class ChaosWardrobeSlot : MonoBehaviour
    {
        internal CosmeticWardrobe Wardrobe;
        internal int Index;
        internal float MaximumWidth, MaximumHeight;
        internal void Configure(CosmeticWardrobe wardrobe, int index, float width, float height)
        {
            Wardrobe = wardrobe; Index = index; MaximumWidth = width; MaximumHeight = height;
        }
    }
}
