/*
 * Persists a per-save bail journal on disk and shows a bail receipt overlay, with a Harmony patch
 * that can stall the game's timer while bail is pending. Write and the recovery delegate from
 * CaptureRecovery share one pattern: stage a uniquely named file, flush it, verify it by hash,
 * then swap it into place. Load reverses Write's envelope. The overlay only reads a UiState, and
 * its Present call is what shows or hides it.
 */
using HarmonyLib;
using Mirror;
using Steamworks;
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ChaosNight
{
    /// <summary>
    /// Harmony resolves the method to patch through TargetMethod rather than through attribute
    /// arguments.
    /// </summary>
    [HarmonyPatch]
    internal static class PoliceBailTimerHoldPatch
    {
        private static MethodBase TargetMethod() { return ChaosTimerReturn.TimerAdvance(); }

        /// <summary>
        /// Runs before other prefixes on the same method. Returning false skips the original, so
        /// the timer step never runs while the hold applies.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(object __instance, ref bool __result)
        {
            Plugin owner = Plugin.Instance;
            // Returning true lets the original run unchanged when there is no plugin, the hold
            // flag is off, or there is no instance.
            if (owner == null || !owner.PoliceBailHoldsProgress || __instance == null) return true;
            // Reads the enumerator's owning GameManager from the field named "<>4__this". If that
            // field is missing, manager stays null and the original runs.
            FieldInfo ownerField = AccessTools.Field(__instance.GetType(), "<>4__this");
            GameManager manager = ownerField == null ? null : ownerField.GetValue(__instance) as GameManager;
            // Holds only on the server and only for the current GameManager singleton, so clients
            // and stale managers keep their normal timing.
            if (manager == null || !object.ReferenceEquals(manager, GameManager.Instance) || !manager.isServer) return true;
            FieldInfo current = AccessTools.Field(__instance.GetType(), "<>2__current");
            // Clearing the current value and reporting true makes the enumerator yield null again
            // on each step without advancing, which freezes progress until the flag clears.
            if (current != null) current.SetValue(__instance, null);
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Screen-space receipt overlay that starts hidden. Present fills it from the UiState and shows
    /// it only while bail applies to a known local player.
    /// </summary>
    internal sealed class ChaosPoliceBailHud : IDisposable
    {
        private readonly GameObject root;
        private readonly Text title;
        private readonly Text amount;
        private readonly Text original;
        private readonly Text remaining;
        private readonly Text status;
        private readonly Text footer;
        private readonly Image progress;
        private readonly RectTransform panel;

        internal ChaosPoliceBailHud(Transform parent)
        {
            root = new GameObject("ChaosNight_BailReceipt", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(parent, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The very high sorting order places this canvas above overlay canvases that use lower
            // orders.
            canvas.sortingOrder = 32760;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = .5f;
            RectTransform backdrop = Box("Backdrop", root.transform, new Color(.015f, .02f, .03f, .88f)); backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one; backdrop.offsetMin = Vector2.zero; backdrop.offsetMax = Vector2.zero;
            panel = Box("Receipt", root.transform, new Color(.065f, .08f, .105f, 1f)); panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.sizeDelta = new Vector2(720f, 530f);
            RectTransform accent = Box("Accent", panel, new Color(.20f, .70f, 1f, 1f)); accent.anchorMin = new Vector2(0f, 1f); accent.anchorMax = Vector2.one; accent.pivot = new Vector2(.5f,1f); accent.sizeDelta = new Vector2(0, 5);
            title = Label(panel, 32, FontStyle.Bold, 40f, "Bail receipt");
            Label(panel, 20, FontStyle.Bold, 93f, "DEGENERATE GAMBLER BAIL FEE");
            Label(panel, 17, FontStyle.Normal, 123f, "10% of your original day-start cash");
            amount = Label(panel, 60, FontStyle.Bold, 140f, ""); amount.color = new Color(.35f,.78f,1f,1f);
            original = Label(panel, 22, FontStyle.Normal, 235f, "");
            remaining = Label(panel, 25, FontStyle.Bold, 278f, "");
            status = Label(panel, 21, FontStyle.Normal, 347f, "");
            // Track anchored to the panel's top centre, 404 units down, 620 by 8. Its child fill
            // stretches over it and is narrowed in Present.
            RectTransform track = Box("CrewProgress", panel, new Color(.15f,.19f,.25f,1f)); track.anchorMin = track.anchorMax = new Vector2(.5f,1f); track.pivot = new Vector2(.5f,1f); track.anchoredPosition = new Vector2(0f,-404f); track.sizeDelta=new Vector2(620f,8f);
            RectTransform fill = Box("Progress", track, new Color(.20f,.70f,1f,1f)); fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one; fill.offsetMin = Vector2.zero; fill.offsetMax = Vector2.zero;
            progress = fill.GetComponent<Image>(); progress.type = Image.Type.Filled; progress.fillMethod = Image.FillMethod.Horizontal; progress.fillOrigin = 0;
            footer = Label(panel, 22, FontStyle.Bold, 444f, "");
            // Hidden until Present decides to show it.
            root.SetActive(false);
        }

        /// <summary>
        /// Creates a coloured Image child with raycasts off, so the overlay never swallows clicks.
        /// </summary>
        private static RectTransform Box(string name, Transform parent, Color color)
        {
            GameObject game = new GameObject(name, typeof(RectTransform), typeof(Image)); game.transform.SetParent(parent, false);
            Image image = game.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
            return (RectTransform)game.transform;
        }

        private static Text Label(Transform parent, int size, FontStyle style, float top, string value)
        {
            GameObject game = new GameObject("ReceiptText", typeof(RectTransform), typeof(Text)); game.transform.SetParent(parent, false); RectTransform r = (RectTransform)game.transform;
            // Stretches across the parent's width, inset 36 on each side (sizeDelta -72), and sits
            // top units below the top edge. Sizes of 50 and up get an 80-unit box, smaller sizes
            // 58.
            r.anchorMin = new Vector2(0f,1f); r.anchorMax = Vector2.one; r.pivot = new Vector2(.5f,1f); r.anchoredPosition = new Vector2(0f,-top); r.sizeDelta = new Vector2(-72f, size>=50?80f:58f);
            Text text = game.GetComponent<Text>(); text.font = ReceiptFont(); text.fontSize = size; text.fontStyle = style; text.alignment = TextAnchor.UpperCenter; text.color = new Color(.92f,.95f,.99f,1f); text.raycastTarget = false; text.text = value; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        private static Font ReceiptFont()
        {
            // Falls back to Arial.ttf when the LegacyRuntime.ttf lookup throws or returns null.
            try { Font preferred = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); if (preferred != null) return preferred; } catch {}
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        internal void Present(UiState view, ulong localPlayer)
        {
            // Shows the overlay only when bail is visible, a crew list exists and the local id is
            // non-zero. Otherwise it hides and returns.
            bool show = view != null && view.PoliceBailVisible && view.PoliceBailCrew != null && localPlayer != 0UL;
            root.SetActive(show); if (!show) return;
            // Shrinks the 720×530 panel to fit the host, less a 32-unit margin, but never enlarges
            // it. A 640×400 host gives min(608/720, 368/530) ≈ 0.694.
            RectTransform host = (RectTransform)root.transform; float scale = Mathf.Min(1f, Mathf.Min(Mathf.Max(1f,host.rect.width-32f)/720f,Mathf.Max(1f,host.rect.height-32f)/530f)); panel.localScale=new Vector3(scale,scale,1f);
            title.text="Bail receipt for day " + view.PoliceBailDay; amount.text=view.PoliceBailFee; original.text="Original shared cash: " + view.PoliceBailOriginal; remaining.text="Shared cash after bail: " + view.PoliceBailRemaining; status.text=view.PoliceBailStatus;
            // Players who continued and players who waived both count as answered. With 2 of 4
            // answered the fill is 0.5, and with an empty crew it is 0.
            int answered=(view.PoliceBailContinued==null?0:view.PoliceBailContinued.Length)+(view.PoliceBailWaived==null?0:view.PoliceBailWaived.Length); progress.fillAmount=view.PoliceBailCrew.Length==0?0f:(float)answered/view.PoliceBailCrew.Length;
            ((RectTransform)progress.transform).anchorMax=new Vector2(progress.fillAmount,1f);
            // local means this player has already continued. mine means this player is in the
            // crew.
            bool local=view.PoliceBailContinued!=null && Array.IndexOf(view.PoliceBailContinued, localPlayer)>=0; bool mine=Array.IndexOf(view.PoliceBailCrew, localPlayer)>=0;
            // Players who continued or are outside the crew get a waiting count. Crew members who
            // have not continued get the E prompt. Without PoliceBailCanContinue, everyone gets
            // "Please wait".
            footer.text=view.PoliceBailCanContinue?(local || !mine?"Waiting for the crew ("+answered+"/"+view.PoliceBailCrew.Length+")":"Press E to continue · "+answered+"/"+view.PoliceBailCrew.Length+" ready"):"Please wait";
        }

        public void Dispose() { if (root != null) UnityEngine.Object.Destroy(root); }
    }

    [Serializable]
    public sealed class PoliceBailIncidentRecord { public string Generation; public ulong Player; public int Incident; }

    [Serializable]
    public sealed class PoliceBailJournalState
    {
        /// <summary>
        /// Load and Write accept only schema 1.
        /// </summary>
        public int Schema = 1, Seed, Day;
        public string RunEpoch, SaveName, RestartNativeJson, RestartNativeHash;
        public double OriginalCashMantissa;
        public long OriginalCashExponent;
        public string FinancialDayKey, OriginalCashKey;
        public string ReceiptGeneration;
        public long LastRequestId, LastRevision;
        public PoliceBailIncidentRecord[] Incidents = new PoliceBailIncidentRecord[0];
        public Core.PoliceBailSnapshot Receipt;
        public string ChapterKey = "native";
    }

    [Serializable]
    public sealed class PoliceBailJournalFile { public int Schema=1; public string Payload, Sha256; }

    /// <summary>
    /// Stores one file per save name and seed under root/ChaosNight/bail. Each file is a JSON
    /// envelope holding the state payload and that payload's hash.
    /// </summary>
    public sealed class PoliceBailJournal
    {
        /// <summary>
        /// 384 KiB, which is 393,216 bytes. Load, Write and CaptureRecovery all enforce it.
        /// </summary>
        public const int MaximumBytes=384*1024;
        private readonly string directory;
        public PoliceBailJournal(string root) { directory=Path.Combine(root,"ChaosNight","bail"); }
        public string PathFor(string saveName,int seed)
        {
            // Rejects blank names, names that include a directory part, and names with invalid
            // file-name characters before they reach the path.
            if (string.IsNullOrWhiteSpace(saveName) || saveName!=Path.GetFileName(saveName) || saveName.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("Invalid bail save identity.");
            // The file name is the hash of "saveName/seed", with the seed in invariant culture, so
            // the same save and seed always map to the same file.
            return Path.Combine(directory, ChaosSave.Hash(saveName+"/"+seed.ToString(CultureInfo.InvariantCulture)) + ".json");
        }
        public PoliceBailJournalState Load(string saveName,int seed)
        {
            // A missing file means no journal and yields null. An oversized file is rejected
            // before it is read.
            string path=PathFor(saveName,seed); if(!File.Exists(path))return null; if(new FileInfo(path).Length>MaximumBytes)throw new InvalidDataException("Bail journal exceeds its limit.");
            // The payload must be non-empty and match the stored hash, or loading throws.
            PoliceBailJournalFile file=ChaosJson.Read<PoliceBailJournalFile>(File.ReadAllText(path)); if(file==null||file.Schema!=1||string.IsNullOrEmpty(file.Payload)||file.Sha256!=ChaosSave.Hash(file.Payload))throw new InvalidDataException("Bail journal integrity failed.");
            // Guards against a journal that names a different save or seed than the one requested.
            PoliceBailJournalState state=ChaosJson.Read<PoliceBailJournalState>(file.Payload); if(state==null||state.Schema!=1||state.SaveName!=saveName||state.Seed!=seed)throw new InvalidDataException("Bail journal belongs to another save.");
            return state;
        }
        public void Write(PoliceBailJournalState state)
        {
            if(state==null||state.Schema!=1)throw new InvalidDataException("Invalid bail journal state.");
            // The hash covers the payload string, so Load can check it before parsing the state.
            string path=PathFor(state.SaveName,state.Seed), payload=ChaosJson.Write(state), envelope=ChaosJson.Write(new PoliceBailJournalFile{Payload=payload,Sha256=ChaosSave.Hash(payload)});
            // Measures the encoded UTF-8 without a byte-order mark, which is the byte form written
            // to disk.
            byte[] bytes=new UTF8Encoding(false).GetBytes(envelope); if(bytes.Length>MaximumBytes)throw new InvalidDataException("Bail journal exceeds its limit.");
            // The random name, together with CreateNew, keeps concurrent writers from sharing a
            // staging file.
            Directory.CreateDirectory(directory); string staging=Path.Combine(directory,Guid.NewGuid().ToString("N")+".pending");
            // Flush(true) pushes the bytes to disk before they are verified and swapped in.
            using(FileStream stream=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            // Re-reads the staged file and compares hashes, so a bad write fails before the live
            // journal is touched.
            if(ChaosSave.HashBytes(File.ReadAllBytes(staging))!=ChaosSave.HashBytes(bytes))throw new IOException("Bail journal staging readback failed.");
            // Replace keeps the prior journal as path.previous. A first write simply moves the
            // staged file into place.
            if(File.Exists(path))File.Replace(staging,path,path+".previous"); else File.Move(staging,path);
            if(ChaosSave.HashBytes(File.ReadAllBytes(path))!=ChaosSave.HashBytes(bytes))throw new IOException("Bail journal readback failed.");
        }
        /// <summary>
        /// Snapshots the journal's current bytes and returns a delegate that puts them back later.
        /// Calling it after a failed Write restores the earlier state.
        /// </summary>
        public Action CaptureRecovery(string saveName,int seed)
        {
            string path=PathFor(saveName,seed); byte[] before=File.Exists(path)?File.ReadAllBytes(path):null; if(before!=null&&before.Length>MaximumBytes)throw new InvalidDataException("Bail recovery journal exceeds its limit.");
            // If no journal existed at capture, any file now present is renamed aside with a
            // .failed- suffix and an 8-character random tag. Otherwise the captured bytes are
            // staged, verified and swapped in the same way Write does it.
            return delegate{ if(before==null){ if(File.Exists(path))File.Move(path,path+".failed-"+Guid.NewGuid().ToString("N").Substring(0,8));return;} Directory.CreateDirectory(directory); string staging=Path.Combine(directory,Guid.NewGuid().ToString("N")+".recovery"); using(FileStream stream=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(before,0,before.Length);stream.Flush(true);} if(ChaosSave.HashBytes(File.ReadAllBytes(staging))!=ChaosSave.HashBytes(before))throw new IOException("Bail recovery staging failed readback."); if(File.Exists(path))File.Replace(staging,path,path+".previous");else File.Move(staging,path);if(ChaosSave.HashBytes(File.ReadAllBytes(path))!=ChaosSave.HashBytes(before))throw new IOException("Bail recovery readback failed.");};
        }
    }
}
