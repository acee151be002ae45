/*
 * Builds and runs the Mod's screen overlay: a tabbed panel for reviving dead teammates, viewing
 * revive statistics and changing settings, plus a corner leaderboard, an auto-revive countdown and
 * on-screen markers for skeletons. Ensure makes one persistent GameObject, and its Awake sets up
 * the root canvas that every other widget hangs from. Opening the panel or changing tab makes
 * BuildPage tear the page down and rebuild it, recording the widgets that need live text in lists
 * such as deadInfo and pickDistance. Update then rewrites only those texts every 0.4 s, unless the
 * page's signature (dead teammate IDs, plus alive IDs in the picker) has changed, which forces a
 * full rebuild. LateUpdate runs the corner board, countdown and markers every frame once Resolve
 * has found the game's font.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HostReviveModFX
{
    // All of the Mod's interface, built in code.
    internal class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure, which returns early while it is non-null, so that path creates only one
        /// overlay object.
        /// </summary>
        internal static GameUI Instance;

        /// <summary>
        /// Parsed once from hex through Hex. These are the text colours shared by every page.
        /// </summary>
        static readonly Color Cream = Hex("DFDAC2");
        static readonly Color White = Hex("FDF8F2");
        static readonly Color Faded = Hex("9E9A88");
        static readonly Color Gold = Hex("F1C100");
        // Banner colours: panel fill (P) and border (B)
        static readonly Color OrangeP = Hex("A8470F"), OrangeB = Hex("E06F00");
        static readonly Color GreenP = Hex("244B1E"), GreenB = Hex("0D6F1D");
        static readonly Color BlueP = Hex("2F649F"), BlueB = Hex("008F98");
        static readonly Color YellowP = Hex("C58E00"), YellowB = Hex("F1C100");
        static readonly Color RedP = Hex("84212C"), RedB = Hex("BE3400");
        /// <summary>
        /// Grey is the unselected or "off" look, used by inactive tabs and toggles that are off.
        /// </summary>
        static readonly Color GreyP = Hex("3A3832"), GreyB = Hex("6B675B");

        /// <summary>
        /// The root canvas's own RectTransform, set in Awake. The panel, corner board, countdown
        /// and markers all hang directly from it.
        /// </summary>
        RectTransform rootRect;
        /// <summary>
        /// Null until Resolve finds the game's font. Panel building and all LateUpdate work wait
        /// for it.
        /// </summary>
        TMP_FontAsset font;
        /// <summary>
        /// Clone source for Banner. While it is null, Banner draws its own button from
        /// bannerSprite.
        /// </summary>
        GameObject buttonTemplate;
        /// <summary>
        /// Only looked up while no template exists. It may stay null, and the fallback banner is
        /// then drawn without a sprite.
        /// </summary>
        Sprite bannerSprite;
        /// <summary>
        /// Non-null exactly while the panel is open. Update and UpdateMarkers both use it as the
        /// "panel open" test.
        /// </summary>
        RectTransform panel;
        /// <summary>
        /// The body area under the tab row. BuildPage empties and refills it, and it is destroyed
        /// along with the panel.
        /// </summary>
        RectTransform page;
        /// <summary>
        /// Tab banners in index order: revive, leaderboard, settings. The index matches Tab.
        /// </summary>
        readonly Button[] tabs = new Button[3];
        /// <summary>
        /// Signature() as it was at the last BuildPage. Update rebuilds the page when the current
        /// value differs.
        /// </summary>
        string pageSignature = "";
        /// <summary>
        /// A field rather than page state, so the chosen board survives tab switches and reopening
        /// the panel.
        /// </summary>
        bool leaderboardAllTime = false;
        /// <summary>
        /// Next unscaled times at which the panel refresh and the corner text may run. Unscaled
        /// time keeps both throttles going even when the time scale is zero.
        /// </summary>
        float nextRefresh, nextCorner;

        // per-row widgets the refresher fills in
        readonly List<KeyValuePair<Character, TextMeshProUGUI>> deadInfo =
            new List<KeyValuePair<Character, TextMeshProUGUI>>();
        /// <summary>
        /// Each config entry's control on the settings page; for a number it is the + button.
        /// Emptied by every BuildPage, so it only has entries while the settings page is built.
        /// </summary>
        internal readonly Dictionary<ConfigEntryBase, Button> settingButtons =
            new Dictionary<ConfigEntryBase, Button>();
        /// <summary>
        /// One closure per setting row that redraws its control from the entry's current value.
        /// RefreshSettings runs them all.
        /// </summary>
        readonly List<Action> settingRefresh = new List<Action>();

        // Where a dead local player comes back: here or beside a teammate
        bool selfPicker;
        /// <summary>
        /// Distance labels in the self picker, one per living teammate. Update rewrites them from
        /// Plugin.SelfSpot.
        /// </summary>
        readonly List<KeyValuePair<Character, TextMeshProUGUI>> pickDistance =
            new List<KeyValuePair<Character, TextMeshProUGUI>>();
        /// <summary>
        /// The caption under the "nearest teammate" button and the character it describes. Update
        /// needs both to be set before it refreshes the caption.
        /// </summary>
        TextMeshProUGUI nearestCaption;
        Character nearestShown;

        // corner leaderboard
        RectTransform corner;
        /// <summary>
        /// The text inside corner, whose preferred size decides the corner box's size.
        /// </summary>
        TextMeshProUGUI cornerText;

        // auto-revive countdown
        TextMeshProUGUI countdown;
        /// <summary>
        /// Set only while the revive list is built, so Update leaves it alone on every other page.
        /// </summary>
        TextMeshProUGUI costLine;

        // leaderboard page
        TextMeshProUGUI boardText, boardTop, boardHead;
        /// <summary>
        /// Scroll content of the leaderboard. FillBoard resizes it to the row count so the scroll
        /// range matches the list.
        /// </summary>
        RectTransform boardContent;

        // on-screen markers for the skeletons
        readonly List<TextMeshProUGUI> markerPool = new List<TextMeshProUGUI>();

        static Color Hex(string h)
        {
            Color c;
            // The '#' is added because ColorUtility expects HTML form. The parse result is not
            // checked.
            ColorUtility.TryParseHtmlString("#" + h, out c);
            return c;
        }

        static string Html(Color c)
        {
            // Gives "#RRGGBB" without alpha, the form used inside TextMeshPro <color=...> tags
            // throughout this class.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        // A name short enough for the one line it is printed on, whatever characters
        // it uses. Rich-text tags are not letters, so they are not counted.
        internal static string ShortName(string name, int maxWidth)
        {
            // Null or empty names print as nothing rather than throwing.
            if (string.IsNullOrEmpty(name)) return "";
            // First pass removes markup: everything from a '<' through the next '>' is dropped, so
            // "<b>Ann</b>" becomes "Ann". An unclosed '<' drops the rest of the name.
            var plain = new StringBuilder();
            bool tag = false;
            foreach (char c in name)
            {
                if (c == '<') tag = true;
                else if (tag) { if (c == '>') tag = false; }
                else plain.Append(c);
            }

            int width = 0;
            for (int i = 0; i < plain.Length; i++)
            {
                // Characters above U+2E7F count as two columns, so a wide-script name is cut at
                // about half as many characters as a Latin one. With maxWidth 18, nine such
                // characters fill the line and the tenth triggers the cut. The second half of a
                // surrogate pair, such as an emoji, adds nothing, so a pair is never cut apart.
                width += char.IsLowSurrogate(plain[i]) ? 0 : plain[i] > 0x2E7F ? 2 : 1;
                // When the running width first passes maxWidth at index i, the first i characters
                // are kept, trailing spaces are trimmed and an ellipsis is added. With maxWidth 5,
                // "Alexander" passes at i = 5 and gives "Alexa…". The ellipsis itself is not
                // counted.
                if (width > maxWidth) return plain.ToString(0, i).TrimEnd() + "…";
            }
            // A name that fits comes back unchanged, markup included. Only a cut name loses its
            // tags.
            return name;
        }

        internal static void Ensure()
        {
            // Safe to call repeatedly: after the first call it does nothing.
            if (Instance != null) return;
            var go = new GameObject("HostReviveModFX_UI", typeof(RectTransform));
            // Keeps the overlay alive across scene loads, so it is built once per session.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<GameUI>();
        }

        void Awake()
        {
            // AddComponent runs Awake at once, so the canvas exists as soon as Ensure returns.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 190 draws this overlay above canvases with a lower order. The panel
            // later adds its own canvas at 1100 to go higher still.
            canvas.sortingOrder = 190;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales by screen height against 1080. All positions in this class
            // are therefore in units of a 1080-tall canvas, and its width follows the aspect
            // ratio.
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();
            // The cast holds because Ensure creates the object with a RectTransform.
            rootRect = (RectTransform)transform;
        }

        // The game's own UI font and control. Resolved lazily: the font is loaded on
        // demand, so it may not exist yet when the Mod starts.
        bool Resolve()
        {
            // Searches every loaded font asset by exact name. This is retried on each call until
            // it succeeds, and LateUpdate calls it every frame while the font is missing.
            if (font == null)
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (asset.name == "DarumaDropOne-Regular SDF") { font = asset; break; }

            // Reads the pause menu object from GUIManager.instance through the reflected field
            // Plugin.PauseMenuField. It then searches the whole hierarchy below it for the resume
            // button by name.
            if (buttonTemplate == null && GUIManager.instance != null && Plugin.PauseMenuField != null)
            {
                // The "as" cast gives null if the field holds something other than a GameObject,
                // and the search is then skipped.
                var pause = Plugin.PauseMenuField.GetValue(GUIManager.instance) as GameObject;
                var resume = pause != null ? FindDeep(pause.transform, "UI_MainMenuButton_Resume") : null;
                if (resume != null) buttonTemplate = resume.gameObject;
            }

            // The banner art itself, for the places where the real control has to be
            // redone by hand
            if (buttonTemplate == null && bannerSprite == null)
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s.name == "UI_Banner") { bannerSprite = s; break; }

            // Only the font decides success. With no template and no sprite the panel still
            // builds, using plain image banners.
            return font != null;
        }

        static Transform FindDeep(Transform t, string name)
        {
            // Depth-first and pre-order, with t itself checked first. The first match found wins,
            // and inactive children are searched too.
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }

        // ----------------------------------------------------- piece builders

        static RectTransform Node(Transform parent, string name)
        {
            // Every widget in this class starts here. The RectTransform is requested at creation
            // so the cast below is valid.
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout as created instead of preserving a world
            // position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            // Both anchors are set to one point with a centre pivot. Pos is then the centre's
            // offset from that point and size is the absolute size, so layout does not depend on
            // the parent's size.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly, with zero margins on every side.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align,
            Vector2 anchor, Vector2 pos, Vector2 box)
        {
            // Builds a single-line label in the game's font, with rich text enabled and placed by
            // centre like Place.
            var rt = Node(parent, "Text");
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.richText = true;
            // No wrapping and overflow allowed, so a long label spills past its box instead of
            // growing a second line. ShortName is what keeps names in bounds.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            // Labels never take clicks, so a label laid over a banner does not block the button
            // beneath.
            t.raycastTarget = false;
            t.text = text;
            Place(rt, anchor, pos, box);
            return t;
        }

        // The text carries its own outline so it reads on busy backgrounds
        static void Outline(TextMeshProUGUI t, float strength)
        {
            // The font material is per label, so the underlay set here does not spread to other
            // labels that share the font.
            var mat = t.fontMaterial;
            mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            mat.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.8f));
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.5f);
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.5f);
            // Strength widens the dark underlay: the corner board's 0.08 gives a dilate of 0.38,
            // and the countdown's and markers' 0.1 gives 0.4.
            mat.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.3f + strength);
            mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.35f);
            // The material is assigned back after editing.
            t.fontMaterial = mat;
        }

        // A scrolling list, with a scrollbar down one side. The content is built at
        // full height and the view only lets it scroll.
        RectTransform ScrollArea(Transform parent, float top, float height, float contentHeight, float width)
        {
            // The view hangs from the parent's top centre with a top pivot, so top is the distance
            // down from the parent's top edge.
            var view = Node(parent, "View");
            view.anchorMin = view.anchorMax = new Vector2(0.5f, 1f);
            view.pivot = new Vector2(0.5f, 1f);
            // The anchored position is negative because the view sits top pixels below the
            // parent's top edge.
            view.anchoredPosition = new Vector2(0f, -top);
            view.sizeDelta = new Vector2(width, height);
            // The transparent Image plus RectMask2D clip the content to the view and give the
            // ScrollRect a surface to catch drags and the wheel.
            var mask = view.gameObject.AddComponent<Image>();
            mask.color = new Color(0f, 0f, 0f, 0f);
            view.gameObject.AddComponent<RectMask2D>();

            // The content spans the view's full width, is pinned to its top and starts unscrolled.
            var content = Node(view, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // The height is fixed here. The caller must pass the full height of its rows, or the
            // rows outside it cannot be scrolled to.
            content.sizeDelta = new Vector2(0f, contentHeight);

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops dragging past either end of the content.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45f;
            scroll.viewport = view;
            scroll.content = content;

            // The scrollbar is a sibling of the view, 22 units past its right edge and vertically
            // centred on it. For width 1010, top 46 and height 444 it sits at (527, -268).
            AddScrollbar(parent, scroll, new Vector2(width / 2f + 22f, -top - height / 2f), height);
            return content;
        }

        void AddScrollbar(Transform parent, ScrollRect scroll, Vector2 centre, float height)
        {
            // A 10-unit-wide bar. The handle is stretched over the sliding area, and Scrollbar
            // then resizes it to the visible share of the content.
            var bar = Node(parent, "Scrollbar");
            Place(bar, new Vector2(0.5f, 1f), centre, new Vector2(10f, height));
            var track = bar.gameObject.AddComponent<Image>();
            // A faint track, with a much stronger handle, in the same cream tone as the row boxes.
            track.color = new Color(0.87f, 0.85f, 0.76f, 0.1f);

            var area = Node(bar, "Sliding Area");
            Stretch(area);
            var handle = Node(area, "Handle");
            Stretch(handle);
            var grip = handle.gameObject.AddComponent<Image>();
            grip.color = new Color(0.87f, 0.85f, 0.76f, 0.75f);

            // BottomToTop matches a vertical ScrollRect.
            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = handle;
            sb.targetGraphic = grip;
            sb.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = sb;
            // AutoHide hides the bar whenever the content fits inside the view.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // A flat coloured box, for the boards
        Image Box(Transform parent, Color color, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            // Centred on pos like Place. Used as the faint backing strip behind each list row.
            var rt = Node(parent, "Box");
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            Place(rt, anchor, pos, size);
            return img;
        }

        // A banner button, wrapped in the game's own banner where it is available
        Button Banner(Transform parent, string text, Color fill, Color border,
            Vector2 anchor, Vector2 pos, Vector2 size, float fontSize, UnityEngine.Events.UnityAction onClick)
        {
            // Two ways to build a banner: clone the game's resume button when the template was
            // found, or draw one from the banner sprite.
            GameObject go;
            TextMeshProUGUI label;
            if (buttonTemplate != null)
            {
                // Cloned inactive objects are switched on at once so they show up.
                go = Instantiate(buttonTemplate, parent, false);
                go.name = "Banner";
                go.SetActive(true);

                // the clone's own LocalizedText components are removed
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name == "LocalizedText") DestroyImmediate(c);

                // the banner art and its glow are fitted to whatever this button
                // wants to be
                StretchChildren((RectTransform)go.transform);

                // The clone's pieces are told apart by name: Panel takes the fill colour, Border
                // the border colour, and Glow is made fully transparent.
                foreach (var img in go.GetComponentsInChildren<Image>(true))
                {
                    if (img.name == "Panel") img.color = fill;
                    else if (img.name == "Border") img.color = border;
                    else if (img.name == "Glow") { var c = img.color; c.a = 0f; img.color = c; }
                }
                // its own label is reused
                label = go.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            else
            {
                // Fallback path: one sliced sprite image that is both the fill and the button's
                // target graphic. The border colour is not used here.
                var rt = Node(parent, "Banner");
                go = rt.gameObject;
                var img = go.AddComponent<Image>();
                img.sprite = bannerSprite;
                // Sliced keeps the sprite's borders at their own size when the banner is
                // stretched.
                img.type = Image.Type.Sliced;
                img.color = fill;
                go.AddComponent<Button>().targetGraphic = img;
                label = Text(go.transform, "", fontSize, White, TextAlignmentOptions.Midline,
                    new Vector2(0.5f, 0.5f), Vector2.zero, size);
                // The label fills the whole banner, so Midline alignment centres the text in it.
                Stretch((RectTransform)label.transform);
            }

            // Sizing happens after StretchChildren has turned the clone's pieces into proportional
            // anchors, so they follow the new size.
            Place((RectTransform)go.transform, anchor, pos, size);
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.enableAutoSizing = false;
            label.color = White;

            var button = go.GetComponent<Button>();
            // A fresh click event replaces the clone's own, so nothing that came with the template
            // runs on click, only onClick.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return button;
        }

        // Spreads a clone's own art over the whole banner. Held as corners rather
        // than as anchors, so each piece keeps its own offset.
        static void StretchChildren(RectTransform parent)
        {
            // Measured before Place resizes the banner. A zero-size rect cannot give fractions, so
            // nothing is changed.
            Rect fit = parent.rect;
            if (fit.width <= 0f || fit.height <= 0f) return;

            // Only direct children are converted. Their own children keep whatever layout they
            // had.
            foreach (Transform child in parent)
            {
                var rt = child as RectTransform;
                if (rt == null) continue;
                // Local corners plus localPosition give each child's rect in the parent's space.
                var corners = new Vector3[4];
                rt.GetLocalCorners(corners);
                Vector2 s = (Vector2)rt.localPosition + (Vector2)corners[0];
                Vector2 e = (Vector2)rt.localPosition + (Vector2)corners[2];
                // Corners become fractions of the parent's rect. A child spanning x -90..90 in a
                // parent spanning -100..100 gets anchors 0.05..0.95.
                var a = new Vector2((s.x - fit.xMin) / fit.width, (s.y - fit.yMin) / fit.height);
                var b = new Vector2((e.x - fit.xMin) / fit.width, (e.y - fit.yMin) / fit.height);

                if (rt.name == "Border")
                {
                    // The border keeps its own thickness, centred on its band
                    float thickness = e.y - s.y;
                    // Both vertical anchors are set to the middle of the border's band, so only
                    // its length scales and its pixel thickness stays as drawn.
                    float cy = (a.y + b.y) / 2f;
                    rt.anchorMin = new Vector2(a.x, cy);
                    rt.anchorMax = new Vector2(b.x, cy);
                    rt.offsetMin = new Vector2(0f, -thickness / 2f);
                    rt.offsetMax = new Vector2(0f, thickness / 2f);
                    continue;
                }

                // Every other piece scales with the banner in both directions.
                rt.anchorMin = a;
                rt.anchorMax = b;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
        }

        static void SetBannerText(Button b, string text)
        {
            // Finds the first label anywhere below the button, which is the one Banner set up on
            // both paths.
            var t = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.text = text;
        }

        static void SetBannerColor(Button b, Color fill, Color border)
        {
            // An own Image with no direct child named Panel means a fallback banner. Its single
            // image takes the fill and the border colour is ignored.
            var own = b.GetComponent<Image>();
            // Transform.Find with a plain name checks direct children only.
            if (own != null && b.transform.Find("Panel") == null)
            {
                own.color = fill;
                return;
            }
            // Cloned banner: recolour its Panel and Border pieces, wherever they sit below it.
            foreach (var img in b.GetComponentsInChildren<Image>(true))
            {
                if (img.name == "Panel") img.color = fill;
                else if (img.name == "Border") img.color = border;
            }
        }

        static void Clear(Transform t)
        {
            // Destroy is deferred to the end of the frame, so the old children still exist while
            // the new page is built this frame.
            for (int i = t.childCount - 1; i >= 0; i--)
                Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>
        /// Every user-facing string goes through here to Plugin.T, with the Chinese text first and
        /// the English second.
        /// </summary>
        static string T(string zh, string en) => Plugin.T(zh, en);

        /// <summary>
        /// 0 is revive, 1 is leaderboard, anything else is settings. It is kept while the panel is
        /// closed, so reopening shows the last tab.
        /// </summary>
        internal int Tab { get; private set; }

        static string Distance(Vector3 from, Character c)
        {
            // A zero position means no reference point: Update passes zero when there are no
            // picker rows, and the result is then an empty label.
            if (from == Vector3.zero || c == null) return "";
            // Rounded to whole metres through CharacterStats.unitsToMeters. A teammate 7.6 m away
            // reads "8m".
            return Mathf.RoundToInt(Vector3.Distance(from, c.Center) * CharacterStats.unitsToMeters) + "m";
        }

        // ------------------------------------------------------ panel

        internal void ShowSelfPicker()
        {
            // ShowPanel clears this flag and BuildPage does nothing while page is null. This has
            // effect only once the panel is open.
            selfPicker = true;
            SetTab(0);
        }

        internal bool ShowPanel(bool open)
        {
            // Every open or close drops the self picker. ShowSelfPicker sets it again afterwards
            // when needed.
            selfPicker = false;
            if (!open)
            {
                if (panel != null) Destroy(panel.gameObject);
                panel = null;
                return true;
            }

            // False means the font is not loaded yet and nothing was built. Closing always reports
            // true.
            if (!Resolve()) return false;
            if (panel != null) Destroy(panel.gameObject);

            // Any previous panel is destroyed first, so reopening never stacks two panels.
            panel = Node(rootRect, "Panel");
            Stretch(panel);
            // A canvas of its own, drawn above the rest
            var own = panel.gameObject.AddComponent<Canvas>();
            // An overriding canvas at order 1100 puts the panel above the root's 190. This
            // includes the corner board, countdown and markers, which are first siblings of the
            // root.
            own.overrideSorting = true;
            own.sortingOrder = 1100;
            panel.gameObject.AddComponent<GraphicRaycaster>();

            // A dark backdrop over the game
            var backdrop = panel.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.9f);

            // Everything on the panel hangs from its top centre, so the layout stays centred at
            // any width.
            Vector2 anchor = new Vector2(0.5f, 1f);
            Text(panel, T("复活面板", "Revive panel"), 60, Cream, TextAlignmentOptions.Midline,
                anchor, new Vector2(0, -105), new Vector2(800, 80));

            string[] labels = { T("复活", "Revive"), T("排行榜", "Leaderboard"), T("设置", "Settings") };
            for (int i = 0; i < 3; i++)
            {
                int tab = i;
                // Tabs sit 250 units apart at x -250, 0 and 250. The captured copy tab keeps each
                // click on its own index rather than the loop's final value.
                tabs[i] = Banner(panel, labels[i], GreyP, GreyB, anchor, new Vector2((i - 1) * 250f, -200), new Vector2(230, 62), 26f,
                    () => SetTab(tab));
            }

            // The close hint reads the configured panel key each time the panel is built.
            Text(panel, T("按 " + Plugin.PanelKey.Value + " 关闭", "Press " + Plugin.PanelKey.Value + " to close"),
                22f, Faded, TextAlignmentOptions.Midline, new Vector2(0.5f, 0), new Vector2(0, 60), new Vector2(600, 40));

            // The page is 1100 by 660, hung 265 below the top. Every page builder lays out against
            // its top edge.
            page = Node(panel, "Page");
            page.anchorMin = page.anchorMax = anchor;
            page.pivot = new Vector2(0.5f, 1f);
            page.anchoredPosition = new Vector2(0, -265f);
            page.sizeDelta = new Vector2(1100, 660);

            // Restores the last tab, which also builds the page and records its signature.
            SetTab(Tab);
            return true;
        }

        internal void SetTab(int tab)
        {
            // Only the revive tab can show the picker, so leaving it drops the flag.
            if (tab != 0) selfPicker = false;
            Tab = tab;
            // The active tab takes its own colour pair (orange, yellow or blue by index) and the
            // rest go grey.
            Color[] fill = { OrangeP, YellowP, BlueP }, border = { OrangeB, YellowB, BlueB };
            for (int i = 0; i < 3; i++)
                if (tabs[i] != null) SetBannerColor(tabs[i], i == tab ? fill[i] : GreyP, i == tab ? border[i] : GreyB);
            BuildPage();
        }

        void BuildPage()
        {
            // Nothing to build while the panel is closed.
            if (page == null) return;
            // Every reference into the old page is reset, so Update and RefreshSettings only touch
            // widgets of the page now being built.
            Clear(page);
            deadInfo.Clear();
            pickDistance.Clear();
            nearestCaption = null;
            settingButtons.Clear();
            settingRefresh.Clear();
            boardText = boardTop = boardHead = null;
            costLine = null;
            boardContent = null;
            if (Tab == 0) BuildRevivePage();
            else if (Tab == 1) BuildBoardPage();
            else BuildSettingsPage();
            // Recorded after the build, so Update starts comparing against what is actually shown.
            pageSignature = Signature();
        }

        string Signature()
        {
            // Pages other than revive always give "", so Update never rebuilds them on its own.
            if (Tab != 0) return "";
            var ids = new List<string>();
            // Dead teammate IDs are kept in list order, so a change in order also counts as a
            // change.
            foreach (var c in Plugin.DeadTeammates()) ids.Add(c.photonView.ViewID.ToString());
            if (selfPicker)
            {
                // the teammate list under "next to a teammate" changes with the party
                var alive = new List<int>();
                foreach (var c in Plugin.AliveTeammates()) alive.Add(c.photonView.ViewID);
                // Alive IDs are sorted, so a mere reordering of the living does not rebuild the
                // picker; only joining, leaving or dying does. Dead 1001 and 2001 with 3001 alive
                // give "1001,2001,|pick,3001".
                alive.Sort();
                ids.Add("|pick");
                foreach (var id in alive) ids.Add(id.ToString());
            }
            // An empty revive list gives "".
            return string.Join(",", ids.ToArray());
        }

        void Update()
        {
            // Does nothing while the panel is closed. Otherwise it runs at most every 0.4 s of
            // unscaled time.
            if (panel == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.4f;
            // A change in who is dead or alive rebuilds the whole page, and the rest of this
            // refresh is skipped until the next pass.
            if (Signature() != pageSignature) { BuildPage(); return; }

            var self = Character.localCharacter;
            foreach (var kv in deadInfo)
                if (kv.Key != null && kv.Value != null) kv.Value.text = Plugin.Instance.DeadInfo(kv.Key, self);
            // SelfSpot is queried only when picker rows exist. Otherwise the zero spot makes
            // Distance return "".
            Vector3 spot = pickDistance.Count > 0 ? Plugin.SelfSpot() : Vector3.zero;
            foreach (var kv in pickDistance)
                if (kv.Key != null && kv.Value != null) kv.Value.text = Distance(spot, kv.Key);
            // Rechecks nearestShown because the character may be gone since the picker was built.
            if (nearestCaption != null && nearestShown != null)
                nearestCaption.text = ShortName(nearestShown.characterName, 20) + "  ·  " + Distance(spot, nearestShown);
            if (costLine != null) costLine.text = CostText();
            if (boardText != null) FillBoard();
        }

        string CostText()
        {
            // An enum value of 0 means no cost, and the line is left blank.
            if ((int)Plugin.ReviveCost.Value == 0) return "";
            // A warning is added when Plugin.CostSlot finds no slot on the local player.
            return T("每救一人消耗：", "Each revive uses: ") + Plugin.CostName() +
                (Plugin.CostSlot(Character.localCharacter) >= 0 ? "" : Plugin.Warn(T("（你身上没有）", " (you have none)")));
        }

        void BuildRevivePage()
        {
            // the picker is only for a dead local player
            var self = Character.localCharacter;
            // The picker is dropped when the local player is missing or no longer dead. The normal
            // list is then built instead.
            if (selfPicker && (self == null || !self.data.dead)) selfPicker = false;
            if (selfPicker) { BuildSelfPicker(); return; }

            // Kept in costLine so Update can redraw it as the inventory changes.
            costLine = Text(page, CostText(), 24f, Faded, TextAlignmentOptions.Midline,
                new Vector2(0.5f, 1f), new Vector2(0, -18), new Vector2(1000, 36));

            var dead = Plugin.DeadTeammates();
            var me = Character.localCharacter;
            if (dead.Count == 0)
                Text(page, T("没有死亡的队友", "Nobody is dead"), 34f, Cream, TextAlignmentOptions.Midline,
                    new Vector2(0.5f, 1f), new Vector2(0, -83), new Vector2(1000, 60));

            // The view shows between one and six 74-unit rows. Eight dead teammates give a
            // 444-unit view over 592 units of content, plus the scroll hint.
            float rows = Mathf.Min(Mathf.Max(dead.Count, 1), 6) * 74f;
            // The list starts 46 below the page top, under the cost line.
            var content = ScrollArea(page, 46f, rows, dead.Count * 74f, 1010f);
            for (int i = 0; i < dead.Count; i++)
            {
                var target = dead[i];
                // Centres row i in its 74-unit band: row 0 at -37, row 1 at -111.
                float y = -37 - i * 74f;
                Box(content, new Color(0.87f, 0.85f, 0.76f, 0.07f), new Vector2(0.5f, 1f),
                    new Vector2(0, y), new Vector2(1000, 64));
                Text(content, ShortName(target.characterName, 18) +
                    (target.IsLocal ? "<color=" + Html(Faded) + ">" + T("（你）", " (you)") + "</color>" : ""), 32f, White,
                    TextAlignmentOptions.MidlineLeft, new Vector2(0.5f, 1f), new Vector2(-270, y), new Vector2(420, 60));
                var info = Text(content, Plugin.Instance.DeadInfo(target, me), 24f, Cream,
                    TextAlignmentOptions.MidlineLeft, new Vector2(0.5f, 1f), new Vector2(150, y), new Vector2(380, 60));
                deadInfo.Add(new KeyValuePair<Character, TextMeshProUGUI>(target, info));
                Banner(content, T("复活", "Revive"), OrangeP, OrangeB, new Vector2(0.5f, 1f), new Vector2(410, y),
                    new Vector2(170, 54), 24f, () => Plugin.Instance.PanelRevive(target));
            }

            // The hint appears only when the view shows fewer rows than exist, which is past six.
            if (dead.Count > 6)
                Text(page, T("共 " + dead.Count + " 人，滚动查看", dead.Count + " in all, scroll for more"),
                    20f, Faded, TextAlignmentOptions.Midline, new Vector2(0.5f, 1f), new Vector2(0, -46 - rows - 14f), new Vector2(600, 26));

            // the buttons sit under the list
            float buttonsY = -46 - rows - 60;
            // The label shows the configured revive-all key.
            var revive = Banner(page, T("全部复活", "Revive everyone") + "  (" + Plugin.ReviveAllKey.Value + ")",
                GreenP, GreenB, new Vector2(0.5f, 1f), new Vector2(-170, buttonsY),
                new Vector2(320, 64), 26f, () => Plugin.Instance.ReviveAll());
            // Greyed out when nobody is dead, though it is still drawn.
            revive.interactable = dead.Count > 0;
            Banner(page, T("关闭", "Close"), RedP, RedB, new Vector2(0.5f, 1f), new Vector2(170, buttonsY),
                new Vector2(220, 64), 26f, () => Plugin.Instance.SetPanel(false));
        }

        void BuildSelfPicker()
        {
            Vector2 anchor = new Vector2(0.5f, 1f);
            var alive = Plugin.AliveTeammates();
            // closes the panel once the revive went through
            System.Action<Character> go = (beside) =>
            {
                // The panel closes only when ReviveSelf reports success, so a failed attempt
                // leaves the picker open to try again.
                if (Plugin.Instance.ReviveSelf(beside)) Plugin.Instance.SetPanel(false);
            };
            Text(page, T("复活到哪里？", "Where do you want to come back?"), 38f, White,
                TextAlignmentOptions.Midline, anchor, new Vector2(0, -30), new Vector2(1000, 56));

            // Taken once for the initial distances. Update then rewrites them from a fresh
            // SelfSpot.
            var origin = Plugin.SelfSpot();
            Banner(page, T("原地复活", "Right here"), OrangeP, OrangeB, anchor, new Vector2(-230, -112),
                new Vector2(400, 64), 27f, () => go(null));

            // the first teammate in the list
            var nearest = alive.Count > 0 ? alive[0] : null;
            var near = Banner(page, nearest != null ? T("最近的队友旁", "Next to the nearest") : T("没有活着的队友", "Nobody is alive"),
                GreenP, GreenB, anchor, new Vector2(230, -112), new Vector2(400, 64), 25f,
                () => go(nearest));
            // With no living teammate the button stays but cannot be pressed, and its label says
            // so.
            near.interactable = nearest != null;
            if (nearest != null)
            {
                nearestCaption = Text(page, "", 21f, Cream, TextAlignmentOptions.Midline,
                    anchor, new Vector2(230, -158), new Vector2(400, 28));
                nearestShown = nearest;   // Update refreshes it from here
                nearestCaption.text = ShortName(nearest.characterName, 20) + "  ·  " + Distance(origin, nearest);
            }

            if (alive.Count > 0)
                Text(page, T("或者选一个队友：", "Or pick a teammate:"), 26f, Faded, TextAlignmentOptions.MidlineLeft,
                    anchor, new Vector2(-30, -192), new Vector2(1000, 40));

            // The view shows at most five 70-unit rows.
            float rows = Mathf.Min(alive.Count, 5) * 70f;
            // Kept at least 1 unit tall so the view and scrollbar still get a real size when
            // nobody is alive.
            var content = ScrollArea(page, 218f, Mathf.Max(rows, 1f), alive.Count * 70f, 1010f);
            for (int i = 0; i < alive.Count; i++)
            {
                var target = alive[i];
                float y = -35 - i * 70f;
                Box(content, new Color(0.87f, 0.85f, 0.76f, 0.07f), anchor, new Vector2(0, y), new Vector2(1000, 60));
                Text(content, ShortName(target.characterName, 22), 30f, White, TextAlignmentOptions.MidlineLeft,
                    anchor, new Vector2(-270, y), new Vector2(420, 58));
                var dist = Text(content, Distance(origin, target), 24f, Cream, TextAlignmentOptions.MidlineLeft,
                    anchor, new Vector2(150, y), new Vector2(300, 58));
                pickDistance.Add(new KeyValuePair<Character, TextMeshProUGUI>(target, dist));
                Banner(content, T("复活到他旁边", "Go there"), BlueP, BlueB, anchor, new Vector2(390, y),
                    new Vector2(210, 52), 23f, () => go(target));
            }
            // Shown only past five teammates, matching the view's five-row cap.
            if (alive.Count > 5)
                Text(page, T("共 " + alive.Count + " 人，滚动查看", alive.Count + " in all, scroll for more"), 20f,
                    Faded, TextAlignmentOptions.Midline, anchor, new Vector2(0, -218 - rows - 14f), new Vector2(600, 26));

            // The back button follows the list. With three teammates, rows is 210 and it sits at
            // -488.
            float backY = -218f - rows - 60f;
            // Going back clears the flag and rebuilds. BuildPage records the new signature, so
            // Update does not reopen the picker.
            Banner(page, T("返回", "Back"), GreyP, GreyB, anchor, new Vector2(0, backY),
                new Vector2(220, 60), 25f, () => { selfPicker = false; BuildPage(); });
        }

        void BuildBoardPage()
        {
            var anchor = new Vector2(0.5f, 1f);
            // The two range buttons mirror each other: the chosen one is blue and the other grey.
            // Each sets the flag and rebuilds the page.
            Banner(page, T("本局", "This run"), leaderboardAllTime ? GreyP : BlueP, leaderboardAllTime ? GreyB : BlueB,
                anchor, new Vector2(-110, -30), new Vector2(200, 54), 24f, () => { leaderboardAllTime = false; BuildPage(); });
            Banner(page, T("总计", "All time"), leaderboardAllTime ? BlueP : GreyP, leaderboardAllTime ? BlueB : GreyB,
                anchor, new Vector2(110, -30), new Vector2(200, 54), 24f, () => { leaderboardAllTime = true; BuildPage(); });
            boardTop = Text(page, "", 30f, Cream, TextAlignmentOptions.Midline,
                anchor, new Vector2(0, -105), new Vector2(1050, 50));
            boardHead = Text(page, "", 26f, Gold, TextAlignmentOptions.MidlineLeft,
                anchor, new Vector2(0, -160), new Vector2(900, 40));
            // Starts with one 56-unit row of content. FillBoard resizes it to the real row count.
            boardContent = ScrollArea(page, 186, 392, 56, 920);
            // Centred 1000 below a 2000-tall box, so its top edge sits at the content's top and
            // TopLeft text starts there.
            boardText = Text(boardContent, "", 30f, White, TextAlignmentOptions.TopLeft,
                anchor, new Vector2(0, -1000), new Vector2(900, 2000));
            // The first fill. Update keeps calling FillBoard every 0.4 s while this page is open,
            // so the numbers stay live.
            FillBoard();
        }

        void FillBoard()
        {
            // The flag picks all-time or this-run stats. Both are read fresh on each call.
            var board = leaderboardAllTime ? Plugin.Instance.allStats : Plugin.Instance.runStats;
            // Top may return null, for example on an empty board, and the slot then shows a dash.
            var dier = Plugin.Top(board, st => st.deaths);
            var saver = Plugin.Top(board, st => st.given);
            boardTop.text = T("死得最多：", "Died most: ") + (dier != null ? ShortName(dier.name, 14) + "<color=" + Html(Faded) + ">" + T("（" + dier.deaths + " 次）", " (" + dier.deaths + ")") + "</color>" : "—") +
                "        " + T("救人最多：", "Saved most: ") + (saver != null ? ShortName(saver.name, 14) + "<color=" + Html(Faded) + ">" + T("（" + saver.given + " 次）", " (" + saver.given + ")") + "</color>" : "—");

            var sb = new StringBuilder();
            // Column headers use percentage <pos> tags, so they line up with the row columns below
            // at any box width.
            boardHead.text = T("玩家", "Player") + "<pos=44%>" + T("死亡", "Deaths") + "<pos=58%>" + T("昏迷", "Pass-outs") + "<pos=72%>" + T("救人", "Revived others") + "<pos=88%>" + T("被救", "Got revived");
            // A 56-unit line height matches the 56 units per row that the scroll content is sized
            // to.
            sb.Append("<line-height=56>");
            var list = new List<Plugin.Stat>(board.Values);
            // Most deaths first, with more revives given breaking ties.
            list.Sort((a, b) => b.deaths != a.deaths ? b.deaths.CompareTo(a.deaths) : b.given.CompareTo(a.given));
            if (list.Count == 0) sb.Append("<color=" + Html(Faded) + ">" + T("还没有记录", "Nothing yet") + "</color>");
            foreach (var st in list)
            {
                // page-style tab positions keep the columns aligned
                sb.Append(ShortName(st.name, 22) + "<pos=46%>" + st.deaths + "<pos=60%>" + st.passOuts +
                    "<pos=75%>" + st.given + "<pos=90%>" + st.revived + "\n");
            }
            boardText.text = sb.ToString();
            // the scrolling area follows the rows, so every player can be reached
            if (boardContent != null)
                boardContent.sizeDelta = new Vector2(0, Mathf.Max(1, list.Count) * 56f);
        }

        // ------------------------------------------------------ settings

        // A setting's key holds both languages, split at " / "
        static string KeyZh(ConfigEntryBase e)
        {
            // Text before the first " / " is the Chinese label. With no separator the whole key is
            // returned.
            string k = e.Definition.Key;
            int i = k.IndexOf(" / ");
            return i >= 0 ? k.Substring(0, i) : k;
        }
        static string KeyEn(ConfigEntryBase e)
        {
            string k = e.Definition.Key;
            int i = k.IndexOf(" / ");
            // Text after the first " / " is the English label; "A / B" gives "B". With no
            // separator the whole key is used.
            return i >= 0 ? k.Substring(i + 3) : k;
        }

        static string EnumName(object v)
        {
            // Matched by value name only, so the same name in any enum gets the same label.
            switch (v.ToString())
            {
                case "Body": return T("倒下处", "Where they fell");
                case "Reviver": return T("救人者身边", "Next to the reviver");
                case "Campfire": return T("最近的营火", "Nearest campfire");
                case "Ask": return T("每次选择", "Ask each time");
                case "NearestTeammate": return T("最近的队友旁", "Next to the nearest teammate");
                case "None": return T("不消耗", "Nothing");
                case "Bandage": return T("绷带", "Bandage");
                case "FirstAidKit": return T("急救包", "First-aid kit");
                case "AnyMedical": return T("任一医疗品", "Any medical item");
                case "Auto": return T("跟随游戏", "Follow the game");
                case "Chinese": return "中文";
                case "English": return "English";
            }
            // Unknown names are shown as they are.
            return v.ToString();
        }

        void BuildSettingsPage()
        {
            // The list is taller than the page, so it scrolls. Everything is a
            // full-width row.
            var view = Node(page, "View");
            // The view covers the page except for 50 units at the bottom, which are kept for the
            // hotkey note.
            Stretch(view);
            view.offsetMin = new Vector2(0, 50);
            var mask = view.gameObject.AddComponent<Image>();
            mask.color = new Color(0, 0, 0, 0);
            // Clipping and a transparent drag surface, as in ScrollArea. This page builds its own
            // view because its content height is only known after the rows are placed.
            view.gameObject.AddComponent<RectMask2D>();

            var content = Node(view, "Content");
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45f;
            scroll.viewport = view;
            scroll.content = content;
            // The bar sits at the view's right, centred at -305, which is half of the 610-unit
            // view.
            AddScrollbar(page, scroll, new Vector2(560f, -305), 600f);

            // Running top of the next item. Both closures below capture it by reference and push
            // it down as they add things.
            float y = -10;
            System.Action<string, string> header = (zh, en) =>
            {
                // A header takes 92 units: 40 before its text and 52 after. Starting at -10, the
                // first header sits at -50 and the first setting at -102.
                y -= 40;
                Text(content, T(zh, en), 30f, Gold, TextAlignmentOptions.MidlineLeft,
                    new Vector2(0.5f, 1f), new Vector2(-30, y), new Vector2(1000, 46));
                y -= 52;
            };
            // The last two arguments are the step for the -/+ buttons and the text shown in place
            // of zero (null means zero is printed as a number).
            System.Action<ConfigEntryBase, string, string, float, string> setting = (e, zh, en, step, zero) =>
            {
                // Each setting row is centred at the current y and takes 60 units.
                AddSetting(content, e, zh, en, step, zero, y);
                y -= 60;
            };

            header("复活方式", "Ways to revive");
            setting(Plugin.HoldEnabled, "长按骸骨复活", "Hold to revive", 0, null);
            setting(Plugin.HoldSeconds, "　按住秒数", "  Hold seconds", 0.5f, null);
            setting(Plugin.HoldPlace, "　长按复活的位置", "  Hold revive place", 0, null);
            setting(Plugin.ReviveAllEnabled, "一键全体复活（" + Plugin.ReviveAllKey.Value + "）",
                "Revive all (" + Plugin.ReviveAllKey.Value + ")", 0, null);
            setting(Plugin.ReviveAllIncludesDowned, "　包括昏迷的人", "  Include passed-out", 0, null);
            setting(Plugin.ReviveAllPlace, "　全体复活和面板复活的位置", "  Revive all / panel place", 0, null);
            setting(Plugin.SelfPlace, "　复活自己时的位置", "  Reviving yourself", 0, null);
            setting(Plugin.AutoEnabled, "自动复活", "Auto revive", 0, null);
            setting(Plugin.AutoDelay, "　等待秒数", "  Delay seconds", 5, null);
            setting(Plugin.AutoPlace, "　自动复活的位置", "  Auto revive place", 0, null);

            header("通用", "General");
            setting(Plugin.ApplyPenalty, "原版复活惩罚", "Vanilla penalty", 0, null);
            setting(Plugin.ProtectionSeconds, "复活保护秒数", "Revive protection (s)", 1, T("关", "Off"));
            setting(Plugin.KeepItems, "死亡保留物品", "Keep items on death", 0, null);
            setting(Plugin.KeepItemsOnPassOut, "昏迷不掉落", "Keep items on pass out", 0, null);
            setting(Plugin.BackpackReturns, "复活时背包回到背上", "Backpack returns on revive", 0, null);
            setting(Plugin.ReviveLog, "复活记录（谁救了谁）", "Revive log", 0, null);
            setting(Plugin.Notify, "消息栏提示", "Messages", 0, null);
            setting(Plugin.Language, "提示语言", "Language", 0, null);

            header("限制与代价", "Limits & costs");
            setting(Plugin.MaxRevives, "每人每局复活次数", "Max revives per player", 1, T("不限", "Unlimited"));
            setting(Plugin.ReviverHungerCost, "救人饥饿代价", "Reviver hunger cost", 0.05f, T("关", "Off"));
            setting(Plugin.ReviveCost, "救人消耗物品", "Revive item cost", 0, null);

            header("显示", "Display");
            setting(Plugin.MarkersEnabled, "骸骨指引", "Skeleton markers", 0, null);
            setting(Plugin.MarkersMaxDistance, "　最大显示距离（米）", "  Max distance (m)", 50, T("不限", "Unlimited"));
            setting(Plugin.LeaderboardEnabled, "左上角排行榜", "Corner leaderboard", 0, null);

            // The content height is the total used plus 20 units of padding, so the last row can
            // be scrolled fully into view.
            content.sizeDelta = new Vector2(0, -y + 20f);

            // Hotkeys have no row here; this note points to the game's own Mod settings.
            Text(page, T("按键在游戏的 Mod 设置里改", "Change hotkeys in the game's Mod Settings"), 20f, Faded,
                TextAlignmentOptions.Midline, new Vector2(0.5f, 0), new Vector2(0, 20), new Vector2(1000, 30));
        }

        // One setting: a full-width row with its label on the left and the control on
        // the right. A number gets -/+ around the value.
        void AddSetting(RectTransform content, ConfigEntryBase e, string zh, string en, float step,
            string zeroText, float y)
        {
            // Rows are 54 tall, inside the 60-unit spacing that BuildSettingsPage gives each one.
            var anchor = new Vector2(0.5f, 1f);
            Box(content, new Color(0.87f, 0.85f, 0.76f, 0.045f), anchor, new Vector2(0, y), new Vector2(1060, 54));
            Text(content, T(zh, en), 27f, Cream, TextAlignmentOptions.MidlineLeft,
                anchor, new Vector2(-230, y), new Vector2(560, 54));

            // The entry's declared type picks the control: a toggle for bool, a cycling button for
            // enums, and -/+ buttons for anything else.
            var type = e.SettingType;
            if (type == typeof(bool))
            {
                // A toggle flips the value, then RefreshSettings redraws every row, not only this
                // one.
                var entry = (ConfigEntry<bool>)e;
                Button b = null;
                b = Banner(content, "", GreenP, GreenB, anchor, new Vector2(400, y), new Vector2(170, 48), 24f,
                    () => { entry.Value = !entry.Value; RefreshSettings(); });
                settingButtons[e] = b;
                settingRefresh.Add(() => { SetBannerText(b, entry.Value ? T("开", "On") : T("关", "Off"));
                    SetBannerColor(b, entry.Value ? GreenP : GreyP, entry.Value ? GreenB : GreyB); });
            }
            else if (type.IsEnum)
            {
                Button b = null;
                b = Banner(content, "", BlueP, BlueB, anchor, new Vector2(345, y), new Vector2(280, 48), 23f,
                    () =>
                    {
                        // steps to the next value, wrapping round
                        var values = Enum.GetValues(type);
                        // A value that is not found gives -1, and the step then lands on the first
                        // value.
                        int index = Array.IndexOf(values, e.BoxedValue);
                        // Wraps round: with three values, stepping from index 2 goes back to 0.
                        e.BoxedValue = values.GetValue((index + 1) % values.Length);
                        RefreshSettings();
                    });
                settingButtons[e] = b;
                // The enum button shows the friendly name for the current value, from EnumName.
                settingRefresh.Add(() => SetBannerText(b, EnumName(e.BoxedValue)));
            }
            else
            {
                // numbers: - value +
                var value = Text(content, "", 27f, White, TextAlignmentOptions.Midline,
                    anchor, new Vector2(345, y), new Vector2(140, 54));
                Banner(content, "−", BlueP, BlueB, anchor, new Vector2(240, y), new Vector2(64, 46), 28f,
                    () => { Step(e, -step); RefreshSettings(); });
                var buttonPlus = Banner(content, "+", BlueP, BlueB, anchor, new Vector2(450, y),
                    new Vector2(64, 46), 28f, () => { Step(e, step); RefreshSettings(); });
                // The + button stands for the whole row in settingButtons.
                settingButtons[e] = buttonPlus;
                settingRefresh.Add(() =>
                {
                    double v = Convert.ToDouble(e.BoxedValue);
                    // Values at or below 0.0001 show the zero text when there is one, such as
                    // "Off" or "Unlimited". Steps under 1 show up to two decimals (0.05 shows
                    // "0.05", 2.50 shows "2.5"); larger steps show whole numbers.
                    value.text = v <= 0.0001 && zeroText != null ? zeroText :
                        (step < 1 ? v.ToString("0.##") : v.ToString("0"));
                });
            }
            // Runs the refresher just added, so the new row shows its current value straight away.
            settingRefresh[settingRefresh.Count - 1]();
        }

        static void Step(ConfigEntryBase e, float step)
        {
            // Works in double whatever the entry's type, then converts back below.
            double v = Convert.ToDouble(e.BoxedValue) + step;
            // Int entries are rounded to whole numbers. Anything else becomes a float rounded to
            // two places, so repeated steps do not drift: 0.15 + 0.05 gives 0.2.
            object boxed = e.SettingType == typeof(int) ? (object)(int)Math.Round(v) : (float)Math.Round(v, 2);
            // When the entry declares an acceptable range, the new value is clamped to it, so
            // pressing past the limit leaves it at the limit.
            if (e.Description.AcceptableValues != null) boxed = e.Description.AcceptableValues.Clamp(boxed);
            e.BoxedValue = boxed;
        }

        void RefreshSettings()
        {
            // Every row is redrawn, because one change may show in more than one row.
            foreach (var f in settingRefresh) f();
        }

        // -------------------------------------------- corner leaderboard

        void UpdateCorner()
        {
            // Hidden unless enabled in settings, in a room with a local character, with the plugin
            // running and the font loaded.
            bool show = Plugin.LeaderboardEnabled.Value && PhotonCheck() && Plugin.Instance != null && font != null;
            if (!show) { if (corner != null) corner.gameObject.SetActive(false); return; }

            // Built once, then only shown or hidden.
            if (corner == null)
            {
                corner = Node(rootRect, "CornerLeaderboard");
                corner.anchorMin = corner.anchorMax = new Vector2(0f, 1f);
                // pinned to the top-left corner
                corner.pivot = new Vector2(0f, 1f);
                // Pinned 18 units in from the left and 230 down from the top.
                corner.anchoredPosition = new Vector2(18f, -230f);
                var bg = corner.gameObject.AddComponent<Image>();
                bg.color = new Color(0f, 0f, 0f, 0.32f);
                bg.raycastTarget = false;
                // It is asked for again every second, and the size follows whatever it holds
                cornerText = Text(corner, "", 21f, Cream, TextAlignmentOptions.TopLeft,
                    new Vector2(0f, 1f), Vector2.zero, new Vector2(300, 200));
                var rt = (RectTransform)cornerText.transform;
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(10f, -6f);
                Outline(cornerText, 0.08f);
                // As the first sibling it is drawn beneath the root's other children, including
                // the panel.
                corner.SetAsFirstSibling();
            }
            corner.gameObject.SetActive(true);

            // The text is rebuilt once a second. In between, only its visibility is updated.
            if (Time.unscaledTime < nextCorner) return;
            nextCorner = Time.unscaledTime + 1f;

            cornerText.text = CornerText();
            Vector2 pref = cornerText.GetPreferredValues(cornerText.text);
            // Width follows the text, with 20 units of padding and at least 220 units; the height
            // adds 12 units.
            corner.sizeDelta = new Vector2(Mathf.Max(220f, pref.x + 20f), pref.y + 12f);
        }

        static bool PhotonCheck()
        {
            // The shared "in a live game" test for the corner board, countdown and markers.
            return PhotonNetwork.InRoom && Character.localCharacter != null;
        }

        internal static string CornerText()
        {
            // The corner always shows this run's stats, unlike the leaderboard page.
            var board = Plugin.Instance.runStats;
            var sb = new StringBuilder();
            // Absolute <pos> offsets in canvas units. Rows use slightly larger offsets than the
            // header.
            sb.Append("<color=" + Html(Gold) + ">" + T("排行榜·本局", "This run") + "<pos=165>" + T("死亡", "Died") + "<pos=230>" + T("救人", "Saved") + "</color>");
            var list = new List<Plugin.Stat>(board.Values);
            // Same order as the board page: most deaths first, with revives given breaking ties.
            list.Sort((a, b) => b.deaths != a.deaths ? b.deaths.CompareTo(a.deaths) : b.given.CompareTo(a.given));
            if (list.Count == 0) sb.Append("\n<color=" + Html(Faded) + ">" + T("还没有记录", "Nothing yet") + "</color>");
            // At most the top four players are listed.
            for (int i = 0; i < list.Count && i < 4; i++)
                sb.Append("\n" + ShortName(list[i].name, 14) + "<pos=175>" + list[i].deaths + "<pos=240>" + list[i].given);
            return sb.ToString();
        }

        // -------------------------------------------- countdown + markers

        void LateUpdate()
        {
            if (Plugin.Instance == null) return;           // the Mod is turned off
            if (font == null && !Resolve()) return;        // font still loading
            // Each part below checks its own conditions and hides its widgets when they are not
            // met.
            UpdateCorner();
            UpdateCountdown();
            UpdateMarkers();
        }

        void UpdateCountdown()
        {
            // A negative value means no auto revive is pending. Outside a game, -1 is used without
            // asking the plugin.
            float left = PhotonCheck() ? Plugin.Instance.AutoReviveRemaining() : -1f;
            if (left < 0)
            {
                if (countdown != null) countdown.gameObject.SetActive(false);
                return;
            }
            if (countdown == null)
            {
                // Built on first use, 190 below the top centre.
                countdown = Text(rootRect, "", 40f, Hex("FFE073"), TextAlignmentOptions.Midline,
                    new Vector2(0.5f, 1f), new Vector2(0, -190), new Vector2(900, 60));
                Outline(countdown, 0.1f);
                // A first sibling, so the panel covers it while open.
                countdown.transform.SetAsFirstSibling();
            }
            countdown.gameObject.SetActive(true);
            // Rounded up, so 2.3 s left reads "3s". At 0.05 s or less it switches to the reviving
            // text.
            countdown.text = left > 0.05f
                ? T(Mathf.CeilToInt(left) + " 秒后自动复活", "Auto revive in " + Mathf.CeilToInt(left) + "s")
                : T("正在复活…", "Reviving...");
        }

        void UpdateMarkers()
        {
            // Counts pool labels used this frame. Any labels past it are hidden at the end.
            int used = 0;
            var cam = Plugin.GameCamera();
            var self = Character.localCharacter;
            // Markers only show while the panel is closed, in a game, with a camera and a local
            // character.
            if (Plugin.MarkersEnabled.Value && panel == null && PhotonCheck() && cam != null && self != null)
            {
                // Markers are kept 48 units inside the canvas edges. On a 1920×1080 canvas the
                // limits are ±912 across and ±492 down.
                float margin = 48f;
                // Half the canvas size, because local points are measured from its centre.
                var half = rootRect.rect.size / 2f;
                foreach (var mark in Plugin.Instance.CollectMarks())
                {
                    float d = Vector3.Distance(self.Center, mark.world) * CharacterStats.unitsToMeters;
                    if (Plugin.MarkersMaxDistance.Value > 0 && d > Plugin.MarkersMaxDistance.Value) continue;

                    // Screen z below zero means the point is behind the camera.
                    Vector3 sp = cam.WorldToScreenPoint(mark.world);
                    bool behind = sp.z < 0;
                    // A point behind the camera projects mirrored, so it is flipped through the
                    // screen centre to point the right way.
                    if (behind) { sp.x = Screen.width - sp.x; sp.y = Screen.height - sp.y; }
                    Vector2 pos;
                    // A null camera suits the screen-space overlay canvas. Pos is then relative to
                    // the canvas centre.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, new Vector2(sp.x, sp.y), null, out pos);

                    // Points behind the camera, or past the margin on either axis, are pinned to
                    // the edge.
                    bool offScreen = behind || Mathf.Abs(pos.x) > half.x - margin || Mathf.Abs(pos.y) > half.y - margin;
                    string arrow = "";
                    if (offScreen)
                    {
                        Vector2 dir = pos;
                        // A point behind and dead centre has no direction, so it is sent straight
                        // down.
                        if (behind && dir.sqrMagnitude < 1f) dir = new Vector2(0, -1);
                        // Scales the direction until it touches the inner rectangle. On a
                        // 1920×1080 canvas, (2000, 100) scales by min(912/2000, 492/100) = 0.456,
                        // giving (912, 45.6) and " >".
                        float scale = Mathf.Min((half.x - margin) / Mathf.Max(Mathf.Abs(dir.x), 0.001f),
                            (half.y - margin) / Mathf.Max(Mathf.Abs(dir.y), 0.001f));
                        pos = dir * scale;
                        // The arrow follows the larger axis of the direction: left, right, up or
                        // down.
                        arrow = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (dir.x > 0 ? " >" : "< ") : (dir.y > 0 ? " ^" : " v");
                    }

                    var label = mark.prefix + (mark.who != null ? ShortName(mark.who.characterName, 18) : "") +
                        "  <color=" + Html(Cream) + ">" + Mathf.RoundToInt(d) + "m</color>";

                    // The pool grows only when more markers are visible than ever before. Labels
                    // are reused afterwards.
                    if (used >= markerPool.Count)
                    {
                        var m = Text(rootRect, "", 24f, Hex("A6FFE6"), TextAlignmentOptions.Midline,
                            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600, 40));
                        Outline(m, 0.1f);
                        // First sibling, so markers draw beneath the countdown, the corner board
                        // and the panel.
                        m.transform.SetAsFirstSibling();
                        markerPool.Add(m);
                    }
                    // Pooled labels are handed out in order for this frame.
                    var tn = markerPool[used++];
                    tn.gameObject.SetActive(true);
                    // Marks with no character get a different colour from named ones.
                    tn.color = mark.who == null ? Hex("F2CC8C") : Hex("A6FFE6");
                    // A left arrow goes before the label; other arrows go after it.
                    tn.text = arrow.StartsWith("<") ? (arrow + label) : (label + arrow);
                    ((RectTransform)tn.transform).anchoredPosition = pos;
                }
            }
            // Pooled labels not used this frame are hidden. When the markers are off, used stays 0
            // and all of them are hidden.
            for (int i = used; i < markerPool.Count; i++) markerPool[i].gameObject.SetActive(false);
        }
    }
}
