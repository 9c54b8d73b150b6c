/*
 * Adds an item search to the game's inventory screen and guides the player to the nearest chest
 * holding the chosen item, plus a two-point distance measure. Awake loads the mod's own strings
 * before binding config, so that config descriptions come out translated; it then generates
 * textures and applies the Harmony patch classes. Update keeps a cloned button on the inventory
 * panel, closes the search on Esc, on the inventory key or when the inventory hides, and drives
 * the measure hotkey and the ping timer. Opening the search snapshots every loaded Container into
 * _index, and Refresh filters and ranks that snapshot into _results on every query change. Picking
 * a result sets _target, closes the window and hides the inventory, after which OnGUI draws the
 * marker, the crosshair arrow and the distance every frame. The static WindowOpen flag is the
 * state shared with the patch classes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EllaVan.ItemFinder
{
    /// <summary>
    /// Item Finder, v1.3.2.
    ///
    /// • A search button, cloned from the inventory's TakeAll button, is added to the inventory panel.
    /// • In the search window type a Chinese name, an English name or pinyin initials; the result list
    ///   updates live. Pick a result and the nearest matching container gets an on-screen marker,
    ///   an arrow around the crosshair, a periodic wishbone ping and a distance readout.
    /// • A hotkey measures the distance between two points under the crosshair.
    ///
    /// While the search window is open, <see cref="WindowOpen"/> is read by the Harmony patches
    /// so the inventory stays open and the "Use" input is swallowed.
    /// </summary>
    [BepInPlugin(Guid, "Item Finder", "1.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used three ways: as the plugin id, as the Harmony instance id, and as the owner string
        /// that DescribePatches compares each prefix against.
        /// </summary>
        public const string Guid = "EllaVan.ItemFinder";

        /// <summary>
        /// Always changed together with _searchOpen: OpenSearch sets both and CloseSearch clears
        /// both. It is static so the patch classes can read it without a plugin instance.
        /// </summary>
        internal static bool WindowOpen = false;

        /// <summary>
        /// Created in Awake with Guid as its id, so every patch it applies carries that owner
        /// string in Harmony's patch info.
        /// </summary>
        private Harmony _harmony;

        // ---- Config -------------------------------------------------------------------

        private ConfigEntry<bool> _showButton;
        /// <summary>
        /// true hosts the button on the panel returned by InventoryPanel, false hosts it on the
        /// player grid. ApplyButtonPlacement reads this every visible frame, so a change takes
        /// effect while the game runs.
        /// </summary>
        private ConfigEntry<bool> _anchorToInventory;
        /// <summary>
        /// Percent of the host width. ApplyButtonPlacement divides it by 100 into a normalized
        /// anchor x, e.g. 75 becomes 0.75.
        /// </summary>
        private ConfigEntry<float> _buttonX;
        /// <summary>
        /// Used unchanged as anchoredPosition.y in pixels, measured from the host's bottom edge.
        /// </summary>
        private ConfigEntry<float> _buttonY;
        /// <summary>
        /// BuildIndex skips containers farther than this from the player when the search opens. 0
        /// turns the filter off.
        /// </summary>
        private ConfigEntry<float> _searchRadius;
        /// <summary>
        /// When false, Entry.Initials is left empty, so Match can never return rank 3.
        /// </summary>
        private ConfigEntry<bool> _pinyin;
        /// <summary>
        /// Applied in Refresh after sorting, so the best-ranked and nearest entries are the ones
        /// kept.
        /// </summary>
        private ConfigEntry<int> _maxResults;
        /// <summary>
        /// When false, BuildIndex drops any container that IsVehicle reports.
        /// </summary>
        private ConfigEntry<bool> _includeShips;
        private ConfigEntry<bool> _sound;
        /// <summary>
        /// Upper bound of the ping interval. Update shrinks it with distance, down to a floor of
        /// 0.35 s.
        /// </summary>
        private ConfigEntry<float> _soundInterval;
        /// <summary>
        /// Multiplies both the ring size in DrawWorldMarker and the arrow scale in DrawCenterArrow.
        /// </summary>
        private ConfigEntry<float> _markerScale;
        /// <summary>
        /// Checked in Update only when no search, inventory, console, chat or menu is active.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> _measureKey;
        private ConfigEntry<bool> _measurePlayer;
        /// <summary>
        /// Maximum raycast length for PlaceMeasurePoint. Aiming at nothing within it shows the miss
        /// message.
        /// </summary>
        private ConfigEntry<float> _measureRange;

        // ---- State --------------------------------------------------------------------

        private bool _searchOpen;
        /// <summary>
        /// Set by OpenSearch. The next DrawWindow pass focuses the text field once it has been
        /// created, then clears the flag, so focus is requested only a single time per opening.
        /// </summary>
        private bool _focusSearch;
        /// <summary>
        /// Raw text from the search field. Refresh normalizes a copy, so what the player typed is
        /// kept as typed.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Snapshot rebuilt by BuildIndex, holding one Entry per item name per container, with
        /// stacks merged. Refresh only reads it.
        /// </summary>
        private readonly List<Entry> _index = new List<Entry>();
        /// <summary>
        /// Holds references to Entry objects from _index, so Distance written in Refresh is also
        /// seen through _index.
        /// </summary>
        private readonly List<Entry> _results = new List<Entry>();
        /// <summary>
        /// At most 10 distinct "display – English" lines, shown as plain labels above the results.
        /// </summary>
        private readonly List<string> _suggestions = new List<string>();
        /// <summary>
        /// Reset to the top by Refresh so a new query never opens mid-list.
        /// </summary>
        private Vector2 _listScroll;
        /// <summary>
        /// These sizes are only a starting value. PositionWindow overwrites them on every opening,
        /// and GUI.Window hands back the dragged rect each frame.
        /// </summary>
        private Rect _windowRect = new Rect(0f, 0f, 680f, 620f);

        /// <summary>
        /// The container guidance points at; null means no guidance. DrawGuidance clears it on
        /// arrival. Unity's overloaded null check also treats a destroyed container as null, so
        /// guidance stops if the chest is removed.
        /// </summary>
        private Container _target;
        /// <summary>
        /// Counts down with scaled Time.deltaTime and is refilled with the current interval at each
        /// ping. Setting it to 0 makes the next Update ping at once.
        /// </summary>
        private float _soundTimer;
        /// <summary>
        /// World hit point from the first hotkey press. It is zeroed when the cycle is cleared.
        /// </summary>
        private Vector3 _pointA;
        /// <summary>
        /// World hit point from the second hotkey press. It is only drawn once _measureStage
        /// reaches 2.
        /// </summary>
        private Vector3 _pointB;
        // 0 = none, 1 = start point A is set, 2 = both A and B are set.
        private int _measureStage;
        /// <summary>
        /// Accumulated unscaled seconds, used as the phase of the marker's sine pulse so it keeps
        /// animating whatever the time scale.
        /// </summary>
        private float _pulse;

        // ---- Styles -------------------------------------------------------------------

        private GUIStyle _windowStyle;
        /// <summary>
        /// The GUI styles below are built lazily inside OnGUI by EnsureStyles, because GUI.skin is
        /// only available during OnGUI.
        /// </summary>
        private GUIStyle _labelStyle;
        private GUIStyle _textFieldStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _listStyle;
        private GUIStyle _worldLabelStyle;
        /// <summary>
        /// 1x1 solid-color textures from MakeTexture that back the custom styles.
        /// </summary>
        private Texture2D _panelTex;
        private Texture2D _fieldTex;
        private Texture2D _buttonTex;
        private Texture2D _buttonHoverTex;
        private Texture2D _worldLabelTex;
        /// <summary>
        /// Guards EnsureStyles. The world label style is checked separately through its own null
        /// test in EnsureWorldStyles.
        /// </summary>
        private bool _stylesReady;

        // ---- Inventory button ---------------------------------------------------------

        private Button _inventoryButton;
        /// <summary>
        /// The inventory's TakeAll button that was cloned. If it becomes null, KeepInventoryButton
        /// creates the clone again.
        /// </summary>
        private Button _template;
        /// <summary>
        /// The player grid rect. It is the host when anchoring to the inventory is off, and the
        /// fallback when no panel is found.
        /// </summary>
        private RectTransform _gridRect;
        /// <summary>
        /// Cached by InventoryPanel. TryCreateInventoryButton resets it so it is looked up again
        /// for the current InventoryGui.
        /// </summary>
        private RectTransform _panelRect;
        /// <summary>
        /// Makes the layout dump run once per session, whether or not it succeeds.
        /// </summary>
        private bool _dumpedLayout;

        // ---- Textures -----------------------------------------------------------------

        private Texture2D _ring;
        /// <summary>
        /// 48x48 triangle with its tip at the top. DrawCenterArrow rotates it toward the target.
        /// </summary>
        private Texture2D _arrow;

        /// <summary>
        /// Filled by ResolveLocalizer on first use. Both stay null if no suitable Localization type
        /// is found.
        /// </summary>
        private static MethodInfo _localizeMethod;
        private static object _localizeInstance;

        /// <summary>
        /// Assigned at the start of Awake. The static helpers check it for null before logging.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>Rate-limit "we blocked a hide" log lines, so repeated calls don't flood the log.</summary>
        private static float _blockLogTimer;

        /// <summary>
        /// Logs, at most once per second of unscaled time, which method asked to hide the inventory
        /// while the search was open.
        /// </summary>
        internal static void NoteBlockedHide()
        {
            // Throttle: calls inside the one-second window after a log line return without doing
            // anything.
            if (Log == null || Time.unscaledTime < _blockLogTimer) return;
            _blockLogTimer = Time.unscaledTime + 1.0f;
            string caller = "?";
            try
            {
                // StackTrace(1, false) skips this method's own frame and collects no file info.
                // The loop then skips frames declared in Plugin or InventoryGuiHideGuard, so the
                // first other method is the one named.
                var frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
                if (frames != null)
                    foreach (var f in frames)
                    {
                        var m = f.GetMethod();
                        if (m == null || m.DeclaringType == typeof(Plugin)
                         || m.DeclaringType == typeof(InventoryGuiHideGuard)) continue;
                        caller = m.DeclaringType.Name + "." + m.Name;
                        break;
                    }
            }
            catch { }
            Log.LogInfo("Kept the inventory open while searching (blocked InventoryGui.Hide from "
                        + caller + ").");
        }

        /// <summary>
        /// Next unscaled time at which NoteSuppressedUse may log again, using the same one-second
        /// throttle as _blockLogTimer.
        /// </summary>
        private static float _useLogTimer;

        /// <summary>Fires for each "Use" press eaten while searching. Throttled to one line per second.</summary>
        internal static void NoteSuppressedUse()
        {
            // Returns without logging until one second of unscaled time has passed since the last
            // line.
            if (Log == null || Time.unscaledTime < _useLogTimer) return;
            _useLogTimer = Time.unscaledTime + 1.0f;
            Log.LogInfo("Swallowed ZInput.GetButtonDown(\"Use\") while searching.");
        }

        // ---- Lifecycle ----------------------------------------------------------------

        private void Awake()
        {
            // Assigned first so that anything logging through the static helpers during the rest
            // of Awake finds a logger.
            Log = Logger;
            // Must come before the Config.Bind calls: every description below goes through T,
            // which reads the _lang table filled here. The code fallbacks are used if the file is
            // missing.
            LoadLanguage();

            // Each entry's description is T(key, English text), so a language file can translate
            // what config editors show.
            _showButton = Config.Bind("UI", "Show Inventory Button", true,
                new ConfigDescription(T("ShowButton",
                    "Show a search button next to the inventory grid.")));
            _anchorToInventory = Config.Bind("UI", "Anchor To Inventory", true,
                new ConfigDescription(T("Anchor",
                    "Attach the button to the inventory panel. Turn off to attach it to the item grid instead, for custom inventory layouts.")));
            _buttonX = Config.Bind("UI", "Button X Percent", 100f,
                new ConfigDescription(T("BtnX",
                    "Horizontal position in percent of the anchored panel width. 100 = flush with the right edge, 0 = left edge."),
                    new AcceptableValueRange<float>(0f, 100f)));
            _buttonY = Config.Bind("UI", "Button Y Pixels", -6f,
                new ConfigDescription(T("BtnY",
                    "Pixels from the bottom edge of the anchored panel. Negative puts the button below it, positive moves it up inside the panel."),
                    new AcceptableValueRange<float>(-250f, 250f)));
            _searchRadius = Config.Bind("Search", "Search Radius", 0f,
                new ConfigDescription(T("Radius",
                    "Only list chests within this many meters. 0 = every loaded container."),
                    new AcceptableValueRange<float>(0f, 500f)));
            _pinyin = Config.Bind("Search", "Pinyin Search", true,
                new ConfigDescription(T("Pinyin",
                    "Allow pinyin initials, e.g. 'td' finds 铁锭.")));
            _maxResults = Config.Bind("Search", "Max Results", 24,
                new ConfigDescription(T("MaxResults",
                    "How many results to show."),
                    new AcceptableValueRange<int>(5, 60)));
            _includeShips = Config.Bind("Search", "Include Ships And Carts", true,
                new ConfigDescription(T("IncludeShips",
                    "Include containers on ships and carts.")));
            _sound = Config.Bind("Guide", "Use Sound", true,
                new ConfigDescription(T("Sound",
                    "Play the wishbone ping while a target is selected.")));
            _soundInterval = Config.Bind("Guide", "Sound Interval", 1.5f,
                new ConfigDescription(T("SoundInterval",
                    "Seconds between pings when far away; it speeds up as you get closer."),
                    new AcceptableValueRange<float>(0.4f, 5f)));
            _markerScale = Config.Bind("Guide", "Marker Scale", 1f,
                new ConfigDescription(T("MarkerScale",
                    "Size multiplier for the on-screen marker and arrow."),
                    new AcceptableValueRange<float>(0.5f, 3f)));
            _measureKey = Config.Bind("Measure", "Measure Hotkey",
                new KeyboardShortcut(KeyCode.P),
                new ConfigDescription(T("MeasureKey",
                    "First press sets the start point, second sets the end point, third clears it.")));
            _measurePlayer = Config.Bind("Measure", "Show Player Distance", true,
                new ConfigDescription(T("MeasurePlayer",
                    "Also show the live distance from you to the start point.")));
            _measureRange = Config.Bind("Measure", "Place Range", 60f,
                new ConfigDescription(T("MeasureRange",
                    "How far you can place a point with the crosshair."),
                    new AcceptableValueRange<float>(5f, 200f)));

            // Done outside OnGUI because these textures need no GUI.skin, only pixel writes.
            MakeTextures();
            try
            {
                // All three PatchAll calls share one try block. A failure in one skips the ones
                // after it, logs a warning, and the mod keeps running with whatever was applied.
                _harmony = new Harmony(Guid);
                // Patch each class separately.
                _harmony.PatchAll(typeof(TextInputVisibilityPatch));
                _harmony.PatchAll(typeof(ZInputUsePatch));
                _harmony.PatchAll(typeof(InventoryGuiHideGuard));
            }
            catch (Exception ex) { Logger.LogWarning("Could not apply input patches: " + ex.Message); }

            // Runs even after a patch failure, so the log shows which prefixes actually ended up
            // installed.
            LogPatchState();
            Logger.LogInfo("Item Finder 1.3.2 loaded.");
        }

        /// <summary>Log which prefixes are installed on the patched methods and whether ours is among them.</summary>
        private void LogPatchState()
        {
            try
            {
                // Looks up the GetButtonDown(string) overload explicitly, and InventoryGui.Hide,
                // so their patch info can be inspected.
                var getButton = AccessTools.Method(typeof(ZInput), "GetButtonDown",
                    new[] { typeof(string) });
                var invHide = AccessTools.Method(typeof(InventoryGui), "Hide");
                Logger.LogInfo("Patch state: ZInput.GetButtonDown = " + DescribePatches(getButton)
                    + " | InventoryGui.Hide = " + DescribePatches(invHide));
            }
            catch (Exception ex) { Logger.LogWarning("Could not inspect Harmony patches: " + ex.Message); }
        }

        /// <summary>
        /// Joins the owner ids of every prefix on the method and appends whether Guid is among
        /// them. For example, prefixes owned by Guid and one other id give "EllaVan.ItemFinder,
        /// otherId [ours present]".
        /// </summary>
        private static string DescribePatches(MethodBase method)
        {
            // A failed method lookup is reported as text instead of being passed to
            // Harmony.GetPatchInfo.
            if (method == null) return "missing method";
            var info = Harmony.GetPatchInfo(method);
            // Null patch info means nothing patches the method. An empty prefix list is reported
            // the same way.
            if (info == null || info.Prefixes == null || info.Prefixes.Count == 0)
                return "no prefixes";

            var sb = new StringBuilder();
            bool ours = false;
            for (int i = 0; i < info.Prefixes.Count; i++)
            {
                var p = info.Prefixes[i];
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(p.owner);
                if (p.owner == Guid) ours = true;
            }
            sb.Append(ours ? " [ours present]" : " [OURS MISSING]");
            return sb.ToString();
        }

        /// <summary>
        /// Per-frame driver. The try block logs any exception with context, and the next frame runs
        /// normally.
        /// </summary>
        private void Update()
        {
            try
            {
                _pulse += Time.unscaledDeltaTime;
                // Runs before the key checks so the button's visibility follows the inventory even
                // on frames that return early.
                KeepInventoryButton();

                // Esc closes the search and returns at once, skipping the measure hotkey and ping
                // for that frame.
                if (_searchOpen && Input.GetKeyDown(KeyCode.Escape)) { CloseSearch(); return; }
                // The inventory key closes the search along with the inventory.
                if (_searchOpen && ZInput.GetButtonDown("Inventory")) { CloseSearch(); }
                // Catches every other way the inventory might close, so WindowOpen is cleared
                // within a frame of the inventory disappearing.
                if (_searchOpen && !InventoryGui.IsVisible()) { CloseSearch(); }

                // The measure hotkey must not fire while the player is busy with anything else,
                // e.g. typing in the search, the console or chat, or while a menu is open.
                bool busy = _searchOpen || InventoryGui.IsVisible() || Console.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible();
                // KeyboardShortcut.IsDown is true only on the frame the main key goes down with
                // its modifiers held, so one press places one point.
                if (!busy && _measureKey.Value.IsDown()) PlaceMeasurePoint();

                // Pings keep running while the search is open, as long as a target exists.
                if (_target != null && _sound.Value)
                {
                    float d = DistanceTo(_target.transform.position);
                    // Closer means faster. With the default 1.5 s: at 0 m, 1.5*0.35 = 0.525 s; at
                    // 20 m, 1.5*0.85 = 1.275 s; at 40 m or more, the value reaches 2.025 and is
                    // clamped to 1.5 s. The 0.35 floor only binds when the configured interval is
                    // below 1.
                    float interval = Mathf.Clamp(_soundInterval.Value * (0.35f + d / 40f),
                                                 0.35f, _soundInterval.Value);
                    _soundTimer -= Time.deltaTime;
                    // The distance also picks the near, medium or far effect inside PlayPing.
                    if (_soundTimer <= 0f) { _soundTimer = interval; PlayPing(d); }
                }
            }
            catch (Exception ex) { Logger.LogError("Item Finder update failed: " + ex); }
        }

        // ---- Inventory button ---------------------------------------------------------

        private void KeepInventoryButton()
        {
            // Null until the game has created its inventory UI, so there is nothing to attach to
            // yet.
            var gui = InventoryGui.instance;
            if (gui == null) return;

            bool visible = InventoryGui.IsVisible();
            // The button is deactivated, not destroyed, so it can be reused the next time the
            // inventory opens.
            if (!_showButton.Value || !visible)
            {
                if (_inventoryButton != null) _inventoryButton.gameObject.SetActive(false);
                return;
            }

            // Rebuilds when either the clone or its template is gone, covering destroyed objects
            // as well as the very first visible frame.
            if (_inventoryButton == null || _template == null) TryCreateInventoryButton(gui);
            if (_inventoryButton != null)
            {
                _inventoryButton.gameObject.SetActive(true);
                ApplyButtonPlacement(gui);
            }
            // Returns immediately after its first run, so calling it every frame costs nothing.
            DumpInventoryLayout(gui);
        }

        /// <summary>Position the button from config, but only touch the transform when the values
        /// actually differ, so the button isn't re-parented and reset every frame.</summary>
        private void ApplyButtonPlacement(InventoryGui gui)
        {
            // Also called every frame while the inventory is visible, so the early returns keep
            // the idle cost low.
            if (_inventoryButton == null) return;
            var rt = _inventoryButton.transform as RectTransform;
            if (rt == null) return;

            // Fallback chain: the configured host, then the grid, and if neither exists the button
            // stays where it is.
            var wanted = _anchorToInventory.Value ? InventoryPanel(gui) : _gridRect;
            if (wanted == null) wanted = _gridRect;
            if (wanted == null) return;

            // Clamp instead of trusting the declared AcceptableValueRange.
            float xn = Mathf.Clamp(_buttonX != null ? _buttonX.Value : 100f, 0f, 100f) / 100f;
            float yn = _buttonY != null ? _buttonY.Value : -6f;

            // The small tolerances stop float noise from triggering a rewrite every frame.
            bool reparent = rt.parent != wanted;
            bool moved = Mathf.Abs(rt.anchorMin.x - xn) > 0.0001f
                      || Mathf.Abs(rt.anchorMax.x - xn) > 0.0001f
                      || Mathf.Abs(rt.anchoredPosition.y - yn) > 0.01f;
            if (!reparent && !moved) return;

            // worldPositionStays false keeps the local anchor values instead of recomputing them
            // to keep the world position.
            if (reparent) rt.SetParent(wanted, false);
            rt.anchorMin = new Vector2(xn, 0f);
            rt.anchorMax = new Vector2(xn, 0f);
            // A top-right pivot puts the button's top-right corner on the anchor point. With x 100
            // and y -6, it sits flush right, 6 px below the host's bottom edge. With x 0, its
            // right edge touches the host's left edge.
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(0f, yn);
            // Forces unit scale whatever scale the clone inherited.
            rt.localScale = Vector3.one;
        }

        /// <summary>The top-level panel of the open inventory ("Bkg" in the game's prefab).</summary>
        private RectTransform InventoryPanel(InventoryGui gui)
        {
            // Cached after the first successful lookup. TryCreateInventoryButton clears the cache
            // when it builds a new button.
            if (_panelRect != null) return _panelRect;
            if (gui.m_player != null)
            {
                // Transform.Find looks for a direct child named "Bkg". The "as" cast yields null
                // if that child is not a RectTransform.
                var bkg = gui.m_player.Find("Bkg");
                if (bkg != null) _panelRect = bkg as RectTransform;
                // Falls back to m_player itself when no usable "Bkg" child exists. With no
                // m_player at all, the result is null.
                if (_panelRect == null) _panelRect = gui.m_player;
            }
            return _panelRect;
        }

        /// <summary>Log inventory UI geometry once per session so layout problems are diagnosable from
        /// the log alone. Nothing here mutates the layout – it only reports.</summary>
        private void DumpInventoryLayout(InventoryGui gui)
        {
            // The flag is set before the work, so a dump that throws is not retried every frame.
            if (_dumpedLayout) return;
            _dumpedLayout = true;
            try
            {
                Logger.LogInfo("INVDUMP screen=" + Screen.width + "x" + Screen.height);
                // Reads the grid field by reflection with both public and non-public flags, so it
                // is found whatever its access level.
                var gridField = typeof(InventoryGui).GetField("m_playerGrid",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var playerGrid = gridField != null ? gridField.GetValue(gui) as Component : null;
                var grid = playerGrid != null ? playerGrid.GetComponent<RectTransform>() : null;
                DumpRectNode("m_inventoryRoot", gui.m_inventoryRoot as RectTransform);
                DumpRectNode("m_player", gui.m_player);
                DumpRectNode("m_container", gui.m_container);
                DumpRectNode("m_info", gui.m_info);
                DumpRectNode("m_playerGrid", grid);
                int count = 0;
                // The count is passed by ref so all recursion levels share one budget of logged
                // nodes.
                WalkRects(gui.transform as RectTransform, 0, ref count);
                Logger.LogInfo("INVDUMP end, " + count + " nodes");
            }
            catch (Exception ex) { Logger.LogWarning("Inventory layout dump failed: " + ex.Message); }
        }

        private void WalkRects(RectTransform rt, int depth, ref int count)
        {
            // Stops below depth 5 or after 150 logged nodes, so a large UI tree cannot flood the
            // log.
            if (rt == null || depth > 5 || count >= 150) return;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // A null camera converts as a screen-space overlay canvas does. corners[0] is
            // bottom-left and corners[2] is top-right.
            var lo = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var hi = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            float w = hi.x - lo.x;
            float h = hi.y - lo.y;
            // Only rects larger than 40 px in both directions are logged, but the children of
            // small rects are still walked.
            if (w > 40f && h > 40f)
            {
                var img = rt.GetComponent<Image>();
                // "-" means no Image component, "flat" an Image without a sprite, anything else
                // the sprite's name.
                string spr = img == null ? "-" : (img.sprite != null ? img.sprite.name : "flat");
                Logger.LogInfo(string.Format(
                    "INVDUMP n d{0} '{1}' img={2} px=({3:F0},{4:F0})-({5:F0},{6:F0}) norm=({7:F3},{8:F3})-({9:F3},{10:F3})",
                    depth, RectPath(rt), spr, lo.x, lo.y, hi.x, hi.y,
                    lo.x / Screen.width, lo.y / Screen.height, hi.x / Screen.width, hi.y / Screen.height));
                count++;
            }
            for (int i = 0; i < rt.childCount; i++)
                WalkRects(rt.GetChild(i) as RectTransform, depth + 1, ref count);
        }

        private void DumpRectNode(string label, RectTransform rt)
        {
            // A null rect is logged as "= null", so a missing UI field shows up in the dump
            // instead of being skipped silently.
            if (rt == null)
            {
                Logger.LogInfo("INVDUMP " + label + " = null");
                return;
            }
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            string screen;
            try
            {
                // Screen conversion is in its own try, so a failure there still logs the anchors
                // and size, with "screen=?".
                var bl = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                var tr = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
                screen = string.Format("screen=({0:F0},{1:F0})-({2:F0},{3:F0})", bl.x, bl.y, tr.x, tr.y);
            }
            catch { screen = "screen=?"; }
            Logger.LogInfo(string.Format(
                "INVDUMP {0} path='{1}' anchorMin={2} anchorMax={3} pivot={4} sizeDelta={5} rect={6} {7}",
                label, RectPath(rt), rt.anchorMin, rt.anchorMax, rt.pivot, rt.sizeDelta, rt.rect.size, screen));
        }

        /// <summary>
        /// Builds a slash-separated path of at most six ancestors. A node eight levels deep shows
        /// only its own name and its six closest parents.
        /// </summary>
        private static string RectPath(Transform t)
        {
            string p = t.name;
            Transform cur = t.parent;
            int d = 0;
            // d++ < 6 compares before it increments, which allows exactly six iterations.
            while (cur != null && d++ < 6) { p = cur.name + "/" + p; cur = cur.parent; }
            return p;
        }

        /// <summary>
        /// On any early return _inventoryButton stays null, so KeepInventoryButton tries again on
        /// the next visible frame.
        /// </summary>
        private void TryCreateInventoryButton(InventoryGui gui)
        {
            try
            {
                // The TakeAll button is cloned so the new button matches the game's look and label
                // setup.
                _template = gui.m_takeAllButton;
                if (_template == null) return;

                var gridField = typeof(InventoryGui).GetField("m_playerGrid",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var playerGrid = gridField != null ? gridField.GetValue(gui) as Component : null;
                var grid = playerGrid != null ? playerGrid.GetComponent<RectTransform>() : null;
                var templateRect = _template.GetComponent<RectTransform>();
                if (grid == null || templateRect == null) return;

                _gridRect = grid;
                // Cleared so InventoryPanel looks the panel up again on this InventoryGui, not on
                // one cached earlier.
                _panelRect = null;

                // Parent is only the initial guess – ApplyButtonPlacement re-parents it whenever
                // the wanted host changes.
                var initialParent = _anchorToInventory.Value ? InventoryPanel(gui) : grid;
                if (initialParent == null) initialParent = grid;
                // Instantiate copies the whole button hierarchy, including its label children,
                // under the initial parent.
                var clone = Instantiate(_template.gameObject, initialParent);
                clone.name = "ItemFinder_SearchButton";

                _inventoryButton = clone.GetComponent<Button>();
                if (_inventoryButton == null) return;

                // Replace the inherited TakeAll listener so the clone only opens the search.
                _inventoryButton.onClick.RemoveAllListeners();
                _inventoryButton.onClick.AddListener(OpenSearch);
                // The label is set through T so a language file can change it. SetButtonLabel
                // writes it to every text component found.
                SetButtonLabel(_inventoryButton, T("Button", "查找"));

                var rt = clone.GetComponent<RectTransform>();
                rt.SetParent(initialParent, false);
                // Fixed width of 140 px. The height is the template's height, but at least 40 px.
                rt.sizeDelta = new Vector2(140f, Mathf.Max(templateRect.sizeDelta.y, 40f));
                rt.localScale = Vector3.one;
                // Anchoring itself is done by ApplyButtonPlacement, because it has to be
                // able to re-apply when the config changes at runtime.
            }
            catch (Exception ex) { Logger.LogWarning("Could not create the inventory button: " + ex.Message); }
        }

        /// <summary>
        /// Writes the label into both legacy Text and TextMeshPro children, including inactive ones
        /// (the true argument), whichever kind the template uses.
        /// </summary>
        private static void SetButtonLabel(Button button, string label)
        {
            if (button == null) return;
            foreach (var text in button.GetComponentsInChildren<Text>(true))
                text.text = label;
            foreach (var text in button.GetComponentsInChildren<TMPro.TMP_Text>(true))
                text.text = label;
        }

        // ---- Measure ------------------------------------------------------------------

        /// <summary>Cycles none → point A → point B → none.</summary>
        private void PlaceMeasurePoint()
        {
            // Needs both a local player, for the messages, and a main camera, for the ray.
            var player = Player.m_localPlayer;
            var cam = Camera.main;
            if (player == null || cam == null) return;

            RaycastHit hit;
            // Casts from the camera along its view direction, up to _measureRange, against all
            // layers (~0) while ignoring trigger colliders. The point is the first solid surface
            // under the crosshair.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit,
                    _measureRange.Value, ~0, QueryTriggerInteraction.Ignore))
            {
                player.Message(MessageHud.MessageType.Center,
                    T("MeasureMiss", "对着地面或建筑按 P"));
                return;
            }

            if (_measureStage == 0)
            {
                _pointA = hit.point;
                // B is zeroed so a fresh cycle never shows an old end point.
                _pointB = Vector3.zero;
                _measureStage = 1;
                player.Message(MessageHud.MessageType.Center,
                    T("MeasureStart", "起点已记录，再按一次设置终点"));
            }
            else if (_measureStage == 1)
            {
                _pointB = hit.point;
                _measureStage = 2;
                player.Message(MessageHud.MessageType.Center,
                    string.Format(T("MeasureDone", "起点 → 终点：{0:F1} 米"), Vector3.Distance(_pointA, _pointB)));
            }
            else
            {
                _measureStage = 0;
                _pointA = Vector3.zero;
                _pointB = Vector3.zero;
                player.Message(MessageHud.MessageType.Center, T("MeasureCleared", "测量已清除"));
            }
        }

        // ---- Search -------------------------------------------------------------------

        private void OpenSearch()
        {
            // Order matters: the window is sized before its first draw, and BuildIndex fills
            // _index before Refresh reads it. With the query just emptied, Refresh produces no
            // results until the player types.
            _searchOpen = true;
            WindowOpen = true;
            _focusSearch = true;
            _query = "";
            PositionWindow();
            BuildIndex();
            Refresh();
        }

        /// <summary>
        /// Leaves _index and _target untouched, so any selected target keeps being guided after the
        /// window closes.
        /// </summary>
        private void CloseSearch()
        {
            _searchOpen = false;
            WindowOpen = false;
            _query = "";
            _results.Clear();
            _suggestions.Clear();
        }

        /// <summary>
        /// Centers the window at 44% width and 72% height, clamped. On 1920x1080 that gives 844.8 x
        /// 777.6 at (537.6, 151.2). On 1280x720 both minimums apply: 680 x 620 at (300, 50).
        /// </summary>
        private void PositionWindow() { _windowRect.width = Mathf.Clamp(Screen.width * 0.44f, 680f, 900f); _windowRect.height = Mathf.Clamp(Screen.height * 0.72f, 620f, 920f); _windowRect.x = (Screen.width - _windowRect.width) * 0.5f; _windowRect.y = (Screen.height - _windowRect.height) * 0.5f; }

        /// <summary>Walk every container once per search and remember its contents. Nothing is cached
        /// between searches, because chests can be built, emptied or destroyed at any time.</summary>
        private void BuildIndex()
        {
            // Cleared first, so with no local player the index stays empty and every search finds
            // nothing.
            _index.Clear();
            var player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 origin = player.transform.position;

            // FindObjectsOfType returns only active, loaded objects, so chests in unloaded areas
            // never appear.
            var boxes = UnityEngine.Object.FindObjectsOfType<Container>();
            for (int b = 0; b < boxes.Length; b++)
            {
                var box = boxes[b];
                if (box == null) continue;
                var inv = box.GetInventory();
                if (inv == null) continue;

                float dist = Vector3.Distance(origin, box.transform.position);
                // Distances are measured from where the player stood when the index was built.
                // Refresh updates them later for sorting.
                if (_searchRadius.Value > 0f && dist > _searchRadius.Value) continue;
                if (!_includeShips.Value && IsVehicle(box)) continue;

                var items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null || item.m_shared == null) continue;

                    string name = item.m_shared.m_name;
                    // Name plus instance id, e.g. "$item_wood@1234", so the same item in two
                    // chests stays as two entries while several stacks in one chest merge.
                    string key = name + "@" + box.GetInstanceID();
                    Entry existing = null;
                    // Linear scan over the entries built so far, looking for an existing Entry
                    // with the same key.
                    for (int j = 0; j < _index.Count; j++)
                        if (_index[j].Key == key) { existing = _index[j]; break; }
                    // A duplicate slot only adds its stack to Count. Display and Initials come
                    // from the first slot seen.
                    if (existing != null) { existing.Count += item.m_stack; continue; }

                    // Localize caches per token, so repeated item names cost one reflection call
                    // in total.
                    string display = Localize(name);
                    _index.Add(new Entry
                    {
                        Box = box,
                        Display = display,
                        English = item.m_dropPrefab != null ? item.m_dropPrefab.name : name,
                        Initials = _pinyin.Value ? Pinyin.Initials(display) : "",
                        Key = key,
                        Count = item.m_stack,
                        Distance = dist,
                    });
                }
            }
        }

        /// <summary>
        /// True when the container, or any of its parents, has a Ship or Vagon component.
        /// </summary>
        private static bool IsVehicle(Container box)
        {
            return box.GetComponentInParent<Ship>() != null
                || box.GetComponentInParent<Vagon>() != null;
        }

        /// <summary>Filter first, then rank by match quality and distance, then cut to the configured count.</summary>
        private void Refresh()
        {
            // Both lists are cleared before the empty-query return, so clearing the field empties
            // the window.
            _results.Clear();
            _suggestions.Clear();

            // The query gets the same normalization as the names it is compared against in Match.
            string q = Normalize(_query);
            if (q.Length == 0) return;

            // Distinct Chinese+English pairs feed the suggestion list.
            var seen = new HashSet<string>();
            for (int i = 0; i < _index.Count; i++)
            {
                var e = _index[i];
                if (Match(q, e) < 0) continue;
                // Recomputed from the player's current position on every keystroke. Because the
                // Entry is shared with _index, the stored distance is overwritten there too.
                e.Distance = DistanceTo(e.Box.transform.position);
                _results.Add(e);

                string pair = e.Display + "|" + e.English;
                // Suggestions follow _index order, not the sorted result order, and stop at 10,
                // while results keep collecting.
                if (seen.Add(pair) && _suggestions.Count < 10)
                    _suggestions.Add(e.Display + "  –  " + e.English);
            }

            // Match runs again inside the comparator. A lower rank comes first, and ties go
            // nearest first, so an exact match at 50 m sorts above a prefix match at 5 m.
            _results.Sort(delegate(Entry a, Entry b)
            {
                int ma = Match(q, a), mb = Match(q, b);
                if (ma != mb) return ma.CompareTo(mb);
                return a.Distance.CompareTo(b.Distance);
            });
            // Trims to the configured maximum. For example, 40 matches with Max Results 24 drop
            // the last 16.
            if (_results.Count > _maxResults.Value)
                _results.RemoveRange(_maxResults.Value, _results.Count - _maxResults.Value);
            _listScroll = Vector2.zero;
        }

        /// <summary>0 = exact, 1 = prefix, 2 = substring, 3 = pinyin-initial. -1 = no match.</summary>
        private int Match(string q, Entry e)
        {
            // Both names are normalized like the query. For example, the query "iron" against an
            // English name "IronBar" normalizes to "ironbar", which is a prefix match and returns
            // 1.
            string zh = Normalize(e.Display);
            string en = Normalize(e.English);
            if (zh == q || en == q) return 0;
            if (zh.StartsWith(q) || en.StartsWith(q)) return 1;
            if (zh.Contains(q) || en.Contains(q)) return 2;
            // Initials match anywhere in the string, not only at the start. With pinyin search
            // off, Initials is empty and this test is skipped.
            if (e.Initials.Length > 0 && e.Initials.Contains(q)) return 3;
            return -1;
        }

        /// <summary>
        /// Lowercases and drops whitespace, '$', '_', '-' and '.', e.g. " Iron_Bar " becomes
        /// "ironbar". Null or empty input gives "".
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == '$' || c == '_' || c == '-' || c == '.') continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // ---- GUI ----------------------------------------------------------------------

        private void OnGUI()
        {
            // One try block covers the window and all world drawing, so an exception is logged
            // instead of breaking the rest of the mod.
            try
            {
                if (_searchOpen)
                {
                    // A lower GUI.depth draws in front of other OnGUI scripts, which keeps the
                    // window above the game's own IMGUI.
                    GUI.depth = -2000;

                    // Swallow mouse clicks outside the search window.
                    if (!_windowRect.Contains(Event.current.mousePosition))
                    {
                        var e = Event.current;
                        if (e.type == EventType.MouseDown) e.Use();
                    }

                    EnsureStyles();
                    // GUI.Window returns the possibly dragged rect, which is stored back so
                    // dragging persists. The id is a fixed constant that identifies this window to
                    // IMGUI.
                    _windowRect = GUI.Window(735881, _windowRect, DrawWindow, T("Title", "物品查找 / Item Search"),
                        _windowStyle);
                }
                // Built apart from the window styles because guidance and measure labels draw even
                // when the search is closed.
                EnsureWorldStyles();
                DrawGuidance();
                DrawMeasure();
            }
            catch (Exception ex) { Logger.LogError("Item Finder GUI failed: " + ex); }
        }

        private void DrawWindow(int id)
        {
            // GUI.Window calls this for every IMGUI event, including layout and repaint, so the
            // key checks run on each event.
            var e = Event.current;

            // Enter selects the first result.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                e.Use();
                if (_results.Count > 0) SelectResult(0);
                return;
            }
            // Esc is also handled here because the focused text field may consume the keypress.
            // CloseSearch is idempotent.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                CloseSearch();
                return;
            }

            GUILayout.Label(T("WindowHint", "查找附近箱子里的物品"), _labelStyle);

            GUI.SetNextControlName("ItemFinderSearch");
            // The null-coalescing guard keeps TextField from ever receiving a null string.
            var next = GUILayout.TextField(_query ?? "", _textFieldStyle, GUILayout.Height(32f));
            // Focus is requested right after the named control has been created in this pass,
            // which is when FocusControl can find it.
            if (_focusSearch)
            {
                GUI.FocusControl("ItemFinderSearch");
                _focusSearch = false;
            }
            // Typing filters the snapshot taken when the window opened. Chests changed since then
            // only show up after the search button rebuilds the index.
            if (next != _query) { _query = next; Refresh(); }

            // Takes a fresh snapshot of all containers, then filters it again with the current
            // query.
            if (GUILayout.Button(T("SearchBtn", "搜索"), _buttonStyle, GUILayout.Height(32f)))
            {
                BuildIndex();
                Refresh();
            }

            GUILayout.Space(10f);
            GUILayout.Label(T("SuggestHeader", "搜索建议"), _labelStyle);
            // Suggestions are plain labels and cannot be clicked. Only the result buttons below
            // select a target.
            for (int i = 0; i < _suggestions.Count; i++)
                GUILayout.Label(_suggestions[i], _listStyle);

            GUILayout.Space(8f);
            GUILayout.Label(T("MatchHeader", "附近匹配"), _labelStyle);

            _listScroll = GUILayout.BeginScrollView(_listScroll);
            for (int i = 0; i < _results.Count; i++)
            {
                var item = _results[i];
                // Renders as "display – English (12 m) x20", with the distance rounded to whole
                // meters.
                if (GUILayout.Button(string.Format("{0}  –  {1}    ({2:0} m)  x{3}",
                        item.Display, item.English, item.Distance, item.Count), _listStyle, GUILayout.Height(27f)))
                {
                    // SelectResult closes the search, which clears _results, so the loop has to
                    // stop here. EndScrollView keeps BeginScrollView balanced before returning.
                    SelectResult(i);
                    GUILayout.EndScrollView();
                    return;
                }
            }
            GUILayout.EndScrollView();

            // The "not found" text shows only when something was typed. Otherwise the usage hint
            // is shown.
            GUILayout.Label(_results.Count == 0 && _query.Length > 0
                ? T("Empty", "附近没有找到这个物品")
                : T("Footer", "回车选第一个结果，Esc 关闭"), _listStyle);
        }

        private void SelectResult(int index)
        {
            // Guards the Enter path and any index that is out of range.
            if (index < 0 || index >= _results.Count) return;
            var chosen = _results[index];

            _target = chosen.Box;
            // A timer of 0 makes the first ping play on the very next Update.
            _soundTimer = 0f;

            CloseSearch();
            // Hide the inventory only after the search is closed: while WindowOpen is true
            // the Hide guard refuses the call.
            var gui = InventoryGui.instance;
            if (gui != null) gui.Hide();

            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center,
                    string.Format(T("Selected", "已锁定目标：{0}"), chosen.Display));
        }

        // ---- World guidance ---------------------------------------------------------

        private void DrawGuidance()
        {
            // Runs every OnGUI event while a target exists, whether or not the search window is
            // open.
            if (_target == null) return;

            // Clear the guide once the player is next to the container.
            if (DistanceTo(_target.transform.position) < 2.5f)
            {
                _target = null;
                var p = Player.m_localPlayer;
                if (p != null) p.Message(MessageHud.MessageType.Center, T("Arrived", "已到达目标箱子"));
                return;
            }

            // Aims 0.6 m above the container's pivot, so the marker sits on the chest and not at
            // its base.
            Vector3 world = _target.transform.position + Vector3.up * 0.6f;
            DrawWorldMarker(world, T("Target", "箱子"), new Color(0.55f, 1f, 0.6f, 1f));
            DrawCenterArrow(world);

            var cam = Camera.main;
            // Positive or zero screen z means the point is in front of the camera. Behind it, the
            // distance label above the crosshair is hidden, while the marker and arrow still show.
            if (cam != null && cam.WorldToScreenPoint(world).z >= 0f)
            {
                // A 180x26 box centered horizontally, 150 px above the screen center.
                var labelRect = new Rect(Screen.width / 2f - 90f, Screen.height / 2f - 150f, 180f, 26f);
                GUI.Label(labelRect, string.Format(T("Distance", "{0:F1} 米"), DistanceTo(world)),
                          _labelStyle);
            }
        }

        /// <summary>Screen marker for a world position, projected with
        /// <see cref="Camera.WorldToScreenPoint"/> and clamped to the screen edges.</summary>
        private void DrawWorldMarker(Vector3 world, string text, Color color)
        {
            // Also used by DrawMeasure for points A and B, with different colors and labels.
            var cam = Camera.main;
            if (cam == null) return;

            Vector3 p = cam.WorldToScreenPoint(world);
            if (p.z < 0f)           // point is behind the camera - mirror it through the centre
            {
                p.x = Screen.width - p.x;
                p.y = Screen.height - p.y;
            }

            // Clamped 30 px inside each edge, so off-screen or mirrored points still show on the
            // border nearest their direction.
            float mx = Mathf.Clamp(p.x, 30f, Screen.width - 30f);
            // Screen coordinates start at the bottom, IMGUI at the top, so flip Y once here.
            float my = Mathf.Clamp(Screen.height - p.y, 30f, Screen.height - 30f);

            // The marker grows and pulses faster as you close in.
            float d = DistanceTo(world);
            // The pulse swings between 0.5 and 1.0. Its frequency goes from 6 rad/s at 40 m or
            // more up to 14 rad/s at 0 m, e.g. 10 rad/s at 20 m.
            float pulse = 0.75f + 0.25f * Mathf.Sin(_pulse * Mathf.Lerp(6f, 14f, Mathf.Clamp01(1f - d / 40f)));
            // The base size shrinks with distance: at 2 m or closer, 26+70 = 96 is clamped to 90;
            // at 10 m it is 40; at 100 m it is 27.4. The result is then multiplied by the scale
            // setting and the pulse.
            float size = Mathf.Clamp(26f + 140f / Mathf.Max(d, 2f), 22f, 90f) * _markerScale.Value * pulse;

            GUI.color = color;
            // GUI.color tints the white ring and is reset to white right after, so later controls
            // are not tinted.
            GUI.DrawTexture(new Rect(mx - size / 2f, my - size / 2f, size, size), _ring);
            GUI.color = Color.white;

            var content = new GUIContent(text);
            var tsize = _worldLabelStyle.CalcSize(content);

            float bw = tsize.x + 18f, bh = tsize.y + 12f;
            // The label sits 6 px right of the ring, vertically centered on it, and sized to its
            // text plus padding.
            GUI.Label(new Rect(mx + size / 2f + 6f, my - bh / 2f, bw, bh), content, _worldLabelStyle);
        }

        /// <summary>Screen-space arrow around the crosshair pointing toward a world position.</summary>
        private void DrawCenterArrow(Vector3 world)
        {
            var cam = Camera.main;
            if (cam == null) return;

            // Uses the same behind-camera mirroring as DrawWorldMarker, so the arrow and the
            // marker agree on direction.
            Vector3 p = cam.WorldToScreenPoint(world);
            if (p.z < 0f)           // point is behind the camera - mirror it through the centre
            {
                p.x = Screen.width - p.x;
                p.y = Screen.height - p.y;
            }
            // Converts to the y-down GUI frame so dir is measured in the same frame the arrow is
            // drawn in.
            Vector2 target = new Vector2(p.x, Screen.height - p.y);
            Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Vector2 dir = target - center;
            // Within 2 px of the center the direction is meaningless, so no arrow is drawn.
            if (dir.sqrMagnitude < 4f) return;

            float d = DistanceTo(world);
            // Closer targets get a larger arrow, same as the marker.
            float scale = Mathf.Clamp(90f / Mathf.Max(d, 3f), 0.5f, 2.2f) * _markerScale.Value;

            // Atan2 gives 0° = pointing right in the y-down GUI frame. The arrow texture points up,
            // hence the +90° offset.
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f;

            const float gap = 90f; // keep the arrow clear of the crosshair
            // The arrow side scales with distance, from 17 px at scale 0.5 to about 75 px at scale
            // 2.2, before the marker multiplier.
            float ah = 34f * scale;

            // RotateAroundPivot changes GUI.matrix. The matching negative rotation below undoes
            // it, so controls drawn later are not rotated.
            GUIUtility.RotateAroundPivot(ang, center);
            GUI.color = new Color(0.55f, 1f, 0.6f, 0.85f);
            // Drawn above the pivot before rotation, i.e. gap+ah px toward the target after it.
            GUI.DrawTexture(new Rect(center.x - ah / 2f, center.y - gap - ah, ah, ah), _arrow);
            GUI.color = Color.white;
            GUIUtility.RotateAroundPivot(-ang, center);
        }

        private void DrawMeasure()
        {
            // Stage 0 means no points exist, so nothing is drawn.
            if (_measureStage == 0) return;

            // Markers are only drawn for the points that already exist.
            if (_measureStage >= 1)
                DrawWorldMarker(_pointA, T("PointA", "起点"), new Color(1f, 0.86f, 0.42f, 1f));
            if (_measureStage >= 2)
                DrawWorldMarker(_pointB, T("PointB", "终点"), new Color(1f, 0.60f, 0.35f, 1f));

            var player = Player.m_localPlayer;
            if (player == null) return;

            string text = "";
            // With both points set, the A–B line comes first and, if enabled, the player-to-A line
            // follows. With only A set, the player line is the only text.
            if (_measureStage >= 2)
            {
                text = string.Format(T("MeasureAB", "起点 → 终点：{0:F1} 米"), Vector3.Distance(_pointA, _pointB));
                if (_measurePlayer.Value)
                    text += "\n" + string.Format(T("MeasureAP", "你 → 起点：{0:F1} 米"),
                        Vector3.Distance(player.transform.position, _pointA));
            }
            else if (_measurePlayer.Value)
            {
                text = string.Format(T("MeasureAP", "你 → 起点：{0:F1} 米"),
                    Vector3.Distance(player.transform.position, _pointA));
            }

            if (text.Length > 0)
                GUI.Label(new Rect(Screen.width / 2f - 170f, 56f, 340f, 54f), text, _labelStyle);
        }

        // ---- Setup helpers --------------------------------------------------------------

        private void EnsureStyles()
        {
            // Built once. GUI.skin is only readable inside OnGUI, which is why this is called from
            // there and not from Awake.
            if (_stylesReady) return;

            var panelColor = new Color(0.105f, 0.075f, 0.065f, 1f);
            var buttonColor = new Color(0.22f, 0.12f, 0.06f, 1f);
            var hoverColor = new Color(0.38f, 0.2f, 0.08f, 1f);
            var gold = new Color(1f, 0.91f, 0.7f, 1f);

            _panelTex = MakeTexture(panelColor);
            _fieldTex = MakeTexture(new Color(0.07f, 0.05f, 0.035f, 1f));
            _buttonTex = MakeTexture(buttonColor);
            _buttonHoverTex = MakeTexture(hoverColor);

            // Every one of the eight states gets the same background and text color, so hover or
            // focus never falls back to the skin's look.
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.fontSize = 20;
            _windowStyle.alignment = TextAnchor.UpperCenter;
            _windowStyle.padding = new RectOffset(14, 14, 38, 14);
            SetStyleState(_windowStyle.normal, _panelTex, gold);
            SetStyleState(_windowStyle.hover, _panelTex, gold);
            SetStyleState(_windowStyle.active, _panelTex, gold);
            SetStyleState(_windowStyle.focused, _panelTex, gold);
            SetStyleState(_windowStyle.onNormal, _panelTex, gold);
            SetStyleState(_windowStyle.onHover, _panelTex, gold);
            SetStyleState(_windowStyle.onActive, _panelTex, gold);
            SetStyleState(_windowStyle.onFocused, _panelTex, gold);

            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.fontSize = 18;
            _labelStyle.normal.textColor = gold;

            _textFieldStyle = new GUIStyle(GUI.skin.textField);
            _textFieldStyle.fontSize = 19;
            _textFieldStyle.normal.textColor = Color.white;
            // Only the normal state is overridden. The focused and hover states of the field keep
            // the default skin's look.
            _textFieldStyle.normal.background = _fieldTex;

            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.fontSize = 18;
            _buttonStyle.fontStyle = FontStyle.Bold;
            _buttonStyle.normal.textColor = gold;
            _buttonStyle.normal.background = _buttonTex;
            _buttonStyle.hover.textColor = Color.white;
            _buttonStyle.hover.background = _buttonHoverTex;

            _listStyle = new GUIStyle(GUI.skin.label);
            _listStyle.fontSize = 17;
            _listStyle.normal.textColor = Color.white;

            _stylesReady = true;
        }

        private void EnsureWorldStyles()
        {
            // Built once, on the first OnGUI call. The null check stands in for a separate ready
            // flag.
            if (_worldLabelStyle != null) return;

            _worldLabelTex = MakeTexture(new Color(0.08f, 0.05f, 0.03f, 0.90f));
            _worldLabelStyle = new GUIStyle(GUI.skin.box);
            _worldLabelStyle.fontSize = 22;
            _worldLabelStyle.fontStyle = FontStyle.Bold;
            _worldLabelStyle.alignment = TextAnchor.MiddleCenter;
            _worldLabelStyle.wordWrap = false;
            _worldLabelStyle.clipping = TextClipping.Overflow;
            _worldLabelStyle.padding = new RectOffset(8, 8, 4, 4);
            _worldLabelStyle.border = new RectOffset(0, 0, 0, 0);
            _worldLabelStyle.normal.textColor = new Color(1f, 0.82f, 0.12f, 1f);
            _worldLabelStyle.normal.background = _worldLabelTex;
        }

        private static void SetStyleState(GUIStyleState state, Texture2D texture, Color color)
        {
            state.background = texture;
            state.textColor = color;
        }

        private static Texture2D MakeTexture(Color color)
        {
            // A 1x1 texture that GUI stretches to fill any rect. The mipmap flag is false since it
            // is only drawn in screen space.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        /// <summary>Generated in code instead of shipping image files. The ring is a soft annulus;
        /// the arrow is a solid triangle with its tip at the top.</summary>
        private void MakeTextures()
        {
            // The alpha peaks on the circle at 82% of the radius and fades to zero 1/6 of the
            // radius to either side, then is dimmed a little toward the edge. At d = 0.82: 1 × (1
            // − 0.164) × 0.9 ≈ 0.75.
            const int N = 64;
            _ring = new Texture2D(N, N, TextureFormat.RGBA32, false);
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float dx = x - N / 2f + 0.5f, dy = y - N / 2f + 0.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / (N / 2f);
                float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) * 6f) * Mathf.Clamp01(1f - d * 0.2f);
                _ring.SetPixel(x, y, new Color(1f, 1f, 1f, a * 0.9f));
            }
            _ring.Apply();

            const int M = 48;
            _arrow = new Texture2D(M, M, TextureFormat.RGBA32, false);
            for (int y = 0; y < M; y++)
            for (int x = 0; x < M; x++)
            {
                // tip at top-centre, wide end near the bottom
                float nx = (x - M / 2f) / (M / 2f), ny = (y - M / 2f) / (M / 2f);
                // Pixel rows grow upward in Texture2D, so ny = 1 is the top row, where the allowed
                // half-width (1 − ny) × 0.95 reaches 0 and forms the tip. At ny = −0.2 it is 1.14,
                // wider than the texture, and below that row the pixels are transparent.
                bool inside = ny > -0.2f && Mathf.Abs(nx) < (1f - ny) * 0.95f;
                _arrow.SetPixel(x, y, inside ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 1f, 1f, 0f));
            }
            _arrow.Apply();
        }

        // ---- Sound ----------------------------------------------------------------------

        private float DistanceTo(Vector3 pos)
        {
            // Returns 0 when there is no local player, which DrawGuidance treats as having reached
            // the target.
            var player = Player.m_localPlayer;
            return player == null ? 0f : Vector3.Distance(player.transform.position, pos);
        }

        /// <summary>Reuse the ping effects of the game's SE_Finder (wishbone) status effect,
        /// picking near/medium/far by distance.</summary>
        private void PlayPing(float dist)
        {
            // The try keeps a failing sound from reaching Update's error log.
            try
            {
                var odb = ObjectDB.instance;
                var player = Player.m_localPlayer;
                if (odb == null || player == null) return;

                // Uses the first SE_Finder status effect found in ObjectDB, and only that one.
                for (int i = 0; i < odb.m_StatusEffects.Count; i++)
                {
                    var se = odb.m_StatusEffects[i] as SE_Finder;
                    if (se == null) continue;
                    // Below 15 m the near effect plays, from 15 to 40 m the medium one, and from
                    // 40 m on the far one.
                    var list = dist < 15f ? se.m_pingEffectNear
                             : dist < 40f ? se.m_pingEffectMed
                             : se.m_pingEffectFar;
                    // The effect is created at the player's position, parented to the player, so
                    // it follows them while it plays.
                    list.Create(player.transform.position, player.transform.rotation,
                                player.transform, 1f, -1, default(ZDOID));
                    break;
                }
            }
            catch { /* cosmetic only */ }
        }

        // ---- Language -------------------------------------------------------------------

        /// <summary>Load the mod's own strings from ItemFinder.&lt;lang&gt;.yml next to the plugin,
        /// using the game's "language" PlayerPrefs key, and fall back to English.</summary>
        private void LoadLanguage()
        {
            // Called from Awake before config binding. Any I/O or parse error leaves _lang partly
            // or fully empty, and T then returns the built-in fallbacks.
            try
            {
                // Falls back to "English" when the key is missing or stores an empty string.
                string lang = PlayerPrefs.GetString("language", "English");
                if (string.IsNullOrEmpty(lang)) lang = "English";

                string modDir = System.IO.Path.GetDirectoryName(Info.Location);
                // Looks next to the plugin DLL, e.g. "ItemFinder.German.yml" for German, and uses
                // the English file if that one is absent.
                string path = System.IO.Path.Combine(modDir, "ItemFinder." + lang + ".yml");
                if (!System.IO.File.Exists(path))
                    path = System.IO.Path.Combine(modDir, "ItemFinder.English.yml");
                if (!System.IO.File.Exists(path)) return;

                foreach (string raw in System.IO.File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped. Only simple "key:
                    // value" lines are understood.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int colon = line.IndexOf(':');
                    // Skips lines with no colon or with a colon as the first character. Everything
                    // after the first colon is the value, including any further colons.
                    if (colon <= 0) continue;
                    string key = line.Substring(0, colon).Trim();
                    string val = line.Substring(colon + 1).Trim();
                    // Only a value wrapped in double quotes loses its quotes and has \" and \n
                    // unescaped, so "a\nb" becomes two lines. Unquoted values are kept exactly as
                    // written.
                    if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                        val = val.Substring(1, val.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
                    // A key that appears again overwrites the earlier value. Keys match without
                    // regard to case because of the table's comparer.
                    _lang[key] = val;
                }
            }
            catch { /* fall back to built-in defaults */ }
        }

        private static string T(string key, string fallback)
        {
            // An empty translated value counts as missing, so the code fallback is used instead of
            // a blank label.
            string v;
            if (_lang.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
            return fallback;
        }

        /// <summary>Translate an item name token through the game's Localization, found by
        /// reflection, and cache the result.</summary>
        private static string Localize(string token)
        {
            // Null or empty tokens map to "" and are not cached.
            if (string.IsNullOrEmpty(token)) return "";
            string cached;
            if (NameCache.TryGetValue(token, out cached)) return cached;

            string result = token;
            try
            {
                // The lookup is attempted while both reflection results are still null.
                if (_localizeMethod == null && _localizeInstance == null) ResolveLocalizer();
                if (_localizeMethod != null && _localizeInstance != null)
                {
                    // Invoked through reflection because the Localization type is found at
                    // runtime. An empty reply keeps the raw token.
                    string got = (string)_localizeMethod.Invoke(_localizeInstance, new object[] { token });
                    if (!string.IsNullOrEmpty(got)) result = got;
                }
            }
            catch { result = token; }

            // Every token is cached, including ones that fell back to the raw token, and nothing
            // here removes cached entries.
            NameCache[token] = result;
            return result;
        }

        private static void ResolveLocalizer()
        {
            // Scans every loaded assembly. Assemblies whose GetTypes throws are skipped.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                Type[] types;
                try { types = assemblies[a].GetTypes(); } catch { continue; }
                for (int t = 0; t < types.Length; t++)
                {
                    // Matches on the simple type name only, so the first type called
                    // "Localization" in scan order is used, whatever its namespace.
                    if (types[t].Name != "Localization") continue;
                    Type type = types[t];
                    var props = type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < props.Length; i++)
                    {
                        // A static property whose type is the class itself is taken as its
                        // instance accessor, and the first non-null value wins.
                        if (props[i].PropertyType != type) continue;
                        try { _localizeInstance = props[i].GetValue(null, null); } catch { }
                        if (_localizeInstance != null) break;
                    }
                    _localizeMethod = type.GetMethod("Localize", new[] { typeof(string) });
                    // Returns after the first type with that name, whether or not an instance and
                    // a Localize(string) method were found on it.
                    return;
                }
            }
        }

        /// <summary>
        /// Case-insensitive keys, and a static initializer, so the table exists before Awake calls
        /// LoadLanguage.
        /// </summary>
        private static Dictionary<string, string> _lang
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps raw item name tokens to localized names. It is shared by all searches for the whole
        /// process.
        /// </summary>
        private static readonly Dictionary<string, string> NameCache = new Dictionary<string, string>();

        // ---- Model ----------------------------------------------------------------------

        private sealed class Entry
        {
            /// <summary>
            /// The container the entry points to. SelectResult copies it into _target.
            /// </summary>
            public Container Box;
            public string Display;   // localized, shown in the results
            public string English;   // drop prefab name, or the raw name token
            public string Initials;  // pinyin initials of Display
            public string Key;       // item name + container instance, used for stack merging
            /// <summary>
            /// Sum of m_stack over every slot in Box holding this item name, shown as the "x"
            /// count.
            /// </summary>
            public int Count;
            /// <summary>
            /// Meters from the player. BuildIndex sets it, Refresh updates it, and it drives the
            /// tie-break sort and the "(N m)" text.
            /// </summary>
            public float Distance;
        }
    }
}
