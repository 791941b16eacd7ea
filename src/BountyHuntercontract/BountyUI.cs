/*
 * Runs an in-game bounty contract board as an IMGUI window. BountyUI renders the contracts,
 * players, statistics and history held by BountyClient, and turns button presses into BountyClient
 * requests such as create, accept, leave, cancel and claim. Static Open reaches the live instance
 * through _instance, so it does nothing before Awake has run, while SetStatus only writes static
 * fields. Each OnGUI pass installs a custom skin made of solid-colour textures, draws the window
 * and its active tab, applies any pending resize, then paints the tooltip picked during that pass
 * on top. Window size and position persist in PlayerPrefs, saved on close and after resizing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BountyHuntercontract
{
    /// <summary>
    /// Unity component; only one registered instance is used at a time, because each Awake
    /// overwrites _instance.
    /// </summary>
    internal sealed class BountyUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static drawing helpers read styles, selection
        /// and window bounds through it and fall back to defaults when it is null.
        /// </summary>
        private static BountyUI _instance;
        /// <summary>
        /// Static so IsVisible and RegisterTooltip can read it without an instance; Show and Hide
        /// are its only writers, and each returns early when it already holds the value it would
        /// set.
        /// </summary>
        private static bool _visible;
        private static bool _statusSuccess;
        /// <summary>
        /// Window size bounds: width and height are clamped to at least these minimums, unless the
        /// screen minus twice WindowScreenMargin is smaller, in which case the screen limit wins.
        /// </summary>
        private const float MinimumWindowWidth = 700f;
        private const float MinimumWindowHeight = 600f;
        private const float WindowScreenMargin = 10f;
        /// <summary>
        /// PlayerPrefs keys for the persisted window rectangle, written by SaveWindowLayout and
        /// read once in LoadWindowLayout.
        /// </summary>
        private const string WindowWidthPreference = "BHC_UI_WindowWidth";
        private const string WindowHeightPreference = "BHC_UI_WindowHeight";
        private const string WindowXPreference = "BHC_UI_WindowX";
        private const string WindowYPreference = "BHC_UI_WindowY";
        /// <summary>
        /// Default rectangle; it is also the fallback value for each PlayerPrefs key when nothing
        /// has been saved yet.
        /// </summary>
        private Rect _windowRect = new Rect(80, 45, 920, 760);
        /// <summary>
        /// Size chosen by the resize handle. OnGUI replaces the width and height returned by
        /// GUI.Window with it whenever both components are positive; zero means no request, and
        /// ClampWindowToScreen then seeds it from the current rect.
        /// </summary>
        private Vector2 _requestedWindowSize = Vector2.zero;
        /// <summary>
        /// Screen-space mouse position and window size captured on the mouse-down that starts a
        /// resize; the dragged size is the start size plus the mouse delta from this point.
        /// </summary>
        private Vector2 _resizeStartMouse;
        private Vector2 _resizeStartSize;
        /// <summary>
        /// True while the resize handle owns the mouse; DrawWindow skips GUI.DragWindow during that
        /// time so the same drag cannot also move the window.
        /// </summary>
        private bool _resizingWindow;
        private Vector2 _creationPageScroll;
        private Vector2 _playerScroll;
        private Vector2 _rewardScroll;
        private Vector2 _contractScroll;
        private Vector2 _statsScroll;
        private Vector2 _historyScroll;
        /// <summary>
        /// Selected tab: 0 publish, 1 contracts, 2 players, anything else the global registry.
        /// Value 3 also drives history requests in Show, Update and Refresh, and the value indexes
        /// _tabBackgrounds.
        /// </summary>
        private int _tab;
        /// <summary>
        /// PlayerId of the chosen target; 0 means none, and the publish button stays disabled until
        /// a target is chosen.
        /// </summary>
        private long _selectedTargetId;
        /// <summary>
        /// Inventory item chosen as reward; cleared when it leaves the candidate list or stops
        /// passing CanUseAsReward.
        /// </summary>
        private ItemDrop.ItemData _selectedRewardItem;
        /// <summary>
        /// Raw text of the amount and duration fields, parsed only when needed, so partial typing
        /// never throws.
        /// </summary>
        private string _rewardAmountText = "1";
        private int _maximumHunters = 1;
        private string _durationMinutesText = "1440";
        /// <summary>
        /// Seconds since the last history request; setting it to 999 makes the next Update on the
        /// registry tab request history at once instead of waiting 0.75 s.
        /// </summary>
        private float _refreshTimer;
        private static string _status = string.Empty;
        private string _statsSearch = string.Empty;
        /// <summary>
        /// ContractId whose cancellation is awaiting a second click; empty means no contract shows
        /// the confirmation box.
        /// </summary>
        private string _confirmCancelContractId = string.Empty;
        /// <summary>
        /// Tooltip text picked during the current OnGUI pass; cleared at the start of each pass and
        /// drawn last by DrawTooltipOverlay.
        /// </summary>
        private static string _tooltipForFrame = string.Empty;
        /// <summary>
        /// _bountySkin is built from _baseSkin; when a different GUI.skin arrives, EnsureBountySkin
        /// rebuilds it.
        /// </summary>
        private GUISkin _bountySkin;
        private GUISkin _baseSkin;
        /// <summary>
        /// Every texture created for the skin is tracked here so ReleaseThemeResources can destroy
        /// it; textures flagged HideAndDontSave are not cleaned up by scene changes.
        /// </summary>
        private readonly List<Texture2D> _themeTextures = new List<Texture2D>();
        /// <summary>
        /// One background per tab, in the same order as TabBackgroundResourceNames; a slot stays
        /// null when its resource is missing or fails to decode, and that tab is then drawn without
        /// a background.
        /// </summary>
        private readonly Texture2D[] _tabBackgrounds = new Texture2D[4];
        private static readonly string[] TabBackgroundResourceNames =
        {
            "BountyHuntercontract.assets.ui.bounty_publish_background.jpg",
            "BountyHuntercontract.assets.ui.bounty_contracts_background.jpg",
            "BountyHuntercontract.assets.ui.bounty_players_background.jpg",
            "BountyHuntercontract.assets.ui.bounty_registry_background.jpg"
        };
        /// <summary>
        /// Styles derived from the skin's label and box; the static drawing helpers fall back to
        /// GUI.skin styles while these are null.
        /// </summary>
        private GUIStyle _inventoryTitleStyle;
        private GUIStyle _inventorySelectedTitleStyle;
        private GUIStyle _inventoryDetailStyle;
        private GUIStyle _rewardHeaderStyle;
        private GUIStyle _rewardDetailStyle;
        private GUIStyle _tooltipStyle;
        internal static bool IsVisible { get { return _visible; } }

        /// <summary>
        /// Passes the Spanish and English texts to BountyLocalization.Text and returns its result;
        /// every visible string in this class goes through it.
        /// </summary>
        private static string L(string spanish, string english)
        {
            return BountyLocalization.Text(spanish, english);
        }

        /// <summary>
        /// Formats the text returned by L with string.Format, so the same placeholders must appear
        /// in both variants.
        /// </summary>
        private static string LF(string spanish, string english, params object[] values)
        {
            return string.Format(L(spanish, english), values);
        }

        /// <summary>
        /// Registers the instance, loads the tab backgrounds, seeds the custom duration field from
        /// DefaultContractDurationMinutes (negative values become 0) and restores the saved window
        /// layout.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            LoadTabBackgrounds();
            _durationMinutesText = Math.Max(0, BountyHuntercontractPlugin.DefaultContractDurationMinutes.Value).ToString();
            LoadWindowLayout();
        }

        /// <summary>
        /// Destroys the skin and background textures this instance created, and clears _instance
        /// only if it still points here, so a newer instance's registration is left intact.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseThemeResources();
            ReleaseTabBackgrounds();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Entry point for other code; with no registered instance the call does nothing.
        /// </summary>
        internal static void Open()
        {
            if (_instance == null) return;
            _instance.Show();
        }

        /// <summary>
        /// Static so client callbacks can report results; a null message becomes empty, which hides
        /// the status box and lowers the reserved height in GetMainContentHeight.
        /// </summary>
        internal static void SetStatus(string message, bool success)
        {
            _status = message ?? string.Empty;
            _statusSuccess = success;
            BountyDiagnostics.Detailed("UI", "Status updated success=" + success + " message='" + _status + "'.");
        }

        /// <summary>
        /// Reports a completed deposit as a success status, naming the reward through
        /// BountyItemCodec.Describe and the bond in Coins, and says that publishing follows.
        /// </summary>
        internal static void NotifyDepositedReward(BountyRewardItem reward, int bondCoins)
        {
            SetStatus(
                L("Recompensa depositada: ", "Reward deposited: ") + BountyItemCodec.Describe(reward, true) +
                    L(". Fianza depositada: ", ". Bond deposited: ") + bondCoins +
                    L(" Coins. Publicando contrato...", " Coins. Publishing contract..."),
                true);
        }

        /// <summary>
        /// Opening unlocks and shows the cursor, stops the game camera from capturing the mouse,
        /// clears the previous status and asks the server for fresh state; on the registry tab it
        /// also requests history right away.
        /// </summary>
        private void Show()
        {
            if (_visible) return;
            _visible = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (GameCamera.instance != null) GameCamera.instance.m_mouseCapture = false;
            _status = string.Empty;
            _tooltipForFrame = string.Empty;
            // Makes the history poll in Update fire on the first frame instead of after 0.75 s.
            _refreshTimer = 999f;
            BountyDiagnostics.Info("UI", "Bounty board UI opened by " + BountyDiagnostics.LocalIdentity() + ".");
            BountyClient.SendHello();
            BountyClient.RequestState();
            if (_tab == 3) BountyClient.RequestHistory(false);
        }

        /// <summary>
        /// Closing resets the confirmation, resize and tooltip state, saves the layout, and
        /// restores the locked hidden cursor and the camera's mouse capture.
        /// </summary>
        private void Hide()
        {
            if (!_visible) return;
            _visible = false;
            _confirmCancelContractId = string.Empty;
            _resizingWindow = false;
            _tooltipForFrame = string.Empty;
            SaveWindowLayout();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            if (GameCamera.instance != null) GameCamera.instance.m_mouseCapture = true;
            BountyDiagnostics.Info("UI", "Bounty board UI closed.");
        }

        /// <summary>
        /// Escape closes the board. While the board is visible, the cursor unlock and camera
        /// release are reapplied every frame, so any code that relocks them in between is
        /// overridden.
        /// </summary>
        private void Update()
        {
            if (_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
            if (!_visible) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (GameCamera.instance != null) GameCamera.instance.m_mouseCapture = false;

            // Unscaled time keeps the poll running even when game time is paused or slowed.
            // History is requested again every 0.75 s until HistoryLoaded turns true, and then
            // polling stops.
            _refreshTimer += Time.unscaledDeltaTime;
            if (_tab == 3 && !BountyClient.HistoryLoaded && _refreshTimer >= 0.75f)
            {
                _refreshTimer = 0f;
                BountyClient.RequestHistory(false);
            }
        }

        /// <summary>
        /// Swaps in the custom skin for this pass only; the finally block restores the caller's
        /// skin even if drawing throws, so other IMGUI code keeps its own look.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible) return;
            GUISkin previousSkin = GUI.skin;
            EnsureBountySkin(previousSkin);
            if (_bountySkin != null) GUI.skin = _bountySkin;
            try
            {
                // Cleared before drawing so that only controls under the mouse in this pass can
                // set the tooltip.
                _tooltipForFrame = string.Empty;
                ClampWindowToScreen();
                // The rect returned by GUI.Window includes any drag applied inside DrawWindow; a
                // pending resize then replaces its size, and the second clamp keeps the result on
                // screen.
                Rect candidateWindowRect = GUI.Window(831472, _windowRect, DrawWindow, L("Tablón de contratos de asesinato", "Bounty Contract Board"));
                if (_requestedWindowSize.x > 0f && _requestedWindowSize.y > 0f)
                {
                    candidateWindowRect.width = _requestedWindowSize.x;
                    candidateWindowRect.height = _requestedWindowSize.y;
                }

                _windowRect = candidateWindowRect;
                ClampWindowToScreen();
                // Drawn after the window so the tooltip box sits over it.
                DrawTooltipOverlay();
            }
            finally
            {
                GUI.skin = previousSkin;
            }
        }

        /// <summary>
        /// Builds the custom skin lazily. Nothing happens while a skin exists for the same source
        /// skin; otherwise old textures and styles are released and everything is rebuilt from a
        /// copy of sourceSkin. Instantiate copies the GUISkin, so the incoming skin itself is never
        /// modified.
        /// </summary>
        private void EnsureBountySkin(GUISkin sourceSkin)
        {
            if (_bountySkin != null && _baseSkin == sourceSkin) return;
            ReleaseThemeResources();
            _baseSkin = sourceSkin;
            _bountySkin = Instantiate(sourceSkin);
            _bountySkin.name = "BHC_WarmWoodSkin";

            // Shared colours: cream text, an amber title for the window, and a muted fallback for
            // the label.
            Color text = new Color(0.97f, 0.91f, 0.80f, 1f);
            Color accent = new Color(1f, 0.72f, 0.28f, 1f);
            Color muted = new Color(0.86f, 0.78f, 0.66f, 1f);

            // Each CreateFilledStyle call allocates four solid textures, for the normal, hover,
            // active and selected (on) states.
            _bountySkin.window = CreateFilledStyle(sourceSkin.window,
                new Color(0.180f, 0.100f, 0.050f, 0.480f), new Color(0.200f, 0.120f, 0.060f, 0.520f),
                new Color(0.160f, 0.080f, 0.040f, 0.580f), new Color(0.180f, 0.100f, 0.050f, 0.480f), accent);
            _bountySkin.window.fontStyle = FontStyle.Bold;
            _bountySkin.window.border = new RectOffset(0, 0, 0, 0);

            _bountySkin.box = CreateFilledStyle(sourceSkin.box,
                new Color(0.100f, 0.055f, 0.025f, 0.080f), new Color(0.150f, 0.080f, 0.035f, 0.160f),
                new Color(0.100f, 0.050f, 0.020f, 0.220f), new Color(0.180f, 0.100f, 0.040f, 0.160f), text);

            // Transparent scroll-view backgrounds let the tab backgrounds show through.
            _bountySkin.scrollView = CreateFilledStyle(sourceSkin.scrollView,
                Color.clear, Color.clear, Color.clear, Color.clear, text);

            _bountySkin.button = CreateFilledStyle(sourceSkin.button,
                new Color(0.130f, 0.070f, 0.030f, 0.280f), new Color(0.250f, 0.130f, 0.040f, 0.460f),
                new Color(0.380f, 0.190f, 0.040f, 0.580f), new Color(0.500f, 0.260f, 0.035f, 0.600f), text);
            // Toggled-on buttons, such as the selected tab and hunter count, get white text over
            // the selected-state fill.
            SetOnStateTextColors(_bountySkin.button, Color.white);

            _bountySkin.toggle = CreateFilledStyle(sourceSkin.toggle,
                new Color(0.200f, 0.115f, 0.060f, 0.980f), new Color(0.290f, 0.160f, 0.075f, 1.000f),
                new Color(0.400f, 0.210f, 0.060f, 1.000f), new Color(0.580f, 0.310f, 0.055f, 1.000f), text);
            SetOnStateTextColors(_bountySkin.toggle, Color.white);

            _bountySkin.textField = CreateFilledStyle(sourceSkin.textField,
                new Color(0.060f, 0.030f, 0.012f, 0.34f), new Color(0.110f, 0.055f, 0.020f, 0.48f),
                new Color(0.160f, 0.075f, 0.020f, 0.58f), new Color(0.160f, 0.075f, 0.020f, 0.58f), text);
            // textArea copies textField and shares its textures instead of creating new ones.
            _bountySkin.textArea = new GUIStyle(_bountySkin.textField);

            // Narrow 7-pixel scrollbar: the track is fully transparent and only the amber thumb
            // shows.
            _bountySkin.verticalScrollbar = CreateFilledStyle(sourceSkin.verticalScrollbar,
                Color.clear, Color.clear, Color.clear, Color.clear, Color.clear);
            _bountySkin.verticalScrollbar.fixedWidth = 7f;
            _bountySkin.verticalScrollbar.margin = new RectOffset(3, 2, 0, 0);
            _bountySkin.verticalScrollbarThumb = CreateFilledStyle(sourceSkin.verticalScrollbarThumb,
                new Color(0.82f, 0.61f, 0.28f, 0.58f), new Color(1f, 0.76f, 0.32f, 0.78f),
                new Color(1f, 0.82f, 0.40f, 0.92f), new Color(0.82f, 0.61f, 0.28f, 0.68f), Color.clear);
            _bountySkin.verticalScrollbarThumb.fixedWidth = 7f;
            _bountySkin.verticalScrollbarThumb.margin = new RectOffset(0, 0, 0, 0);

            _bountySkin.label = new GUIStyle(sourceSkin.label);
            SetAllTextColors(_bountySkin.label, text);
            if (_bountySkin.label.normal.textColor.a <= 0f) _bountySkin.label.normal.textColor = muted;

            // Styles for inventory rows and reward cards clip text, so long item names stay inside
            // their fixed label rects.
            _inventoryTitleStyle = new GUIStyle(_bountySkin.label)
            {
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip
            };
            _inventorySelectedTitleStyle = new GUIStyle(_inventoryTitleStyle) { fontStyle = FontStyle.Bold };
            _inventoryDetailStyle = new GUIStyle(_bountySkin.label)
            {
                alignment = TextAnchor.LowerLeft,
                fontSize = Math.Max(10, _bountySkin.label.fontSize - 1),
                clipping = TextClipping.Clip
            };
            _rewardHeaderStyle = new GUIStyle(_bountySkin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip
            };
            _rewardDetailStyle = new GUIStyle(_bountySkin.label)
            {
                alignment = TextAnchor.LowerLeft,
                clipping = TextClipping.Clip
            };
            // Tooltip style: wrapped text in a padded box, measured by DrawTooltipOverlay with
            // CalcHeight.
            _tooltipStyle = new GUIStyle(_bountySkin.box)
            {
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                padding = new RectOffset(10, 10, 8, 8)
            };
        }

        /// <summary>
        /// Copies source and fills its eight states from four new textures: focused reuses hover,
        /// onHover and onFocused reuse selected, and onActive reuses active. The border is removed
        /// so the small textures stretch evenly, and one text colour is set for every state.
        /// </summary>
        private GUIStyle CreateFilledStyle(GUIStyle source, Color normal, Color hover, Color active, Color selected, Color textColor)
        {
            GUIStyle style = new GUIStyle(source);
            style.normal.background = CreateThemeTexture(normal);
            style.hover.background = CreateThemeTexture(hover);
            style.active.background = CreateThemeTexture(active);
            style.focused.background = style.hover.background;
            style.onNormal.background = CreateThemeTexture(selected);
            style.onHover.background = style.onNormal.background;
            style.onActive.background = style.active.background;
            style.onFocused.background = style.onNormal.background;
            style.border = new RectOffset(0, 0, 0, 0);
            SetAllTextColors(style, textColor);
            return style;
        }

        /// <summary>
        /// Creates a 4x4 texture filled with one colour and records it in _themeTextures. Apply
        /// with makeNoLongerReadable set uploads the pixels and drops the CPU copy; the name
        /// includes the current list count, so names are unique within one skin build.
        /// </summary>
        private Texture2D CreateThemeTexture(Color color)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                name = "BHC_UI_" + _themeTextures.Count,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color[] pixels = new Color[4 * 4];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            _themeTextures.Add(texture);
            return texture;
        }

        /// <summary>
        /// Sets the same text colour on all eight normal and on states.
        /// </summary>
        private static void SetAllTextColors(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// Sets only the four on states and leaves the colours already set on normal, hover, active
        /// and focused.
        /// </summary>
        private static void SetOnStateTextColors(GUIStyle style, Color color)
        {
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// Destroys the skin copy and every tracked texture, then nulls the derived styles;
        /// EnsureBountySkin calls this before rebuilding, and OnDestroy calls it on teardown.
        /// </summary>
        private void ReleaseThemeResources()
        {
            if (_bountySkin != null)
            {
                Destroy(_bountySkin);
                _bountySkin = null;
            }
            foreach (Texture2D texture in _themeTextures)
            {
                if (texture != null) Destroy(texture);
            }
            _themeTextures.Clear();
            _baseSkin = null;
            _inventoryTitleStyle = null;
            _inventorySelectedTitleStyle = null;
            _inventoryDetailStyle = null;
            _rewardHeaderStyle = null;
            _rewardDetailStyle = null;
            _tooltipStyle = null;
        }

        /// <summary>
        /// Destroys the loaded backgrounds and leaves every slot null.
        /// </summary>
        private void ReleaseTabBackgrounds()
        {
            for (int i = 0; i < _tabBackgrounds.Length; i++)
            {
                if (_tabBackgrounds[i] != null) Destroy(_tabBackgrounds[i]);
                _tabBackgrounds[i] = null;
            }
        }

        /// <summary>
        /// Reads each embedded resource from this assembly by name and decodes it into a texture; a
        /// missing or undecodable resource logs a warning and leaves its slot null without stopping
        /// the others.
        /// </summary>
        private void LoadTabBackgrounds()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            for (int i = 0; i < TabBackgroundResourceNames.Length; i++)
            {
                using (Stream stream = assembly.GetManifestResourceStream(TabBackgroundResourceNames[i]))
                {
                    if (stream == null)
                    {
                        BountyDiagnostics.Warning("UI", "Missing tab background resource '" + TabBackgroundResourceNames[i] + "'.");
                        continue;
                    }
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream reports its end with 0.
                    byte[] bytes = new byte[stream.Length];
                    int cursor = 0;
                    while (cursor < bytes.Length)
                    {
                        int read = stream.Read(bytes, cursor, bytes.Length - cursor);
                        if (read == 0) break;
                        cursor += read;
                    }
                    // 2x2 is only a placeholder size; a successful load replaces the size and
                    // pixels with the decoded image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "BHC_TabBackground_" + i,
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    if (!LoadPng(texture, bytes))
                    {
                        Destroy(texture);
                        BountyDiagnostics.Warning("UI", "Could not decode tab background '" + TabBackgroundResourceNames[i] + "'.");
                        continue;
                    }
                    _tabBackgrounds[i] = texture;
                }
            }
        }

        /// <summary>
        /// Calls UnityEngine.ImageConversion.LoadImage(texture, bytes, true) through reflection. If
        /// the type or method cannot be resolved, or the call returns false, the result is false;
        /// the true argument marks the texture non-readable after upload.
        /// </summary>
        private static bool LoadPng(Texture2D texture, byte[] bytes)
        {
            Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            MethodInfo loadImage = imageConversion != null ? imageConversion.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }) : null;
            object result = loadImage != null ? loadImage.Invoke(null, new object[] { texture, bytes, true }) : null;
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Window body callback for GUI.Window, so coordinates here are window-local. Layout order:
        /// background, intro, tab row, active tab, flexible space, optional status, action buttons;
        /// the resize handle and drag strip are handled after the layout.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            Texture2D tabBackground = _tab >= 0 && _tab < _tabBackgrounds.Length ?
                _tabBackgrounds[_tab] : null;
            // The background starts below the 28-pixel title strip with a 4-pixel inset; colour
            // values above 1 brighten the image slightly, and the previous GUI.color is restored
            // so later controls are not tinted.
            if (tabBackground != null)
            {
                Color previousBackgroundColor = GUI.color;
                GUI.color = new Color(1.12f, 1.08f, 1f, 1f);
                GUI.DrawTexture(
                    new Rect(4f, 28f, _windowRect.width - 8f, _windowRect.height - 32f),
                    tabBackground,
                    ScaleMode.StretchToFill,
                    true);
                GUI.color = previousBackgroundColor;
            }

            GUILayout.BeginVertical();
            GUILayout.Space(4);
            // Styles created here are built again on every pass from the current skin's label.
            GUIStyle intro = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };
            GUILayout.Label(
                L("La recompensa queda depositada. El tiempo del contrato solo avanza mientras el objetivo está conectado.",
                "The reward is held in escrow. Contract time only advances while the target is online."),
                intro);
            GUILayout.Space(4);

            GUILayout.BeginHorizontal();
            DrawTabButton(0, L("Publicar", "Publish"));
            DrawTabButton(1, L("Contratos y cobros", "Contracts and claims"));
            DrawTabButton(2, L("Jugadores", "Players"));
            DrawTabButton(3, L("Registro global", "Global registry"));
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            // Any _tab other than 0, 1 or 2 shows the registry tab.
            switch (_tab)
            {
                case 0: DrawCreationTab(); break;
                case 1: DrawContractsTab(); break;
                case 2: DrawPlayerStatsTab(); break;
                default: DrawGlobalRegistryTab(); break;
            }

            // Pushes the status box and buttons to the bottom of the window.
            GUILayout.FlexibleSpace();
            if (!string.IsNullOrEmpty(_status))
            {
                GUIStyle statusStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    fontStyle = FontStyle.Bold
                };
                GUILayout.Box((_statusSuccess ? "✓ " : "⚠ ") + _status, statusStyle, GUILayout.Height(44));
            }
            GUILayout.BeginHorizontal();
            // Refresh requests state, and on the registry tab also requests history with true,
            // unlike the automatic requests, which pass false.
            if (GUILayout.Button(L("Actualizar", "Refresh"), GUILayout.Height(34)))
            {
                BountyClient.RequestState();
                if (_tab == 3) BountyClient.RequestHistory(true);
            }
            if (GUILayout.Button(L("Cerrar", "Close"), GUILayout.Height(34))) Hide();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            DrawResizeHandle();
            // The drag strip covers the title bar except its right 34 pixels, and is skipped while
            // a resize is in progress.
            if (!_resizingWindow)
            {
                GUI.DragWindow(new Rect(0, 0, _windowRect.width - 34, 28));
            }
        }

        /// <summary>
        /// Draws a tab as a toggle-styled button. Only a click on a different tab acts: it clears
        /// the tooltip, arms the history poll, and requests history at once when the registry tab
        /// is chosen. Clicking the current tab again returns false and is ignored.
        /// </summary>
        private void DrawTabButton(int tab, string label)
        {
            bool selected = GUILayout.Toggle(_tab == tab, label, GUI.skin.button, GUILayout.Height(32));
            if (selected && _tab != tab)
            {
                _tab = tab;
                _tooltipForFrame = string.Empty;
                _refreshTimer = 999f;
                if (tab == 3) BountyClient.RequestHistory(false);
                BountyDiagnostics.Detailed("UI", "Switched bounty board tab=" + tab + ".");
            }
        }

        /// <summary>
        /// Publish tab: target list, inventory reward picker, amount, bond preview, hunter count,
        /// duration and publish button, all inside one scroll view sized by GetMainContentHeight.
        /// </summary>
        private void DrawCreationTab()
        {
            _creationPageScroll = GUILayout.BeginScrollView(_creationPageScroll, GUILayout.Height(GetMainContentHeight()));
            long localId = BountyClient.LocalPlayerId;
            // Only other connected players are offered, sorted by name, so the local player can
            // never target themselves here.
            BountyPlayerInfo[] targets = BountyClient.OnlinePlayers
                .Where(player => player.Connected && player.PlayerId != localId)
                .OrderBy(player => player.Name)
                .ToArray();
            // A selected target who has disconnected or left the list is dropped, which disables
            // publishing until a new target is chosen.
            if (_selectedTargetId != 0 && !targets.Any(target => target.PlayerId == _selectedTargetId)) _selectedTargetId = 0;

            // Picker height and target column width follow the window: a 920x760 window gives
            // 760*0.27 = 205.2 px of height and 920*0.36 = 331.2 px of width, each clamped to its
            // range.
            float pickerHeight = Mathf.Clamp(_windowRect.height * 0.27f, 150f, 245f);
            float targetColumnWidth = Mathf.Clamp(_windowRect.width * 0.36f, 245f, 350f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(targetColumnWidth));
            GUILayout.Label(L("1. Jugador objetivo:", "1. Target player:"));
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUI.skin.box, GUILayout.Height(pickerHeight));
            if (targets.Length == 0) GUILayout.Label(L("No hay otros jugadores disponibles.", "No other players are available."));
            foreach (BountyPlayerInfo target in targets)
            {
                string prefix = _selectedTargetId == target.PlayerId ? "▶ " : string.Empty;
                if (GUILayout.Button(prefix + target.Name, GUILayout.Height(29)))
                {
                    _selectedTargetId = target.PlayerId;
                    BountyDiagnostics.Info("UI", "Selected bounty target " + target.Name + "#" + target.PlayerId + ".");
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.Space(10);
            GUILayout.BeginVertical();
            GUILayout.Label(L("2. Objeto de recompensa de tu inventario:", "2. Reward item from your inventory:"));
            DrawInventoryRewardSelector(pickerHeight);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Cantidad a depositar:", "Amount to deposit:"), GUILayout.Width(170));
            // The amount field accepts at most 9 characters, which keeps any parsed value within
            // int range.
            _rewardAmountText = GUILayout.TextField(_rewardAmountText, 9, GUILayout.Width(110));
            if (_selectedRewardItem != null)
            {
                int available = BountyItemCodec.CountEligibleMatching(Player.m_localPlayer, _selectedRewardItem);
                GUILayout.Label(L("Disponibles iguales: ", "Matching available: ") + available);
            }
            GUILayout.EndHorizontal();

            if (_selectedRewardItem != null)
            {
                // Preview amount: unparsable text shows 1, and zero or negative values also show
                // 1; the real amount is validated again in TryPublishSelectedContract.
                int amount = int.TryParse(_rewardAmountText, out int parsedPreview) ? Math.Max(1, parsedPreview) : 1;
                DrawRewardCard(L("Recompensa seleccionada", "Selected reward"),
                    BountyItemCodec.FromItemData(_selectedRewardItem, amount));
            }

            // The bond preview uses the configured cancellation bond with negatives clamped to 0;
            // available coins are counted from the local inventory and read 0 before the player
            // exists.
            int previewBond = Math.Max(0, BountyHuntercontractPlugin.CancellationBondCoins.Value);
            int availableCoins = Player.m_localPlayer == null ? 0 : BountyItemCodec.CountCoins(Player.m_localPlayer.GetInventory());
            DrawBondCard(
                L("Fianza obligatoria", "Required bond"),
                previewBond,
                L("Disponibles: ", "Available: ") + availableCoins);

            GUIStyle bondHelp = new GUIStyle(GUI.skin.box)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(9, 9, 7, 7)
            };
            string bondText = L(
                "La fianza se devuelve cuando el contrato termina normalmente. Solo se pierde si cancelas después de que un cazador lo haya aceptado.",
                "The bond is returned when the contract ends normally. It is only lost if you cancel after a hunter has accepted.");
            // The bond explanation box is sized to its wrapped text at the window's inner width
            // (at least 240 px) and is never shorter than 42 px.
            float bondHelpHeight = Mathf.Max(
                42f,
                bondHelp.CalcHeight(new GUIContent(bondText), Mathf.Max(240f, _windowRect.width - 46f)));
            GUILayout.Box(bondText, bondHelp, GUILayout.Height(bondHelpHeight), GUILayout.ExpandWidth(true));

            GUILayout.BeginHorizontal();
            GUILayout.Label(L("3. Máximo de cazadores:", "3. Maximum hunters:"), GUILayout.Width(170));
            // Five toggle buttons make the hunter counts 1 to 5 mutually exclusive; clicking the
            // active one leaves the value unchanged because only a true result is stored.
            for (int hunters = 1; hunters <= 5; hunters++)
            {
                if (GUILayout.Toggle(_maximumHunters == hunters, hunters.ToString(), GUI.skin.button, GUILayout.Width(58)))
                    _maximumHunters = hunters;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            GUILayout.Label(L("4. Duración del contrato:", "4. Contract duration:"));
            GUILayout.BeginHorizontal();
            DrawDurationPreset(30, "30m");
            DrawDurationPreset(60, "1h");
            DrawDurationPreset(180, "3h");
            DrawDurationPreset(360, "6h");
            DrawDurationPreset(720, "12h");
            DrawDurationPreset(1440, L("1 día", "1 day"));
            DrawDurationPreset(4320, L("3 días", "3 days"));
            DrawDurationPreset(10080, L("7 días", "7 days"));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Duración personalizada (minutos):", "Custom duration (minutes):"), GUILayout.Width(225));
            // The duration field takes up to 7 characters; its value is checked only by
            // ValidateDuration at publish time.
            _durationMinutesText = GUILayout.TextField(_durationMinutesText, 7, GUILayout.Width(110));
            if (BountyHuntercontractPlugin.AllowPermanentContracts.Value == BountyHuntercontractPlugin.Toggle.On)
                GUILayout.Label(L("0 = permanente", "0 = permanent"));
            GUILayout.EndHorizontal();
            // In test mode the box reports the configured seconds (at least 1) instead of the
            // chosen minutes.
            if (BountyHuntercontractPlugin.EnableFiveSecondTestContracts.Value == BountyHuntercontractPlugin.Toggle.On)
            {
                int testSeconds = Math.Max(1, BountyHuntercontractPlugin.TestContractDurationSeconds.Value);
                GUILayout.Box(L("MODO DE PRUEBA ACTIVO: los contratos no permanentes durarán ", "TEST MODE ACTIVE: non-permanent contracts will last ") +
                    testSeconds + L(" segundos reales mientras el objetivo esté conectado.", " real seconds while the target is online."));
            }
            GUILayout.Space(8);
            // Both Active and Completed contracts created by the local player count against the
            // per-creator limit (at least 1), matching the hint text.
            int ownCreatedContracts = BountyClient.Contracts.Count(contract => contract.CreatorPlayerId == localId && (contract.Status == BountyStatus.Active || contract.Status == BountyStatus.Completed));
            int maximumOwnContracts = Math.Max(1, BountyHuntercontractPlugin.MaximumOpenContractsPerCreator.Value);
            GUILayout.Label(L("Tus contratos abiertos: ", "Your open contracts: ") + ownCreatedContracts + "/" + maximumOwnContracts +
                L(" (los finalizados pendientes de cobro también ocupan un cupo)", " (completed contracts awaiting claims also use a slot)"));
            GUILayout.Space(10);
            // Publishing is enabled only with a target, a reward that still passes CanUseAsReward,
            // and a free contract slot; GUI.enabled is global, so it is set back to true right
            // after the button.
            bool rewardValid = _selectedRewardItem != null && Player.m_localPlayer != null &&
                BountyItemCodec.CanUseAsReward(Player.m_localPlayer, _selectedRewardItem, out _);
            GUI.enabled = _selectedTargetId != 0 && rewardValid && ownCreatedContracts < maximumOwnContracts;
            if (GUILayout.Button(L("Depositar recompensa + fianza y publicar", "Deposit reward + bond and publish"), GUILayout.Height(43)))
            {
                TryPublishSelectedContract();
            }
            GUI.enabled = true;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Lists reward candidates from the local inventory; without a local player it shows only a
        /// placeholder box of the same height.
        /// </summary>
        private void DrawInventoryRewardSelector(float selectorHeight)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                GUILayout.Box(L("El jugador local todavía no está disponible.", "The local player is not available yet."), GUILayout.Height(selectorHeight));
                return;
            }

            // Items need a drop prefab and a positive stack. Allowed items sort first, then by
            // localized name, then by highest quality; disallowed items stay listed but disabled,
            // with their restriction reason in the tooltip.
            List<ItemDrop.ItemData> rewardCandidates = player.GetInventory().GetAllItems()
                .Where(item => item != null && item.m_dropPrefab != null && item.m_stack > 0)
                .OrderBy(item => BountyItemCodec.CanUseAsReward(player, item, out _) ? 0 : 1)
                .ThenBy(item => BountyItemCodec.GetLocalizedItemName(item))
                .ThenByDescending(item => item.m_quality)
                .ToList();
            // Clears the selection once the item is no longer found in the candidate list or stops
            // being allowed.
            if (_selectedRewardItem != null && (!rewardCandidates.Contains(_selectedRewardItem) ||
                !BountyItemCodec.CanUseAsReward(player, _selectedRewardItem, out _)))
            {
                _selectedRewardItem = null;
            }

            _rewardScroll = GUILayout.BeginScrollView(_rewardScroll, GUI.skin.box, GUILayout.Height(selectorHeight));
            if (rewardCandidates.Count == 0) GUILayout.Label(L("No tienes objetos para depositar.", "You have no items to deposit."));
            foreach (ItemDrop.ItemData itemData in rewardCandidates)
            {
                bool itemAllowed = BountyItemCodec.CanUseAsReward(player, itemData, out string restrictionReason);
                DrawInventoryItemButton(itemData, _selectedRewardItem == itemData, itemAllowed, restrictionReason);
                GUILayout.Space(2);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Presets only rewrite the duration text; validation still happens at publish time.
        /// </summary>
        private void DrawDurationPreset(int minutes, string label)
        {
            if (GUILayout.Button(label, GUILayout.Height(28))) _durationMinutesText = minutes.ToString();
        }

        /// <summary>
        /// Client-side checks run in order and stop at the first failure with a failed status:
        /// local player and selection, CanUseAsReward (a disallowed item is also deselected),
        /// positive integer amount, amount within matching items, amount within
        /// MaximumRewardItemAmount (at least 1), parsable duration, then ValidateDuration. Only
        /// then is a create request sent, and its outcome arrives later.
        /// </summary>
        private void TryPublishSelectedContract()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _selectedRewardItem == null)
            {
                SetStatus(L("Selecciona un objeto de recompensa.", "Select a reward item."), false);
                return;
            }
            if (!BountyItemCodec.CanUseAsReward(player, _selectedRewardItem, out string restrictionReason))
            {
                _selectedRewardItem = null;
                SetStatus(restrictionReason, false);
                return;
            }
            if (!int.TryParse(_rewardAmountText, out int amount) || amount <= 0)
            {
                SetStatus(L("Debes escribir una cantidad válida para la recompensa.", "Enter a valid reward amount."), false);
                return;
            }
            int availableAmount = BountyItemCodec.CountEligibleMatching(player, _selectedRewardItem);
            if (amount > availableAmount)
            {
                SetStatus(L("Solo tienes ", "You only have ") + availableAmount +
                    L(" unidades exactamente iguales a la seleccionada.", " matching units of the selected item."), false);
                return;
            }
            if (amount > Math.Max(1, BountyHuntercontractPlugin.MaximumRewardItemAmount.Value))
            {
                SetStatus(L("La cantidad supera el máximo configurado por el servidor.", "The amount exceeds the server-configured maximum."), false);
                return;
            }
            if (!int.TryParse(_durationMinutesText, out int durationMinutes))
            {
                SetStatus(L("Debes escribir una duración válida.", "Enter a valid duration."), false);
                return;
            }
            if (!ValidateDuration(durationMinutes, out string durationError))
            {
                SetStatus(durationError, false);
                return;
            }

            BountyRewardItem reward = BountyItemCodec.FromItemData(_selectedRewardItem, amount);
            // The bond is shown only in the status and log; RequestCreate is not given the bond
            // amount.
            int bondCoins = Math.Max(0, BountyHuntercontractPlugin.CancellationBondCoins.Value);
            SetStatus(L("Comprobando y depositando ", "Checking and depositing ") + BountyItemCodec.Describe(reward, true) +
                L(" + fianza de ", " + bond of ") + bondCoins + " Coins...", true);
            BountyDiagnostics.Info("UI", "Publish button pressed target=" + _selectedTargetId +
                " reward='" + BountyItemCodec.Describe(reward, false) + "' maxHunters=" + _maximumHunters +
                " durationMinutes=" + durationMinutes + " bondCoins=" + bondCoins + ".");
            BountyClient.RequestCreate(_selectedTargetId, reward, _maximumHunters, durationMinutes);
        }

        /// <summary>
        /// 0 is accepted only while permanent contracts are enabled; otherwise it fails against the
        /// minimum, which is at least 1. A configured maximum below the minimum is raised to it, so
        /// a minimum of 30 and a maximum of 10 give the range 30 to 30.
        /// </summary>
        private static bool ValidateDuration(int durationMinutes, out string error)
        {
            error = string.Empty;
            if (durationMinutes == 0 &&
                BountyHuntercontractPlugin.AllowPermanentContracts.Value == BountyHuntercontractPlugin.Toggle.On) return true;
            int minimum = Math.Max(1, BountyHuntercontractPlugin.MinimumContractDurationMinutes.Value);
            int maximum = Math.Max(minimum, BountyHuntercontractPlugin.MaximumContractDurationMinutes.Value);
            if (durationMinutes < minimum || durationMinutes > maximum)
            {
                error = L("La duración debe estar entre ", "Duration must be between ") + minimum +
                    L(" y ", " and ") + maximum + L(" minutos.", " minutes.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows Active and Completed contracts, completed ones first so pending rewards stay
        /// visible, and each group newest first by CreatedUtcTicks.
        /// </summary>
        private void DrawContractsTab()
        {
            long localId = BountyClient.LocalPlayerId;
            BountyContract[] visibleContracts = BountyClient.Contracts
                .Where(contract => contract.Status == BountyStatus.Active || contract.Status == BountyStatus.Completed)
                .OrderBy(contract => contract.Status == BountyStatus.Completed ? 0 : 1)
                .ThenByDescending(contract => contract.CreatedUtcTicks)
                .ToArray();
            _contractScroll = GUILayout.BeginScrollView(_contractScroll, GUILayout.Height(GetMainContentHeight()));
            if (visibleContracts.Length == 0)
            {
                GUILayout.Box(L("No existen contratos activos ni recompensas pendientes de cobro.",
                    "There are no active contracts or pending rewards."), GUILayout.Height(55));
            }
            foreach (BountyContract contract in visibleContracts)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label((contract.Status == BountyStatus.Completed ? L("CONTRATO FINALIZADO: ", "COMPLETED CONTRACT: ") : L("OBJETIVO: ", "TARGET: ")) + contract.TargetName);
                DrawRewardCard(
                    contract.Status == BountyStatus.Completed
                        ? L("Recompensa pendiente / cobrada", "Pending / claimed reward")
                        : L("Recompensa del contrato", "Contract reward"),
                    contract.Reward,
                    contract.RewardClaimed ? L("Cobrada", "Claimed") : L("Depositada", "Deposited"));
                GUILayout.Label(L("Creador: ", "Creator: ") + contract.CreatorName);
                DrawBondCard(
                    L("Fianza", "Bond"),
                    contract.BondCoins,
                    contract.BondClaimed ? L("Recuperada", "Returned") : L("Depositada", "Deposited"));
                GUILayout.Label(L("Cazadores: ", "Hunters: ") + contract.ActiveHunterCount + L(" activos, ", " active, ") +
                    contract.EliminatedHunterCount + L(" eliminados, ", " eliminated, ") + contract.Hunters.Count + "/" +
                    contract.MaximumHunters + L(" cupos usados", " slots used"));
                // Timed active contracts show a countdown and a progress bar; a DurationMinutes of
                // 0 or less is treated as permanent.
                if (contract.Status == BountyStatus.Active && contract.DurationMinutes > 0)
                {
                    TimeSpan remaining = GetDisplayedRemaining(contract);
                    GUILayout.Label(L("Tiempo activo restante: ", "Active time remaining: ") + FormatRemaining(remaining));
                    DrawDurationProgress(contract, remaining);
                    // In test mode, a contract with no hunters yet shows the waiting note instead
                    // of the running or paused line.
                    if (IsFiveSecondTestContract(contract) && contract.Hunters.Count == 0)
                    {
                        GUILayout.Label(L("MODO PRUEBA: el contador comenzará cuando el primer cazador acepte.",
                            "TEST MODE: the timer will start when the first hunter accepts."));
                    }
                    else
                    {
                        GUILayout.Label(contract.DurationTimerRunning
                            ? L("El contador está avanzando porque el objetivo está conectado.", "The timer is running because the target is online.")
                            : L("PAUSADO: el objetivo está desconectado.", "PAUSED: the target is offline."));
                    }
                }
                else if (contract.Status == BountyStatus.Active)
                    GUILayout.Label(L("Duración: permanente", "Duration: permanent"));

                // Hunters are split by Eliminated for the two name lists.
                BountyHunterInfo[] activeHunters = contract.Hunters.Where(item => !item.Eliminated).ToArray();
                BountyHunterInfo[] eliminatedHunters = contract.Hunters.Where(item => item.Eliminated).ToArray();
                if (activeHunters.Length != 0)
                    GUILayout.Label(L("Cazadores activos: ", "Active hunters: ") + string.Join(", ", activeHunters.Select(item => item.Name).ToArray()));
                if (eliminatedHunters.Length != 0)
                    GUILayout.Label(L("Eliminados por el objetivo: ", "Eliminated by the target: ") + string.Join(", ", eliminatedHunters.Select(item => item.Name).ToArray()));

                // Role flags for the local player decide which panel is shown. The chain checks
                // completed status first, then target, active hunter, eliminated hunter and
                // creator, and finally whether a free slot allows accepting.
                bool own = contract.CreatorPlayerId == localId;
                bool isTarget = contract.TargetPlayerId == localId;
                bool isHunter = contract.HasHunter(localId);
                bool isOpenHunter = contract.HasActiveHunter(localId);

                if (contract.Status == BountyStatus.Completed)
                {
                    GUILayout.Box(OutcomeText(contract.Outcome) + L(" | Ganador: ", " | Winner: ") + contract.WinnerName);
                    if (!contract.RewardClaimed)
                    {
                        // Only the winner gets a claim button; everyone else sees who the reward
                        // is reserved for.
                        if (contract.WinnerPlayerId == localId)
                        {
                            GUILayout.Box(L("La recompensa está reservada para ti. Cóbrala aquí en el tablón.", "The reward is reserved for you. Claim it here at the board."));
                            if (GUILayout.Button(L("COBRAR RECOMPENSA", "CLAIM REWARD"), GUILayout.Height(42)))
                            {
                                SetStatus(L("Solicitando el cobro de la recompensa...", "Requesting reward claim..."), true);
                                BountyDiagnostics.Info("UI", "Claim button pressed contract=" + contract.ContractId + ".");
                                BountyClient.RequestClaim(contract.ContractId);
                            }
                        }
                        else
                        {
                            GUILayout.Box(L("La recompensa está reservada para ", "The reward is reserved for ") + contract.WinnerName + ".");
                        }
                    }
                    else
                    {
                        GUILayout.Box(L("La recompensa principal ya fue cobrada.", "The main reward has already been claimed."));
                    }

                    // The bond section appears only for positive bonds, and only the creator can
                    // claim an unclaimed bond.
                    if (contract.BondCoins > 0)
                    {
                        if (!contract.BondClaimed && own)
                        {
                            GUILayout.Box(L("El contrato terminó normalmente. Puedes recuperar tu fianza.", "The contract ended normally. You can recover your bond."));
                            if (GUILayout.Button(L("RECUPERAR FIANZA", "RECOVER BOND") + ": " + contract.BondCoins + " COINS", GUILayout.Height(38)))
                            {
                                SetStatus(L("Solicitando la devolución de la fianza...", "Requesting bond return..."), true);
                                BountyDiagnostics.Info("UI", "Bond claim button pressed contract=" + contract.ContractId + ".");
                                BountyClient.RequestClaimBond(contract.ContractId);
                            }
                        }
                        else if (!contract.BondClaimed)
                        {
                            GUILayout.Box(L("La fianza de ", "The ") + contract.BondCoins + L(" Coins está reservada para el creador ", " Coins bond is reserved for the creator ") + contract.CreatorName + ".");
                        }
                        else
                        {
                            GUILayout.Box(L("La fianza ya fue recuperada por el creador.", "The creator has already recovered the bond."));
                        }
                    }
                }
                else if (isTarget)
                {
                    // With no active hunters, the target sees either that all slots are used up or
                    // how many remain: a maximum of 3 with 1 accepted gives 2 slots.
                    if (contract.ActiveHunterCount == 0)
                    {
                        GUILayout.Box(contract.Hunters.Count >= contract.MaximumHunters
                            ? L("Has eliminado a todos los cazadores; el servidor está finalizando el contrato.", "You eliminated every hunter; the server is completing the contract.")
                            : L("Eres el objetivo. Aún quedan ", "You are the target. There are still ") + (contract.MaximumHunters - contract.Hunters.Count) + L(" cupos disponibles.", " available slots."));
                    }
                    else
                    {
                        GUILayout.Box(L("¡ERES EL OBJETIVO! El PvP está forzado. Si eliminas a todos los cazadores disponibles, podrás cobrar la recompensa.",
                            "YOU ARE THE TARGET! PvP is forced. If you eliminate every available hunter, you can claim the reward."));
                    }
                }
                else if (isOpenHunter)
                {
                    GUILayout.Box(L("Contrato activo: puedes rastrear y atacar al objetivo.", "Active contract: you can track and attack the target."));
                    if (GUILayout.Button(L("Abandonar contrato", "Leave contract")))
                    {
                        SetStatus(L("Enviando solicitud para abandonar el contrato...", "Sending request to leave the contract..."), true);
                        BountyClient.RequestLeave(contract.ContractId);
                    }
                }
                else if (isHunter)
                {
                    GUILayout.Box(L("El objetivo te eliminó. Quedaste fuera de este contrato y no puedes volver a aceptarlo.", "The target eliminated you. You are out of this contract and cannot accept it again."));
                }
                else if (own)
                {
                    GUILayout.Box(L("Publicaste este contrato.", "You published this contract."));
                    bool hasAcceptedHunters = contract.Hunters.Count > 0;
                    string cancellationLabel = hasAcceptedHunters
                        ? L("Cancelar: recuperar recompensa y perder fianza", "Cancel: recover reward and lose bond")
                        : L("Cancelar y recuperar recompensa + fianza", "Cancel and recover reward + bond");
                    // Cancelling takes two clicks: the first stores the ContractId, and the second
                    // sends RequestCancel and clears it, while Back clears it without sending.
                    // Only one contract can await confirmation at a time.
                    if (_confirmCancelContractId == contract.ContractId)
                    {
                        // The text depends on whether any hunter has accepted; if so, the bond is
                        // described as shared among Hunters.Count hunters, eliminated ones
                        // included.
                        GUILayout.Box(hasAcceptedHunters
                            ? L("CONFIRMACIÓN: la recompensa volverá intacta, pero la fianza de ",
                                "CONFIRMATION: the reward will be returned intact, but the ") + contract.BondCoins +
                              L(" Coins se repartirá entre ", " Coins bond will be shared among ") + contract.Hunters.Count +
                              L(" cazador(es) aceptados.", " accepted hunter(s).")
                            : L("CONFIRMACIÓN: recuperarás la recompensa y la fianza completas.",
                                "CONFIRMATION: you will recover the full reward and bond."));
                        GUILayout.BeginHorizontal();
                        if (GUILayout.Button(L("CONFIRMAR CANCELACIÓN", "CONFIRM CANCELLATION"), GUILayout.Height(34)))
                        {
                            _confirmCancelContractId = string.Empty;
                            SetStatus(L("Enviando solicitud de cancelación...", "Sending cancellation request..."), true);
                            BountyClient.RequestCancel(contract.ContractId);
                        }
                        if (GUILayout.Button(L("Volver", "Back"), GUILayout.Height(34))) _confirmCancelContractId = string.Empty;
                        GUILayout.EndHorizontal();
                    }
                    else if (GUILayout.Button(cancellationLabel, GUILayout.Height(34))) _confirmCancelContractId = contract.ContractId;
                }
                else if ((BountyHuntercontractPlugin.TargetCanWinReward.Value == BountyHuntercontractPlugin.Toggle.On ? contract.Hunters.Count : contract.ActiveHunterCount) < contract.MaximumHunters)
                {
                    // Slot check for other players: with TargetCanWinReward on, every hunter who
                    // ever joined uses a slot; with it off, only active hunters count, so an
                    // eliminated hunter's slot opens again. For example, with a maximum of 2 and
                    // two hunters, one of them eliminated, the setting on shows the slots as full
                    // and the setting off allows accepting.
                    if (GUILayout.Button(L("Aceptar contrato", "Accept contract"), GUILayout.Height(34)))
                    {
                        SetStatus(L("Enviando aceptación al servidor...", "Sending acceptance to the server..."), true);
                        BountyClient.RequestAccept(contract.ContractId);
                    }
                }
                else
                {
                    GUILayout.Box(L("Cupos completos.", "All slots are filled."));
                }
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Players tab: a case-insensitive substring filter on LastKnownName, then ordering by
        /// total victories, then hunters eliminated, then name; the local player's row is marked.
        /// </summary>
        private void DrawPlayerStatsTab()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Buscar jugador:", "Search player:"), GUILayout.Width(110));
            _statsSearch = GUILayout.TextField(_statsSearch, GUILayout.Width(260));
            GUILayout.Label(L("El registro se guarda por mundo y por ID de personaje.", "The registry is saved per world and character ID."));
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            IEnumerable<BountyPlayerStats> stats = BountyClient.PlayerStatistics;
            if (!string.IsNullOrWhiteSpace(_statsSearch))
            {
                stats = stats.Where(item => item.LastKnownName.IndexOf(_statsSearch, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            BountyPlayerStats[] orderedStats = stats
                .OrderByDescending(item => item.TotalVictories)
                .ThenByDescending(item => item.HuntersEliminated)
                .ThenBy(item => item.LastKnownName)
                .ToArray();
            _statsScroll = GUILayout.BeginScrollView(_statsScroll, GUILayout.Height(GetMainContentHeight()));
            if (orderedStats.Length == 0) GUILayout.Box(L("Todavía no hay estadísticas registradas.", "No statistics have been recorded yet."));
            foreach (BountyPlayerStats item in orderedStats)
            {
                bool local = item.PlayerId == BountyClient.LocalPlayerId;
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label((local ? "▶ " : string.Empty) + item.LastKnownName);
                GUILayout.Label(L("Contratos creados: ", "Contracts created: ") + item.ContractsCreated +
                    L(" | Contratos aceptados: ", " | Contracts accepted: ") + item.ContractsAccepted +
                    L(" | Veces que fue objetivo: ", " | Times targeted: ") + item.TimesTargeted);
                GUILayout.Label(L("Victorias como cazador: ", "Hunter victories: ") + item.HunterVictories +
                    L(" | Muertes como cazador: ", " | Hunter deaths: ") + item.HunterDeaths);
                GUILayout.Label(L("Supervivencias como objetivo: ", "Target survivals: ") + item.TargetVictories +
                    L(" | Muertes como objetivo: ", " | Target deaths: ") + item.TargetDeaths +
                    L(" | Cazadores eliminados: ", " | Hunters eliminated: ") + item.HuntersEliminated);
                GUILayout.Label(L("Recompensas cobradas: ", "Rewards claimed: ") + item.RewardsClaimed +
                    L(" | Victorias totales: ", " | Total victories: ") + item.TotalVictories);
                GUILayout.EndVertical();
                GUILayout.Space(5);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Global counters come from GlobalStatistics, while the active and pending counts are
        /// computed from the contract list the client currently holds.
        /// </summary>
        private void DrawGlobalRegistryTab()
        {
            BountyGlobalStats global = BountyClient.GlobalStatistics;
            int activeCount = BountyClient.Contracts.Count(contract => contract.Status == BountyStatus.Active);
            int pendingCount = BountyClient.Contracts.Count(contract => contract.Status == BountyStatus.Completed);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("RESUMEN GLOBAL DEL MUNDO", "GLOBAL WORLD SUMMARY"));
            GUILayout.Label(L("Contratos totales creados: ", "Total contracts created: ") + global.TotalContractsCreated +
                L(" | Activos: ", " | Active: ") + activeCount + L(" | Pendientes de cobro: ", " | Pending claims: ") + pendingCount);
            GUILayout.Label(L("Finalizados con ganador: ", "Completed with a winner: ") + global.TotalContractsCompleted +
                L(" | Cancelados: ", " | Cancelled: ") + global.TotalContractsCancelled +
                L(" | Expiraciones totales: ", " | Total expirations: ") + global.TotalContractsExpired);
            GUILayout.Label(L("Victorias de cazadores: ", "Hunter victories: ") + global.HunterVictories +
                L(" | Victorias de objetivos: ", " | Target victories: ") + global.TargetVictories +
                L(" | Cazadores eliminados: ", " | Hunters eliminated: ") + global.HuntersEliminated);
            GUILayout.Label(L("Recompensas cobradas: ", "Rewards claimed: ") + global.RewardsClaimed);
            GUILayout.EndVertical();
            GUILayout.Space(8);

            GUILayout.Label(L("HISTORIAL RECIENTE", "RECENT HISTORY"));
            List<BountyHistoryEntry> history = BountyClient.History;
            // History list height is the main content height minus 145 for the summary, never
            // below 220; a 760 px window without a status gives 584 - 145 = 439.
            _historyScroll = GUILayout.BeginScrollView(_historyScroll, GUILayout.Height(Mathf.Max(220f, GetMainContentHeight() - 145f)));
            // Until HistoryLoaded is true the box says history is loading; the entries loop still
            // runs over whatever list History returns.
            if (!BountyClient.HistoryLoaded) GUILayout.Box(L("Cargando el historial desde el servidor...", "Loading history from the server..."));
            else if (history.Count == 0) GUILayout.Box(L("Todavía no hay contratos finalizados en el registro.", "There are no completed contracts in the registry yet."));
            foreach (BountyHistoryEntry entry in history)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(FormatDate(entry.FinishedUtcTicks) + " | " + OutcomeText(entry.Outcome));
                GUILayout.Label(L("Publicado por ", "Published by ") + entry.CreatorName + L(" contra ", " against ") + entry.TargetName);
                // A WinnerPlayerId of 0 means no winner.
                GUILayout.Label(L("Ganador: ", "Winner: ") + (entry.WinnerPlayerId == 0 ? L("Ninguno", "None") : entry.WinnerName));
                DrawRewardCard(L("Recompensa", "Reward"), entry.Reward);
                DrawBondCard(L("Fianza", "Bond"), entry.BondCoins);
                GUILayout.Label(L("Cazadores aceptados: ", "Hunters accepted: ") + entry.AcceptedHunters + "/" + entry.MaximumHunters +
                    L(" | Eliminados: ", " | Eliminated: ") + entry.EliminatedHunters + L(" | Duración elegida: ", " | Selected duration: ") +
                    FormatDuration(entry.DurationMinutes));
                GUILayout.EndVertical();
                GUILayout.Space(5);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws one inventory row by hand in a rect reserved from the layout, placing the
        /// full-width button, icon and two labels at fixed offsets inside it. The button is
        /// disabled for disallowed items, and the click check tests allowed again; GUI.enabled is
        /// restored to its earlier value rather than to true, so an outer disabled state is kept.
        /// </summary>
        private static void DrawInventoryItemButton(ItemDrop.ItemData item, bool selected, bool allowed, string restrictionReason)
        {
            Rect itemRect = GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.button, GUILayout.Height(52), GUILayout.ExpandWidth(true));
            string tooltip = BountyItemCodec.BuildItemTooltip(item);
            // A restriction reason is placed above the item tooltip, separated by a blank line.
            if (!allowed && !string.IsNullOrWhiteSpace(restrictionReason)) tooltip = restrictionReason + "\n\n" + tooltip;
            RegisterTooltip(itemRect, tooltip);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && allowed;
            bool clicked = GUI.Button(itemRect, GUIContent.none, GUI.skin.button);
            GUI.enabled = wasEnabled;
            if (clicked && allowed)
            {
                // This static helper writes the selection through _instance; selecting an item
                // sets the amount field to its whole stack (at least 1).
                _instance._selectedRewardItem = item;
                _instance._rewardAmountText = Math.Max(1, item.m_stack).ToString();
                BountyDiagnostics.Info("UI", "Selected reward item prefab=" + Utils.GetPrefabName(item.m_dropPrefab) +
                    " stack=" + item.m_stack + " quality=" + item.m_quality + ".");
            }

            Rect iconRect = new Rect(itemRect.x + 7, itemRect.y + 6, 40, 40);
            DrawSprite(BountyItemCodec.GetItemIcon(item), iconRect);
            GUIStyle titleStyle = selected ?
                (_instance?._inventorySelectedTitleStyle ?? GUI.skin.label) :
                (_instance?._inventoryTitleStyle ?? GUI.skin.label);
            GUIStyle detailStyle = _instance?._inventoryDetailStyle ?? GUI.skin.label;
            string itemName = BountyItemCodec.GetLocalizedItemName(item);
            string marker = selected ? "▶ " : string.Empty;
            string restrictionSuffix = string.Empty;
            // Disallowed rows are tagged EQUIPPED when IsEquipped says so, and PROHIBITED
            // otherwise.
            if (!allowed)
            {
                restrictionSuffix = BountyItemCodec.IsEquipped(Player.m_localPlayer, item) ?
                    L(" [EQUIPADO]", " [EQUIPPED]") :
                    L(" [PROHIBIDO]", " [PROHIBITED]");
            }
            GUI.Label(new Rect(itemRect.x + 53, itemRect.y + 4, itemRect.width - 60, 23), marker + itemName + restrictionSuffix, titleStyle);
            string detail = L("Cantidad: ", "Amount: ") + item.m_stack;
            // Quality is shown only when it is above 1.
            if (item.m_quality > 1) detail += L("  |  Calidad: ", "  |  Quality: ") + item.m_quality;
            GUI.Label(new Rect(itemRect.x + 53, itemRect.y + 25, itemRect.width - 60, 21), detail, detailStyle);
        }

        /// <summary>
        /// Draws a 60-pixel card with icon, header and detail line; a null reward draws nothing and
        /// reserves no layout space. Optional extra text, such as Claimed or Deposited, is appended
        /// after a separator.
        /// </summary>
        private static void DrawRewardCard(string label, BountyRewardItem reward, string extra = null)
        {
            if (reward == null) return;
            Rect rect = GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.box, GUILayout.Height(60), GUILayout.ExpandWidth(true));
            GUI.Box(rect, GUIContent.none);
            RegisterTooltip(rect, BountyItemCodec.BuildRewardTooltip(reward));
            Rect iconRect = new Rect(rect.x + 8, rect.y + 8, 44, 44);
            DrawSprite(BountyItemCodec.GetRewardIcon(reward), iconRect);
            GUIStyle headerStyle = _instance?._rewardHeaderStyle ?? GUI.skin.label;
            GUIStyle detailStyle = _instance?._rewardDetailStyle ?? GUI.skin.label;
            GUI.Label(new Rect(rect.x + 60, rect.y + 5, rect.width - 68, 24), label, headerStyle);
            string detail = BountyItemCodec.GetLocalizedRewardName(reward) + "  x" + reward.Stack;
            if (reward.Quality > 1) detail += L("  |  Calidad ", "  |  Quality ") + reward.Quality;
            if (!string.IsNullOrWhiteSpace(extra)) detail += "  |  " + extra;
            GUI.Label(new Rect(rect.x + 60, rect.y + 28, rect.width - 68, 24), detail, detailStyle);
        }

        /// <summary>
        /// Shows a coin amount through the reward card by wrapping it in BountyRewardItem.Coins;
        /// amounts below 1 are displayed as 1.
        /// </summary>
        private static void DrawBondCard(string label, int amount, string extra = null)
        {
            BountyRewardItem coinReward = BountyRewardItem.Coins(Math.Max(1, amount));
            DrawRewardCard(label, coinReward, extra);
        }

        /// <summary>
        /// Draws only the sprite's region of its texture, since dividing the pixel rect by the
        /// texture size gives the UVs: a 64x64 sprite at (64,128) in a 512x512 texture gives
        /// (0.125, 0.25, 0.125, 0.125). A missing sprite or texture shows a box with a question
        /// mark.
        /// </summary>
        private static void DrawSprite(Sprite sprite, Rect rect)
        {
            if (sprite == null || sprite.texture == null)
            {
                GUI.Box(rect, "?");
                return;
            }
            Texture texture = sprite.texture;
            Rect pixelRect;
            // If reading textureRect throws, sprite.rect is used instead.
            try { pixelRect = sprite.textureRect; }
            catch { pixelRect = sprite.rect; }
            Rect uv = new Rect(
                pixelRect.x / texture.width,
                pixelRect.y / texture.height,
                pixelRect.width / texture.width,
                pixelRect.height / texture.height);
            GUI.DrawTextureWithTexCoords(rect, texture, uv, true);
        }

        /// <summary>
        /// Called during drawing with a control rect in the current GUI coordinates. The rect is
        /// converted to screen space, and the mouse position is flipped from bottom-origin Input
        /// coordinates to top-origin GUI coordinates. The tooltip is kept only when the mouse is
        /// inside both the window and the control, and later calls in the same pass overwrite
        /// earlier ones.
        /// </summary>
        private static void RegisterTooltip(Rect controlRect, string tooltip)
        {
            if (!_visible || string.IsNullOrWhiteSpace(tooltip)) return;
            Vector2 topLeft = GUIUtility.GUIToScreenPoint(new Vector2(controlRect.xMin, controlRect.yMin));
            Vector2 bottomRight = GUIUtility.GUIToScreenPoint(new Vector2(controlRect.xMax, controlRect.yMax));
            Rect screenRect = Rect.MinMaxRect(
                Mathf.Min(topLeft.x, bottomRight.x),
                Mathf.Min(topLeft.y, bottomRight.y),
                Mathf.Max(topLeft.x, bottomRight.x),
                Mathf.Max(topLeft.y, bottomRight.y));
            Vector2 mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Rect bountyWindowRect = _instance != null ? _instance._windowRect : default(Rect);
            if (_instance != null && bountyWindowRect.Contains(mousePosition) && screenRect.Contains(mousePosition))
                _tooltipForFrame = tooltip;
        }

        /// <summary>
        /// Drops the tooltip when the mouse is outside the window. Otherwise the box is 360 px wide
        /// and as tall as the wrapped text, placed 18 px right of and below the cursor and pulled
        /// back to stay 8 px inside the screen: on a 1920-wide screen, a cursor at x 1800 gives
        /// min(1818, 1552) = 1552.
        /// </summary>
        private static void DrawTooltipOverlay()
        {
            if (!_visible || string.IsNullOrWhiteSpace(_tooltipForFrame)) return;
            Vector2 mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (_instance == null || !_instance._windowRect.Contains(mousePosition))
            {
                _tooltipForFrame = string.Empty;
                return;
            }
            GUIStyle tooltipStyle = _instance?._tooltipStyle ?? GUI.skin.box;
            float maximumWidth = 360f;
            float height = tooltipStyle.CalcHeight(new GUIContent(_tooltipForFrame), maximumWidth);
            float x = Mathf.Min(mousePosition.x + 18f, Screen.width - maximumWidth - 8f);
            float y = Mathf.Min(mousePosition.y + 18f, Screen.height - height - 8f);
            int previousDepth = GUI.depth;
            // A lower GUI.depth draws this box in front of other GUI scripts; the previous depth
            // is restored afterwards.
            GUI.depth = -1000;
            GUI.Box(new Rect(Mathf.Max(8f, x), Mathf.Max(8f, y), maximumWidth, height), _tooltipForFrame, tooltipStyle);
            GUI.depth = previousDepth;
        }


        /// <summary>
        /// Height given to the tab scroll views: the window height minus room for the header, tabs
        /// and buttons (176), or 226 when a status box shows, and at least 300. A 760 px window
        /// gives 584, or 534 with a status.
        /// </summary>
        private float GetMainContentHeight()
        {
            float reservedHeight = string.IsNullOrEmpty(_status) ? 176f : 226f;
            return Mathf.Max(300f, _windowRect.height - reservedHeight);
        }

        /// <summary>
        /// Resize grip: a 24-pixel box inset 5 px from the window's bottom-right corner, driven by
        /// its own control ID and hotControl, so drags keep reaching it after the mouse leaves its
        /// rect.
        /// </summary>
        private void DrawResizeHandle()
        {
            Rect handleRect = new Rect(_windowRect.width - 24f - 5f, _windowRect.height - 24f - 5f, 24f, 24f);
            string resizeTooltip = L("Arrastra para cambiar el tamaño del tablón", "Drag to resize the bounty board");
            RegisterTooltip(handleRect, resizeTooltip);
            GUI.Box(handleRect, "↘");

            // The hint value keeps this control's ID stable from one pass to the next.
            int id = GUIUtility.GetControlID(831473, FocusType.Passive, handleRect);
            Event current = Event.current;
            switch (current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (current.button == 0 && handleRect.Contains(current.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        _resizingWindow = true;
                        // The start mouse position is stored in screen space, and drag positions
                        // are converted the same way, so the delta is measured in one coordinate
                        // system.
                        _resizeStartMouse = GUIUtility.GUIToScreenPoint(current.mousePosition);
                        _resizeStartSize = _windowRect.size;
                        current.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && _resizingWindow)
                    {
                        Vector2 screenMouse = GUIUtility.GUIToScreenPoint(current.mousePosition);
                        Vector2 delta = screenMouse - _resizeStartMouse;
                        // The dragged size is the start size plus the mouse delta, clamped like
                        // ClampWindowToScreen: on a 1920x1080 screen, width runs from 700 to 1900
                        // and height from 600 to 1060. OnGUI applies it to the window rect after
                        // GUI.Window returns.
                        float screenMaxWidth = Mathf.Max(320f, Screen.width - WindowScreenMargin * 2f);
                        float screenMaxHeight = Mathf.Max(320f, Screen.height - WindowScreenMargin * 2f);
                        float minWidth = Mathf.Min(MinimumWindowWidth, screenMaxWidth);
                        float minHeight = Mathf.Min(MinimumWindowHeight, screenMaxHeight);
                        _requestedWindowSize = new Vector2(
                            Mathf.Clamp(_resizeStartSize.x + delta.x, minWidth, screenMaxWidth),
                            Mathf.Clamp(_resizeStartSize.y + delta.y, minHeight, screenMaxHeight));
                        current.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Releasing the mouse ends the resize and saves the layout immediately.
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        _resizingWindow = false;
                        SaveWindowLayout();
                        current.Use();
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps the window within the screen minus a 10 px margin. Size limits are the screen
        /// minus 20 px (never below 320) and the minimums, lowered to that limit on small screens,
        /// so a screen 600 px tall allows heights from 580 to 580. Position is clamped so the
        /// window stays inside the margin: x 1500 with width 920 on a 1920 screen becomes 990. The
        /// pending resize is seeded from the rect when empty and otherwise clamped to the same
        /// limits.
        /// </summary>
        private void ClampWindowToScreen()
        {
            float screenMaxWidth = Mathf.Max(320f, Screen.width - WindowScreenMargin * 2f);
            float screenMaxHeight = Mathf.Max(320f, Screen.height - WindowScreenMargin * 2f);
            float minWidth = Mathf.Min(MinimumWindowWidth, screenMaxWidth);
            float minHeight = Mathf.Min(MinimumWindowHeight, screenMaxHeight);
            _windowRect.width = Mathf.Clamp(_windowRect.width, minWidth, screenMaxWidth);
            _windowRect.height = Mathf.Clamp(_windowRect.height, minHeight, screenMaxHeight);
            _windowRect.x = Mathf.Clamp(_windowRect.x, WindowScreenMargin, Mathf.Max(WindowScreenMargin, Screen.width - _windowRect.width - WindowScreenMargin));
            _windowRect.y = Mathf.Clamp(_windowRect.y, WindowScreenMargin, Mathf.Max(WindowScreenMargin, Screen.height - _windowRect.height - WindowScreenMargin));
            if (_requestedWindowSize.x <= 0f || _requestedWindowSize.y <= 0f)
            {
                _requestedWindowSize = _windowRect.size;
            }
            else
            {
                _requestedWindowSize = new Vector2(
                    Mathf.Clamp(_requestedWindowSize.x, minWidth, screenMaxWidth),
                    Mathf.Clamp(_requestedWindowSize.y, minHeight, screenMaxHeight));
            }
        }

        /// <summary>
        /// Saved values replace the default rect, each key falling back on its own; clamping
        /// afterwards handles a layout saved on a larger screen.
        /// </summary>
        private void LoadWindowLayout()
        {
            _windowRect.width = PlayerPrefs.GetFloat(WindowWidthPreference, _windowRect.width);
            _windowRect.height = PlayerPrefs.GetFloat(WindowHeightPreference, _windowRect.height);
            _windowRect.x = PlayerPrefs.GetFloat(WindowXPreference, _windowRect.x);
            _windowRect.y = PlayerPrefs.GetFloat(WindowYPreference, _windowRect.y);
            _requestedWindowSize = _windowRect.size;
            ClampWindowToScreen();
        }

        /// <summary>
        /// The pending requested size is saved when present, so an unfinished resize is kept;
        /// position always comes from the current rect. PlayerPrefs.Save writes the values to disk
        /// right away.
        /// </summary>
        private void SaveWindowLayout()
        {
            float width = _requestedWindowSize.x > 0f ? _requestedWindowSize.x : _windowRect.width;
            float height = _requestedWindowSize.y > 0f ? _requestedWindowSize.y : _windowRect.height;
            PlayerPrefs.SetFloat(WindowWidthPreference, width);
            PlayerPrefs.SetFloat(WindowHeightPreference, height);
            PlayerPrefs.SetFloat(WindowXPreference, _windowRect.x);
            PlayerPrefs.SetFloat(WindowYPreference, _windowRect.y);
            PlayerPrefs.Save();
            BountyDiagnostics.Detailed("UI", "Saved bounty board layout size=" + width + "x" + height + " position=" + _windowRect.position + ".");
        }

        /// <summary>
        /// Maps each outcome to display text; any other value shows the no-outcome text.
        /// </summary>
        private static string OutcomeText(BountyOutcome outcome)
        {
            switch (outcome)
            {
                case BountyOutcome.HunterVictory: return L("Victoria del cazador", "Hunter victory");
                case BountyOutcome.TargetVictory: return L("El objetivo sobrevivió", "The target survived");
                case BountyOutcome.CancelledByCreator: return L("Cancelado por el creador", "Cancelled by the creator");
                case BountyOutcome.ExpiredWithoutHunters: return L("Expiró sin cazadores", "Expired without hunters");
                case BountyOutcome.AdminRemoved: return L("Eliminado por administrador", "Removed by an administrator");
                default: return L("Sin resultado", "No outcome");
            }
        }

        /// <summary>
        /// RemainingDurationTicks is the value from the last update. While the timer runs, the time
        /// since LastDurationUpdateUtcTicks is subtracted locally so the countdown moves between
        /// updates: 600 s remaining, updated 5 s ago and running, shows 595 s. The result never
        /// goes below zero.
        /// </summary>
        private static TimeSpan GetDisplayedRemaining(BountyContract contract)
        {
            long ticks = Math.Max(0L, contract.RemainingDurationTicks);
            if (contract.DurationTimerRunning && contract.LastDurationUpdateUtcTicks > 0L)
                ticks = Math.Max(0L, ticks - Math.Max(0L, DateTime.UtcNow.Ticks - contract.LastDurationUpdateUtcTicks));
            return TimeSpan.FromTicks(ticks);
        }

        /// <summary>
        /// Progress is remaining time divided by total time, clamped to 0..1, so a 30-minute
        /// contract with 15 minutes left shows 50% remaining; a zero total gives 0. The fill is a
        /// brighter red while the timer runs than while it is paused.
        /// </summary>
        private static void DrawDurationProgress(BountyContract contract, TimeSpan remaining)
        {
            long totalTicks = GetDisplayedTotalDurationTicks(contract);
            float progress = totalTicks <= 0L ? 0f : Mathf.Clamp01((float)(remaining.Ticks / (double)totalTicks));
            bool testContract = IsFiveSecondTestContract(contract);
            string timerState = testContract && contract.Hunters.Count == 0
                ? L("PRUEBA · ESPERANDO CAZADOR", "TEST · WAITING FOR HUNTER")
                : contract.DurationTimerRunning
                    ? (testContract ? L("PRUEBA · ACTIVO", "TEST · ACTIVE") : L("ACTIVO", "ACTIVE"))
                    : (testContract ? L("PRUEBA · PAUSADO", "TEST · PAUSED") : L("PAUSADO", "PAUSED"));
            GUILayout.Label(L("Estado del tiempo: ", "Timer status: ") + timerState);
            Rect barRect = GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.box, GUILayout.Height(24), GUILayout.ExpandWidth(true));
            GUI.Box(barRect, GUIContent.none);
            // The fill sits 3 px inside the bar frame and shrinks from the right as time runs out.
            Rect fillBackground = new Rect(barRect.x + 3f, barRect.y + 3f, Mathf.Max(0f, barRect.width - 6f), Mathf.Max(0f, barRect.height - 6f));
            Rect fillRect = new Rect(fillBackground.x, fillBackground.y, fillBackground.width * progress, fillBackground.height);
            Color previous = GUI.color;
            GUI.color = new Color(0.130f, 0.035f, 0.025f, 0.95f);
            GUI.DrawTexture(fillBackground, Texture2D.whiteTexture);
            if (fillRect.width > 0f)
            {
                GUI.color = contract.DurationTimerRunning
                    ? new Color(0.78f, 0.08f, 0.045f, 1f)
                    : new Color(0.44f, 0.12f, 0.08f, 0.88f);
                GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
            }
            GUI.color = previous;
            GUIStyle centeredStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            GUI.Label(barRect, Mathf.RoundToInt(progress * 100f) + L("% restante", "% remaining"), centeredStyle);
        }

        /// <summary>
        /// True for any timed contract while the test-mode setting is on; the result follows the
        /// current configuration, not anything stored on the contract.
        /// </summary>
        private static bool IsFiveSecondTestContract(BountyContract contract)
        {
            return contract.DurationMinutes > 0 &&
                BountyHuntercontractPlugin.EnableFiveSecondTestContracts.Value == BountyHuntercontractPlugin.Toggle.On;
        }

        /// <summary>
        /// Total for the progress bar: the configured test seconds in test mode, otherwise the
        /// contract minutes, raised to RemainingDurationTicks when that is larger so the bar cannot
        /// exceed full; permanent contracts return 0.
        /// </summary>
        private static long GetDisplayedTotalDurationTicks(BountyContract contract)
        {
            if (contract.DurationMinutes <= 0) return 0L;
            long nominalTicks = IsFiveSecondTestContract(contract)
                ? TimeSpan.FromSeconds(Math.Max(1, BountyHuntercontractPlugin.TestContractDurationSeconds.Value)).Ticks
                : TimeSpan.FromMinutes(contract.DurationMinutes).Ticks;
            return Math.Max(nominalTicks, Math.Max(0L, contract.RemainingDurationTicks));
        }

        /// <summary>
        /// Rounds up to whole seconds so a fraction never shows as zero too early: 0.2 s shows 00m
        /// 01s. Days appear only when nonzero, and hours when days or hours are nonzero: 90061 s
        /// gives 1d 01h 01m 01s, and 3725 s gives 01h 02m 05s.
        /// </summary>
        private static string FormatRemaining(TimeSpan time)
        {
            long totalSeconds = Math.Max(0L, (long)Math.Ceiling(time.TotalSeconds));
            long days = totalSeconds / 86400L;
            long hours = (totalSeconds % 86400L) / 3600L;
            long minutes = (totalSeconds % 3600L) / 60L;
            long seconds = totalSeconds % 60L;
            if (days > 0L) return days + "d " + hours.ToString("00") + "h " + minutes.ToString("00") + "m " + seconds.ToString("00") + "s";
            if (hours > 0L) return hours.ToString("00") + "h " + minutes.ToString("00") + "m " + seconds.ToString("00") + "s";
            return minutes.ToString("00") + "m " + seconds.ToString("00") + "s";
        }

        /// <summary>
        /// Zero or negative minutes show as permanent; other values go through FormatRemaining, so
        /// 1440 gives 1d 00h 00m 00s.
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            if (minutes <= 0) return L("permanente", "permanent");
            return FormatRemaining(TimeSpan.FromMinutes(minutes));
        }

        /// <summary>
        /// Ticks are read as UTC and shown in local time; nonpositive values, and values the
        /// DateTime constructor rejects by throwing, show the unknown-date text.
        /// </summary>
        private static string FormatDate(long ticks)
        {
            if (ticks <= 0) return L("Fecha desconocida", "Unknown date");
            try
            {
                DateTime utc = new DateTime(ticks, DateTimeKind.Utc);
                DateTime local = utc.ToLocalTime();
                return local.ToString("yyyy-MM-dd HH:mm");
            }
            catch { return L("Fecha desconocida", "Unknown date"); }
        }
    }
}
