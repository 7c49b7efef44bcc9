/*
 * A tabbed settings and gate-management panel for the portal plugin, built lazily on Jotunn's
 * front GUI canvas and driven entirely from Update. Update watches which canvas and scene exist,
 * opens the panel on the configured hotkey when no other dialog or text field has focus, and while
 * it is open polls Refresh four times a second. Build makes the fixed frame once (title band,
 * reset button, a rail of tabs, a content well and a status line). DrawPage then empties the well
 * and its binding lists and draws one page, and each control registers a binding whose read
 * delegate Refresh re-evaluates on every tick. Gate lists come from CyronorDirectory and are
 * filtered, sorted and paged locally; per-gate actions first run local lock and access checks,
 * then call the gates' request methods. Discard tears everything down when the canvas or scene
 * changes, and the next open rebuilds it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Solvalia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solvalia.Valheim
{
    // The portal manager: a tabbed panel on Jotunn's GUIManager.CustomGUIFront
    // that edits the plugin's config and calls the gates' existing request entry
    // points.  Each binding reads the live value when refreshed, so a change made
    // anywhere else shows on the next refresh.
    internal sealed class ValheimPortalManagerPanel : MonoBehaviour
    {
        /// <summary>
        /// The scale last written to the panel's root transform. Refresh compares it with
        /// TargetScale on every tick and calls ApplyScale only when they differ, so a changed
        /// MenuScale entry or a resized canvas takes effect within a quarter second. The status
        /// line also prints it.
        /// </summary>
        private float _appliedScale = 1f;

        /// <summary>
        /// Unscaled panel size. TargetScale divides the canvas size by these, so any change here
        /// also changes how far the panel may scale before it is fitted to the screen.
        /// </summary>
        private const float Width = 820f;
        private const float Height = 610f;
        /// <summary>
        /// Outer margin. The rail starts Pad in from the left edge, and the content well ends Pad
        /// short of the right edge.
        /// </summary>
        private const float Pad = 14f;

        /// <summary>
        /// Horizontal layout: Pad 14 + RailWidth 168 + RailGap 12 + ContentWidth 612 + Pad 14 =
        /// 820, which is exactly Width. Widening the rail or the content means changing Width to
        /// match, or the well runs past the panel's edge.
        /// </summary>
        private const float RailWidth = 168f;
        private const float RailGap = 12f;
        /// <summary>
        /// Every page draws into a container 20 narrower than this (592 wide), and most labels use
        /// ContentWidth - 36 so they stay clear of the well's right edge.
        /// </summary>
        private const float ContentWidth = 612f;
        /// <summary>
        /// Space reserved at the bottom for the status line, which Build places at Height -
        /// FooterHeight - 10 = 570.
        /// </summary>
        private const float FooterHeight = 30f;
        /// <summary>
        /// Vertical spacing of the rail's tab buttons: each is 32 high, leaving a 6 gap. Eight tabs
        /// end at 14 + 7 * 38 + 32 = 312, well inside the 508-high rail.
        /// </summary>
        private const float RailStep = 38f;

        /// <summary>
        /// Rows per list page. 8 rows * 46 = 368, so the rows end at 370 (they start at 2), just
        /// above the pager drawn at 372 inside the 404-high rows container.
        /// </summary>
        private const int RowsPerPage = 8;
        private const float RowHeight = 46f;

        // Columns of the gate list: the On Map toggle, then Live and Climate.
        private const float MapX = 298f;
        /// <summary>
        /// MapX and the two widths fix the right-hand columns: Live starts at 298 + 72 + 6 = 376
        /// and Climate at 376 + 104 + 6 = 486, ending at 590 inside the 592-wide rows container.
        /// Everything left of MapX belongs to the tag, the buttons and the description line.
        /// </summary>
        private const float MapWidth = 72f;
        private const float ToggleWidth = 104f;
        /// <summary>
        /// Derived from MapX so the column headings in DrawPortals and the row toggles in
        /// DrawPortalRows stay aligned when the map column moves.
        /// </summary>
        private const float LiveX = MapX + MapWidth + 6f;
        private const float ClimateX = LiveX + ToggleWidth + 6f;

        // The reset button's confirm window, counted from the first press.
        private const float ResetConfirmSeconds = 3f;
        /// <summary>
        /// Tab buttons paired with their page. Filled once in Build and cleared only by Discard,
        /// because the rail outlives every page redraw; Refresh recolours the selected one orange.
        /// </summary>
        private readonly List<(UiButton Button, Page Page)> _navigation = new List<(UiButton, Page)>();
        /// <summary>
        /// Toggle bindings of the drawn page. DrawPortalRows also clears this list, since on the
        /// gate lists the row toggles are the only toggles there are.
        /// </summary>
        private readonly List<ToggleBinding> _toggles = new List<ToggleBinding>();
        private readonly List<SliderBinding> _sliders = new List<SliderBinding>();
        /// <summary>
        /// Cycling buttons: the composite-stage choice and the one-way traveller-kind buttons.
        /// Refresh rewrites their label and colour from the delegates.
        /// </summary>
        private readonly List<ChoiceBinding> _choices = new List<ChoiceBinding>();
        /// <summary>
        /// Text rows paired with the read delegate Refresh uses to resynchronise them while they
        /// are not focused.
        /// </summary>
        private readonly List<(InputField Field, Func<string> Read)> _textFields = new List<(InputField, Func<string>)>();
        /// <summary>
        /// Preset buttons of the Rendering page with the preset name each one applies; Refresh
        /// highlights the one matching ActivePreset().
        /// </summary>
        private readonly List<(UiButton Button, string Preset)> _presets = new List<(UiButton, string)>();
        /// <summary>
        /// Language the panel was built in. Show compares it with the current language and discards
        /// the panel on a mismatch, so every localized label is rebuilt.
        /// </summary>
        private string _builtLanguage = string.Empty;
        /// <summary>
        /// Present only while the Rendering page is drawn; everywhere else it is null and Refresh
        /// skips it.
        /// </summary>
        private TMP_Text _presetStatus;
        /// <summary>
        /// Nullable so Discard can drop it. DrawPage hides it on the two gate-list pages and shows
        /// it on all others.
        /// </summary>
        private UiButton? _reset;
        /// <summary>
        /// Unscaled time until which a second press of reset performs the reset. Zero means
        /// disarmed; DrawPage zeroes it, so switching tabs always disarms a pending reset.
        /// </summary>
        private float _resetArmedUntil;
        /// <summary>
        /// Top-right read-out of the menu hotkey, rewritten on every Refresh so a rebinding shows
        /// at once.
        /// </summary>
        private TMP_Text _keyLabel;
        /// <summary>
        /// Capture buttons of the Interface page. Null elsewhere, in which case RefreshKeyButton
        /// returns early.
        /// </summary>
        private UiButton? _keyButton;
        private UiButton? _tiltKeyButton;
        /// <summary>
        /// Menu-size dropdown; its options are ScaleSteps in order, so an option index is also a
        /// ScaleSteps index.
        /// </summary>
        private Dropdown _scaleDropdown;
        /// <summary>
        /// True while the next key press is to be recorded. While set, Update calls CaptureKey
        /// instead of checking the toggle key and Escape, so neither closes the panel.
        /// </summary>
        private bool _capturingKey;
        /// <summary>
        /// Entry the capture writes. It keeps its last value after a capture ends, so
        /// RefreshKeyButton also checks _capturingKey before treating a button as capturing.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> _captureTarget;
        /// <summary>
        /// Set by RenameGate just before it hides the panel; Update reopens the panel once no modal
        /// is visible and then clears it.
        /// </summary>
        private bool _reopenAfterRename;
        /// <summary>
        /// Unlink buttons of the drawn rows with their gate, so Refresh can show the confirm label
        /// on the armed one.
        /// </summary>
        private readonly List<(UiButton Button, ZDOID Gate)> _unlinkButtons = new List<(UiButton, ZDOID)>();
        /// <summary>
        /// Gate whose unlink button was pressed once. Only one gate can be armed at a time;
        /// pressing another row's unlink moves the arming there.
        /// </summary>
        private ZDOID _unlinkArmed = ZDOID.None;
        /// <summary>
        /// Unscaled time at which the unlink arming lapses, three seconds after the first press.
        /// </summary>
        private float _unlinkArmedUntil;
        /// <summary>
        /// Root of the whole panel, or null before the first Build and after Discard.
        /// </summary>
        private GameObject _panel;
        /// <summary>
        /// The canvas and scene the panel was built against. Update discards the panel as soon as
        /// either reference changes, such as on entering or leaving a world.
        /// </summary>
        private GameObject _guiFront;
        private ZNetScene _scene;
        /// <summary>
        /// Content container every page draws into; DrawPage destroys its children before each
        /// draw.
        /// </summary>
        private RectTransform _pageRoot;
        /// <summary>
        /// Footer line with the plugin and rendering state, the linked pair count and the applied
        /// scale.
        /// </summary>
        private TMP_Text _status;
        /// <summary>
        /// Current tab; it starts on General and survives closing and reopening, because only
        /// Select changes it.
        /// </summary>
        private Page _page = Page.General;
        /// <summary>
        /// Unscaled time of the next periodic refresh.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Directory version the rows were drawn from, or -1 when no directory existed at the time.
        /// Refresh redraws the rows when the directory reports a different version.
        /// </summary>
        private int _drawnDirectoryVersion = -1;
        /// <summary>
        /// Zero-based list page; DrawPortalRows clamps it into range, so callers may step past
        /// either end.
        /// </summary>
        private int _portalPage;
        /// <summary>
        /// Sort order and search text are shared by both gate lists, while each list keeps its own
        /// show filter below.
        /// </summary>
        private PortalSort _portalSort = PortalSort.Name;
        private PortalFilter _portalShow = PortalFilter.All;
        /// <summary>
        /// Show filter of the vanilla portal list, kept apart from _portalShow because the two
        /// lists cycle through different filter sets.
        /// </summary>
        private PortalFilter _vanillaShow = PortalFilter.All;
        /// <summary>
        /// Current search text, kept across redraws and copied back into the search field each time
        /// DrawPortals runs.
        /// </summary>
        private string _portalFilter = string.Empty;
        private InputField _portalSearch;
        /// <summary>
        /// Hint line above the list, rewritten by each DrawPortalRows with an empty, no-match or
        /// column-help message.
        /// </summary>
        private TMP_Text _portalHint;
        /// <summary>
        /// Container of the rows and pager, redrawn on its own by DrawPortalRows so the search
        /// field above it keeps its focus while the player types.
        /// </summary>
        private RectTransform _portalRows;
        /// <summary>
        /// Entries that passed the search and show filters, in display order. The list is reused,
        /// so it is cleared at the start of each DrawPortalRows.
        /// </summary>
        private readonly List<CyronorEntry> _filtered = new List<CyronorEntry>();
        /// <summary>
        /// Description labels of rows with a temporary link, kept with their entry and distance
        /// text so Refresh can redraw the countdown without rebuilding the row.
        /// </summary>
        private readonly List<(TMP_Text Label, CyronorEntry Entry, string Away)> _temporaryLines
            = new List<(TMP_Text, CyronorEntry, string)>();
        /// <summary>
        /// Gate shown on the details page of the Portals tab; ZDOID.None means the list is shown
        /// instead.
        /// </summary>
        private ZDOID _detailGate = ZDOID.None;
        private TMP_Text _detailTitle;
        /// <summary>
        /// Details-page handles, created by DrawGateDetails and nulled by DrawPage; RefreshDetails
        /// does nothing while _detailTitle is null.
        /// </summary>
        private TMP_Text _detailLink;
        private TMP_Text _directionSummary;
        private TMP_Text _sealSummary;
        private readonly List<(UiButton Button, PortalTraversalDirection Direction)> _directionButtons
            = new List<(UiButton, PortalTraversalDirection)>();
        private readonly List<(UiButton Button, PortalSealedSide Side)> _sealButtons
            = new List<(UiButton, PortalSealedSide)>();
        /// <summary>
        /// Nullable so RefreshDetails can tell whether the details page was drawn.
        /// </summary>
        private UiButton? _lockButton;
        private TMP_Text _lockStatus;

        /// <summary>
        /// Uses activeSelf, the panel's own flag, so it reflects what Show and Hide set regardless
        /// of the parent canvas.
        /// </summary>
        internal bool IsVisible
        {
            get { return _panel != null && _panel.activeSelf; }
        }

        /// <summary>
        /// Runs every frame. It first rebuilds when the world or canvas changed, then either
        /// handles opening while closed or, while open, handles in priority order a key capture, a
        /// competing dialog, the toggle key or Escape, and the timed refresh. Capture comes first
        /// so Escape cancels a capture instead of closing the panel, and so the key being bound
        /// cannot close it.
        /// </summary>
        private void Update()
        {
            GameObject front = GUIManager.CustomGUIFront;
            ZNetScene scene = ZNetScene.instance;
            // A change to either reference, including one becoming null, invalidates every handle
            // the panel holds. On the first frame nothing has been built yet, so the Discard here
            // only releases empty state.
            if (_guiFront != front || _scene != scene)
            {
                Discard();
                _guiFront = front;
                _scene = scene;
            }

            if (_panel == null || !IsVisible)
            {
                // After a rename the panel waits until the TextInput dialog and every other modal
                // are gone before reopening, instead of reopening on the very next frame.
                if (_reopenAfterRename && VisibleModal() == null)
                {
                    _reopenAfterRename = false;
                    // The world may have been left while the rename dialog was open, so the
                    // conditions Build needs are checked again before Show.
                    if (ZNetScene.instance != null && Player.m_localPlayer != null && GUIManager.CustomGUIFront != null)
                    {
                        Show();
                    }
                }
                else if (CanUseHotkey() && PortalManagerConfig.ToggleKey.Value.IsDown())
                {
                    Show();
                }
                return;
            }

            if (_capturingKey)
            {
                // While capturing, no other key handling runs this frame.
                CaptureKey();
            }
            else if (VisibleModal() != null)
            {
                // Another dialog appearing closes the panel instead of leaving two windows
                // fighting for input.
                Hide("another modal is visible");
            }
            else if (PortalManagerConfig.ToggleKey.Value.IsDown() || Input.GetKeyDown(KeyCode.Escape))
            {
                Hide("toggle key");
            }
            else if (Time.unscaledTime >= _nextRefresh)
            {
                // A quarter second between refreshes gives the 4 Hz rate mentioned elsewhere;
                // Show, DrawPage and button handlers call Refresh directly for immediate feedback.
                _nextRefresh = Time.unscaledTime + 0.25f;
                Refresh();
            }
        }

        /// <summary>
        /// True only inside a world with a player, a HUD and the front canvas, with no modal open
        /// and no legacy or TMP input field selected, so typing the hotkey's letter into a field
        /// never opens the panel.
        /// </summary>
        private static bool CanUseHotkey()
        {
            if (ZNetScene.instance == null || Player.m_localPlayer == null || Hud.instance == null ||
                GUIManager.CustomGUIFront == null)
            {
                return false;
            }

            if (VisibleModal() != null)
            {
                return false;
            }

            EventSystem events = EventSystem.current;
            if (events == null || events.currentSelectedGameObject == null)
            {
                // With no event system or nothing selected there is no field that could be
                // receiving the key.
                return true;
            }

            return events.currentSelectedGameObject.GetComponent<InputField>() == null &&
                   events.currentSelectedGameObject.GetComponent<TMP_InputField>() == null;
        }

        // The dialogs this panel must not open over or steal input from,
        // including the relink usage panel.
        internal static string VisibleModal()
        {
            if (CyronorRelinkPanel.Instance != null && CyronorRelinkPanel.Instance.IsVisible)
            {
                return CyronorRelinkPanel.ModalName;
            }
            if (Menu.IsVisible())
            {
                return "Menu";
            }
            if (InventoryGui.IsVisible())
            {
                return "InventoryGui";
            }
            if (Console.IsVisible())
            {
                return "Console";
            }
            // TextInput has no static IsVisible, so its panel object's active flag is read
            // directly; this is also what holds the panel closed during a rename.
            if (TextInput.instance != null && TextInput.instance.m_panel != null &&
                TextInput.instance.m_panel.activeSelf)
            {
                return "TextInput";
            }
            if (StoreGui.IsVisible())
            {
                return "StoreGui";
            }
            if (Minimap.IsOpen())
            {
                return "Minimap";
            }
            // A chat box with keyboard focus counts as a modal even though it is not a window.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return "Chat";
            }
            return null;
        }

        /// <summary>
        /// Builds on demand, opens the panel, blocks game input and refreshes at once, so the
        /// values are current without waiting for the first timed tick.
        /// </summary>
        private void Show()
        {
            if (_panel != null && _builtLanguage != CyronorLocalization.Language)
            {
                // A language change rebuilds the panel.
                Discard();
            }
            // Build fails only when the front canvas is missing; the panel then stays closed and
            // the next key press tries again.
            if (_panel == null && !Build())
            {
                return;
            }
            if (_panel == null)
            {
                return;
            }

            _panel.SetActive(true);
            // Input stays blocked until Hide releases it, so every path that closes the panel has
            // to go through Hide.
            GUIManager.BlockInput(true);
            Refresh();
        }

        /// <summary>
        /// Closing is a no-op when the panel is already hidden, so double calls from Discard and
        /// Update are harmless. The reason string is only logged.
        /// </summary>
        private void Hide(string reason)
        {
            if (!IsVisible)
            {
                return;
            }

            // Any half-finished key capture is dropped, so it does not resume on the next open.
            _capturingKey = false;
            _panel.SetActive(false);
            GUIManager.BlockInput(false);
            // Delays player-controller input for 0.2 s after closing, so the key or click that
            // closed the panel is not also taken by the game.
            PlayerController.SetTakeInputDelay(0.2f);
            SolvaliaPlugin.LogDebug("Portal manager closed: " + reason + ".");
        }

        // Built on first press, not at Awake: GUIManager.CustomGUIFront and
        // ZNetScene.instance change between the menu and a world, and Discard
        // watches for exactly that.
        private bool Build()
        {
            // Without the front canvas nothing can be parented; Show treats false as "stay
            // closed".
            if (GUIManager.CustomGUIFront == null)
            {
                return false;
            }

            GUIManager gui = GUIManager.Instance;
            Transform parent = GUIManager.CustomGUIFront.transform;

            // Anchored at the top-left corner and placed 18 units in from it, so the scale set by
            // ApplyScale grows the panel towards the bottom right.
            _panel = gui.CreateWoodpanel(parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, Width, Height, true);
            _panel.name = "Solvalia_ManagerPanel";
            // Recorded so Show can detect a later language change and rebuild.
            _builtLanguage = CyronorLocalization.Language;
            ValheimPortalUiKit.Place(_panel, 18f, 18f, Width, Height, parent);
            // Applied as soon as the root exists; later changes go through Refresh's comparison
            // with _appliedScale.
            ApplyScale();
            Transform panel = _panel.transform;

            ValheimPortalUiKit.Label(panel, CyronorLocalization.L("$cyronor_ui_title"),
                Pad, RailGap, 400f, 28f, 19, gui.ValheimOrange);
            // Right-aligned at x 622 with width 150, so the read-out ends at 772, just left of the
            // close button at 774.
            _keyLabel = ValheimPortalUiKit.Label(panel, PortalManagerConfig.ToggleKey.Value.ToString(),
                622f, Pad, 150f, 24f, 12, ValheimPortalUiKit.Dim, TextAlignmentOptions.Right);

            // The close X in the title band.
            ValheimPortalUiKit.Button(panel, "X", 774f, RailGap, 30f, 26f,
                () => Hide("close button"));
            _reset = ValheimPortalUiKit.Button(panel, CyronorLocalization.L("$cyronor_ui_reset_page"),
                490f, RailGap, 124f, 26f, ResetPage, 13);
            // Spans from Pad across rail, gap and content: 168 + 12 + 612 = 792 wide, ending at
            // 806, Pad short of the right edge.
            ValheimPortalUiKit.Divider(panel, Pad, RailGap + 36f, ContentWidth + RailWidth + 12f, 1f);

            // The rail and the content start 58 down, below the 46-high title band, and their
            // height is 610 - 58 - 30 - 14 = 508.
            float y0 = RailGap + 46f;
            float regionHeight = Height - y0 - FooterHeight - Pad;
            Transform rail = ValheimPortalUiKit.Well(panel, "PortalManagerRail",
                Pad, y0, RailWidth, regionHeight).transform;
            RectTransform content = ValheimPortalUiKit.Well(panel, "PortalManagerContent",
                Pad + RailWidth + RailGap, y0, ContentWidth, regionHeight);
            // The page root is inset 10 on every side inside the well, which gives pages a 592 by
            // 488 area.
            _pageRoot = ValheimPortalUiKit.Container("PortalManagerPage", content, 10f, 10f, ContentWidth - 20f, regionHeight - 20f);
            // The rail's own edge, between the rail and the content well.
            ValheimPortalUiKit.Divider(panel, Pad + RailWidth + 6f, y0, 1f, regionHeight);

            // Rail buttons start Pad down inside the rail and step RailStep for each tab in
            // RailPages order.
            float y = Pad;
            var pages = RailPages();
            for (int i = 0; i < pages.Length; i++)
            {
                AddNavigation(rail, pages[i].Token, pages[i].Page, y);
                y += RailStep;
            }
            _status = ValheimPortalUiKit.Label(panel, string.Empty, Pad, Height - FooterHeight - 10f,
                ContentWidth + RailWidth + RailGap, 20f, 12, ValheimPortalUiKit.Dim);

            // The first page is drawn while hidden; the panel is then deactivated, and Show
            // activates it.
            DrawPage();
            _panel.SetActive(false);
            return true;
        }

        // Scales the one root transform to the configured menu size, fitted to
        // the screen.
        private void ApplyScale()
        {
            if (_panel == null)
            {
                return;
            }

            float scale = TargetScale();
            _appliedScale = scale;
            _panel.transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// The configured MenuScale, capped so the unscaled panel plus a 36 unit margin fits the
        /// canvas. Example: a 1280 by 720 canvas gives fit = min(1244 / 820, 684 / 610) =
        /// min(1.517, 1.121) = 1.121, so a configured 1.5 becomes 1.121. Without a sized canvas the
        /// configured value is returned unchanged.
        /// </summary>
        private static float TargetScale()
        {
            var front = GUIManager.CustomGUIFront != null
                ? GUIManager.CustomGUIFront.transform as RectTransform
                : null;
            float scale = PortalManagerConfig.MenuScale.Value;
            if (front != null && front.rect.width > 0f && front.rect.height > 0f)
            {
                // Fit with a 36u margin, so the panel never runs off an edge.
                float fit = Mathf.Min((front.rect.width - 36f) / Width,
                    (front.rect.height - 36f) / Height);
                // The fit itself is floored at 0.5 before the cap is taken, so on a very small
                // canvas the scale does not go below 0.5, or below the configured value if that is
                // lower still.
                scale = Mathf.Min(scale, Mathf.Max(0.5f, fit));
            }
            return scale;
        }

        /// <summary>
        /// Adds one tab button to the rail and remembers it with its page, so Refresh can colour
        /// the selected tab. The lambda captures the page parameter, so each button selects its own
        /// tab.
        /// </summary>
        private void AddNavigation(Transform parent, string label, Page page, float y)
        {
            UiButton button = ValheimPortalUiKit.Button(parent, CyronorLocalization.L(label), 8f, y,
                RailWidth - 16f, 32f, () => Select(page), 15);
            button.Text.alignment = TextAlignmentOptions.Left;
            _navigation.Add((button, page));
        }

        /// <summary>
        /// Tab tokens and pages in rail order, top to bottom; Build steps each one RailStep lower.
        /// </summary>
        private static (string Token, Page Page)[] RailPages()
        {
            return new[]
            {
                ("$cyronor_ui_nav_general", Page.General),
                ("$cyronor_ui_nav_solvalia", Page.Portals),
                ("$cyronor_ui_nav_portals", Page.VanillaPortals),
                ("$cyronor_ui_nav_rendering", Page.Rendering),
                ("$cyronor_ui_nav_streaming", Page.Streaming),
                ("$cyronor_ui_nav_appearance", Page.Appearance),
                ("$cyronor_ui_nav_transition", Page.Transition),
                ("$cyronor_ui_nav_interface", Page.Interface)
            };
        }

        /// <summary>
        /// Switches tabs, always starting the gate lists on their first page and leaving any
        /// details page; the search text and the show filters are kept.
        /// </summary>
        private void Select(Page page)
        {
            // Selecting the same tab from a gate's details goes back to the list.
            if (_page == page && _detailGate == ZDOID.None)
            {
                return;
            }

            _page = page;
            _portalPage = 0;
            _detailGate = ZDOID.None;
            DrawPage();
        }

        // Draws the selected page into the content container, after destroying
        // the previous page's controls and their bindings.
        private void DrawPage()
        {
            if (_pageRoot == null)
            {
                return;
            }

            // Controls are destroyed first; the lists are cleared next, so Refresh never reads a
            // binding whose control is gone.
            ValheimPortalUiKit.DestroyChildren(_pageRoot);
            _toggles.Clear();
            _sliders.Clear();
            _choices.Clear();
            _textFields.Clear();
            _tiltKeyButton = null;
            _presets.Clear();
            _unlinkButtons.Clear();
            _temporaryLines.Clear();
            _directionButtons.Clear();
            _sealButtons.Clear();
            _detailTitle = null;
            _detailLink = null;
            _directionSummary = null;
            _sealSummary = null;
            _lockButton = null;
            _lockStatus = null;
            _presetStatus = null;
            _portalRows = null;
            _portalHint = null;
            _portalSearch = null;
            // Changing page disarms the reset and cancels any key capture, so neither carries over
            // to a page it does not belong to.
            _resetArmedUntil = 0f;
            _capturingKey = false;
            _keyButton = null;
            _scaleDropdown = null;
            // The gate lists have no settings to reset.
            if (_reset.HasValue)
            {
                // The two gate lists have no entries in PageEntries, so the reset button is hidden
                // there and shown on every other page.
                _reset.Value.GameObject.SetActive(_page != Page.Portals && _page != Page.VanillaPortals);
            }

            switch (_page)
            {
                case Page.General:
                    DrawGeneral();
                    break;
                case Page.Portals:
                    // The details page replaces the list.
                    if (_detailGate != ZDOID.None)
                    {
                        DrawGateDetails();
                    }
                    else
                    {
                        DrawPortals();
                    }
                    break;
                case Page.VanillaPortals:
                    DrawPortals();
                    break;
                case Page.Rendering:
                    DrawRendering();
                    break;
                case Page.Appearance:
                    DrawAppearance();
                    break;
                case Page.Transition:
                    DrawTransition();
                    break;
                case Page.Views:
                    DrawViews();
                    break;
                case Page.Creatures:
                    DrawCreatures();
                    break;
                case Page.Links:
                    DrawLinks();
                    break;
                case Page.Advanced:
                    DrawAdvanced();
                    break;
                case Page.Glass:
                    DrawGlass();
                    break;
                case Page.Interface:
                    DrawInterface();
                    break;
                default:
                    // Streaming has no case of its own and is drawn by the default branch, along
                    // with any page value not listed above.
                    DrawStreaming();
                    break;
            }

            // Controls are created with empty labels and read-outs; this Refresh fills them from
            // the live config.
            Refresh();
        }

        /// <summary>
        /// Eight toggles spaced 54 apart from y 32, with the footer note 60 below the last one. The
        /// creature-traversal, tilted-placement and vanilla-recipe toggles write through
        /// SetServerSetting, so only someone who may edit server settings can change them.
        /// </summary>
        private void DrawGeneral()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_general_intro"),
                8f, 6f, ContentWidth - 36f, 24f, 14, ValheimPortalUiKit.Dim, autoHeight: true);

            float y = 32f;
            AddToggle(parent, y, "$cyronor_ui_master", "$cyronor_ui_master_desc",
                () => PortalManagerConfig.EnableSolvalia.Value,
                v => PortalManagerConfig.EnableSolvalia.Value = v);
            AddToggle(parent, y += 54f, "$cyronor_ui_default_travel", "$cyronor_ui_default_travel_desc",
                () => PortalManagerConfig.DefaultPortalTravel.Value,
                v => PortalManagerConfig.DefaultPortalTravel.Value = v);
            AddToggle(parent, y += 54f, "$cyronor_ui_player_traversal", "$cyronor_ui_player_traversal_desc",
                () => PortalManagerConfig.EnablePlayerTraversal.Value,
                v => PortalManagerConfig.EnablePlayerTraversal.Value = v);
            AddToggle(parent, y += 54f, "$cyronor_ui_object_traversal", "$cyronor_ui_object_traversal_desc",
                () => PortalManagerConfig.EnableObjectTraversal.Value,
                v => PortalManagerConfig.EnableObjectTraversal.Value = v);
            AddToggle(parent, y += 54f, "$cyronor_ui_creature_traversal", "$cyronor_ui_creature_traversal_desc",
                () => PortalManagerConfig.AllowCreatureTraversal.Value,
                v => SetServerSetting(() => PortalManagerConfig.AllowCreatureTraversal.Value = v));
            AddToggle(parent, y += 54f, "$cyronor_ui_tilted_placement", "$cyronor_ui_tilted_placement_desc",
                () => PortalManagerConfig.AllowTiltedPlacement.Value,
                v => SetServerSetting(() => PortalManagerConfig.AllowTiltedPlacement.Value = v));
            AddToggle(parent, y += 54f, "$cyronor_ui_vanilla_recipe", "$cyronor_ui_vanilla_recipe_desc",
                () => PortalManagerConfig.UseVanillaRecipe.Value,
                v => SetServerSetting(() => PortalManagerConfig.UseVanillaRecipe.Value = v));
            AddToggle(parent, y += 54f, "$cyronor_ui_views", "$cyronor_ui_views_desc",
                () => PortalManagerConfig.EnablePortalRendering.Value,
                v => PortalManagerConfig.EnablePortalRendering.Value = v);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_general_footer"),
                8f, y + 60f, ContentWidth - 36f, 18f, 13, ValheimPortalUiKit.Dim, autoHeight: true);
        }

        /// <summary>
        /// Three preset buttons above four sliders and a toggle. Percent formats multiply by 100,
        /// so the render-scale range 0.25 to 1 reads as 25% to 100%.
        /// </summary>
        private void DrawRendering()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_presets"),
                8f, 4f, 200f, 24f, 15, ValheimPortalUiKit.Off);
            // Buttons sit 170 apart (160 wide plus a 10 gap). The same name string is passed to
            // ApplyPreset and compared with ActivePreset() in Refresh, and PresetToken derives the
            // label token from it.
            AddPreset(parent, "Conservative", 8f);
            AddPreset(parent, "Balanced", 178f);
            AddPreset(parent, "High Fidelity", 348f);
            _presetStatus = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 62f, ContentWidth - 36f, 22f,
                12, ValheimPortalUiKit.Dim);

            AddSlider(parent, 88f, "$cyronor_ui_resolution", "$cyronor_ui_resolution_desc",
                0.25f, 1f, 0.05f, false, () => PortalManagerConfig.PortalRenderScale.Value,
                v => PortalManagerConfig.PortalRenderScale.Value = v, "0%");
            // MaxPortalViews is written rounded to an int, so the slider's float never reaches the
            // entry unrounded.
            AddSlider(parent, 172f, "$cyronor_ui_max_views", "$cyronor_ui_max_views_desc",
                1f, 16f, 1f, true, () => PortalManagerConfig.MaxPortalViews.Value,
                v => PortalManagerConfig.MaxPortalViews.Value = Mathf.RoundToInt(v), "0");
            AddSlider(parent, 256f, "$cyronor_ui_low_rate", "$cyronor_ui_low_rate_desc",
                0f, 512f, 8f, false, () => PortalManagerConfig.MinPortalScreenPixels.Value,
                v => PortalManagerConfig.MinPortalScreenPixels.Value = v, "0");
            AddSlider(parent, 340f, "$cyronor_ui_view_distance", "$cyronor_ui_view_distance_desc",
                50f, 1000f, 10f, false, () => PortalManagerConfig.MaxPortalViewDistance.Value,
                v => PortalManagerConfig.MaxPortalViewDistance.Value = v, "0");
            AddToggle(parent, 418f, "$cyronor_ui_adaptive", "$cyronor_ui_adaptive_desc",
                () => PortalManagerConfig.AdaptiveQuality.Value,
                v => PortalManagerConfig.AdaptiveQuality.Value = v);
        }

        /// <summary>
        /// Four sliders spaced 96 apart below an intro that can grow to two lines. Zone radius and
        /// zone count are whole-number sliders written through Mathf.RoundToInt.
        /// </summary>
        private void DrawStreaming()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_streaming_intro"),
                8f, 6f, ContentWidth - 36f, 38f, 13, ValheimPortalUiKit.Dim, autoHeight: true);

            AddSlider(parent, 66f, "$cyronor_ui_zone_radius", "$cyronor_ui_zone_radius_desc",
                0f, 3f, 1f, true, () => PortalManagerConfig.RemoteZoneRadius.Value,
                v => PortalManagerConfig.RemoteZoneRadius.Value = Mathf.RoundToInt(v), "0");
            AddSlider(parent, 162f, "$cyronor_ui_max_zones", "$cyronor_ui_max_zones_desc",
                1f, 512f, 1f, true, () => PortalManagerConfig.MaxRemoteZones.Value,
                v => PortalManagerConfig.MaxRemoteZones.Value = Mathf.RoundToInt(v), "0");
            AddSlider(parent, 258f, "$cyronor_ui_activation", "$cyronor_ui_activation_desc",
                0f, 512f, 8f, false, () => PortalManagerConfig.PortalInterestActivationDistance.Value,
                v => PortalManagerConfig.PortalInterestActivationDistance.Value = v, "0");
            AddSlider(parent, 354f, "$cyronor_ui_grace", "$cyronor_ui_grace_desc",
                0f, 60f, 1f, false, () => PortalManagerConfig.RemoteUnloadGraceSeconds.Value,
                v => PortalManagerConfig.RemoteUnloadGraceSeconds.Value = v, "0");
        }

        /// <summary>
        /// Four toggles 64 apart, then three 0 to 3 or 0 to 2 sliders in steps of 0.05, each shown
        /// with two decimals.
        /// </summary>
        private void DrawAppearance()
        {
            Transform parent = _pageRoot.transform;
            AddToggle(parent, 4f, "$cyronor_ui_atmosphere", "$cyronor_ui_atmosphere_desc",
                () => PortalManagerConfig.EnableAtmosphere.Value,
                v => PortalManagerConfig.EnableAtmosphere.Value = v);
            AddToggle(parent, 68f, "$cyronor_ui_climate", "$cyronor_ui_climate_desc",
                () => PortalManagerConfig.EnableClimateSpread.Value,
                v => PortalManagerConfig.EnableClimateSpread.Value = v);
            AddToggle(parent, 132f, "$cyronor_ui_transitions", "$cyronor_ui_transitions_desc",
                () => PortalManagerConfig.EnableTransitionEffects.Value,
                v => PortalManagerConfig.EnableTransitionEffects.Value = v);
            AddToggle(parent, 196f, "$cyronor_ui_sounds", "$cyronor_ui_sounds_desc",
                () => PortalManagerConfig.EnableWeatherSounds.Value,
                v => PortalManagerConfig.EnableWeatherSounds.Value = v);
            AddSlider(parent, 264f, "$cyronor_ui_glow_day", "$cyronor_ui_glow_day_desc",
                0f, 3f, 0.05f, false, () => PortalManagerConfig.ImpressionGlowDay.Value,
                v => PortalManagerConfig.ImpressionGlowDay.Value = v, "0.00");
            AddSlider(parent, 340f, "$cyronor_ui_glow_night", "$cyronor_ui_glow_night_desc",
                0f, 3f, 0.05f, false, () => PortalManagerConfig.ImpressionGlowNight.Value,
                v => PortalManagerConfig.ImpressionGlowNight.Value = v, "0.00");
            AddSlider(parent, 416f, "$cyronor_ui_weather", "$cyronor_ui_weather_desc",
                0f, 2f, 0.05f, false, () => PortalManagerConfig.AtmosphereDensity.Value,
                v => PortalManagerConfig.AtmosphereDensity.Value = v, "0.00");
        }

        /// <summary>
        /// Each effect is a compact toggle followed by its indented duration and strength sub-rows;
        /// y advances 36 to 42 per row, so the last row sits at 2 + 526 = 528. The same duration
        /// and strength label tokens are reused under each effect.
        /// </summary>
        private void DrawTransition()
        {
            Transform parent = _pageRoot.transform;
            float y = 2f;
            AddCompactToggle(parent, y, "$cyronor_ui_transition_enable",
                () => PortalManagerConfig.EnablePortalTransition.Value,
                v => PortalManagerConfig.EnablePortalTransition.Value = v);
            AddCompactToggle(parent, y += 42f, "$cyronor_ui_transition_refraction",
                () => PortalManagerConfig.TransitionRefraction.Value,
                v => PortalManagerConfig.TransitionRefraction.Value = v);
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_transition_duration", 0.1f, 1.2f, 0.05f,
                () => PortalManagerConfig.RefractionDuration.Value,
                v => PortalManagerConfig.RefractionDuration.Value = v, "0.00 s", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_transition_strength", 0f, 3f, 0.05f,
                () => PortalManagerConfig.RefractionStrength.Value,
                v => PortalManagerConfig.RefractionStrength.Value = v, "0.00", sub: true);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_transition_blend",
                () => PortalManagerConfig.TransitionEnvironmentBlend.Value,
                v => PortalManagerConfig.TransitionEnvironmentBlend.Value = v);
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_transition_duration",
                0.1f, 2f, 0.05f, () => PortalManagerConfig.EnvironmentBlendDuration.Value,
                v => PortalManagerConfig.EnvironmentBlendDuration.Value = v, "0.00 s", sub: true);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_transition_stretch",
                () => PortalManagerConfig.TransitionDepthStretch.Value,
                v => PortalManagerConfig.TransitionDepthStretch.Value = v);
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_transition_duration",
                0.05f, 0.8f, 0.05f, () => PortalManagerConfig.DepthStretchDuration.Value,
                v => PortalManagerConfig.DepthStretchDuration.Value = v, "0.00 s", sub: true);
            // The "0.0%" format turns the 0 to 0.15 range into 0.0% to 15.0%, one decimal for each
            // 0.005 step.
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_transition_strength",
                0f, 0.15f, 0.005f, () => PortalManagerConfig.DepthStretchStrength.Value,
                v => PortalManagerConfig.DepthStretchStrength.Value = v, "0.0%", sub: true);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_transition_pull",
                () => PortalManagerConfig.TransitionPull.Value,
                v => PortalManagerConfig.TransitionPull.Value = v);
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_transition_duration",
                0.1f, 1.5f, 0.05f, () => PortalManagerConfig.PullDuration.Value,
                v => PortalManagerConfig.PullDuration.Value = v, "0.00 s", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_transition_pull_strength",
                0f, 30f, 0.5f, () => PortalManagerConfig.PullStrength.Value,
                v => PortalManagerConfig.PullStrength.Value = v, "0.0°", sub: true);
        }

        /// <summary>
        /// A stage choice button, three toggles, exposure and inset sliders, then the frozen-view
        /// and light-leak toggles, the latter with two sub-sliders.
        /// </summary>
        private void DrawViews()
        {
            Transform parent = _pageRoot.transform;
            float y = 2f;
            // The label shows the localized name of the current stage, and a click advances the
            // config to the next stage in enum order.
            AddCompactChoice(parent, y, "$cyronor_ui_composite_stage",
                () => CyronorLocalization.L(StageToken(PortalManagerConfig.CompositeStage.Value)),
                () => PortalManagerConfig.CompositeStage.Value = NextStage(PortalManagerConfig.CompositeStage.Value));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_write_depth",
                () => PortalManagerConfig.WritePortalDepth.Value,
                v => PortalManagerConfig.WritePortalDepth.Value = v);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_exposure_catch_up",
                () => PortalManagerConfig.ExposureCatchUp.Value,
                v => PortalManagerConfig.ExposureCatchUp.Value = v);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_straddling",
                () => PortalManagerConfig.EnableVisualStraddling.Value,
                v => PortalManagerConfig.EnableVisualStraddling.Value = v);
            AddCompactSlider(parent, y += 40f, "$cyronor_ui_composite_exposure", 0.1f, 8f, 0.05f,
                () => PortalManagerConfig.CompositeExposure.Value,
                v => PortalManagerConfig.CompositeExposure.Value = v, "0.00x");
            AddCompactSlider(parent, y += 40f, "$cyronor_ui_opening_inset", -0.1f, 0.3f, 0.01f,
                () => PortalManagerConfig.OpeningInset.Value,
                v => PortalManagerConfig.OpeningInset.Value = v, "0.00 m");
            AddCompactToggle(parent, y += 44f, "$cyronor_ui_frozen_views",
                () => PortalManagerConfig.EnableFrozenViews.Value,
                v => PortalManagerConfig.EnableFrozenViews.Value = v);
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_light_leak",
                () => PortalManagerConfig.EnableLightLeakage.Value,
                v => PortalManagerConfig.EnableLightLeakage.Value = v);
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_intensity", 0f, 2f, 0.05f,
                () => PortalManagerConfig.LightLeakageIntensity.Value,
                v => PortalManagerConfig.LightLeakageIntensity.Value = v, "0.00", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_range", 1f, 8f, 0.1f,
                () => PortalManagerConfig.LightLeakageRange.Value,
                v => PortalManagerConfig.LightLeakageRange.Value = v, "0.0 m", sub: true);
        }

        /// <summary>
        /// Maps a stage to its label token; BeforeTransparent and any value not listed fall to the
        /// default token.
        /// </summary>
        private static string StageToken(CyronorCompositeStage stage)
        {
            switch (stage)
            {
                case CyronorCompositeStage.AfterTransparent:
                    return "$cyronor_ui_stage_after_transparent";
                case CyronorCompositeStage.BeforePostProcessing:
                    return "$cyronor_ui_stage_before_post";
                default:
                    return "$cyronor_ui_stage_before_transparent";
            }
        }

        // Cycles the stages in their enum order.
        private static CyronorCompositeStage NextStage(CyronorCompositeStage stage)
        {
            // Example with three enum values: the last value has index 2, (2 + 1) % 3 = 0, so the
            // cycle wraps to the first. A value that is not defined gives IndexOf -1 and therefore
            // index 0.
            var stages = (CyronorCompositeStage[])Enum.GetValues(typeof(CyronorCompositeStage));
            return stages[(Array.IndexOf(stages, stage) + 1) % stages.Length];
        }

        /// <summary>
        /// Every control on this page writes through SetServerSetting; the reads are unguarded, so
        /// anyone sees the current values but only an allowed editor can change them.
        /// </summary>
        private void DrawCreatures()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_server_page"),
                8f, 2f, ContentWidth - 36f, 20f, 12, ValheimPortalUiKit.Dim);
            float y = 26f;
            AddCompactToggle(parent, y, "$cyronor_ui_creature_traversal",
                () => PortalManagerConfig.AllowCreatureTraversal.Value,
                v => SetServerSetting(() => PortalManagerConfig.AllowCreatureTraversal.Value = v));
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_max_height", 0.5f, 6f, 0.1f,
                () => PortalManagerConfig.MaxCreatureHeight.Value,
                v => SetServerSetting(() => PortalManagerConfig.MaxCreatureHeight.Value = v), "0.0 m", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_max_width", 0.2f, 6f, 0.1f,
                () => PortalManagerConfig.MaxCreatureWidth.Value,
                v => SetServerSetting(() => PortalManagerConfig.MaxCreatureWidth.Value = v), "0.0 m", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_cooldown", 0f, 10f, 0.05f,
                () => PortalManagerConfig.CreatureTraversalCooldown.Value,
                v => SetServerSetting(() => PortalManagerConfig.CreatureTraversalCooldown.Value = v), "0.00 s", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_search_radius", 5f, 128f, 1f,
                () => PortalManagerConfig.CreaturePortalSearchRadius.Value,
                v => SetServerSetting(() => PortalManagerConfig.CreaturePortalSearchRadius.Value = v), "0 m", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_route_advantage", 0f, 64f, 1f,
                () => PortalManagerConfig.PortalRouteAdvantage.Value,
                v => SetServerSetting(() => PortalManagerConfig.PortalRouteAdvantage.Value = v), "0 m", sub: true);
            // The excluded-creatures text is trimmed and committed when editing ends, not on each
            // keystroke.
            AddCompactText(parent, y += 34f, "$cyronor_ui_excluded", () => PortalManagerConfig.ExcludedCreatures.Value,
                v => SetServerSetting(() => PortalManagerConfig.ExcludedCreatures.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_sense",
                () => PortalManagerConfig.CreaturesSenseThroughPortals.Value,
                v => SetServerSetting(() => PortalManagerConfig.CreaturesSenseThroughPortals.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_hearing",
                () => PortalManagerConfig.PortalHearing.Value,
                v => SetServerSetting(() => PortalManagerConfig.PortalHearing.Value = v));
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_hearing_share", 0f, 1f, 0.05f,
                () => PortalManagerConfig.PortalHearingMultiplier.Value,
                v => SetServerSetting(() => PortalManagerConfig.PortalHearingMultiplier.Value = v), "0%", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_hearing_range", 4f, 64f, 1f,
                () => PortalManagerConfig.PortalHearingMaxRange.Value,
                v => SetServerSetting(() => PortalManagerConfig.PortalHearingMaxRange.Value = v), "0 m", sub: true);
            AddCompactSlider(parent, y += 34f, "$cyronor_ui_hearing_falloff", 0f, 10f, 0.1f,
                () => PortalManagerConfig.PortalHearingDistanceFactor.Value,
                v => SetServerSetting(() => PortalManagerConfig.PortalHearingDistanceFactor.Value = v), "0.0 m", sub: true);
        }

        /// <summary>
        /// Server link rules, then five one-way traveller-kind buttons and the re-entry clearance
        /// slider.
        /// </summary>
        private void DrawLinks()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_server_page"),
                8f, 2f, ContentWidth - 36f, 20f, 12, ValheimPortalUiKit.Dim);
            float y = 26f;
            AddCompactToggle(parent, y, "$cyronor_ui_reach",
                () => PortalManagerConfig.ReachThroughPortals.Value,
                v => SetServerSetting(() => PortalManagerConfig.ReachThroughPortals.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_vanilla_links",
                () => PortalManagerConfig.AllowVanillaLinks.Value,
                v => SetServerSetting(() => PortalManagerConfig.AllowVanillaLinks.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_item_rules",
                () => PortalManagerConfig.ApplyVanillaItemRules.Value,
                v => SetServerSetting(() => PortalManagerConfig.ApplyVanillaItemRules.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_close_walled",
                () => PortalManagerConfig.CloseWalledSides.Value,
                v => SetServerSetting(() => PortalManagerConfig.CloseWalledSides.Value = v));
            AddCompactToggle(parent, y += 40f, "$cyronor_ui_temporary_links",
                () => PortalManagerConfig.EnableTemporaryLinks.Value,
                v => SetServerSetting(() => PortalManagerConfig.EnableTemporaryLinks.Value = v));
            AddCompactSlider(parent, y += 36f, "$cyronor_ui_temporary_seconds", 10f, 3600f, 10f,
                () => PortalManagerConfig.TemporaryLinkSeconds.Value,
                v => SetServerSetting(() => PortalManagerConfig.TemporaryLinkSeconds.Value = v), "0 s", sub: true);

            // One-way holds: which travellers a one-way gate stops.
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_one_way_holds"),
                8f, (y += 44f) + 4f, 388f, 24f, 15, ValheimPortalUiKit.Off);
            y += 32f;
            // Each kind is a single flag of CyronorTravellerKinds, so every button flips exactly
            // one bit of OneWayAppliesTo.
            var kinds = new[]
            {
                (CyronorTravellerKinds.Players, "$cyronor_ui_kind_players"),
                (CyronorTravellerKinds.Creatures, "$cyronor_ui_kind_creatures"),
                (CyronorTravellerKinds.Tames, "$cyronor_ui_kind_tames"),
                (CyronorTravellerKinds.Projectiles, "$cyronor_ui_kind_projectiles"),
                (CyronorTravellerKinds.Objects, "$cyronor_ui_kind_objects")
            };
            float width = 524f;
            // Five buttons share 524 units: each is 104.8 wide and starts 110.8 after the last,
            // from x 28, so the last one ends at 28 + 4 * 110.8 + 104.8 = 576.
            float buttonWidth = width / kinds.Length;
            for (int i = 0; i < kinds.Length; i++)
            {
                // A per-iteration copy, so each lambda keeps its own kind rather than the loop's
                // final one.
                var captured = kinds[i];
                UiButton button = ValheimPortalUiKit.Button(parent, string.Empty, 28f + i * (buttonWidth + 6f), y,
                    buttonWidth, 30f,
                    () =>
                    {
                        // XOR adds the flag when it is missing and removes it when it is set.
                        // Example: Players | Creatures with the Creatures button pressed becomes
                        // Players.
                        SetServerSetting(() => PortalManagerConfig.OneWayAppliesTo.Value ^= captured.Item1);
                        // Refreshes immediately so the button's colour changes on the click
                        // instead of at the next tick.
                        Refresh();
                    });
                _choices.Add(new ChoiceBinding
                {
                    Button = button,
                    Text = () => CyronorLocalization.L(captured.Item2),
                    Active = () => (PortalManagerConfig.OneWayAppliesTo.Value & captured.Item1) != 0
                });
            }

            AddCompactSlider(parent, y += 50f, "$cyronor_ui_reentry", 0.02f, 0.5f, 0.01f,
                () => PortalManagerConfig.ReentryClearance.Value,
                v => PortalManagerConfig.ReentryClearance.Value = v, "0.00 m");
        }

        /// <summary>
        /// Camera isolation toggle, three lists edited as free text, the departed-area retain
        /// slider and the streaming log toggle.
        /// </summary>
        private void DrawAdvanced()
        {
            Transform parent = _pageRoot.transform;
            float y = 2f;
            AddCompactToggle(parent, y, "$cyronor_ui_isolate_cameras",
                () => PortalManagerConfig.DisableForeignCameraComponents.Value,
                v => PortalManagerConfig.DisableForeignCameraComponents.Value = v);
            AddCompactText(parent, y += 40f, "$cyronor_ui_disabled_keywords",
                () => PortalManagerConfig.IsolationDisabledKeywords.Value,
                v => PortalManagerConfig.IsolationDisabledKeywords.Value = v);
            AddCompactText(parent, y += 36f, "$cyronor_ui_white_textures",
                () => PortalManagerConfig.IsolationWhiteTextures.Value,
                v => PortalManagerConfig.IsolationWhiteTextures.Value = v);
            AddCompactText(parent, y += 36f, "$cyronor_ui_black_textures",
                () => PortalManagerConfig.IsolationBlackTextures.Value,
                v => PortalManagerConfig.IsolationBlackTextures.Value = v);
            AddCompactSlider(parent, y += 48f, "$cyronor_ui_departed_retain", 0f, 30f, 1f,
                () => PortalManagerConfig.DepartedAreaRetainSeconds.Value,
                v => PortalManagerConfig.DepartedAreaRetainSeconds.Value = v, "0 s");
            AddCompactToggle(parent, y += 44f, "$cyronor_ui_log_streaming",
                () => PortalManagerConfig.LogStreamingStats.Value,
                v => PortalManagerConfig.LogStreamingStats.Value = v);
        }

        /// <summary>
        /// One toggle and two 0 to 2 sliders for the glass edge effect, below an intro that may
        /// wrap.
        /// </summary>
        private void DrawGlass()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_glass_intro"),
                8f, 6f, ContentWidth - 36f, 26f, 13, ValheimPortalUiKit.Dim, autoHeight: true);

            AddToggle(parent, 40f, "$cyronor_ui_glass_edge", "$cyronor_ui_glass_edge_desc",
                () => PortalManagerConfig.EnableGlassEdge.Value,
                v => PortalManagerConfig.EnableGlassEdge.Value = v);
            AddSlider(parent, 112f, "$cyronor_ui_glass_refraction", "$cyronor_ui_glass_refraction_desc",
                0f, 2f, 0.05f, false, () => PortalManagerConfig.GlassRefraction.Value,
                v => PortalManagerConfig.GlassRefraction.Value = v, "0.00");
            AddSlider(parent, 188f, "$cyronor_ui_glass_highlight", "$cyronor_ui_glass_highlight_desc",
                0f, 2f, 0.05f, false, () => PortalManagerConfig.GlassHighlight.Value,
                v => PortalManagerConfig.GlassHighlight.Value = v, "0.00");
        }

        /// <summary>
        /// Draws the two hotkey capture buttons and the menu-size dropdown. The capture buttons
        /// start with empty labels; RefreshKeyButton writes either the current shortcut or the
        /// press-a-key prompt.
        /// </summary>
        private void DrawInterface()
        {
            Transform parent = _pageRoot.transform;
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_interface_intro"),
                8f, 6f, ContentWidth - 36f, 26f, 13, ValheimPortalUiKit.Dim, autoHeight: true);

            // The menu hotkey: the capture button records the next key pressed,
            // and Escape cancels the capture.
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_menu_key"),
                8f, 36f, 388f, 26f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_menu_key_desc"),
                8f, 61f, 430f, 42f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            _keyButton = ValheimPortalUiKit.Button(parent, string.Empty, 454f, 39f, 112f, 32f,
                () => ToggleCapture(PortalManagerConfig.ToggleKey), 13);

            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_menu_size"),
                8f, 104f, 388f, 26f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_menu_size_desc"),
                8f, 129f, 430f, 42f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            GameObject dropdown = GUIManager.Instance.CreateDropDown(parent, new Vector2(0f, 1f),
                new Vector2(0f, 1f), Vector2.zero, 14, 112f, 32f);
            ValheimPortalUiKit.Place(dropdown, 454f, 107f, 112f, 32f, parent);
            _scaleDropdown = dropdown.GetComponent<Dropdown>();
            if (_scaleDropdown != null)
            {
                _scaleDropdown.ClearOptions();
                var labels = new List<string>();
                foreach (float step in ScaleSteps)
                {
                    // Labels such as "1.00x" and "1.25x", in the same order as ScaleSteps, so an
                    // option index selects the matching step.
                    labels.Add(step.ToString("0.00") + "x");
                }
                _scaleDropdown.AddOptions(labels);
                // Set without notifying, so building the page does not fire the listener and write
                // MenuScale back.
                _scaleDropdown.SetValueWithoutNotify(ScaleIndex());
                _scaleDropdown.onValueChanged.AddListener(index =>
                {
                    // Only a valid index writes the entry; ApplyScale runs either way and leaves
                    // the scale unchanged if the entry did not change.
                    if (index >= 0 && index < ScaleSteps.Length)
                    {
                        PortalManagerConfig.MenuScale.Value = ScaleSteps[index];
                    }
                    // Applied at once rather than waiting for Refresh to notice the difference
                    // from _appliedScale.
                    ApplyScale();
                });
            }

            // The tilt hotkey, captured the same way.
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_tilt_key"),
                8f, 172f, 388f, 26f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_tilt_key_desc"),
                8f, 197f, 430f, 42f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            _tiltKeyButton = ValheimPortalUiKit.Button(parent, string.Empty, 454f, 175f, 112f, 32f,
                () => ToggleCapture(PortalManagerConfig.TiltKey), 13);
        }

        // A second press on the same capture button cancels; a press on the
        // other one moves the capture there.
        private void ToggleCapture(ConfigEntry<KeyboardShortcut> target)
        {
            _capturingKey = !_capturingKey || _captureTarget != target;
            _captureTarget = target;
            Refresh();
        }

        /// <summary>
        /// Index of the step closest to the configured scale. A strict comparison keeps the earlier
        /// step on a tie: 1.375 is equally far from 1.25 and 1.5 and selects index 1. Refresh calls
        /// it to keep the dropdown in line with the entry.
        /// </summary>
        private static int ScaleIndex()
        {
            int best = 0;
            for (int i = 1; i < ScaleSteps.Length; i++)
            {
                if (Mathf.Abs(ScaleSteps[i] - PortalManagerConfig.MenuScale.Value) <
                    Mathf.Abs(ScaleSteps[best] - PortalManagerConfig.MenuScale.Value))
                {
                    best = i;
                }
            }
            return best;
        }

        // Keyboard keys only (codes below Mouse0), minus the modifier keys
        // themselves (a KeyboardShortcut's modifiers are listed separately).
        private static KeyCode[] BuildBindableKeys()
        {
            var keys = new List<KeyCode>();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key >= KeyCode.Mouse0 || Array.IndexOf(Modifiers, key) >= 0 ||
                    keys.Contains(key))
                {
                    continue;
                }
                keys.Add(key);
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Called every frame during a capture. Escape cancels without binding, even though Escape
        /// is itself a bindable key. Otherwise the first key in BindableKeys pressed this frame is
        /// bound together with every modifier held at that moment; pressing a modifier alone binds
        /// nothing and capture continues.
        /// </summary>
        private void CaptureKey()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _capturingKey = false;
                Refresh();
                return;
            }

            foreach (KeyCode key in BindableKeys)
            {
                if (!Input.GetKeyDown(key))
                {
                    continue;
                }
                // Example: holding Left Ctrl and pressing K yields KeyboardShortcut(K,
                // LeftControl). Held modifiers are read with GetKey, the pressed key with
                // GetKeyDown.
                var modifiers = new List<KeyCode>();
                foreach (KeyCode modifier in Modifiers)
                {
                    if (Input.GetKey(modifier))
                    {
                        modifiers.Add(modifier);
                    }
                }

                // Falls back to the menu hotkey should a capture start without a target.
                ConfigEntry<KeyboardShortcut> target = _captureTarget ?? PortalManagerConfig.ToggleKey;
                target.Value = new KeyboardShortcut(key, modifiers.ToArray());
                _capturingKey = false;
                SolvaliaPlugin.LogDebug(String.Format("Portal manager: {0} bound to {1}.",
                    target.Definition.Key, target.Value));
                Refresh();
                return;
            }
        }

        private bool VanillaPage
        {
            get { return _page == Page.VanillaPortals; }
        }

        /// <summary>
        /// Reads and writes the show filter of whichever list is drawn, so the two lists never
        /// share one.
        /// </summary>
        private PortalFilter ShowFilter
        {
            get { return VanillaPage ? _vanillaShow : _portalShow; }
            set
            {
                if (VanillaPage)
                {
                    _vanillaShow = value;
                }
                else
                {
                    _portalShow = value;
                }
            }
        }

        /// <summary>
        /// Draws the search field, the sort and show buttons, the hint, the column headings and an
        /// empty rows container, then fills the rows. The Live and Climate headings exist only for
        /// the plugin's own gates.
        /// </summary>
        private void DrawPortals()
        {
            Transform parent = _pageRoot.transform;
            float width = ContentWidth - 20f;
            bool vanilla = VanillaPage;

            GameObject search = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f),
                new Vector2(0f, 1f), Vector2.zero, InputField.ContentType.Standard,
                CyronorLocalization.L(vanilla ? "$cyronor_ui_search_portals" : "$cyronor_ui_search_gates"),
                14, 200f, 30f);
            ValheimPortalUiKit.Place(search, 8f, 4f, 200f, 30f, parent);
            _portalSearch = search.GetComponent<InputField>();
            if (_portalSearch != null)
            {
                _portalSearch.text = _portalFilter;
                // Typing redraws only the rows; redrawing the whole page would destroy this field
                // while it is being typed into. A new query always goes back to the first page.
                _portalSearch.onValueChanged.AddListener(value =>
                {
                    _portalFilter = value ?? string.Empty;
                    _portalPage = 0;
                    DrawPortalRows();
                });
            }

            // The sort button flips between name and distance and redraws the whole page, because
            // its own label is set only when the page is drawn.
            UiButton sortButton = ValheimPortalUiKit.Button(parent, string.Empty, 216f, 4f, 170f, 30f,
                () => { _portalSort = _portalSort == PortalSort.Name ? PortalSort.Distance : PortalSort.Name; _portalPage = 0; DrawPage(); });
            sortButton.Text.text = CyronorLocalization.L(_portalSort == PortalSort.Name ? "$cyronor_ui_sort_name" : "$cyronor_ui_sort_distance");

            PortalFilter[] filters = vanilla ? VanillaFilters : CyronorFilters;
            ValheimPortalUiKit.Button(parent, string.Empty, 394f, 4f, 190f, 30f, () =>
            {
                // Advances to the next filter of this list, wrapping at the end. A filter missing
                // from the list gives IndexOf -1, so the cycle restarts at All.
                ShowFilter = filters[(Array.IndexOf(filters, ShowFilter) + 1) % filters.Length];
                _portalPage = 0;
                DrawPage();
            }).Text.text = CyronorLocalization.Format("$cyronor_ui_show",
                CyronorLocalization.L(FilterNames[(int)ShowFilter]));

            _portalHint = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 38f, width - 16f, 28f, 11,
                ValheimPortalUiKit.Dim, autoHeight: true);

            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_col_map"),
                MapX, 66f, MapWidth, 16f, 11, ValheimPortalUiKit.Dim, TextAlignmentOptions.Center);
            if (!vanilla)
            {
                ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_col_live"),
                    LiveX, 66f, ToggleWidth, 16f, 11, ValheimPortalUiKit.Dim, TextAlignmentOptions.Center);
                ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_col_climate"),
                    ClimateX, 66f, ToggleWidth, 16f, 11, ValheimPortalUiKit.Dim, TextAlignmentOptions.Center);
            }
            // The rows container starts below the headings at 84 and is 404 high, room for eight
            // rows and the pager.
            _portalRows = ValheimPortalUiKit.Container("PortalRows", parent, 0f, 84f, width, 404f);
            DrawPortalRows();
        }

        // Rebuilds the rows from the directory, remembering the version drawn
        // so Refresh can redraw when the directory changes.
        private void DrawPortalRows()
        {
            if (_portalRows == null)
            {
                return;
            }

            ValheimPortalUiKit.DestroyChildren(_portalRows);
            _toggles.Clear();
            _unlinkButtons.Clear();
            _temporaryLines.Clear();
            Transform parent = _portalRows.transform;
            CyronorDirectory directory = CyronorDirectory.Instance;
            // Stored before anything else, so the Refresh this method ends with sees a matching
            // version and does not redraw again.
            _drawnDirectoryVersion = directory?.Version ?? -1;
            float width = ContentWidth - 20f;
            bool vanilla = VanillaPage;
            Player localPlayer = Player.m_localPlayer;
            // Without a player there is no position to measure from: distance sort is skipped and
            // the rows omit the distance text.
            Vector3 here = localPlayer != null ? localPlayer.transform.position : Vector3.zero;

            // The vanilla tab lists the game's own portals; the other list shows the plugin's
            // gates. With no directory both lists are empty.
            IReadOnlyList<CyronorEntry> source = directory == null
                ? null : vanilla ? directory.VanillaEntries : directory.Entries;
            _filtered.Clear();
            if (source != null)
            {
                foreach (CyronorEntry entry in source)
                {
                    if (MatchesFilter(entry) && MatchesShow(entry))
                    {
                        _filtered.Add(entry);
                    }
                }
            }
            // Sorts by squared distance, which orders the same as true distance without a square
            // root. Name sort does not reorder, so the list keeps the directory's order.
            if (_portalSort == PortalSort.Distance && localPlayer != null)
            {
                _filtered.Sort((left, right) =>
                {
                    Vector3 a = left.Position - here;
                    Vector3 b = right.Position - here;
                    return (a.sqrMagnitude).CompareTo(b.sqrMagnitude);
                });
            }

            // total counts every entry in the source; shown counts those left after search and
            // show filtering.
            int total = source?.Count ?? 0;
            int shown = _filtered.Count;
            // Ceiling division with at least one page: 17 entries give (17 + 7) / 8 = 3 pages, and
            // 0 entries still give 1.
            int pages = Mathf.Max(1, (shown + RowsPerPage - 1) / RowsPerPage);
            // Clamping here lets TurnPortalPage and a shrinking result set step past either end
            // safely; 10 entries while on page 3 land on page 2, the last.
            _portalPage = Mathf.Clamp(_portalPage, 0, pages - 1);

            if (_portalHint != null)
            {
                // No entries at all, entries but none matching, or the list's column help; the
                // gate list's help also states the global live and climate defaults.
                _portalHint.text = total == 0
                    ? CyronorLocalization.L(vanilla ? "$cyronor_ui_hint_no_portals" : "$cyronor_ui_hint_no_gates")
                    : shown == 0
                        ? CyronorLocalization.L("$cyronor_ui_hint_no_match")
                        : vanilla
                            ? CyronorLocalization.L("$cyronor_ui_hint_portals")
                            : CyronorLocalization.Format("$cyronor_ui_hint_gates",
                                OnOff(CyronorLiveView.DefaultShowsView), OnOff(CyronorClimateSpread.DefaultSpreads));
            }
            // With nothing to show no rows or pager are drawn, but the rest of the panel is still
            // refreshed.
            if (shown == 0)
            {
                Refresh();
                return;
            }

            int first = _portalPage * RowsPerPage;
            for (int i = first; i < Mathf.Min(shown, first + RowsPerPage); i++)
            {
                CyronorEntry entry = _filtered[i];
                // Row i of the page sits at 2 + i * 46; the well is drawn 2 above it and is 44
                // high.
                float y = 2f + (i - first) * RowHeight;
                // Alternating wells behind every other row.
                if ((i - first) % 2 == 0)
                {
                    ValheimPortalUiKit.Well(parent, "PortalRow", 0f, y - 2f, width, 44f);
                }
                string name = string.IsNullOrEmpty(entry.Tag) ? CyronorLocalization.L("$cyronor_ui_no_tag") : entry.Tag;
                // A separate local for the lambdas below, so each row's buttons act on their own
                // entry.
                CyronorEntry captured = entry;
                if (vanilla)
                {
                    ValheimPortalUiKit.Label(parent, name, 8f, y + 2f, 284f, 22f, 15, ValheimPortalUiKit.Off);
                }
                else
                {
                    // Linked or held rows need room for an unlink or relink button, so the tag
                    // shrinks from 190 to 128 and the "..." and rename buttons shift 62 left.
                    // Linked: "..." at 140, rename at 170, unlink at 232; unlinked: "..." at 202
                    // and rename at 232.
                    float tagWidth = MapX - (entry.Linked || entry.Held ? 170f : 108f);
                    ValheimPortalUiKit.Label(parent, name, 8f, y + 2f, tagWidth, 22f, 15, ValheimPortalUiKit.Off);
                    ValheimPortalUiKit.Button(parent, "...", MapX - (entry.Linked || entry.Held ? 158f : 96f), y + 3f,
                        26f, 22f, () => OpenDetails(captured.Id), 11);
                    ValheimPortalUiKit.Button(parent, CyronorLocalization.L("$cyronor_ui_rename"),
                        MapX - (entry.Linked || entry.Held ? 128f : 66f), y + 3f, 58f, 22f,
                        () => RenameGate(captured), 11);
                    if (entry.Linked)
                    {
                        UiButton unlink = ValheimPortalUiKit.Button(parent,
                            CyronorLocalization.L("$cyronor_ui_unlink"), 232f, y + 3f, 58f, 22f,
                            () => UnlinkGate(captured), 11);
                        // Registered so Refresh can switch this button to its confirm label while
                        // this gate is armed.
                        _unlinkButtons.Add((unlink, entry.Id));
                    }
                    else if (entry.Held)
                    {
                        ValheimPortalUiKit.Button(parent, CyronorLocalization.L("$cyronor_ui_relink"),
                            232f, y + 3f, 58f, 22f, () => RelinkGate(captured), 11);
                    }
                }
                // The distance text is computed once per draw; temporary rows reuse it while their
                // countdown is redrawn.
                string away = localPlayer != null
                    ? CyronorLocalization.Format("$cyronor_ui_away", Distance(here, entry.Position))
                    : string.Empty;
                TMP_Text describe = ValheimPortalUiKit.Label(parent, Describe(entry, away), 8f,
                    y + 23f, 290f, 18f, 11, ValheimPortalUiKit.Dim);
                // Only the plugin's gates can be temporary; those rows are kept so Refresh
                // rewrites the countdown every tick.
                if (!vanilla && CyronorTemporary.IsTemporary(Zdo(entry.Id)))
                {
                    _temporaryLines.Add((describe, entry, away));
                }

                // The On Map toggle reads the directory's mark live and writes through SetMarked;
                // it appears on both lists.
                AddRowToggle(parent, MapX, y + 5f, MapWidth,
                    () => CyronorDirectory.Instance != null && CyronorDirectory.Instance.IsMarked(captured.Id),
                    v => CyronorDirectory.Instance?.SetMarked(captured, v));
                if (!vanilla)
                {
                    if (!entry.Linked)
                    {
                        // An unlinked row replaces both toggles with a note: "on hold" for a held
                        // gate, otherwise the directory's waiting hint or the plain unlinked note
                        // when there is none. The continue skips the Live and Climate toggles.
                        string note = !entry.Held
                            ? CyronorDirectory.WaitingHint(Zdo(entry.Id))
                              ?? CyronorLocalization.L("$cyronor_ui_row_unlinked")
                            : CyronorLocalization.L("$cyronor_ui_row_on_hold");
                        ValheimPortalUiKit.Label(parent, note, LiveX, y + 3f, ClimateX + ToggleWidth - LiveX, 36f,
                            11, ValheimPortalUiKit.Dim, TextAlignmentOptions.Center, autoHeight: true);
                        continue;
                    }
                    // A gate paired with the other kind of portal draws no view,
                    // so its Live column is a label instead of a toggle.
                    if (entry.PairIsOtherKind)
                    {
                        ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_row_classic"),
                            LiveX, y + 10f, ToggleWidth, 20f, 11, ValheimPortalUiKit.Dim,
                            TextAlignmentOptions.Center);
                    }
                    else
                    {
                        // Reads whether the view currently shows, requests the opposite on click,
                        // and marks the label as the default when the gate's mode follows the
                        // global setting.
                        AddRowToggle(parent, LiveX, y + 5f, ToggleWidth,
                            () => CyronorLiveView.ShowsView(Zdo(captured.Id)),
                            v => CyronorLiveView.RequestLive(captured.Id, v),
                            () => CyronorLiveView.GetMode(Zdo(captured.Id)) == CyronorLiveMode.Default);
                    }
                    // Built the same way as the Live toggle, from the climate spread's state and
                    // mode.
                    AddRowToggle(parent, ClimateX, y + 5f, ToggleWidth,
                        () => CyronorClimateSpread.Spreads(Zdo(captured.Id)),
                        v => CyronorClimateSpread.RequestSpread(captured.Id, v),
                        () => CyronorClimateSpread.GetMode(Zdo(captured.Id)) == CyronorClimateMode.Default);
                }
            }

            // Page turn and count, below the rows.
            float bottom = 372f;
            // The count reads "N gates" when nothing is filtered out and "shown of total"
            // otherwise.
            string count = shown == total
                ? CyronorLocalization.Format(vanilla ? "$cyronor_ui_count_portals" : "$cyronor_ui_count_gates", total)
                : CyronorLocalization.Format(vanilla ? "$cyronor_ui_count_portals_of" : "$cyronor_ui_count_gates_of", shown, total);
            // Several pages get arrows around a "page of pages" label; a single filtered page
            // shows only the count; a single unfiltered page shows no pager at all.
            if (pages > 1)
            {
                ValheimPortalUiKit.Button(parent, "<", 8f, bottom, 44f, 28f, () => TurnPortalPage(-1), 14);
                ValheimPortalUiKit.Label(parent,
                    CyronorLocalization.Format("$cyronor_ui_pager", _portalPage + 1, pages, count), 60f, bottom + 3f,
                    260f, 22f, 12, ValheimPortalUiKit.Dim);
                ValheimPortalUiKit.Button(parent, ">", 328f, bottom, 44f, 28f, () => TurnPortalPage(1), 14);
            }
            else if (shown != total)
            {
                ValheimPortalUiKit.Label(parent, count, 8f, bottom + 3f, 260f, 22f, 12, ValheimPortalUiKit.Dim);
            }
            // Fills the row toggles' labels, which were created empty.
            Refresh();
        }

        // Opens the details page for one gate.  Nothing keeps the gate's ZDO:
        // RefreshDetails re-reads it by id each time.
        private void OpenDetails(ZDOID gate)
        {
            _detailGate = gate;
            DrawPage();
        }

        // Back to the list; its page and filter are kept.
        private void CloseDetails()
        {
            _detailGate = ZDOID.None;
            DrawPage();
        }

        /// <summary>
        /// Draws three sections, direction, sealed side and lock, each with its own summary label;
        /// RefreshDetails fills every label and colour. Buttons sit 188 apart from x 8, each 180
        /// wide.
        /// </summary>
        private void DrawGateDetails()
        {
            Transform parent = _pageRoot.transform;
            float width = ContentWidth - 20f;

            ValheimPortalUiKit.Button(parent, CyronorLocalization.L("$cyronor_ui_back"), 8f, 4f, 96f, 28f, CloseDetails, 13);
            _detailTitle = ValheimPortalUiKit.Label(parent, string.Empty, 116f, 6f, width - 124f, 26f,
                17, GUIManager.Instance.ValheimOrange, TextAlignmentOptions.Left);
            _detailLink = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 38f, width - 16f, 32f,
                12, ValheimPortalUiKit.Dim, TextAlignmentOptions.Left, autoHeight: true);
            ValheimPortalUiKit.Divider(parent, 8f, 74f, width - 16f, 1f);

            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_direction"),
                8f, 80f, 388f, 24f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_direction_desc"),
                8f, 102f, width - 16f, 32f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            float x = 8f;
            var directions = new[]
            {
                ("$cyronor_direction_both", PortalTraversalDirection.Both),
                ("$cyronor_direction_out", PortalTraversalDirection.OutboundOnly),
                ("$cyronor_direction_in", PortalTraversalDirection.InboundOnly)
            };
            foreach (var pair in directions)
            {
                PortalTraversalDirection chosen = pair.Item2;
                UiButton button = ValheimPortalUiKit.Button(parent, CyronorLocalization.L(pair.Item1),
                    x, 136f, 180f, 28f, () => SetDirection(chosen), 13);
                _directionButtons.Add((button, chosen));
                x += 188f;
            }
            _directionSummary = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 168f,
                width - 16f, 44f, 12, ValheimPortalUiKit.Dim, TextAlignmentOptions.Left, autoHeight: true);

            ValheimPortalUiKit.Divider(parent, 8f, 214f, width - 16f, 1f);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_seal"),
                8f, 220f, 388f, 24f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_seal_desc"),
                8f, 242f, width - 16f, 32f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            x = 8f;
            var seals = new[]
            {
                ("$cyronor_seal_none", PortalSealedSide.None),
                ("$cyronor_seal_front", PortalSealedSide.Front),
                ("$cyronor_seal_back", PortalSealedSide.Back)
            };
            foreach (var pair in seals)
            {
                PortalSealedSide chosen = pair.Item2;
                UiButton button = ValheimPortalUiKit.Button(parent, CyronorLocalization.L(pair.Item1),
                    x, 276f, 180f, 28f, () => SetSealedSide(chosen), 13);
                _sealButtons.Add((button, chosen));
                x += 188f;
            }
            _sealSummary = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 308f, width - 16f, 32f,
                12, ValheimPortalUiKit.Dim, TextAlignmentOptions.Left, autoHeight: true);

            ValheimPortalUiKit.Divider(parent, 8f, 342f, width - 16f, 1f);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_lock"),
                8f, 348f, 388f, 24f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L("$cyronor_ui_lock_desc"),
                8f, 372f, 430f, 50f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            _lockButton = ValheimPortalUiKit.Button(parent, string.Empty, 454f, 352f, 112f, 32f, ToggleLock, 14);
            _lockStatus = ValheimPortalUiKit.Label(parent, string.Empty, 8f, 424f, width - 16f, 32f,
                12, ValheimPortalUiKit.Dim, TextAlignmentOptions.Left, autoHeight: true);

            RefreshDetails();
        }

        // Requests this gate's sealed side; the locked and access checks here
        // only report early what the request would be refused for.
        private void SetSealedSide(PortalSealedSide side)
        {
            Player player = Player.m_localPlayer;
            ZDO gate = Zdo(_detailGate);
            if (player == null || gate == null)
            {
                return;
            }
            if (SolvaliaSeal.Get(gate) == side)
            {
                return;
            }
            if (CyronorLock.IsLocked(gate))
            {
                player.Message(MessageHud.MessageType.Center, "$cyronor_msg_locked");
                return;
            }
            if (!PrivateArea.CheckAccess(gate.GetPosition(), 0f, false, false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }
            SolvaliaSeal.Request(_detailGate, side);
        }

        /// <summary>
        /// Appends a face suffix to a token prefix: Both gives "_both", Front gives "_front", and
        /// any other value "_back". Callers only use it for walls other than None.
        /// </summary>
        private static string WallToken(PortalFaces faces, string prefix)
        {
            return prefix + (faces == PortalFaces.Both ? "_both"
                : faces == PortalFaces.Front ? "_front" : "_back");
        }

        // Which sides of the pair are open right now, from both gates' seals
        // and wall checks.
        private static string SealSummary(ZDO gate, ZDO partner, string partnerName)
        {
            PortalSealedSide side = SolvaliaSeal.Get(gate);
            PortalSealedSide partnerSide = partner != null && CyronorLink.IsGate(partner)
                ? SolvaliaSeal.Get(partner) : PortalSealedSide.None;
            PortalFaces walls = CyronorWallCheck.Get(gate);
            PortalFaces partnerWalls = partner != null && CyronorLink.IsGate(partner)
                ? CyronorWallCheck.Get(partner) : PortalFaces.None;
            PortalFaces shut = walls | partnerWalls;
            bool frontOpen = side != PortalSealedSide.Front && partnerSide != PortalSealedSide.Front
                && (shut & PortalFaces.Front) == 0;
            bool backOpen = side != PortalSealedSide.Back && partnerSide != PortalSealedSide.Back
                && (shut & PortalFaces.Back) == 0;
            string line = CyronorLocalization.L(frontOpen && backOpen ? "$cyronor_ui_seal_now_open"
                : frontOpen ? "$cyronor_ui_seal_now_front"
                : backOpen ? "$cyronor_ui_seal_now_back" : "$cyronor_ui_seal_now_none");
            if (partnerSide != PortalSealedSide.None)
            {
                line += " " + CyronorLocalization.Format(partnerSide == PortalSealedSide.Front
                    ? "$cyronor_ui_seal_partner_front" : "$cyronor_ui_seal_partner_back", partnerName);
            }
            if (walls != PortalFaces.None)
            {
                line += " " + CyronorLocalization.L(WallToken(walls, "$cyronor_ui_wall_mine"));
            }
            if (partnerWalls != PortalFaces.None)
            {
                line += " " + CyronorLocalization.Format(WallToken(partnerWalls, "$cyronor_ui_wall_partner"), partnerName);
            }
            // Which side the player standing nearby is on.
            Player player = Player.m_localPlayer;
            // Within 30 m, the sign of the dot product between the gate's forward vector and the
            // offset to the player tells the side; exactly in the plane counts as the front.
            if (player != null && Vector3.Distance(player.transform.position, gate.GetPosition()) < 30f)
            {
                bool inFront = Vector3.Dot(player.transform.position - gate.GetPosition(),
                    gate.GetRotation() * Vector3.forward) >= 0f;
                line += " " + CyronorLocalization.L(inFront ? "$cyronor_ui_seal_you_front" : "$cyronor_ui_seal_you_back");
            }
            return line;
        }

        // Requests the opposite lock state, if this player may change it.
        private void ToggleLock()
        {
            Player player = Player.m_localPlayer;
            ZDO gate = Zdo(_detailGate);
            if (player == null || gate == null)
            {
                return;
            }

            if (!CyronorLock.LocalMayChange(gate))
            {
                player.Message(MessageHud.MessageType.Center, "$cyronor_msg_lock_denied");
                return;
            }

            CyronorLock.Request(_detailGate, !CyronorLock.IsLocked(gate));
        }
        /// <summary>
        /// Same guards as SetSealedSide: no player or unloaded gate, an unchanged value, a lock, or
        /// a ward without access all stop before the request.
        /// </summary>
        private void SetDirection(PortalTraversalDirection direction)
        {
            Player player = Player.m_localPlayer;
            ZDO gate = Zdo(_detailGate);
            if (player == null || gate == null)
            {
                return;
            }
            if (CyronorDirection.Get(gate) == direction)
            {
                return;
            }
            if (CyronorLock.IsLocked(gate))
            {
                player.Message(MessageHud.MessageType.Center, "$cyronor_msg_locked");
                return;
            }
            if (!PrivateArea.CheckAccess(gate.GetPosition(), 0f, false, false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            CyronorDirection.Request(_detailGate, direction);
        }

        // Re-reads the open gate by id and updates the details page; a gate that
        // is gone disables every control.
        private void RefreshDetails()
        {
            if (_detailTitle == null)
            {
                return;
            }
            ZDO gate = Zdo(_detailGate);
            if (gate == null)
            {
                _detailTitle.text = CyronorLocalization.L("$cyronor_ui_no_tag");
                if (_detailLink != null)
                {
                    _detailLink.text = CyronorLocalization.L("$cyronor_ui_detail_gone");
                }
                if (_directionSummary != null)
                {
                    _directionSummary.text = string.Empty;
                }
                foreach (var item in _directionButtons)
                {
                    item.Button.Button.interactable = false;
                }
                if (_sealSummary != null)
                {
                    _sealSummary.text = string.Empty;
                }
                foreach (var item in _sealButtons)
                {
                    item.Button.Button.interactable = false;
                }
                if (_lockButton.HasValue)
                {
                    _lockButton.Value.Button.interactable = false;
                }
                if (_lockStatus != null)
                {
                    _lockStatus.text = string.Empty;
                }
                return;
            }

            // A gate with an empty tag is titled with the localized no-tag text.
            string name = NameOrNoTag(CyronorLink.GetTag(gate));
            _detailTitle.text = name;
            ZDO partner = CyronorLink.GetPartner(gate);
            string partnerName = partner != null ? NameOrNoTag(CyronorLink.GetName(partner)) : string.Empty;
            if (_detailLink != null)
            {
                string link = partner != null
                    ? CyronorLocalization.Format("$cyronor_hover_linked_to", partnerName)
                    : CyronorLocalization.L("$cyronor_hover_no_destination");
                string temporary = CyronorTemporary.Describe(gate);
                // A temporary link's description follows the link line after a middle dot.
                _detailLink.text = temporary != null ? link + "  ·  " + temporary : link;
            }

            bool locked = CyronorLock.IsLocked(gate);
            PortalTraversalDirection current = CyronorDirection.Get(gate);
            foreach (var item in _directionButtons)
            {
                // While locked the direction buttons are disabled and dimmed; the current
                // direction stays orange either way.
                item.Button.Button.interactable = !locked;
                item.Button.Text.color = item.Direction == current ? GUIManager.Instance.ValheimOrange
                    : locked ? ValheimPortalUiKit.Dim : ValheimPortalUiKit.Off;
            }
            if (_directionSummary != null)
            {
                _directionSummary.text = DirectionSummary(gate, partner, name, partnerName);
            }

            PortalSealedSide mine = SolvaliaSeal.Get(gate);
            foreach (var item in _sealButtons)
            {
                item.Button.Button.interactable = !locked;
                item.Button.Text.color = item.Side == mine ? GUIManager.Instance.ValheimOrange
                    : locked ? ValheimPortalUiKit.Dim : ValheimPortalUiKit.Off;
            }
            if (_sealSummary != null)
            {
                _sealSummary.text = SealSummary(gate, partner, partnerName);
            }

            // The lock button stays usable while locked, so the lock can be
            // lifted from here by whoever may change it.
            if (_lockButton.HasValue)
            {
                // The lock button depends on the local permission rather than the lock state.
                bool may = CyronorLock.LocalMayChange(gate);
                _lockButton.Value.Button.interactable = may;
                _lockButton.Value.Text.text = CyronorLocalization.L(locked ? "$cyronor_ui_unlock" : "$cyronor_ui_lock_button");
                _lockButton.Value.Text.color = !may ? ValheimPortalUiKit.Dim
                    : locked ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.Off;
            }
            if (_lockStatus != null)
            {
                string by = CyronorLock.LockedByName(gate);
                // Open, locked by a named player, or locked without a stored name.
                _lockStatus.text = !locked
                    ? CyronorLocalization.L("$cyronor_ui_lock_open")
                    : by.Length > 0 ? CyronorLocalization.Format("$cyronor_ui_lock_by", by)
                    : CyronorLocalization.L("$cyronor_ui_lock_locked");
            }
        }

        // What the pair lets through right now, from both gates' directions.
        private static string DirectionSummary(ZDO gate, ZDO partner, string name, string partnerName)
        {
            if (partner == null)
            {
                return CyronorLocalization.L("$cyronor_ui_direction_unlinked");
            }
            PortalTraversalDirection ownDirection = CyronorDirection.Get(gate);
            PortalTraversalDirection partnerDirection = CyronorLink.IsGate(partner) ? CyronorDirection.Get(partner) : PortalTraversalDirection.Both;
            bool thisOut = ownDirection != PortalTraversalDirection.InboundOnly && partnerDirection != PortalTraversalDirection.OutboundOnly;
            bool thisIn = partnerDirection != PortalTraversalDirection.InboundOnly && ownDirection != PortalTraversalDirection.OutboundOnly
                && CyronorLink.LinksBack(partner, gate.m_uid);
            string line = thisOut && thisIn ? CyronorLocalization.Format("$cyronor_ui_direction_now_both", name, partnerName)
                : thisOut ? CyronorLocalization.Format("$cyronor_ui_direction_now_out", name, partnerName)
                : thisIn ? CyronorLocalization.Format("$cyronor_ui_direction_now_in", name, partnerName)
                : CyronorLocalization.Format("$cyronor_ui_direction_now_none", name, partnerName);
            // The partner's own setting, when it is not both ways.
            if (partnerDirection != PortalTraversalDirection.Both)
            {
                line += " " + CyronorLocalization.Format(partnerDirection == PortalTraversalDirection.OutboundOnly
                    ? "$cyronor_ui_direction_partner_out" : "$cyronor_ui_direction_partner_in", partnerName);
            }

            // A one-way rule that applies only to some travellers is named.
            CyronorTravellerKinds kinds = PortalManagerConfig.OneWayAppliesTo.Value;
            // When the one-way rule covers only some kinds, the flags' enum names are added to the
            // line.
            if (kinds != CyronorTravellerKinds.All)
            {
                line += " " + CyronorLocalization.Format("$cyronor_ui_direction_applies", kinds.ToString());
            }
            return line;
        }

        /// <summary>
        /// Returns the tag, or the localized no-tag text when it is empty.
        /// </summary>
        private static string NameOrNoTag(string tag)
        {
            return tag.Length > 0 ? tag : CyronorLocalization.L("$cyronor_ui_no_tag");
        }

        // The row's description: a temporary link's countdown alone, otherwise
        // its lock, direction, seal, position and exit.
        private static string Describe(CyronorEntry entry, string away)
        {
            var parts = new List<string>();
            // Vanilla entries are never asked for a temporary description.
            string temporary = entry.Vanilla ? null : CyronorTemporary.Describe(Zdo(entry.Id));
            if (temporary != null)
            {
                parts.Add("<color=#e8c170>" + temporary + "</color>");
                if (away.Length > 0)
                {
                    parts.Add(away);
                }
                return string.Join("  ·  ", parts);
            }
            if (entry.Vanilla && entry.Kind.Length > 0)
            {
                parts.Add(entry.Kind);
            }
            if (entry.Locked)
            {
                parts.Add(CyronorLocalization.L("$cyronor_ui_row_locked"));
            }
            if (entry.Direction != PortalTraversalDirection.Both)
            {
                parts.Add(CyronorLocalization.L(entry.Direction == PortalTraversalDirection.OutboundOnly
                    ? "$cyronor_ui_row_one_way_out" : "$cyronor_ui_row_one_way_in"));
            }
            string sealToken = SolvaliaSeal.RowToken(entry.SealedSide);
            if (sealToken != null)
            {
                parts.Add(CyronorLocalization.L(sealToken));
            }
            parts.Add(CyronorLocalization.Format("$cyronor_ui_at", Coordinates(entry.Position)));
            // The exit token names the other kind of portal when the pair mixes kinds; otherwise
            // it is the plain exit.
            string exit = !entry.PairIsOtherKind ? "$cyronor_ui_exit"
                : entry.Vanilla ? "$cyronor_ui_exit_gate" : "$cyronor_ui_exit_portal";
            parts.Add(!entry.Linked ? CyronorLocalization.L(entry.Held ? "$cyronor_ui_unlinked_held" : "$cyronor_ui_unlinked")
                : entry.HasExit ? CyronorLocalization.Format(exit, Coordinates(entry.PairPosition))
                : CyronorLocalization.L("$cyronor_ui_exit_unknown"));
            if (away.Length > 0)
            {
                parts.Add(away);
            }
            return string.Join("  ·  ", parts);
        }

        // This machine's copy of the gate, or null if it is not loaded.
        private static ZDO Zdo(ZDOID id)
        {
            return ZDOMan.instance?.GetZDO(id);
        }

        // Two presses within three seconds: the first arms the button, the
        // second checks access and requests the unlink.
        private void UnlinkGate(CyronorEntry entry)
        {
            Player player = Player.m_localPlayer;
            if (player == null || RefusedAsLocked(player, entry))
            {
                return;
            }

            if (_unlinkArmed == entry.Id && Time.unscaledTime < _unlinkArmedUntil)
            {
                _unlinkArmed = ZDOID.None;
                if (!PrivateArea.CheckAccess(entry.Position, 0f, false, false))
                {
                    player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                    return;
                }
                // Unlinking is requested as a hold on the gate, which RelinkGate lifts again.
                CyronorHold.Request(entry.Id, true);
                CyronorHugin.OnRenamed();
                player.Message(MessageHud.MessageType.Center,
                    CyronorLocalization.Format("$cyronor_msg_unlinked", entry.Tag));
            }
            else
            {
                _unlinkArmed = entry.Id;
                _unlinkArmedUntil = Time.unscaledTime + 3f;
            }
            Refresh();
        }

        /// <summary>
        /// Lifts the hold right away, with no confirm step, after the same lock and ward checks as
        /// unlinking.
        /// </summary>
        private void RelinkGate(CyronorEntry entry)
        {
            Player player = Player.m_localPlayer;
            if (player == null || RefusedAsLocked(player, entry))
            {
                return;
            }
            if (!PrivateArea.CheckAccess(entry.Position, 0f, false, false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }
            CyronorHold.Request(entry.Id, false);
            player.Message(MessageHud.MessageType.Center,
                CyronorLocalization.Format("$cyronor_msg_relinked", entry.Tag));
        }

        // Uses the game's own TextInput dialog.  The panel hides while it is
        // open and reopens once it closes.
        private void RenameGate(CyronorEntry entry)
        {
            Player player = Player.m_localPlayer;
            if (TextInput.instance == null || player == null || RefusedAsLocked(player, entry))
            {
                return;
            }
            if (!PrivateArea.CheckAccess(entry.Position, 0f, false, false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            _reopenAfterRename = true;
            Hide("renaming a gate");
            TextInput.instance.RequestText(new RenameReceiver(entry.Id, entry.Tag), "$piece_portal_tag", Cyronor.MaxTagLength);
        }

        // A cheap local check before sending a request the lock would refuse.
        private static bool RefusedAsLocked(Player player, CyronorEntry entry)
        {
            if (!CyronorLock.IsLocked(Zdo(entry.Id)))
            {
                return false;
            }
            player.Message(MessageHud.MessageType.Center, "$cyronor_msg_locked");
            return true;
        }

        private static string OnOff(bool value)
        {
            return CyronorLocalization.L(value ? "$cyronor_ui_on" : "$cyronor_ui_off");
        }

        // Server settings are written only by those allowed to edit them.
        private static void SetServerSetting(Action write)
        {
            if (!PortalManagerConfig.CanEditServerSettings)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$cyronor_msg_admin_only");
                return;
            }
            write();
        }

        // Search matches the tag, kind, the gate's id and a linked partner's id.
        private bool MatchesFilter(CyronorEntry entry)
        {
            string query = _portalFilter.Trim();
            if (query.Length == 0)
            {
                return true;
            }
            return entry.Tag.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                   || entry.Kind.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                   || entry.Id.ToString().IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                   || (entry.Linked && entry.PairId.ToString().IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Applies the current show filter. Custom matches any gate with a setting off its default:
        /// a lock, a non-default live or climate mode, a one-way direction, or a sealed side.
        /// </summary>
        private bool MatchesShow(CyronorEntry entry)
        {
            ZDO self = Zdo(entry.Id);
            switch (ShowFilter)
            {
                case PortalFilter.OnMap:
                    return CyronorDirectory.Instance != null && CyronorDirectory.Instance.IsMarked(entry.Id);
                case PortalFilter.Linked:
                    return entry.Linked;
                case PortalFilter.Unlinked:
                    return !entry.Linked;
                case PortalFilter.Live:
                    return entry.Linked && CyronorLiveView.ShowsView(self);
                case PortalFilter.NotLive:
                    return entry.Linked && !CyronorLiveView.ShowsView(self);
                case PortalFilter.ClimateOff:
                    return entry.Linked && !CyronorClimateSpread.Spreads(self);
                case PortalFilter.Custom:
                    return entry.Locked || CyronorLiveView.GetMode(self) != CyronorLiveMode.Default
                           || CyronorClimateSpread.GetMode(self) != CyronorClimateMode.Default
                           || CyronorDirection.Get(self) != PortalTraversalDirection.Both
                           || SolvaliaSeal.Get(self) != PortalSealedSide.None;
                default:
                    return true;
            }
        }

        /// <summary>
        /// No bounds check here: DrawPortalRows clamps the page, so pressing "&lt;" on the first
        /// page stays on the first page.
        /// </summary>
        private void TurnPortalPage(int delta)
        {
            _portalPage += delta;
            DrawPortalRows();
        }

        /// <summary>
        /// Horizontal position only, x and z rounded to whole units; height is left out.
        /// </summary>
        private static string Coordinates(Vector3 position)
        {
            return String.Format("{0:0}, {1:0}", position.x, position.z);
        }

        private static string Distance(Vector3 from, Vector3 to)
        {
            return Distance(Vector3.Distance(from, to));
        }

        /// <summary>
        /// Below 1000 m whole metres, from 1000 m kilometres with one decimal: 999 becomes "999 m"
        /// and 1500 becomes "1.5 km".
        /// </summary>
        internal static string Distance(float metres)
        {
            return metres >= 1000f ? String.Format("{0:0.0} km", metres / 1000f) : String.Format("{0:0} m", metres);
        }

        // A toggle button in a gate row; isDefault marks a value that follows
        // the global default.
        private void AddRowToggle(Transform parent, float x, float y, float width, Func<bool> read, Action<bool> write,
            Func<bool> isDefault = null)
        {
            UiButton button = ValheimPortalUiKit.Button(parent, string.Empty, x, y, width, 30f,
                () => write(!read()));
            _toggles.Add(new ToggleBinding { Button = button, Read = read, IsDefault = isDefault });
        }

        /// <summary>
        /// A title, a wrapped description and an On/Off button at x 454, spaced for the 54 unit
        /// rows of the general page.
        /// </summary>
        private void AddToggle(Transform parent, float y, string name, string description, Func<bool> read, Action<bool> write)
        {
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(name),
                8f, y, 388f, 26f, 15, ValheimPortalUiKit.Off);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(description),
                8f, y + 25f, 430f, 42f, 12, ValheimPortalUiKit.Dim, autoHeight: true);
            UiButton button = ValheimPortalUiKit.Button(parent, string.Empty, 454f, y + 3f, 112f, 32f, () => write(!read()), 14);
            _toggles.Add(new ToggleBinding { Button = button, Read = read, Name = name });
        }

        /// <summary>
        /// A title, a right-aligned value read-out, a description line and a full-width slider
        /// below them, 47 under the title.
        /// </summary>
        private void AddSlider(Transform parent, float y, string title, string description, float min, float max, float step,
            bool wholeNumbers, Func<float> read, Action<float> write, string format)
        {
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(title),
                8f, y, 410f, 22f, 15, ValheimPortalUiKit.Off);
            TMP_Text value = ValheimPortalUiKit.Label(parent, string.Empty, 430f, y,
                132f, 22f, 13, ValheimPortalUiKit.Dim, TextAlignmentOptions.Right);
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(description),
                8f, y + 21f, ContentWidth - 36f, 20f, 11, ValheimPortalUiKit.Dim);
            Slider slider = ValheimPortalUiKit.Slider(parent, 8f, y + 47f, ContentWidth - 36f, 24f, min, max,
                wholeNumbers, current =>
                {
                    // The raw position is snapped to the step and clamped before it is written.
                    // Example: step 0.05 and a drag to 0.337 give round(6.74) = 7, so 0.35 is
                    // written. The next Refresh moves the slider onto the stored value.
                    float stepped = Mathf.Clamp(Mathf.Round(current / step) * step, min, max);
                    write(stepped);
                });

            // Starts at the current value without notifying, so drawing the page writes nothing.
            slider.SetValueWithoutNotify(read());
            _sliders.Add(new SliderBinding { Slider = slider, Value = value, Read = read, Format = format });
        }

        /// <summary>
        /// A one-line toggle: title on the left, button at x 454, no description.
        /// </summary>
        private void AddCompactToggle(Transform parent, float y, string name, Func<bool> read, Action<bool> write)
        {
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(name),
                8f, y + 4f, 388f, 24f, 15, ValheimPortalUiKit.Off);
            UiButton button = ValheimPortalUiKit.Button(parent, string.Empty, 454f, y, 112f, 30f, () => write(!read()), 14);
            _toggles.Add(new ToggleBinding { Button = button, Read = read, Name = name });
        }

        /// <summary>
        /// A one-line slider between the title and a value read-out. It never uses whole-number
        /// mode; the step snapping below does the rounding instead.
        /// </summary>
        private void AddCompactSlider(Transform parent, float y, string title, float min, float max, float step,
            Func<float> read, Action<float> write, string format, bool sub = false)
        {
            CompactTitle(parent, y, title, sub);
            TMP_Text value = ValheimPortalUiKit.Label(parent, string.Empty, 504f, y + 3f, 80f, 22f, 13,
                ValheimPortalUiKit.Dim, TextAlignmentOptions.Right);
            Slider slider = ValheimPortalUiKit.Slider(parent, 184f, y + 3f, 312f, 24f,
                min, max, false, current => write(Mathf.Clamp(Mathf.Round(current / step) * step, min, max)));
            slider.SetValueWithoutNotify(read());
            _sliders.Add(new SliderBinding { Slider = slider, Value = value, Read = read, Format = format });
        }

        // A compact row's title: indented and dimmed for a sub-row.
        private static void CompactTitle(Transform parent, float y, string title, bool sub)
        {
            // Sub-rows are indented to 28 and drawn smaller and dimmer; main rows start at 8 and
            // are drawn larger.
            if (sub)
            {
                ValheimPortalUiKit.Label(parent, CyronorLocalization.L(title), 28f, y + 3f, 150f, 22f,
                    13, ValheimPortalUiKit.Dim);
            }
            else
            {
                ValheimPortalUiKit.Label(parent, CyronorLocalization.L(title), 8f, y + 2f, 172f, 24f, 15,
                    ValheimPortalUiKit.Off);
            }
        }

        /// <summary>
        /// A label and a wide button that runs next and refreshes at once. Active is always true,
        /// so the button keeps the On colour.
        /// </summary>
        private void AddCompactChoice(Transform parent, float y, string name, Func<string> text, Action next)
        {
            ValheimPortalUiKit.Label(parent, CyronorLocalization.L(name),
                8f, y + 4f, 300f, 24f, 15, ValheimPortalUiKit.Off);
            UiButton button = ValheimPortalUiKit.Button(parent, string.Empty, 354f, y, 212f, 30f, () =>
            {
                next();
                Refresh();
            });
            _choices.Add(new ChoiceBinding { Button = button, Text = text, Active = () => true });
        }

        /// <summary>
        /// Commits only when editing ends, trimmed. A missing InputField leaves the row without a
        /// binding; otherwise Refresh keeps the field in line with the config while it is
        /// unfocused.
        /// </summary>
        private void AddCompactText(Transform parent, float y, string title, Func<string> read, Action<string> write)
        {
            CompactTitle(parent, y, title, sub: true);
            GameObject field = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, CyronorLocalization.L("$cyronor_ui_none"),
                13, 400f, 28f);
            ValheimPortalUiKit.Place(field, 184f, y, 400f, 28f, parent);
            InputField input = field.GetComponent<InputField>();
            if (input == null)
            {
                return;
            }
            input.text = read();
            input.onEndEdit.AddListener(value =>
            {
                write((value ?? String.Empty).Trim());
                Refresh();
            });
            _textFields.Add((input, read));
        }

        /// <summary>
        /// One preset button; the click hands the name to ApplyPreset, and Refresh's highlight then
        /// shows the result.
        /// </summary>
        private void AddPreset(Transform parent, string preset, float x)
        {
            UiButton button = ValheimPortalUiKit.Button(parent, CyronorLocalization.L(PresetToken(preset)), x, 28f,
                160f, 30f, () => PortalManagerConfig.ApplyPreset(preset));
            _presets.Add((button, preset));
        }

        /// <summary>
        /// Lower-cased with spaces turned into underscores, so "High Fidelity" becomes
        /// "$cyronor_preset_high_fidelity".
        /// </summary>
        private static string PresetToken(string preset)
        {
            return "$cyronor_preset_" + preset.ToLowerInvariant().Replace(' ', '_');
        }

        // The config entries the reset button restores on each page.
        private static BepInEx.Configuration.ConfigEntryBase[] PageEntries(Page page)
        {
            switch (page)
            {
                case Page.General:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.EnableSolvalia,
                        PortalManagerConfig.DefaultPortalTravel,
                        PortalManagerConfig.EnablePlayerTraversal,
                        PortalManagerConfig.EnableObjectTraversal,
                        PortalManagerConfig.AllowCreatureTraversal,
                        PortalManagerConfig.AllowTiltedPlacement,
                        PortalManagerConfig.UseVanillaRecipe,
                        PortalManagerConfig.EnablePortalRendering
                    };
                case Page.Rendering:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.PortalRenderScale,
                        PortalManagerConfig.MaxPortalViews,
                        PortalManagerConfig.MinPortalScreenPixels,
                        PortalManagerConfig.MaxPortalViewDistance,
                        PortalManagerConfig.AdaptiveQuality
                    };
                case Page.Streaming:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.RemoteZoneRadius,
                        PortalManagerConfig.MaxRemoteZones,
                        PortalManagerConfig.PortalInterestActivationDistance,
                        PortalManagerConfig.RemoteUnloadGraceSeconds
                    };
                case Page.Appearance:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.EnableAtmosphere,
                        PortalManagerConfig.EnableClimateSpread,
                        PortalManagerConfig.EnableTransitionEffects,
                        PortalManagerConfig.EnableWeatherSounds,
                        PortalManagerConfig.ImpressionGlowDay,
                        PortalManagerConfig.ImpressionGlowNight,
                        PortalManagerConfig.AtmosphereDensity
                    };
                case Page.Transition:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.EnablePortalTransition,
                        PortalManagerConfig.TransitionRefraction,
                        PortalManagerConfig.RefractionDuration,
                        PortalManagerConfig.RefractionStrength,
                        PortalManagerConfig.TransitionEnvironmentBlend,
                        PortalManagerConfig.EnvironmentBlendDuration,
                        PortalManagerConfig.TransitionDepthStretch,
                        PortalManagerConfig.DepthStretchDuration,
                        PortalManagerConfig.DepthStretchStrength,
                        PortalManagerConfig.TransitionPull,
                        PortalManagerConfig.PullDuration,
                        PortalManagerConfig.PullStrength
                    };
                case Page.Views:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.CompositeStage,
                        PortalManagerConfig.WritePortalDepth,
                        PortalManagerConfig.ExposureCatchUp,
                        PortalManagerConfig.EnableVisualStraddling,
                        PortalManagerConfig.CompositeExposure,
                        PortalManagerConfig.OpeningInset,
                        PortalManagerConfig.EnableFrozenViews,
                        PortalManagerConfig.EnableLightLeakage,
                        PortalManagerConfig.LightLeakageIntensity,
                        PortalManagerConfig.LightLeakageRange
                    };
                case Page.Creatures:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.AllowCreatureTraversal,
                        PortalManagerConfig.MaxCreatureHeight,
                        PortalManagerConfig.MaxCreatureWidth,
                        PortalManagerConfig.CreatureTraversalCooldown,
                        PortalManagerConfig.CreaturePortalSearchRadius,
                        PortalManagerConfig.PortalRouteAdvantage,
                        PortalManagerConfig.ExcludedCreatures,
                        PortalManagerConfig.CreaturesSenseThroughPortals,
                        PortalManagerConfig.PortalHearing,
                        PortalManagerConfig.PortalHearingMultiplier,
                        PortalManagerConfig.PortalHearingMaxRange,
                        PortalManagerConfig.PortalHearingDistanceFactor
                    };
                case Page.Links:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.ReachThroughPortals,
                        PortalManagerConfig.AllowVanillaLinks,
                        PortalManagerConfig.ApplyVanillaItemRules,
                        PortalManagerConfig.CloseWalledSides,
                        PortalManagerConfig.EnableTemporaryLinks,
                        PortalManagerConfig.TemporaryLinkSeconds,
                        PortalManagerConfig.OneWayAppliesTo,
                        PortalManagerConfig.ReentryClearance
                    };
                case Page.Advanced:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.DisableForeignCameraComponents,
                        PortalManagerConfig.IsolationDisabledKeywords,
                        PortalManagerConfig.IsolationWhiteTextures,
                        PortalManagerConfig.IsolationBlackTextures,
                        PortalManagerConfig.DepartedAreaRetainSeconds,
                        PortalManagerConfig.LogStreamingStats
                    };
                case Page.Glass:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.EnableGlassEdge,
                        PortalManagerConfig.GlassRefraction,
                        PortalManagerConfig.GlassHighlight
                    };
                case Page.Interface:
                    return new BepInEx.Configuration.ConfigEntryBase[]
                    {
                        PortalManagerConfig.ToggleKey,
                        PortalManagerConfig.MenuScale,
                        PortalManagerConfig.TiltKey
                    };
                default:
                    return System.Array.Empty<BepInEx.Configuration.ConfigEntryBase>();
            }
        }

        // The first press arms the button; a second press within the confirm
        // window resets the current page's entries to their defaults.
        private void ResetPage()
        {
            if (Time.unscaledTime < _resetArmedUntil)
            {
                _resetArmedUntil = 0f;
                // Server settings are left alone for those who may not edit them.
                var entries = new List<BepInEx.Configuration.ConfigEntryBase>();
                foreach (var entry in PageEntries(_page))
                {
                    if (PortalManagerConfig.CanEditServerSettings || !PortalManagerConfig.IsServerSetting(entry))
                    {
                        entries.Add(entry);
                    }
                }
                PortalManagerConfig.ResetToDefaults(entries);
                SolvaliaPlugin.LogDebug(String.Format(
                    "Portal manager: reset {0} to defaults.", _page));
            }
            else
            {
                _resetArmedUntil = Time.unscaledTime + ResetConfirmSeconds;
            }
            Refresh();
        }

        /// <summary>
        /// Rewrites every live control from its read delegate. A changed directory is handled first
        /// by redrawing the rows, which call Refresh again with a matching version, so a single
        /// call never loops. After that come tabs, toggles, presets, unlink arming, countdowns,
        /// details, hotkeys, choices, text fields, dropdown, scale, reset label, sliders and the
        /// status line.
        /// </summary>
        private void Refresh()
        {
            // A changed directory redraws the gate rows, which refresh again.
            if ((_page == Page.Portals || VanillaPage) && _portalRows != null
                && CyronorDirectory.Instance != null && CyronorDirectory.Instance.Version != _drawnDirectoryVersion)
            {
                DrawPortalRows();
                return;
            }

            foreach (var item in _navigation)
            {
                item.Button.Text.color = item.Page == _page
                    ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.Dim;
            }
            for (int i = 0; i < _toggles.Count; i++)
            {
                ToggleBinding toggle = _toggles[i];
                bool value = toggle.Read();
                string state = OnOff(value);
                // A toggle that follows the global default is labelled through the default-state
                // token, which receives the On/Off word.
                toggle.Button.Text.text = toggle.Prefix + (toggle.IsDefault != null && toggle.IsDefault()
                    ? CyronorLocalization.Format("$cyronor_ui_default_state", state) : state);
                toggle.Button.Text.color = value ? ValheimPortalUiKit.On : ValheimPortalUiKit.Dim;
            }
            // ActivePreset is asked only while preset buttons exist; null means no preset matches,
            // so the status reads custom.
            string activePreset = _presets.Count > 0 ? PortalManagerConfig.ActivePreset() : null;
            for (int i = 0; i < _presets.Count; i++)
            {
                _presets[i].Button.Text.color = _presets[i].Preset == activePreset
                    ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.Off;
            }
            if (_presetStatus != null)
            {
                _presetStatus.text = activePreset == null
                    ? CyronorLocalization.L("$cyronor_ui_preset_custom")
                    : CyronorLocalization.Format("$cyronor_ui_preset_active", CyronorLocalization.L(PresetToken(activePreset)));
            }
            // An expired arming counts as none, so the confirm label falls back to Unlink on the
            // next tick after the three seconds.
            ZDOID armed = Time.unscaledTime < _unlinkArmedUntil ? _unlinkArmed : ZDOID.None;
            foreach (var item in _unlinkButtons)
            {
                bool confirming = item.Gate == armed;
                item.Button.Text.text = CyronorLocalization.L(confirming
                    ? "$cyronor_ui_confirm" : "$cyronor_ui_unlink");
                item.Button.Text.color = confirming ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.Off;
            }
            // Temporary links' countdowns are redrawn here, so they tick while
            // the panel is open.
            foreach (var item in _temporaryLines)
            {
                if (item.Label != null)
                {
                    item.Label.text = Describe(item.Entry, item.Away);
                }
            }
            RefreshDetails();
            if (_keyLabel != null)
            {
                _keyLabel.text = PortalManagerConfig.ToggleKey.Value.ToString();
            }
            RefreshKeyButton(_keyButton, PortalManagerConfig.ToggleKey);
            RefreshKeyButton(_tiltKeyButton, PortalManagerConfig.TiltKey);
            foreach (var choice in _choices)
            {
                choice.Button.Text.text = choice.Text();
                choice.Button.Text.color = choice.Active() ? ValheimPortalUiKit.On : ValheimPortalUiKit.Dim;
            }
            // A text row the player is typing into must not be rewritten
            // underneath them by the 4 Hz refresh.
            foreach (var item in _textFields)
            {
                var input = item.Field;
                // A field whose text already matches is left alone, and a focused one is skipped,
                // so the cursor and any typing in progress are kept.
                if (input != null && !input.isFocused && input.text != item.Read())
                {
                    input.SetTextWithoutNotify(item.Read());
                }
            }
            // Keeps the dropdown on the nearest step when MenuScale is changed outside the panel.
            if (_scaleDropdown != null && _scaleDropdown.value != ScaleIndex())
            {
                _scaleDropdown.SetValueWithoutNotify(ScaleIndex());
            }
            if (!Mathf.Approximately(_appliedScale, TargetScale()))
            {
                ApplyScale();
            }
            // The reset label follows the confirm window, so it also times out
            // while the panel idles.
            if (_reset.HasValue)
            {
                bool confirming = Time.unscaledTime < _resetArmedUntil;
                _reset.Value.Text.text = CyronorLocalization.L(confirming ? "$cyronor_ui_confirm_reset" : "$cyronor_ui_reset_page");
                _reset.Value.Text.color = confirming ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.Dim;
            }
            for (int i = 0; i < _sliders.Count; i++)
            {
                SliderBinding slider = _sliders[i];
                float value = slider.Read();
                // Moved only when it differs by more than 0.001, so a value that already matches
                // is not set again every tick. The read-out is always rewritten with the binding's
                // format.
                if (Mathf.Abs(slider.Slider.value - value) > 0.001f)
                {
                    slider.Slider.SetValueWithoutNotify(value);
                }
                slider.Value.text = value.ToString(slider.Format);
            }
            // Before Build has made the status line nothing more can be written.
            if (_status == null)
            {
                return;
            }

            // Counts linked portals in the core and halves the count to get pairs; with integer
            // division, 6 linked portals give 3 and 5 give 2.
            int activePortals = 0;
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (manager != null)
            {
                foreach (Portal portal in manager.Core.Portals)
                {
                    if (portal.IsLinked)
                    {
                        activePortals++;
                    }
                }
            }
            _status.text = CyronorLocalization.Format("$cyronor_ui_status",
                OnOff(PortalManagerConfig.IsEnabled), OnOff(PortalManagerConfig.IsRenderingEnabled), activePortals / 2,
                _appliedScale.ToString("0.##"));
        }

        /// <summary>
        /// Shows the press-a-key prompt in orange on the button being captured, and the bound
        /// shortcut on every other capture button.
        /// </summary>
        private void RefreshKeyButton(UiButton? button, ConfigEntry<KeyboardShortcut> entry)
        {
            if (button == null)
            {
                return;
            }

            // The same fallback to the menu hotkey as CaptureKey, so the prompt shows on the
            // button the capture will actually write.
            bool capturing = _capturingKey && (_captureTarget ?? PortalManagerConfig.ToggleKey) == entry;
            button.Value.Text.text = capturing
                ? CyronorLocalization.L("$cyronor_ui_press_key")
                : entry.Value.ToString();
            button.Value.Text.color = capturing ? GUIManager.Instance.ValheimOrange : ValheimPortalUiKit.On;
        }

        // Hides the panel, destroys it and releases its handles; the next
        // press rebuilds it.
        private void Discard()
        {
            if (IsVisible)
            {
                Hide("world or GUI changed");
            }
            if (_panel != null)
            {
                Destroy(_panel);
            }
            _panel = null;
            _pageRoot = null;
            _portalRows = null;
            _portalHint = null;
            _portalSearch = null;
            _status = null;
            _navigation.Clear();
            _toggles.Clear();
            _sliders.Clear();
            _choices.Clear();
            _textFields.Clear();
            _presets.Clear();
            _presetStatus = null;
            _reset = null;
            _keyLabel = null;
            _keyButton = null;
            _tiltKeyButton = null;
            _scaleDropdown = null;
            _capturingKey = false;
            _reopenAfterRename = false;
            _unlinkButtons.Clear();
            _temporaryLines.Clear();
            _directionButtons.Clear();
            _sealButtons.Clear();
            _detailTitle = null;
            _detailLink = null;
            _directionSummary = null;
            _sealSummary = null;
            _lockButton = null;
            _lockStatus = null;
            _detailGate = ZDOID.None;
        }

        /// <summary>
        /// Tears down the panel along with this component, so no GUI object outlives it.
        /// </summary>
        private void OnDestroy()
        {
            Discard();
        }

        /// <summary>
        /// Menu sizes the dropdown offers, in option order; ScaleIndex maps any configured value to
        /// the nearest one.
        /// </summary>
        private static readonly float[] ScaleSteps = { 1f, 1.25f, 1.5f, 1.75f, 2f };
        /// <summary>
        /// One token per PortalFilter value, indexed by the enum's numeric value.
        /// </summary>
        private static readonly string[] FilterNames =
        {
            "$cyronor_ui_filter_all", "$cyronor_ui_filter_on_map", "$cyronor_ui_filter_linked",
            "$cyronor_ui_filter_unlinked", "$cyronor_ui_filter_live", "$cyronor_ui_filter_not_live",
            "$cyronor_ui_filter_climate_off", "$cyronor_ui_filter_custom"
        };
        /// <summary>
        /// Filters the gate list cycles through; Linked is not among them.
        /// </summary>
        private static readonly PortalFilter[] CyronorFilters =
        {
            PortalFilter.All, PortalFilter.OnMap, PortalFilter.Unlinked,
            PortalFilter.Live, PortalFilter.NotLive, PortalFilter.ClimateOff, PortalFilter.Custom
        };
        /// <summary>
        /// The vanilla list cycles only through All, OnMap, Linked and Unlinked.
        /// </summary>
        private static readonly PortalFilter[] VanillaFilters =
        {
            PortalFilter.All, PortalFilter.OnMap, PortalFilter.Linked, PortalFilter.Unlinked
        };
        /// <summary>
        /// Modifier keys held during a capture are stored as the shortcut's modifiers and are never
        /// bound as its main key. This array has to stay declared above BindableKeys, because
        /// static initializers run in declaration order and BuildBindableKeys reads it.
        /// </summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr, KeyCode.LeftMeta, KeyCode.RightMeta
        };
        // Keyboard keys below Mouse0, minus the modifier keys themselves.
        private static readonly KeyCode[] BindableKeys = BuildBindableKeys();

        // A toggle button and where it reads its value.
        private sealed class ToggleBinding
        {
            public UiButton Button;
            public Func<bool> Read;
            /// <summary>
            /// Null for the general-page toggles; for row toggles it reports whether the gate
            /// follows the global default, which Refresh wraps into the label.
            /// </summary>
            public Func<bool> IsDefault;
            public string Name = string.Empty;
            /// <summary>
            /// Put in front of the On/Off text by Refresh.
            /// </summary>
            public string Prefix = string.Empty;
        }

        // A slider plus its live numeric read-out.
        private sealed class SliderBinding
        {
            public Slider Slider;
            /// <summary>
            /// Right-aligned read-out next to the slider, formatted on every Refresh.
            /// </summary>
            public TMP_Text Value;
            public Func<float> Read;
            /// <summary>
            /// Numeric format for the read-out; every AddSlider and AddCompactSlider call replaces
            /// the default.
            /// </summary>
            public string Format = "0.##";
        }

        /// <summary>
        /// The tabs and pages DrawPage can draw; RailPages decides which appear on the rail and in
        /// what order.
        /// </summary>
        private enum Page
        {
            General, Portals, VanillaPortals, Rendering, Views, Streaming, Appearance, Transition,
            Creatures, Links, Advanced, Interface, Glass
        }

        // Presentation only: the filter never writes a directory value or a gate.
        private enum PortalFilter
        {
            /// <summary>
            /// The declaration order fixes each value's index into FilterNames, so a new filter
            /// needs its name token at the same position there.
            /// </summary>
            All,
            OnMap,
            Linked,
            Unlinked,
            Live,
            NotLive,
            ClimateOff,
            Custom
        }

        /// <summary>
        /// Name keeps the directory's order; Distance sorts by distance from the player.
        /// </summary>
        private enum PortalSort
        {
            Name,
            Distance
        }

        // TextInput's receiver for a gate rename: it requests the change
        // rather than writing the ZDO.
        private sealed class RenameReceiver : TextReceiver
        {
            /// <summary>
            /// The gate's id and its tag when the dialog opened; the tag prefills the dialog and is
            /// compared with the result.
            /// </summary>
            private readonly ZDOID _gate;
            private readonly string _tag;

            internal RenameReceiver(ZDOID gate, string tag)
            {
                _gate = gate;
                _tag = tag;
            }

            /// <summary>
            /// Called by TextInput to prefill the field with the current tag.
            /// </summary>
            public string GetText()
            {
                return _tag;
            }

            /// <summary>
            /// Trims the entered text and does nothing when it equals the old tag. A blank result
            /// is still requested, as an empty tag. OnRenamed runs only when the gate had a tag
            /// before.
            /// </summary>
            public void SetText(string text)
            {
                string value = (text ?? string.Empty).Trim();
                if (value == _tag)
                {
                    return;
                }
                if (_tag.Length > 0)
                {
                    CyronorHugin.OnRenamed();
                }
                CyronorRename.Request(_gate, value);
            }
        }

        // A cycling button (click advances to the next named value) whose label
        // always names the current one.
        private sealed class ChoiceBinding
        {
            /// <summary>
            /// The button whose label Text supplies and whose colour follows Active on every
            /// Refresh.
            /// </summary>
            public UiButton Button;
            public Func<string> Text;
            public Func<bool> Active;
        }
    }
}
