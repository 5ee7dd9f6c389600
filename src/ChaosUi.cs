/*
 * Builds the plugin's whole uGUI screen once in Initialize: a HUD, a tabbed overlay and a popup.
 * After that it only rewrites those objects. Present takes each new UiState, fills the first three
 * pages and lays them out, then refreshes the HUD and the entry added to the game's challenge
 * list. Tick runs every frame: it handles Tab and F9, fades the popup and re-places the HUD only
 * when its bounds change. Player input leaves through onAction (an action id and an argument),
 * onSetting (a key and a value) and onFreshRun (the raw day and cash text). Stats work by request
 * and reply: RequestStats sends a numbered StatsQuery, and PresentStats accepts only the reply
 * carrying the newest number. The syncing flag is raised while values come from a view, so toggles
 * and sliders set in code do not echo back through onSetting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ChaosNight.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ChaosNight
{
    /// <summary>
    /// The plugin's own screen, built in code as one uGUI canvas under the plugin's transform: the
    /// compact HUD on the left, the overlay that Tab opens (today, run controls, settings, stats)
    /// and the completion popups. Every control reports through the three callbacks it was made
    /// with; it keeps no game state beyond the last view it was shown.
    /// </summary>
    internal sealed class ChaosUi : IDisposable
    {
        /// <summary>
        /// The sizes are in canvas units at the 1280x720 reference. RowWidth leaves a 16-unit
        /// margin on each side of a page's content: the panel is 740 wide, the page is inset 12 on
        /// each side (716), rows start at x 16, and 16 + 684 = 700. Gap is the vertical space
        /// Layout and the choice buttons leave between rows.
        /// </summary>
        private const float PanelWidth = 740f, PanelHeight = 640f, RowWidth = 684f, Gap = 6f;
        /// <summary>
        /// The popup stays fully opaque for the first 2.5 seconds, then fades linearly and is
        /// hidden at 5. Tick computes alpha as (5 - age) / 2.5 clamped to 0..1, so at age 3.75 the
        /// alpha is 0.5.
        /// </summary>
        private const float PopupSeconds = 5f, FadeSeconds = 2.5f;
        private static readonly Color Ink = new Color(.92f, .95f, .99f, 1f), Dim = new Color(.66f, .72f, .80f, 1f);
        /// <summary>
        /// Bars and popups pick from these three colours: Good for a complete bar or a won
        /// completion, Warn for a failed bar or a penalty, and Accent otherwise.
        /// </summary>
        private static readonly Color Accent = new Color(.20f, .70f, 1f, 1f), Warn = new Color(1f, .45f, .38f, 1f), Good = new Color(.45f, .85f, .55f, 1f);
        private static readonly Color PanelColor = new Color(.065f, .08f, .105f, .97f), TrackColor = new Color(.15f, .19f, .25f, 1f);
        private static readonly Color ButtonColor = new Color(.16f, .24f, .34f, 1f), SelectedColor = new Color(.12f, .45f, .70f, 1f);
        /// <summary>
        /// The length of this array sizes pages and tabImages. The order must match the order of
        /// the Build calls in BuildOverlay, because tab i shows page i.
        /// </summary>
        private static readonly string[] TabNames = { "Today", "Run", "Settings", "Stats" };
        /// <summary>
        /// Only the first three pages are laid out by Present; the stats page is laid out by
        /// RequestStats and PresentStats.
        /// </summary>
        private const int StatsPage = 3;

        /// <summary>
        /// A caption 16 units high sits above a 6-unit track pinned to the bottom. Fill is
        /// stretched inside the track, and its anchorMax.x is the filled fraction, from 0 to 1.
        /// </summary>
        private sealed class Bar { public RectTransform Rect; public Text Caption; public RectTransform Fill; public Image FillImage; }

        /// <summary>A row of a page: its height follows its text, or is fixed, or is set by a rebuild.</summary>
        private sealed class Row { public RectTransform Rect; public Text Text; public float Height; public bool Hidden; public string Signature; public Bar Bar; }

        /// <summary>
        /// Root is the masked, scrolling viewport and Content is the object that scrolls. Rows are
        /// stacked by Layout in the order they were added.
        /// </summary>
        private sealed class Page { public GameObject Root; public RectTransform Content; public readonly List<Row> Rows = new List<Row>(); }

        /// <summary>
        /// The action ids used by the buttons are: 1 for a crew choice (the argument is its index),
        /// 2 to 4 for the three rerolls, 5 to ask for a restart vote, 6 to vote (1 for Yes, 0 for
        /// No), 7 to cancel the vote and 8 to repair all bodies.
        /// </summary>
        private readonly Action<int, int> onAction;
        /// <summary>
        /// Toggles send 1 or 0, sliders send their whole-number value, and the preset buttons send
        /// "preset" with 0, 1 or 2.
        /// </summary>
        private readonly Action<string, float> onSetting;
        /// <summary>
        /// Receives the field texts exactly as typed; nothing here parses or checks them.
        /// </summary>
        private readonly Action<string, string> onFreshRun;
        /// <summary>
        /// All three stay null until ConfigureStats is called. A null statsRequest makes the stats
        /// page show that stats are unavailable.
        /// </summary>
        private Action<StatsQuery> statsRequest;
        private Func<int, Texture2D> statsArt;
        private Func<int, string> statsArtSource;

        private GameObject root;
        private RectTransform rootRect;
        private CanvasScaler scaler;
        private Font font;
        /// <summary>
        /// This is the last UiState shown. It is null until the first Present, and while it is null
        /// the HUD and the challenge entry stay hidden.
        /// </summary>
        private UiState view;
        /// <summary>
        /// hudVisible is this computer's own HUD choice, and it starts on. syncing is true only
        /// inside Present and SetHudVisible.
        /// </summary>
        private bool open, hudVisible = true, syncing;
        /// <summary>
        /// Index of the selected tab. It is kept while the overlay is closed, so reopening returns
        /// to the same page.
        /// </summary>
        private int page;

        private RectTransform hud;
        private Text hudTitle, hudModifiers, hudGoal, hudRisk, hudNegatives, hudHint;
        private Bar hudBar;
        /// <summary>
        /// hudShown and hudBounds record the last placement that was applied. RefreshHud(false)
        /// compares against them and skips all work when nothing has moved.
        /// </summary>
        private bool hudShown;
        private ChaosPresentation.HudBounds hudBounds;
        /// <summary>
        /// A buffer reused by each UpgradeBottom call. GetWorldCorners fills it in the order
        /// bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] upgradeCorners = new Vector3[4];

        private GameObject overlay;
        private RectTransform panel;
        private Text title, status;
        private readonly Page[] pages = new Page[TabNames.Length];
        private readonly Image[] tabImages = new Image[TabNames.Length];

        private Text goalText, goalHint, riskLimits, rewards, perks, summary;
        /// <summary>
        /// These blocks are rebuilt only when their signature changes, through Changed. Each one
        /// sets its own Height after a rebuild.
        /// </summary>
        private Row tasks, risks, choices, goalBar, targetBar, capBar;
        private Text cashTarget, cashCap, cashChange, cashPenalties, cashNpc, cashNote;
        /// <summary>
        /// Index i here is action i + 2: Wildcard is 2, Second Opinion is 3 and Second Draw is 4.
        /// </summary>
        private readonly Row[] rerollRows = new Row[3];
        private readonly Button[] rerolls = new Button[3];
        private readonly Text[] rerollHints = new Text[3];

        private Text voteRequestHint, voteStatus, voteCounts, voteHint, repairHint, freshHint, settingsHint, hostNote, presetLabel;
        private Row voteBallot, voteBox;
        private Button voteRequest, voteCancel, voteYes, voteNo, repair, freshStart;
        private InputField freshDay, freshCash;
        /// <summary>
        /// The last defaults the view supplied. PresentRun compares against them so that a field is
        /// overwritten only when its default changes.
        /// </summary>
        private string freshDayDefault, freshCashDefault;
        private readonly Dictionary<string, Toggle> toggles = new Dictionary<string, Toggle>();
        private readonly Dictionary<string, Slider> sliders = new Dictionary<string, Slider>();
        private readonly Dictionary<string, Text> sliderLabels = new Dictionary<string, Text>();
        /// <summary>
        /// Every control that only the host may use: the preset buttons, the host toggles and all
        /// the sliders. PresentSettings enables them exactly when the view says this player is the
        /// host.
        /// </summary>
        private readonly List<Selectable> hostControls = new List<Selectable>();

        private Text statsPeriod, statsStatus, statsSummary, statsPrivacy;
        private Row statsPlayers, statsGames;
        private Image statsRunImage, statsLifetimeImage;
        private StatsView statsView;
        /// <summary>
        /// statsRequestId grows by one with each request, and PresentStats drops any reply with a
        /// different id. statsScope and statsPlayer hold the last scope and player that were asked
        /// for or shown.
        /// </summary>
        private int statsRequestId, statsScope;
        /// <summary>
        /// statsLocal is this player's id, learned from a stats view. It is kept whenever a view
        /// reports 0.
        /// </summary>
        private ulong statsPlayer, statsLocal;
        /// <summary>
        /// These two lists run in parallel: entry i of each belongs to the same game row. Both are
        /// refilled whenever the games block is rebuilt.
        /// </summary>
        private readonly List<KeyValuePair<int, RawImage>> statsArtImages = new List<KeyValuePair<int, RawImage>>();
        private readonly List<KeyValuePair<int, Text>> statsArtCaptions = new List<KeyValuePair<int, Text>>();

        private GameObject popup;
        private CanvasGroup popupGroup;
        private Image popupAccent;
        private Text popupTitle, popupBody;
        /// <summary>
        /// Uses unscaled time, so the fade runs even while the game's time scale is paused.
        /// </summary>
        private float popupStart;

        private Transform challengeParent, upgradeParent;
        private Text challengeEntry;

        /// <summary>
        /// Only stores the callbacks. Nothing is built until Initialize is called, and until then
        /// Tick and Present return without doing anything.
        /// </summary>
        internal ChaosUi(Action<int, int> onAction, Action<string, float> onSetting, Action<string, string> onFreshRun)
        {
            this.onAction = onAction;
            this.onSetting = onSetting;
            this.onFreshRun = onFreshRun;
        }

        internal bool IsOpen { get { return open; } }
        internal bool WantsWorldInputBlocked { get { return open; } }
        /// <summary>
        /// True only while the overlay is open on the stats tab.
        /// </summary>
        internal bool StatsVisible { get { return open && page == StatsPage; } }
        /// <summary>The restart vote of the last view shown; 0 before any view or with no vote.</summary>
        internal int CurrentVoteId { get; private set; }

        /// <summary>
        /// Builds the screen once under parent; a second call returns at once. The HUD, overlay and
        /// popup are added as siblings in that order, so the popup draws above the overlay and the
        /// overlay above the HUD.
        /// </summary>
        internal void Initialize(Transform parent)
        {
            if (root != null) return;
            font = UiFont();
            root = new GameObject("ChaosNight_Ui", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(parent, false);
            rootRect = (RectTransform)root.transform;
            Stretch(rootRect);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the bail receipt, which sits at 32760.
            canvas.sortingOrder = 32000;
            scaler = root.GetComponent<CanvasScaler>();
            // Scales the canvas against 1280x720, weighing width and height equally. All the Place
            // coordinates in this class are therefore reference units, not pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = .5f;
            BuildHud();
            BuildOverlay();
            BuildPopup();
            // The overlay is built active, so it is hidden here. This call also leaves open false,
            // so no stats request is sent.
            SetOpen(false);
        }

        // ---------------------------------------------------------------- building blocks

        private static RectTransform Node(string name, Transform parent)
        {
            GameObject game = new GameObject(name, typeof(RectTransform));
            game.transform.SetParent(parent, false);
            return (RectTransform)game.transform;
        }

        /// <summary>
        /// Anchors r to the parent's top-left corner, with y measured downward. For example,
        /// Place(r, 16, 8, 684, 20) puts r's top-left 16 units right of and 8 units below the
        /// parent's top-left, at 684 by 20.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float width, float height)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Makes r fill its parent exactly. Callers then pull the offsets in to add padding.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Raycasting is off by default, so decorative boxes never catch clicks. Buttons, fields,
        /// toggle boxes, sliders, pages and the overlay backdrop pass true.
        /// </summary>
        private static Image Box(string name, Transform parent, Color color, bool raycast = false)
        {
            Image image = Node(name, parent).gameObject.AddComponent<Image>();
            image.color = color; image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// Text wraps at the rect's width but may run past its height. Layout and BlockText size
        /// the rect afterwards with TextHeight.
        /// </summary>
        private Text Label(string name, Transform parent, string value, int size, FontStyle style, Color color)
        {
            Text text = Node(name, parent).gameObject.AddComponent<Text>();
            text.font = font; text.fontSize = size; text.fontStyle = style; text.color = color; text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Overflow; text.raycastTarget = false;
            text.text = value ?? "";
            return text;
        }

        /// <summary>
        /// LegacyRuntime.ttf is tried first. If that lookup throws or returns null, Arial.ttf is
        /// used instead.
        /// </summary>
        private static Font UiFont()
        {
            try { Font preferred = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); if (preferred != null) return preferred; } catch { }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>A rough wrapped height: about half the font size per character, 1.3 lines of spacing.</summary>
        private static float TextHeight(string value, int size, float width)
        {
            // Empty text measures 0, and Layout treats a height of 0 as a hidden row.
            if (string.IsNullOrEmpty(value)) return 0f;
            // Example at size 14 and width 684: 684 / 7.28 gives 93 characters per line. A single
            // line of 200 characters then needs (200 + 92) / 93 = 3 lines, for 3 × 14 × 1.3 + 4 =
            // 58.6 units. A line is never taken to hold fewer than 8 characters.
            int perLine = Math.Max(8, (int)(width / (size * .52f))), lines = 0;
            foreach (string line in value.Replace("\r", "").Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * size * 1.3f + 4f;
        }

        private Button MakeButton(string name, Transform parent, string label, Action click)
        {
            // The same image is the button's background and its target graphic, so the Button's
            // colour tint applies to it. The label is inset 8 units on the sides and 2 on the top
            // and bottom.
            Image image = Box(name, parent, ButtonColor, true);
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text text = Label(name + "_Label", image.transform, label, 14, FontStyle.Bold, Ink);
            text.alignment = TextAnchor.MiddleCenter;
            RectTransform r = (RectTransform)text.transform; Stretch(r); r.offsetMin = new Vector2(8f, 2f); r.offsetMax = new Vector2(-8f, -2f);
            button.onClick.AddListener(() => click());
            return button;
        }

        private Bar MakeBar(string name, Transform parent)
        {
            // Bar rows are 26 units high: 16 for the caption, a small gap, and 6 for the track at
            // the bottom.
            Bar bar = new Bar { Rect = Node(name, parent) };
            bar.Caption = Label(name + "_Caption", bar.Rect, "", 12, FontStyle.Normal, Dim);
            Place((RectTransform)bar.Caption.transform, 0f, 0f, RowWidth, 16f);
            Image track = Box(name + "_Track", bar.Rect, TrackColor);
            RectTransform t = (RectTransform)track.transform; t.anchorMin = new Vector2(0f, 0f); t.anchorMax = new Vector2(1f, 0f); t.pivot = new Vector2(.5f, 0f); t.anchoredPosition = Vector2.zero; t.sizeDelta = new Vector2(0f, 6f);
            bar.FillImage = Box(name + "_Fill", track.transform, Accent);
            bar.Fill = (RectTransform)bar.FillImage.transform; Stretch(bar.Fill);
            return bar;
        }

        /// <summary>Fills the bar as UiProgressPolicy allows; returns false when the bar should not show.</summary>
        private static bool SetBar(Bar bar, UiProgress value)
        {
            // When the policy says the bar is not visible, nothing about it is changed and the
            // caller hides the row or bar.
            if (!UiProgressPolicy.IsVisible(value)) return false;
            float fill = (float)UiProgressPolicy.Fill(value);
            bar.Fill.anchorMax = new Vector2(fill, 1f);
            bar.FillImage.color = value.Complete ? Good : value.Failed ? Warn : Accent;
            bar.Caption.text = value.Caption ?? "";
            return true;
        }

        private static string ProgressSignature(UiProgress value)
        {
            // Fraction is written with "R", so any change in the value changes the signature and
            // the bar gets rebuilt. A null progress writes "-".
            return value == null ? "-" : value.Available + "|" + value.Fraction.ToString("R", CultureInfo.InvariantCulture) + "|" + value.Caption + "|" + value.Complete + "|" + value.Failed;
        }

        private static void Clear(Transform parent)
        {
            // Walks backward because each child detached from the parent shifts the indices of the
            // ones after it.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                // Detached first, so a name lookup never finds a row that is only waiting for
                // the end of the frame to be destroyed.
                child.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(child);
            }
        }

        // ---------------------------------------------------------------- page rows

        private Page MakePage(int index, Transform parent)
        {
            // The page is inset 12 units at the sides and bottom and 112 at the top. That clears
            // the title, the status line and the tab row, which ends at 72 + 30 = 102.
            Page p = new Page();
            Image back = Box("Page_" + index, parent, new Color(0f, 0f, 0f, .15f), true);
            p.Root = back.gameObject;
            RectTransform r = (RectTransform)back.transform; Stretch(r); r.offsetMin = new Vector2(12f, 12f); r.offsetMax = new Vector2(-12f, -112f);
            // RectMask2D clips the rows to the page, and the ScrollRect scrolls only vertically.
            // The content is pinned to the top, and Layout sets its height.
            p.Root.AddComponent<RectMask2D>();
            ScrollRect scroll = p.Root.AddComponent<ScrollRect>();
            p.Content = Node("Page_" + index + "_Content", r);
            p.Content.anchorMin = new Vector2(0f, 1f); p.Content.anchorMax = Vector2.one; p.Content.pivot = new Vector2(.5f, 1f);
            p.Content.anchoredPosition = Vector2.zero; p.Content.sizeDelta = Vector2.zero;
            scroll.content = p.Content; scroll.viewport = r; scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 30f;
            pages[index] = p;
            return p;
        }

        private static Row AddRow(Page p, RectTransform rect, Text text, float height)
        {
            Row row = new Row { Rect = rect, Text = text, Height = height };
            p.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Registered with height 0, so Layout measures the row from its text each time. A text
        /// left empty hides the row.
        /// </summary>
        private Text PageText(Page p, string name, int size = 14, FontStyle style = FontStyle.Normal, Color? color = null, string value = "")
        {
            Text text = Label(name, p.Content, value, size, style, color ?? Ink);
            AddRow(p, (RectTransform)text.transform, text, 0f);
            return text;
        }

        private void Heading(Page p, string name, string value)
        {
            PageText(p, "Heading_" + name, 17, FontStyle.Bold, Accent, value);
        }

        /// <summary>
        /// The height is either fixed, or 0 until a rebuild sets it. A block that stays at 0 is
        /// hidden by Layout.
        /// </summary>
        private Row PageLine(Page p, string name, float height)
        {
            return AddRow(p, Node(name, p.Content), null, height);
        }

        private Row PageBar(Page p, string name)
        {
            Bar bar = MakeBar(name, p.Content);
            Row row = AddRow(p, bar.Rect, null, 26f);
            row.Bar = bar;
            return row;
        }

        /// <summary>Stacks the visible rows of a page top to bottom and sizes its scroll content.</summary>
        private static void Layout(Page p)
        {
            // Example: a heading of 17 bold measuring 26.1 is placed at y 8, and the next row
            // starts at 8 + 26.1 + 6 = 40.1. The content height ends as the last y plus 8.
            float y = 8f;
            foreach (Row row in p.Rows)
            {
                float height = row.Text != null ? TextHeight(row.Text.text, row.Text.fontSize, RowWidth) : row.Height;
                bool visible = !row.Hidden && height > 0f;
                // The object is activated or deactivated only when its state actually differs.
                if (row.Rect.gameObject.activeSelf != visible) row.Rect.gameObject.SetActive(visible);
                if (!visible) continue;
                Place(row.Rect, 16f, y, RowWidth, height);
                y += height + Gap;
            }
            p.Content.sizeDelta = new Vector2(0f, y + 8f);
        }

        /// <summary>Runs a rebuild of a block only when what it shows has changed.</summary>
        private static bool Changed(Row block, string signature)
        {
            // Signature starts as null and the signatures passed in are never null, so the first
            // call always rebuilds. Clear destroys the old children, and the caller must then add
            // new ones and set block.Height.
            if (block.Signature == signature) return false;
            block.Signature = signature;
            Clear(block.Rect);
            return true;
        }

        /// <summary>Adds a text to a block being rebuilt, at y, and returns the y below it.</summary>
        private float BlockText(Row block, string name, string value, float y, int size, FontStyle style, Color color, float x = 0f)
        {
            // An empty value adds nothing and leaves y where it was, so an empty title, action or
            // details line takes no space.
            if (string.IsNullOrEmpty(value)) return y;
            float height = TextHeight(value, size, RowWidth - x);
            Place((RectTransform)Label(name, block.Rect, value, size, style, color).transform, x, y, RowWidth - x, height);
            return y + height;
        }

        // ---------------------------------------------------------------- HUD

        private void BuildHud()
        {
            Image back = Box("Hud", root.transform, new Color(.03f, .04f, .06f, .78f));
            hud = (RectTransform)back.transform;
            // This is only an initial placement. RefreshHud replaces the position and size with
            // ChaosPresentation's bounds, and the HUD starts hidden until a view arrives.
            Place(hud, 14f, 219f, 213f, 100f);
            hudTitle = Label("Hud_Title", hud, "", 14, FontStyle.Bold, Accent);
            hudModifiers = Label("Hud_Modifiers", hud, "", 13, FontStyle.Normal, Ink);
            hudGoal = Label("Hud_Goal", hud, "", 13, FontStyle.Normal, Ink);
            hudBar = MakeBar("Hud_GoalBar", hud);
            hudRisk = Label("Hud_Risk", hud, "", 13, FontStyle.Normal, Ink);
            hudNegatives = Label("Hud_Negatives", hud, "", 12, FontStyle.Normal, Dim);
            hudHint = Label("Hud_Hint", hud, "Tab: Chaos menu · F9: hide", 11, FontStyle.Normal, Dim);
            hud.gameObject.SetActive(false);
        }

        /// <summary>
        /// Gives the canvas size in reference units, for the HUD bounds and the panel scale.
        /// </summary>
        private Vector2 CanvasSize()
        {
            Rect r = rootRect.rect;
            // Before the canvas has been laid out its rect is empty; the reference size stands in.
            return r.width > 1f && r.height > 1f ? new Vector2(r.width, r.height) : scaler.referenceResolution;
        }

        /// <summary>The bottom of the game's upgrade list, in canvas units from the top, or -1.</summary>
        private double UpgradeBottom()
        {
            // Returns -1 when there is no list, when it is inactive or empty, or before the canvas
            // has a size.
            RectTransform list = upgradeParent as RectTransform;
            if (list == null || !list.gameObject.activeInHierarchy || list.childCount == 0 || rootRect.rect.height <= 1f) return -1d;
            list.GetWorldCorners(upgradeCorners);
            // Converts the bottom-left world corner into the root's space. Subtracting its y from
            // the root's top gives the distance downward from the top, clamped at 0.
            Vector3 bottom = rootRect.InverseTransformPoint(upgradeCorners[0]);
            return Math.Max(0d, rootRect.rect.yMax - bottom.y);
        }

        /// <summary>Places the HUD with ChaosPresentation's bounds and fills it from the last view.</summary>
        private void RefreshHud(bool force)
        {
            // force comes from Present, SetHudVisible and BindNativeUpgradePresentation, where the
            // text may have changed. Tick passes false.
            if (hud == null) return;
            Vector2 size = CanvasSize();
            ChaosPresentation.HudBounds b = ChaosPresentation.GetCompactHudBounds(size.x, size.y, UpgradeBottom());
            bool show = hudVisible && view != null && b.Visible;
            // Compared field by field, so an unchanged HUD costs nothing per frame.
            if (!force && show == hudShown && b.X == hudBounds.X && b.Y == hudBounds.Y && b.Width == hudBounds.Width && b.MaximumHeight == hudBounds.MaximumHeight) return;
            hudShown = show; hudBounds = b;
            if (hud.gameObject.activeSelf != show) hud.gameObject.SetActive(show);
            if (!show) return;
            float width = (float)b.Width, inner = width - 16f, limit = (float)b.MaximumHeight - 8f, y = 8f;
            // Characters per HUD line at size 13, with a minimum of 16. For example, a width of
            // 213 gives an inner width of 197, and 197 / 6.76 gives 29 characters.
            int perLine = Math.Max(16, (int)(inner / (13 * .52f)));
            hudTitle.text = "Chaos Night · " + (view.Round ?? "");
            // The line caps are 3 for modifiers, 3 for the goal, 2 for risk and 1 for negatives.
            hudModifiers.text = ChaosPresentation.CompactHudLines(view.HudModifiers, perLine, 3);
            hudGoal.text = ChaosPresentation.CompactHudLines(view.HudGoal, perLine, 3);
            hudRisk.text = ChaosPresentation.CompactHudLines(view.HudRisk, perLine, 2);
            hudRisk.color = view.HudRiskActive ? Warn : Ink;
            hudNegatives.text = ChaosPresentation.CompactHudLines(view.HudNegatives, perLine, 1);
            // The null entry marks where the goal bar goes, between the goal text and the risk
            // text.
            foreach (Text text in new[] { hudTitle, hudModifiers, hudGoal, null, hudRisk, hudNegatives, hudHint })
            {
                RectTransform r; float height;
                if (text == null)
                {
                    r = hudBar.Rect; height = SetBar(hudBar, view.GoalProgress) ? 26f : 0f;
                    ((RectTransform)hudBar.Caption.transform).sizeDelta = new Vector2(inner, 16f);
                }
                else
                {
                    // The height counts only explicit newlines, at 1.3 × the font size per line
                    // plus 2, because CompactHudLines has already broken the text to perLine.
                    r = (RectTransform)text.transform; height = string.IsNullOrEmpty(text.text) ? 0f : (text.text.Split('\n').Length * text.fontSize * 1.3f + 2f);
                }
                // Whatever no longer fits under the height limit is left out rather than squeezed.
                bool fits = height > 0f && y + height <= limit;
                r.gameObject.SetActive(fits);
                if (!fits) continue;
                Place(r, 8f, y, inner, height);
                y += height + 4f;
            }
            // The HUD box is sized to what was placed, plus 4 units of bottom padding.
            Place(hud, (float)b.X, (float)b.Y, width, y + 4f);
        }

        /// <summary>
        /// Writes the toggle under syncing, so it does not report back through onSetting. The F9
        /// path in Tick reports the setting itself.
        /// </summary>
        internal void SetHudVisible(bool visible)
        {
            hudVisible = visible;
            Toggle toggle;
            if (toggles.TryGetValue("hudvisible", out toggle)) { syncing = true; toggle.isOn = visible; syncing = false; }
            RefreshHud(true);
            MaintainNativeChallengePresentation();
        }

        // ---------------------------------------------------------------- overlay

        private void BuildOverlay()
        {
            // The backdrop catches raycasts, so while the overlay is open a click outside the
            // panel does not reach the controls behind it.
            Image backdrop = Box("Overlay", root.transform, new Color(.015f, .02f, .03f, .55f), true);
            overlay = backdrop.gameObject; Stretch((RectTransform)backdrop.transform);
            Image back = Box("Overlay_Panel", overlay.transform, PanelColor, true);
            panel = (RectTransform)back.transform; panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.pivot = new Vector2(.5f, .5f); panel.anchoredPosition = Vector2.zero; panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            Image accent = Box("Overlay_Accent", panel, Accent); RectTransform a = (RectTransform)accent.transform; a.anchorMin = new Vector2(0f, 1f); a.anchorMax = Vector2.one; a.pivot = new Vector2(.5f, 1f); a.anchoredPosition = Vector2.zero; a.sizeDelta = new Vector2(0f, 5f);
            title = Label("Overlay_Title", panel, "Chaos Night", 24, FontStyle.Bold, Ink); Place((RectTransform)title.transform, 24f, 14f, 520f, 32f);
            status = Label("Overlay_Status", panel, "", 13, FontStyle.Normal, Dim); Place((RectTransform)status.transform, 24f, 46f, 560f, 22f);
            // The close button sits 24 units in from the panel's right edge: 740 - 134 + 110 =
            // 716.
            Place((RectTransform)MakeButton("Overlay_Close", panel, "Close (Tab)", () => SetOpen(false)).transform, PanelWidth - 134f, 16f, 110f, 30f);
            for (int i = 0; i < TabNames.Length; i++)
            {
                int index = i;
                // index is a copy made for each pass, so each tab's lambda keeps its own value
                // rather than the loop variable.
                Button tab = MakeButton("Tab_" + i, panel, TabNames[i], () => ShowPage(index));
                tabImages[i] = tab.GetComponent<Image>();
                Place((RectTransform)tab.transform, 24f + i * 128f, 72f, 120f, 30f);
            }
            BuildToday(MakePage(0, panel));
            BuildRun(MakePage(1, panel));
            BuildSettings(MakePage(2, panel));
            BuildStats(MakePage(StatsPage, panel));
            // Runs while open is still false, so selecting page 0 here does not request stats.
            ShowPage(0);
        }

        /// <summary>
        /// The order of these calls is the order Layout stacks the rows on the Today page.
        /// </summary>
        private void BuildToday(Page p)
        {
            Heading(p, "Today", "Today's tasks");
            tasks = PageLine(p, "Today_Tasks", 0f);
            Heading(p, "Goal", "Bonus goal");
            goalText = PageText(p, "Goal_Text");
            goalBar = PageBar(p, "Goal_Bar");
            goalHint = PageText(p, "Goal_Hint", 12, FontStyle.Normal, Dim);
            Heading(p, "Risk", "Risk tasks");
            riskLimits = PageText(p, "Risk_Limits", 12, FontStyle.Normal, Dim);
            risks = PageLine(p, "Risk_Tasks", 0f);
            Heading(p, "Choices", "Crew choice");
            choices = PageLine(p, "Choices", 0f);
            Heading(p, "Perks", "Team perks");
            perks = PageText(p, "Perks_Text");
            string[] names = { "Wildcard", "Second Opinion", "Second Draw" };
            for (int i = 0; i < 3; i++)
            {
                // Each pass gets its own copy of action, so each button sends 2, 3 or 4.
                int action = i + 2;
                rerollRows[i] = PageLine(p, "Reroll_" + action, 36f);
                rerolls[i] = MakeButton("Action_" + action, rerollRows[i].Rect, names[i], () => onAction(action, 0));
                Place((RectTransform)rerolls[i].transform, 0f, 2f, 170f, 30f);
                rerollHints[i] = Label("Action_" + action + "_Hint", rerollRows[i].Rect, "", 12, FontStyle.Normal, Dim);
                Place((RectTransform)rerollHints[i].transform, 180f, 2f, RowWidth - 180f, 34f);
            }
            Heading(p, "Rewards", "Rewards");
            rewards = PageText(p, "Rewards_Text");
            Heading(p, "Cash", "Cash");
            cashTarget = PageText(p, "Cash_Target");
            targetBar = PageBar(p, "Cash_TargetBar");
            cashCap = PageText(p, "Cash_Cap");
            capBar = PageBar(p, "Cash_CapBar");
            cashChange = PageText(p, "Cash_Change");
            cashPenalties = PageText(p, "Cash_Penalties");
            cashNpc = PageText(p, "Cash_Npc");
            cashNote = PageText(p, "Cash_Note", 12, FontStyle.Normal, Dim);
            Heading(p, "Run", "This run");
            summary = PageText(p, "Summary_Text", 13);
        }

        private void BuildRun(Page p)
        {
            Heading(p, "Vote", "Restart today");
            voteRequestHint = PageText(p, "Vote_RequestHint", 13, FontStyle.Normal, Dim);
            // A fixed row of 34 units holds two buttons side by side: request at x 0 and cancel at
            // x 230.
            Row actions = PageLine(p, "Vote_Actions", 34f);
            voteRequest = MakeButton("Action_5", actions.Rect, "Ask to restart today", () => onAction(5, 0));
            Place((RectTransform)voteRequest.transform, 0f, 2f, 220f, 30f);
            voteCancel = MakeButton("Action_7", actions.Rect, "Cancel vote", () => onAction(7, 0));
            Place((RectTransform)voteCancel.transform, 230f, 2f, 160f, 30f);
            // The box's height is set by PresentRun from the measured status text plus 22 units
            // for the counts line.
            voteBox = PageLine(p, "Vote_Box", 0f);
            voteStatus = Label("Vote_Status", voteBox.Rect, "", 14, FontStyle.Bold, Ink);
            voteCounts = Label("Vote_Counts", voteBox.Rect, "", 14, FontStyle.Normal, Ink);
            voteHint = PageText(p, "Vote_Hint", 12, FontStyle.Normal, Dim);
            voteBallot = PageLine(p, "Vote_Ballot", 34f);
            voteYes = MakeButton("Action_6_1", voteBallot.Rect, "Vote Yes", () => onAction(6, 1));
            Place((RectTransform)voteYes.transform, 0f, 2f, 160f, 30f);
            voteNo = MakeButton("Action_6_0", voteBallot.Rect, "Vote No", () => onAction(6, 0));
            Place((RectTransform)voteNo.transform, 170f, 2f, 160f, 30f);
            Heading(p, "Repair", "Body repair");
            repairHint = PageText(p, "Repair_Hint", 13, FontStyle.Normal, Dim);
            repair = MakeButton("Action_8", PageLine(p, "Repair_Actions", 34f).Rect, "Repair all bodies", () => onAction(8, 0));
            Place((RectTransform)repair.transform, 0f, 2f, 220f, 30f);
            Heading(p, "FreshRun", "Fresh run");
            freshHint = PageText(p, "FreshRun_Hint", 13, FontStyle.Normal, Dim);
            Row form = PageLine(p, "FreshRun_Form", 34f);
            Place((RectTransform)Label("FreshRun_DayLabel", form.Rect, "Day", 14, FontStyle.Normal, Ink).transform, 0f, 8f, 40f, 22f);
            freshDay = MakeField("FreshRun_Day", form.Rect, 40f, 90f);
            Place((RectTransform)Label("FreshRun_CashLabel", form.Rect, "Cash", 14, FontStyle.Normal, Ink).transform, 144f, 8f, 44f, 22f);
            freshCash = MakeField("FreshRun_Cash", form.Rect, 190f, 170f);
            // The fields are read at click time and passed on as typed.
            freshStart = MakeButton("FreshRun_Start", form.Rect, "Start fresh run", () => onFreshRun(freshDay.text, freshCash.text));
            Place((RectTransform)freshStart.transform, 374f, 2f, 190f, 30f);
        }

        /// <summary>
        /// The text does not wrap, so a long entry stays on one line inside the 30-unit box.
        /// </summary>
        private InputField MakeField(string name, Transform parent, float x, float width)
        {
            Image back = Box(name, parent, TrackColor, true);
            Place((RectTransform)back.transform, x, 2f, width, 30f);
            Text text = Label(name + "_Text", back.transform, "", 14, FontStyle.Normal, Ink);
            text.alignment = TextAnchor.MiddleLeft; text.horizontalOverflow = HorizontalWrapMode.Overflow;
            RectTransform r = (RectTransform)text.transform; Stretch(r); r.offsetMin = new Vector2(8f, 2f); r.offsetMax = new Vector2(-8f, -2f);
            InputField field = back.gameObject.AddComponent<InputField>();
            field.targetGraphic = back; field.textComponent = text;
            return field;
        }

        private void BuildSettings(Page p)
        {
            settingsHint = PageText(p, "Settings_Hint", 13, FontStyle.Normal, Dim);
            Heading(p, "Local", "This computer");
            // The first two toggles are not host-only, so every player can use them.
            MakeToggle(p, "hudvisible", "Show the HUD (F9)", false);
            MakeToggle(p, "reducedmotion", "Reduced motion (no fades)", false);
            Heading(p, "Host", "Host settings");
            hostNote = PageText(p, "Settings_HostNote", 12, FontStyle.Normal, Warn);
            MakeToggle(p, "enabled", "Chaos bonuses", true);
            // 52 units high: an 18-unit label, then the preset buttons at y 20, 30 high and 150
            // apart.
            Row line = PageLine(p, "Setting_preset_Row", 52f);
            presetLabel = Label("Setting_preset_Label", line.Rect, "Preset", 14, FontStyle.Normal, Ink);
            Place((RectTransform)presetLabel.transform, 0f, 0f, RowWidth, 18f);
            string[] presets = { "Standard", "Party", "Challenge" };
            for (int i = 0; i < presets.Length; i++)
            {
                int value = i;
                Button button = MakeButton("Setting_preset_" + i, line.Rect, presets[i], () => onSetting("preset", value));
                Place((RectTransform)button.transform, i * 150f, 20f, 140f, 30f);
                hostControls.Add(button);
            }
            MakeSlider(p, "intensity", 1f, 10f);
            MakeSlider(p, "jackpot", 0f, 20f);
            MakeSlider(p, "bonuscap", 5f, 50f);
            MakeToggle(p, "closingtime", "Closing time", true);
            MakeToggle(p, "contracts", "Bonus goals", true);
            MakeToggle(p, "negatives", "Risk tasks on some days", true);
            MakeSlider(p, "riskChance", 0f, 100f);
            MakeToggle(p, "timednegatives", "Timed risk tasks", true);
            MakeSlider(p, "penaltyseverity", 1f, 3f);
        }

        private void MakeToggle(Page p, string key, string label, bool hostOnly)
        {
            Row row = PageLine(p, "Setting_" + key, 26f);
            Toggle toggle = row.Rect.gameObject.AddComponent<Toggle>();
            Image box = Box("Setting_" + key + "_Box", row.Rect, TrackColor, true);
            Place((RectTransform)box.transform, 0f, 3f, 20f, 20f);
            Image check = Box("Setting_" + key + "_Check", box.transform, Accent);
            RectTransform c = (RectTransform)check.transform; Stretch(c); c.offsetMin = new Vector2(4f, 4f); c.offsetMax = new Vector2(-4f, -4f);
            toggle.targetGraphic = box; toggle.graphic = check;
            Place((RectTransform)Label("Setting_" + key + "_Label", row.Rect, label, 14, FontStyle.Normal, Ink).transform, 30f, 4f, RowWidth - 30f, 20f);
            // Set from code while syncing is true, the toggle only changes its look. Only a
            // player's change reaches onSetting.
            toggle.onValueChanged.AddListener(on => { if (!syncing) onSetting(key, on ? 1f : 0f); });
            toggles[key] = toggle;
            if (hostOnly) hostControls.Add(toggle);
        }

        private void MakeSlider(Page p, string key, float min, float max)
        {
            Row row = PageLine(p, "Setting_" + key + "_Row", 44f);
            Text label = Label("Setting_" + key + "_Label", row.Rect, "", 14, FontStyle.Normal, Ink);
            Place((RectTransform)label.transform, 0f, 0f, RowWidth, 18f);
            Image back = Box("Setting_" + key, row.Rect, TrackColor, true);
            Place((RectTransform)back.transform, 0f, 24f, 360f, 14f);
            Image fill = Box("Setting_" + key + "_Fill", back.transform, Accent);
            Stretch((RectTransform)fill.transform);
            Image handle = Box("Setting_" + key + "_Handle", back.transform, Ink);
            RectTransform h = (RectTransform)handle.transform; h.anchorMin = new Vector2(0f, 0f); h.anchorMax = new Vector2(0f, 1f); h.sizeDelta = new Vector2(12f, 6f);
            Slider slider = back.gameObject.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform; slider.handleRect = h; slider.targetGraphic = handle;
            // Whole numbers, so the slider only takes integer steps between min and max.
            slider.minValue = min; slider.maxValue = max; slider.wholeNumbers = true;
            // The label follows the value even while syncing, so a value pushed from a view is
            // shown. Only player changes are reported.
            slider.onValueChanged.AddListener(value => { label.text = SettingLabel(key, value); if (!syncing) onSetting(key, value); });
            sliders[key] = slider;
            sliderLabels[key] = label;
            hostControls.Add(slider);
        }

        private static string SettingLabel(string key, float value)
        {
            string number = value.ToString("0", CultureInfo.InvariantCulture);
            switch (key)
            {
                case "intensity": return "Intensity: " + number + " of 10";
                case "jackpot": return "Jackpot chance: " + number + "%";
                case "bonuscap": return "Daily bonus cap: " + number + "% of the cash target";
                case "riskChance": return "Risk day chance: " + number + "%";
                // Rounds to the nearest level: 1 or below reads Gentle, 3 or above reads Harsh,
                // and 2 reads Balanced.
                case "penaltyseverity": int level = Mathf.RoundToInt(value); return "Penalty severity: " + (level <= 1 ? "Gentle (half)" : level >= 3 ? "Harsh (one-and-a-half)" : "Balanced");
                default: return key + ": " + number;
            }
        }

        private void BuildStats(Page p)
        {
            Row scope = PageLine(p, "Stats_Scope", 34f);
            // Asks for the host's current run, for the player last viewed, or for this player when
            // none has been viewed yet.
            Button run = MakeButton("Stats_Run", scope.Rect, "This run", () => RequestStats(StatsQueryScope.Host, statsPlayer != 0 ? statsPlayer : statsLocal));
            Place((RectTransform)run.transform, 0f, 2f, 150f, 30f); statsRunImage = run.GetComponent<Image>();
            Button life = MakeButton("Stats_Lifetime", scope.Rect, "My lifetime", () => RequestStats(StatsQueryScope.Player, statsLocal));
            Place((RectTransform)life.transform, 160f, 2f, 150f, 30f); statsLifetimeImage = life.GetComponent<Image>();
            // Repeats the last request with the same scope and player.
            Place((RectTransform)MakeButton("Stats_Refresh", scope.Rect, "Refresh", () => RequestStats(statsScope, statsPlayer)).transform, 320f, 2f, 120f, 30f);
            statsPeriod = PageText(p, "Stats_Period", 14, FontStyle.Bold);
            // This text stays until the first request replaces it.
            statsStatus = PageText(p, "Stats_Status", 13, FontStyle.Normal, Dim, "Open this page to load stats.");
            statsPlayers = PageLine(p, "Stats_Players", 0f);
            statsSummary = PageText(p, "Stats_Summary", 14);
            statsGames = PageLine(p, "Stats_Games", 0f);
            statsPrivacy = PageText(p, "Stats_Privacy", 12, FontStyle.Normal, Dim);
        }

        /// <summary>
        /// Stats are fetched only when the overlay is open, so choosing the tab while closed does
        /// not load anything.
        /// </summary>
        private void ShowPage(int index)
        {
            page = index;
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i] != null) pages[i].Root.SetActive(i == index);
                if (tabImages[i] != null) tabImages[i].color = i == index ? SelectedColor : ButtonColor;
            }
            if (open && index == StatsPage) RequestStats(statsScope, statsPlayer);
        }

        /// <summary>
        /// Opening rescales the panel to the current canvas, and refetches stats when the stats tab
        /// is already selected.
        /// </summary>
        private void SetOpen(bool value)
        {
            open = value;
            if (overlay != null) overlay.SetActive(value);
            if (value)
            {
                FitPanel();
                if (page == StatsPage) RequestStats(statsScope, statsPlayer);
            }
        }

        private void FitPanel()
        {
            Vector2 size = CanvasSize();
            // UiProgressPolicy decides the scale from the canvas size. The panel keeps its 740x640
            // layout and only scales.
            float scale = (float)UiProgressPolicy.PanelScale(size.x, size.y);
            panel.localScale = new Vector3(scale, scale, 1f);
        }

        // ---------------------------------------------------------------- input

        internal void Tick()
        {
            // Does nothing before Initialize or after Dispose.
            if (root == null) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Tab opens and closes the overlay. It takes effect on the frame the key goes
                // down.
                if (keyboard.tabKey.wasPressedThisFrame) SetOpen(!open);
                if (keyboard.f9Key.wasPressedThisFrame)
                {
                    SetHudVisible(!hudVisible);
                    // Reports the new HUD choice itself, because SetHudVisible sets the toggle
                    // under syncing and so does not report.
                    onSetting("hudvisible", hudVisible ? 1f : 0f);
                }
            }
            // While shown, the popup is hidden once 5 seconds have passed. With reduced motion it
            // stays fully opaque until then instead of fading.
            if (popup.activeSelf)
            {
                float age = Time.unscaledTime - popupStart;
                if (age >= PopupSeconds) popup.SetActive(false);
                else popupGroup.alpha = view != null && view.ReducedMotion ? 1f : Mathf.Clamp01((PopupSeconds - age) / FadeSeconds);
            }
            // Runs every frame, but returns at once unless the HUD bounds or visibility changed.
            RefreshHud(false);
        }

        internal void MaintainCursorLease()
        {
            // Only while the overlay is open is the cursor shown and unlocked. When closed, this
            // leaves the cursor alone.
            if (!open) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        internal void CloseForSessionReload()
        {
            if (open) SetOpen(false);
        }

        // ---------------------------------------------------------------- the view

        internal void Present(UiState state)
        {
            // A null state, or a call before Initialize, is ignored and the last view stays shown.
            if (state == null || root == null) return;
            view = state;
            CurrentVoteId = state.VoteId;
            // The finally clears syncing even if a present step throws. Otherwise, later player
            // changes to toggles and sliders would never be reported.
            syncing = true;
            try
            {
                title.text = "Chaos Night · " + (state.Round ?? "");
                status.text = state.Status ?? "";
                PresentToday(state);
                PresentRun(state);
                PresentSettings(state);
            }
            finally { syncing = false; }
            // The page texts must be filled before Layout, because row heights come from the
            // current text.
            for (int i = 0; i < StatsPage; i++) Layout(pages[i]);
            RefreshHud(true);
            // The challenge entry depends on the view's goal and gameplay flag, so it is refreshed
            // with every view.
            MaintainNativeChallengePresentation();
        }

        /// <summary>Each task, split by TodayTaskCopy, with its progress bar at the same index.</summary>
        private void PresentTasks(Row block, string prefix, string source, UiProgress[] progress)
        {
            StringBuilder signature = new StringBuilder(source ?? "");
            if (progress != null) foreach (UiProgress value in progress) signature.Append('\u0001').Append(ProgressSignature(value));
            if (!Changed(block, signature.ToString())) return;
            TodayTaskCopy[] copies = TodayTaskCopy.Split(source);
            float y = 0f;
            for (int i = 0; i < copies.Length; i++)
            {
                string name = prefix + "_" + i;
                y = BlockText(block, name + "_Title", copies[i].Title, y, 15, FontStyle.Bold, Ink);
                y = BlockText(block, name + "_Action", copies[i].Action, y, 14, FontStyle.Normal, Ink);
                y = BlockText(block, name + "_Details", copies[i].Details, y, 12, FontStyle.Normal, Dim);
                Bar bar = MakeBar(name + "_Bar", block.Rect);
                // A bar is placed only when a progress entry exists at the same index and the
                // policy shows it. Otherwise it is created but hidden, and it adds no height.
                if (progress != null && i < progress.Length && SetBar(bar, progress[i])) { Place(bar.Rect, 0f, y + 2f, RowWidth, 26f); y += 30f; }
                else bar.Rect.gameObject.SetActive(false);
                y += 8f;
            }
            // Each task adds 8 units below it. A source with no tasks leaves the height at 0,
            // which hides the block.
            block.Height = y;
        }

        private void PresentToday(UiState v)
        {
            PresentTasks(tasks, "Today_Task", v.Modifiers, v.ModifierProgress);
            goalText.text = v.Contract ?? "";
            goalBar.Hidden = !SetBar(goalBar.Bar, v.GoalProgress);
            goalHint.text = v.ActionHint ?? "";
            // When risk tasks are off, a fixed line replaces the limits text.
            riskLimits.text = v.NegativesEnabled ? v.RiskLimits ?? "" : "Risk tasks are off.";
            PresentTasks(risks, "Risk_Task", v.NegativeModifiers, v.RiskProgress);
            string[] list = v.Choices ?? new string[0];
            // The choice buttons are rebuilt when the list or IsHost changes. Button i sends
            // action 1 with i as its argument.
            if (Changed(choices, string.Join("\u0001", list) + "|" + v.IsHost))
            {
                float y = 0f;
                for (int i = 0; i < list.Length; i++)
                {
                    int index = i;
                    Button button = MakeButton("Action_1_" + i, choices.Rect, list[i] ?? "", () => onAction(1, index));
                    // The button's height is its measured text plus 12 units of padding, measured
                    // 16 units narrower than the row to allow for the label's insets.
                    float height = TextHeight(list[i], 14, RowWidth - 16f) + 12f;
                    Place((RectTransform)button.transform, 0f, y, RowWidth, height);
                    y += height + Gap;
                }
                choices.Height = y;
            }
            perks.text = v.Perks ?? "";
            bool[] can = { v.CanRerollModifier, v.CanRerollContract, v.CanRerollPerks };
            string[] hints = { v.RerollModifierHint, v.RerollContractHint, v.RerollPerksHint };
            for (int i = 0; i < 3; i++)
            {
                // A reroll row shows only when the view gives it a hint text.
                rerollRows[i].Hidden = string.IsNullOrEmpty(hints[i]);
                rerollHints[i].text = hints[i] ?? "";
                // Second Draw is the host's; a guest presses the others where its view allows them.
                rerolls[i].interactable = (v.IsHost || i < 2) && can[i];
            }
            rewards.text = v.RewardSummary ?? "";
            // CashOverviewCopy splits the cash summary into the named parts shown on the lines
            // below.
            CashOverviewCopy cash = CashOverviewCopy.Parse(v.CashSummary);
            cashTarget.text = "Today's target: " + cash.Target;
            targetBar.Hidden = !SetBar(targetBar.Bar, v.CashTargetProgress);
            cashCap.text = "Daily casino-bonus cap: " + cash.Cap;
            capBar.Hidden = !SetBar(capBar.Bar, v.BonusCapProgress);
            cashChange.text = cash.ChangeLabel + ": " + cash.Change;
            cashPenalties.text = "Risk penalties paid: " + cash.Penalties;
            cashNpc.text = "NPC cash earned: " + cash.NpcCash;
            cashNote.text = cash.Note;
            summary.text = v.Summary ?? "";
        }

        private void PresentRun(UiState v)
        {
            voteRequestHint.text = v.RestartVoteHint ?? "";
            voteRequest.interactable = v.CanRequestRestartVote;
            voteCancel.interactable = v.CanCancelVote;
            // The cancel button is hidden as well as disabled when cancelling is not allowed.
            voteCancel.gameObject.SetActive(v.CanCancelVote);
            voteBox.Hidden = !v.VoteVisible;
            voteStatus.text = v.VoteStatus ?? "";
            voteCounts.text = "Yes " + v.VoteYes + " · No " + v.VoteNo + " · " + v.VoteRequired + " of " + v.VotePlayers + " must vote Yes";
            // The status text is measured and the counts line placed under it, so the box's height
            // follows the status text plus 22.
            float statusHeight = TextHeight(voteStatus.text, 14, RowWidth);
            Place((RectTransform)voteStatus.transform, 0f, 0f, RowWidth, statusHeight);
            Place((RectTransform)voteCounts.transform, 0f, statusHeight, RowWidth, 22f);
            voteBox.Height = statusHeight + 22f;
            // The hint and the ballot appear only when the vote is both visible and active.
            voteHint.text = v.VoteVisible && v.VoteActive ? v.VoteHint ?? "" : "";
            voteBallot.Hidden = !(v.VoteVisible && v.VoteActive);
            voteYes.interactable = v.CanVote;
            voteNo.interactable = v.CanVote;
            repairHint.text = v.BodyRepairHint ?? "";
            repair.interactable = v.CanRepairAllBodies;
            freshHint.text = v.FreshRunHint ?? "";
            freshStart.interactable = v.CanStartFreshRun;
            // A field takes the view's default only when that default changes, so typing is kept.
            if (v.FreshRunDefaultDay != freshDayDefault) { freshDayDefault = v.FreshRunDefaultDay; freshDay.text = freshDayDefault ?? ""; }
            if (v.FreshRunDefaultMoney != freshCashDefault) { freshCashDefault = v.FreshRunDefaultMoney; freshCash.text = freshCashDefault ?? ""; }
        }

        private void PresentSettings(UiState v)
        {
            settingsHint.text = v.SettingsHint ?? "";
            hostNote.text = v.IsHost ? "" : "Only the host can change these.";
            // Guests see the host controls but cannot use them. The hostNote line tells them why.
            foreach (Selectable control in hostControls) control.interactable = v.IsHost;
            // The HUD toggle mirrors this computer's own hudVisible field, not a value from the
            // view.
            toggles["hudvisible"].isOn = hudVisible;
            toggles["reducedmotion"].isOn = v.ReducedMotion;
            toggles["enabled"].isOn = v.Enabled;
            toggles["closingtime"].isOn = v.ClosingTimeEnabled;
            toggles["contracts"].isOn = v.ContractsEnabled;
            toggles["negatives"].isOn = v.NegativesEnabled;
            toggles["timednegatives"].isOn = v.TimedNegativesEnabled;
            SetSlider("intensity", v.Intensity);
            SetSlider("jackpot", v.JackpotPercent);
            SetSlider("bonuscap", v.BonusCap);
            SetSlider("riskChance", v.RiskDayPercent);
            SetSlider("penaltyseverity", v.PenaltySeverity);
            presetLabel.text = "Preset: " + (string.IsNullOrEmpty(v.Preset) ? "Custom" : v.Preset);
        }

        /// <summary>
        /// The label is read back from the slider after it clamps and rounds the value. For
        /// example, an intensity of 12 shows "Intensity: 10 of 10".
        /// </summary>
        private void SetSlider(string key, float value)
        {
            sliders[key].value = value;
            sliderLabels[key].text = SettingLabel(key, sliders[key].value);
        }

        // ---------------------------------------------------------------- popups

        private void BuildPopup()
        {
            Image back = Box("Popup", root.transform, PanelColor);
            popup = back.gameObject;
            // Placed at the top centre of the screen, 60 units down, at 480 by 118.
            RectTransform r = (RectTransform)back.transform; r.anchorMin = r.anchorMax = new Vector2(.5f, 1f); r.pivot = new Vector2(.5f, 1f); r.anchoredPosition = new Vector2(0f, -60f); r.sizeDelta = new Vector2(480f, 118f);
            popupGroup = popup.AddComponent<CanvasGroup>();
            // The popup never blocks clicks, so controls under it stay usable.
            popupGroup.blocksRaycasts = false;
            popupAccent = Box("Popup_Accent", r, Accent); RectTransform a = (RectTransform)popupAccent.transform; a.anchorMin = new Vector2(0f, 1f); a.anchorMax = Vector2.one; a.pivot = new Vector2(.5f, 1f); a.anchoredPosition = Vector2.zero; a.sizeDelta = new Vector2(0f, 4f);
            popupTitle = Label("Popup_Title", r, "", 18, FontStyle.Bold, Ink); Place((RectTransform)popupTitle.transform, 18f, 12f, 444f, 24f);
            popupBody = Label("Popup_Body", r, "", 14, FontStyle.Normal, Ink); Place((RectTransform)popupBody.transform, 18f, 40f, 444f, 72f);
            popup.SetActive(false);
        }

        /// <summary>
        /// A new popup restarts the 5-second timer and replaces whatever popup is showing.
        /// </summary>
        private void ShowPopup(string heading, string body, Color accent)
        {
            if (popup == null) return;
            popupTitle.text = heading ?? "";
            popupBody.text = body ?? "";
            popupAccent.color = accent;
            popupGroup.alpha = 1f;
            popupStart = Time.unscaledTime;
            popup.SetActive(true);
        }

        internal void ShowCompletion(string heading, string body, bool penalty)
        {
            // A penalty gets a Warn accent; any other completion gets Good.
            ShowPopup(heading, body, penalty ? Warn : Good);
        }

        internal void ShowGunPurchaseCompletion(string heading, string body)
        {
            ShowPopup(heading, body, Accent);
        }

        // ---------------------------------------------------------------- stats

        internal void ConfigureStats(Action<StatsQuery> request, Func<int, Texture2D> art, Func<int, string> artSource)
        {
            statsRequest = request;
            statsArt = art;
            statsArtSource = artSource;
        }

        /// <summary>
        /// The scope buttons are highlighted at once, before any reply arrives.
        /// </summary>
        private void RequestStats(int scope, ulong player)
        {
            statsScope = scope;
            statsPlayer = player;
            statsRunImage.color = scope == StatsQueryScope.Host ? SelectedColor : ButtonColor;
            statsLifetimeImage.color = scope == StatsQueryScope.Player ? SelectedColor : ButtonColor;
            // Without a request callback, the status line says so and nothing is sent.
            if (statsRequest == null) { statsStatus.text = "Stats are not available in this session."; Layout(pages[StatsPage]); return; }
            statsStatus.text = "Loading stats…";
            Layout(pages[StatsPage]);
            // The reply may arrive within this call; a reply to an older request is dropped.
            statsRequest(new StatsQuery { RequestId = ++statsRequestId, Scope = scope, PlayerId = player });
        }

        internal void PresentStats(StatsView stats)
        {
            // A reply whose id is not the newest is ignored, so a slow reply cannot overwrite a
            // newer one.
            if (stats == null || root == null || stats.RequestId != statsRequestId) return;
            statsView = stats;
            statsScope = stats.Scope;
            statsPlayer = stats.PlayerId;
            // A reply reporting 0 keeps the local id learned earlier.
            if (stats.LocalPlayerId != 0) statsLocal = stats.LocalPlayerId;
            statsRunImage.color = stats.Scope == StatsQueryScope.Host ? SelectedColor : ButtonColor;
            statsLifetimeImage.color = stats.Scope == StatsQueryScope.Player ? SelectedColor : ButtonColor;
            statsPeriod.text = stats.PeriodLabel ?? "";
            statsStatus.text = stats.Status ?? "";
            statsPrivacy.text = stats.PrivacyHint ?? "";
            statsSummary.text = "Summary\n" + Totals(stats.Summary);
            StatsPlayerOption[] players = stats.Players ?? new StatsPlayerOption[0];
            StringBuilder signature = new StringBuilder(stats.Scope + "|" + stats.PlayerId);
            // The player buttons are rebuilt only when the scope, the selected player, or any
            // player's id, name or availability changes.
            foreach (StatsPlayerOption option in players) if (option != null) signature.Append('\u0001').Append(option.Id).Append('|').Append(option.Name).Append('|').Append(option.LifetimeAvailable).Append(option.CurrentRunAvailable);
            if (Changed(statsPlayers, signature.ToString()))
            {
                float x = 0f, y = 0f;
                for (int i = 0; i < players.Length; i++)
                {
                    StatsPlayerOption option = players[i];
                    if (option == null) continue;
                    ulong id = option.Id;
                    if (x + 160f > RowWidth) { x = 0f; y += 36f; }
                    Button button = MakeButton("Stats_Player_" + i, statsPlayers.Rect, option.Name ?? "Player", () => RequestStats(statsScope, id));
                    button.GetComponent<Image>().color = id == stats.PlayerId ? SelectedColor : ButtonColor;
                    // The lifetime scope enables a player only with lifetime stats; the run scope
                    // enables a player only with current-run stats.
                    button.interactable = stats.Scope == StatsQueryScope.Player ? option.LifetimeAvailable : option.CurrentRunAvailable;
                    Place((RectTransform)button.transform, x, y, 160f, 30f);
                    x += 168f;
                }
                // The height is the top of the last line of buttons plus 34 units, or 0 (hidden)
                // when there are no players.
                statsPlayers.Height = players.Length == 0 ? 0f : y + 34f;
            }
            StatsGameView[] games = stats.Games ?? new StatsGameView[0];
            signature = new StringBuilder();
            // The games block is rebuilt only when a game's id, name or totals text changes.
            foreach (StatsGameView game in games) if (game != null) signature.Append('\u0001').Append(game.GameId).Append('|').Append(game.Name).Append('|').Append(Totals(game.Totals));
            if (Changed(statsGames, signature.ToString()))
            {
                // The image and caption lists are emptied here, because Changed has just destroyed
                // the rows they pointed to.
                statsArtImages.Clear();
                statsArtCaptions.Clear();
                float y = 0f;
                foreach (StatsGameView game in games)
                {
                    if (game == null) continue;
                    string name = "Stats_Game_" + game.GameId, copy = (game.Name ?? "Casino game") + "\n" + Totals(game.Totals);
                    RectTransform row = Node(name, statsGames.Rect);
                    RawImage art = Node("Stats_Art_" + game.GameId, row).gameObject.AddComponent<RawImage>();
                    art.raycastTarget = false;
                    Place((RectTransform)art.transform, 0f, 0f, 64f, 64f);
                    Text caption = Label("Stats_ArtSource_" + game.GameId, row, "", 10, FontStyle.Normal, Dim);
                    Place((RectTransform)caption.transform, 0f, 66f, 64f, 26f);
                    // A row is at least 92 units high: the 64-unit art plus the caption that
                    // starts at 66 and is 26 high.
                    float height = Math.Max(92f, TextHeight(copy, 13, RowWidth - 76f));
                    Place((RectTransform)Label("Stats_GameText_" + game.GameId, row, copy, 13, FontStyle.Normal, Ink).transform, 76f, 0f, RowWidth - 76f, height);
                    Place(row, 0f, y, RowWidth, height);
                    statsArtImages.Add(new KeyValuePair<int, RawImage>(game.GameId, art));
                    statsArtCaptions.Add(new KeyValuePair<int, Text>(game.GameId, caption));
                    y += height + 8f;
                }
                statsGames.Height = y;
                // Fills the new rows' art straight away, rather than waiting for the next outside
                // refresh.
                RefreshStatsArtwork();
            }
            Layout(pages[StatsPage]);
            // The first run view may name no player yet; the local player is then asked for once.
            if (stats.Scope == StatsQueryScope.Host && stats.PlayerId == 0 && stats.LocalPlayerId != 0) RequestStats(StatsQueryScope.Host, stats.LocalPlayerId);
        }

        private static string Totals(StatsTotals t)
        {
            // A missing totals object reads as "No games yet."
            if (t == null) return "No games yet.";
            return "Played " + t.Played + " · Wins " + t.Wins + " · Losses " + t.Losses + " · Ties " + t.Ties + " · Big wins " + t.BigWins
                + "\nNet " + Or(t.Net) + " · Wagered " + Or(t.Wagered) + " · Paid " + Or(t.Payout)
                + "\nWin rate " + Or(t.WinRate) + " · Big-win rate " + Or(t.BigWinRate) + " · Best win " + Or(t.BestNetWin) + " · Largest bet " + Or(t.LargestBet);
        }

        private static string Or(string value)
        {
            // An empty value is shown as a dash, so each totals line keeps its fields in place.
            return string.IsNullOrEmpty(value) ? "—" : value;
        }

        /// <summary>Puts each game's current picture, and where it comes from, on its row.</summary>
        internal void RefreshStatsArtwork()
        {
            // The art is asked for again for every row on each call, so art that becomes ready
            // later appears on the next refresh.
            for (int i = 0; i < statsArtImages.Count; i++)
            {
                int game = statsArtImages[i].Key;
                Texture2D texture = statsArt == null ? null : statsArt(game);
                RawImage image = statsArtImages[i].Value;
                image.texture = texture;
                // With no texture, the image shows as a plain track-coloured square. A real
                // texture is shown untinted in white.
                image.color = texture == null ? TrackColor : Color.white;
                statsArtCaptions[i].Value.text = statsArtSource == null ? "" : statsArtSource(game) ?? "";
            }
        }

        // ---------------------------------------------------------------- the game's own panels

        /// <summary>
        /// The game's challenge list: while the HUD shows and a Chaos day is on, today's bonus goal
        /// is listed in it as one more entry.
        /// </summary>
        internal void BindNativeChallengePresentation(Transform parent)
        {
            // Moving to a different list first removes the entry from the old one. Binding the
            // same parent again only refreshes the entry.
            if (!ReferenceEquals(parent, challengeParent))
            {
                ReleaseNativeChallengePresentation();
                challengeParent = parent;
            }
            MaintainNativeChallengePresentation();
        }

        /// <summary>Remembers the game's upgrade list, so the HUD is placed below it.</summary>
        internal void BindNativeUpgradePresentation(Transform parent)
        {
            // Forces a HUD refresh so the bounds take account of the new list's bottom.
            upgradeParent = parent;
            RefreshHud(true);
        }

        /// <summary>
        /// The null test uses Unity's comparison, so a destroyed list also counts as gone. The
        /// entry is then dropped without being destroyed.
        /// </summary>
        internal void MaintainNativeChallengePresentation()
        {
            // The game may have destroyed its list, or our entry while rebuilding it.
            if (challengeParent == null) { challengeParent = null; challengeEntry = null; return; }
            // Shown only when the HUD is on, a view exists, gameplay is active and the view has a
            // goal text.
            bool show = hudVisible && view != null && view.GameplayActive && !string.IsNullOrEmpty(view.HudGoal);
            if (challengeEntry == null)
            {
                // The entry is created only when it is about to be shown.
                if (!show) return;
                challengeEntry = Label("ChaosNight_ChallengeEntry", challengeParent, "", 14, FontStyle.Normal, Ink);
                ((RectTransform)challengeEntry.transform).sizeDelta = new Vector2(300f, 40f);
            }
            if (challengeEntry.gameObject.activeSelf != show) challengeEntry.gameObject.SetActive(show);
            if (!show) return;
            // The goal is squeezed to at most two lines of 48 characters. The text is written only
            // when it differs from what is shown.
            string copy = "Chaos goal: " + ChaosPresentation.CompactHudLines(view.HudGoal, 48, 2);
            if (challengeEntry.text != copy) challengeEntry.text = copy;
        }

        internal void ReleaseNativeChallengePresentation()
        {
            // Destroys the entry this class added, then forgets both the entry and the list.
            if (challengeEntry != null) UnityEngine.Object.Destroy(challengeEntry.gameObject);
            challengeEntry = null;
            challengeParent = null;
        }

        public void Dispose()
        {
            // Destroying root removes every object built here. With root null, Tick and Present
            // return at once afterwards.
            ReleaseNativeChallengePresentation();
            upgradeParent = null;
            open = false;
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            statsArtImages.Clear();
            statsArtCaptions.Clear();
            statsRequest = null;
            statsArt = null;
            statsArtSource = null;
        }
    }
}
