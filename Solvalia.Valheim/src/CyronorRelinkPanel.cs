/*
 * Shows a scrollable, paged list of every other gate and classic portal, from which the gate it
 * was opened at can be relinked or reset. Open builds the Canvas widgets on first use, clears
 * search, page and cursor, then has Collect gather destinations into _all. Filter narrows and
 * sorts them into _shown, and Draw rebuilds only the rows of the current page. Each frame, Update
 * closes the panel on several conditions, re-collects when the directory's version changes, and
 * moves the cursor after a short grace period. Pick and ResetLink check the client's copy, send a
 * request, show a message and hide the panel. Discard destroys the widgets when the GUI root, the
 * scene or the language changes.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solvalia.Valheim
{
    // A scrollable directory of every other destination in the world, from
    // which the gate it was opened at can be relinked.
    //
    // Picking a destination asks for the relink rather than rewriting the
    // tag here; the request is checked again before anything changes.
    //
    // Custom Canvas GUI rather than Unity IMGUI.
    internal sealed class CyronorRelinkPanel : MonoBehaviour
    {
        // ValheimPortalManagerPanel.VisibleModal names this menu so that
        // panels do not have to know about each other's fields.
        internal const string ModalName = "CyronorRelink";

        private const float Width = 480f;
        private const float Height = 470f;
        private const float Pad = 14f;
        /// <summary>
        /// 480 - 2 × 14 = 452, the width shared by the divider, the row container and each row.
        /// </summary>
        private const float InnerWidth = Width - Pad * 2f;
        /// <summary>
        /// The search row spans 72 to 100, so the rows start just below it at 106.
        /// </summary>
        private const float RowsTop = 106f;
        private const float RowHeight = 40f;
        /// <summary>
        /// 8 rows × 40 = 320, so the rows end at 426, just above the footer at 434.
        /// </summary>
        private const int RowsPerPage = 8;
        /// <summary>
        /// Update compares this to the distance between the player and the gate's transform, not to
        /// the stored ZDO position.
        /// </summary>
        private const float CloseDistance = 10f;
        /// <summary>
        /// Update, Pick and ResetLink each check this against _openedAt, so the key or click that
        /// opened the panel cannot also act inside it.
        /// </summary>
        private const float InputGraceSeconds = 0.25f;

        /// <summary>
        /// Only the well under the cursor gets this tint; ShowCursor resets every other well to
        /// WellColor.
        /// </summary>
        private static readonly Color CursorColor = new Color(0.85f, 0.6f, 0.25f, 0.30f);
        // Teal for a gate, pale gold for a classic portal.
        private static readonly Color GateColor = new Color(0.62f, 0.84f, 1.0f);
        private static readonly Color PortalColor = new Color(0.85f, 0.7f, 0.45f);

        private GameObject _panel;
        /// <summary>
        /// _guiFront and _scene record the GUI root and scene the widgets belong to; Update
        /// discards everything when either reference changes.
        /// </summary>
        private GameObject _guiFront;
        private ZNetScene _scene;
        private TMP_Text _title;
        private TMP_Text _current;
        private TMP_Text _hint;
        private TMP_Text _footer;
        private InputField _search;
        /// <summary>
        /// Open compares this to the current language and rebuilds the panel on a mismatch.
        /// </summary>
        private string _builtLanguage = string.Empty;
        /// <summary>
        /// These are nullable because the buttons exist only between Build and Discard, so every
        /// use checks HasValue first.
        /// </summary>
        private UiButton? _sort;
        private UiButton? _reset;
        private UiButton? _mode;
        /// <summary>
        /// Open and Discard do not reset this, so the link mode chosen last time carries into the
        /// next open.
        /// </summary>
        private CyronorLinkChoice _choice;
        /// <summary>
        /// The next unscaled time at which Update rewrites the "linked to" line when the directory
        /// has not changed.
        /// </summary>
        private float _nextStatusRefresh;
        private RectTransform _rows;
        /// <summary>
        /// Entry i is the well for _shown[_page * RowsPerPage + i]; Draw refills it and ShowCursor
        /// reads it.
        /// </summary>
        private readonly List<Image> _rowWells = new List<Image>();

        /// <summary>
        /// Update looks the ZDO up again by id each frame, so a gate deleted in the meantime shows
        /// up as null.
        /// </summary>
        private ZDOID _gateId = ZDOID.None;
        private Cyronor _gate;
        /// <summary>
        /// _all holds every collected destination; _shown is its filtered and sorted subset, and
        /// both _cursor and _page index into _shown.
        /// </summary>
        private readonly List<Destination> _all = new List<Destination>();
        private readonly List<Destination> _shown = new List<Destination>();
        private string _filter = string.Empty;
        private bool _byName;
        private int _page;
        private int _cursor;
        /// <summary>
        /// -1 means nothing has been collected against a directory yet; Update re-collects whenever
        /// the directory's Version differs from this.
        /// </summary>
        private int _drawnVersion = -1;
        private float _openedAt;

        internal static CyronorRelinkPanel Instance { get; private set; }

        internal bool IsVisible => _panel != null && _panel.activeSelf;

        private void Awake()
        {
            // The instance whose Awake ran last is the one returned by Instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            Discard();
            // Only the current instance clears the static, so destroying an older copy does not
            // unset a newer one.
            if (Instance == this) Instance = null;
        }

        internal void Open(Cyronor gate)
        {
            ZDO gateZdo = gate != null ? gate.Zdo : null;
            // If there is no gate ZDO, no local player or no GUI root, the call does nothing and
            // the panel stays closed.
            if (gateZdo == null || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null) return;

            // The panel's text is built in one language; a panel built in
            // another one is rebuilt.
            if (_panel != null && _builtLanguage != CyronorLocalization.Language) Discard();
            // Build fails only when there is no GUI root, and then nothing is shown.
            if (_panel == null && !Build()) return;

            _gate = gate;
            _gateId = gateZdo.m_uid;
            // The search and page reset on every open.
            _filter = string.Empty;
            _page = 0;
            _cursor = 0;
            if (_search != null) _search.SetTextWithoutNotify(string.Empty);
            // Input in the first moments after opening is ignored.
            _openedAt = Time.unscaledTime;
            // Scaling runs on every open, so a changed MenuScale or screen size applies the next
            // time the panel opens.
            ApplyScale();
            _panel.SetActive(true);
            // Game input stays blocked until Hide releases it, so every way of closing has to go
            // through Hide.
            GUIManager.BlockInput(true);

            // RefreshSoon asks for fresh data; when the directory's Version later changes, Update
            // collects and draws again.
            CyronorDirectory.Instance?.RefreshSoon();
            // ZDOID.None keeps no earlier selection, so the cursor starts on the first sorted row.
            Collect(ZDOID.None);
            Draw();
        }

        private void Hide(string reason)
        {
            // Returning when already hidden makes repeated closes, and the Hide call inside
            // Discard, harmless.
            if (!IsVisible) return;

            _panel.SetActive(false);
            _gate = null;
            _gateId = ZDOID.None;
            // A widget left selected is what the keyboard and pad keep
            // driving afterwards (ValheimPortalManagerPanel.Hide).
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);

            GUIManager.BlockInput(false);
            // Delays the player's input briefly after closing, so the key that closed the panel
            // does not also act in the world.
            PlayerController.SetTakeInputDelay(0.2f);
            SolvaliaPlugin.LogDebug("Cyronor destination list closed: " + reason + ".");
        }

        private void Update()
        {
            GameObject guiFront = GUIManager.CustomGUIFront;
            ZNetScene scene = ZNetScene.instance;
            // This check runs even while the panel is hidden, so stale widgets are dropped before
            // the next Open can reuse them.
            if (_guiFront != guiFront || _scene != scene)
            {
                Discard();
                _guiFront = guiFront;
                _scene = scene;
            }

            if (!IsVisible) return;

            Player player = Player.m_localPlayer;
            // The ZDO comes from the stored id, while the distance check below uses the _gate
            // component; both must still exist.
            ZDO gate = Zdo(_gateId);

            // Another modal panel opening closes this one.
            string visibleModal = ValheimPortalManagerPanel.VisibleModal();
            if (visibleModal != null && visibleModal != ModalName)
            {
                Hide(visibleModal + " opened");
                return;
            }

            // The panel closes if the component, the ZDO or its validity is lost, or if the local
            // player is gone.
            if (_gate == null || gate == null || !gate.IsValid() || player == null)
            {
                Hide("the gate or the player is gone");
                return;
            }
            if (Vector3.Distance(player.transform.position, _gate.transform.position) > CloseDistance)
            {
                Hide("walked away");
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape) ||
                Input.GetMouseButtonDown(1) ||
                ZInput.GetButtonDown("JoyButtonB"))
            {
                Hide("closed");
                return;
            }

            // A directory change redraws the rows; otherwise the linked line
            // is refreshed once a second.
            CyronorDirectory directory = CyronorDirectory.Instance;
            // When the directory is missing, _drawnVersion stays -1, so the first directory that
            // appears triggers a collect.
            if (directory != null && directory.Version != _drawnVersion)
            {
                // CursorId keeps the cursor on the same destination after the rows are rebuilt and
                // re-sorted.
                Collect(CursorId());
                Draw();
            }
            else if (Time.unscaledTime >= _nextStatusRefresh)
            {
                _nextStatusRefresh = Time.unscaledTime + 1f;
                // This refresh keeps the temporary-link state on the status line current between
                // directory changes.
                ShowCurrent(gate);
            }

            EventSystem current = EventSystem.current;
            // Any selected widget except the search field is deselected, so typing still works but
            // Enter cannot also press a focused button.
            if (current != null && current.currentSelectedGameObject != null &&
                (_search == null || current.currentSelectedGameObject != _search.gameObject))
            {
                current.SetSelectedGameObject(null);
            }

            // The closing keys above are not held back by the grace period; only the navigation
            // and pick keys below are.
            if (Time.unscaledTime - _openedAt < InputGraceSeconds) return;

            // The chain is if/else, so at most one navigation or pick action runs per frame.
            if (Input.GetKeyDown(KeyCode.UpArrow) || ZInput.GetButtonDown("JoyDPadUp")) MoveCursor(-1);
            else if (Input.GetKeyDown(KeyCode.DownArrow) || ZInput.GetButtonDown("JoyDPadDown")) MoveCursor(1);
            else if (Input.GetKeyDown(KeyCode.PageUp) || ZInput.GetButtonDown("JoyDPadLeft")) TurnPage(-1);
            else if (Input.GetKeyDown(KeyCode.PageDown) || ZInput.GetButtonDown("JoyDPadRight")) TurnPage(1);
            else if (Input.GetKeyDown(KeyCode.Return) ||
                     Input.GetKeyDown(KeyCode.KeypadEnter) ||
                     ZInput.GetButtonDown("JoyButtonA"))
            {
                Pick(_cursor);
            }
        }

        private void Collect(ZDOID keep)
        {
            // _all is cleared first, so a missing directory or gate leaves an empty list and Draw
            // shows the empty hint.
            _all.Clear();

            CyronorDirectory directory = CyronorDirectory.Instance;
            // The version is stored before the early return, so Update does not collect again
            // every frame while the gate is missing.
            _drawnVersion = directory != null ? directory.Version : -1;

            ZDO gate = Zdo(_gateId);
            if (directory == null || gate == null) return;

            Vector3 origin = gate.GetPosition();
            // The current partner is passed down to Add, which marks the matching entry as
            // Current.
            ZDO current = CyronorLink.GetPartner(gate);
            if (_title != null)
                _title.text = CyronorLocalization.Format("$cyronor_relink_title",
                    NameOf(CyronorLink.GetTag(gate)));
            ShowCurrent(gate);

            // The reset button is greyed out when CanReset says there is nothing to restore, and
            // is rechecked on each collect.
            if (_reset.HasValue)
                _reset.Value.Button.interactable = CyronorRelink.CanReset(gate);

            // Gates and classic portals go into one list, and Filter sorts them together
            // afterwards.
            Add(directory.Entries, origin, current);
            Add(directory.VanillaEntries, origin, current);
            Filter(keep);
        }

        // What the gate is linked to, and its temporary state if it has one.
        private void ShowCurrent(ZDO gate)
        {
            if (_current == null) return;

            ZDO current = CyronorLink.GetPartner(gate);
            string link = current != null
                ? CyronorLocalization.Format("$cyronor_hover_linked_to", NameOf(CyronorLink.GetName(current)))
                : CyronorLocalization.L("$cyronor_hover_no_destination");

            // Describe returns null when the gate has no temporary state, and then only the link
            // part is shown.
            string state = CyronorTemporary.Describe(gate);
            _current.text = state != null ? link + "  ·  " + state : link;
        }

        private void Add(IReadOnlyList<CyronorEntry> entries, Vector3 origin, ZDO current)
        {
            foreach (CyronorEntry entry in entries)
            {
                // The gate being relinked never lists itself.
                if (entry.Id == _gateId) continue;

                ZDO zdo = Zdo(entry.Id);
                // Entries whose ZDO is not loaded locally, or no longer valid, are left out.
                if (zdo == null || !zdo.IsValid()) continue;

                Destination destination = new Destination
                {
                    Entry = entry,
                    Name = NameOf(entry.Tag),
                    Distance = Vector3.Distance(origin, entry.Position),
                    Current = current != null && current.m_uid == entry.Id,
                    Refusal = CyronorRelink.Refusal(Zdo(_gateId), zdo, _choice)
                };
                // Details is built last because it reads Refusal and Current, which are set in the
                // initializer.
                destination.Details = Details(destination);
                _all.Add(destination);
            }
        }

        // Biome, distance and the destination's own state, joined with a
        // middot.
        private static string Details(Destination destination)
        {
            CyronorEntry entry = destination.Entry;
            List<string> parts = new List<string>();

            // A null biome token drops that part, so the details text then starts with the
            // distance.
            string biome = CyronorDirectory.BiomeToken(entry.Position);
            if (biome != null) parts.Add(CyronorLocalization.L(biome));
            parts.Add(ValheimPortalManagerPanel.Distance(destination.Distance));

            // Only one state part is added, in this order of priority: the refusal, then the
            // current marker, then the exit it is linked to, then unlinked.
            if (destination.Refusal != null)
            {
                parts.Add(CyronorLocalization.L(destination.Refusal));
            }
            else if (destination.Current)
            {
                parts.Add(CyronorLocalization.L("$cyronor_relink_current_marker"));
            }
            else if (entry.Linked)
            {
                // If the partner's ZDO is not loaded on this client, the row says the exit is
                // unknown instead of naming it.
                ZDO partner = Zdo(entry.PairId);
                parts.Add(partner != null
                    ? CyronorLocalization.Format("$cyronor_relink_row_linked", NameOf(CyronorLink.GetName(partner)))
                    : CyronorLocalization.L("$cyronor_ui_exit_unknown"));
            }
            else
            {
                parts.Add(CyronorLocalization.L(entry.Held
                    ? "$cyronor_ui_unlinked_held"
                    : "$cyronor_ui_unlinked"));
            }

            // The classic marker is left off refused rows, so the refusal text is not lengthened.
            if (entry.Vanilla && destination.Refusal == null)
                parts.Add(CyronorLocalization.L("$cyronor_relink_classic"));

            // Parts are joined with two spaces, a middot and two spaces, for example "A  ·  B  ·
            // C" for three parts.
            return string.Join("  ·  ", parts);
        }

        // Matches any part of the name, the place type or the details text.
        // The cursor stays on the kept destination when it is still shown.
        private void Filter(ZDOID keep)
        {
            _shown.Clear();
            // Leading and trailing spaces are trimmed, and an empty or all-space search shows
            // every destination.
            string needle = _filter.Trim();
            foreach (Destination destination in _all)
            {
                if (needle.Length == 0 ||
                    destination.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    destination.Entry.Kind.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    destination.Details.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _shown.Add(destination);
                }
            }
            _shown.Sort(Compare);

            // The cursor falls back to row 0 unless the kept id is still shown; for example, a
            // kept entry at index 17 gives cursor 17 and page 17 / 8 = 2.
            _cursor = 0;
            for (int i = 0; i < _shown.Count; i++)
            {
                if (keep != ZDOID.None && _shown[i].Entry.Id == keep) _cursor = i;
            }
            _page = _cursor / RowsPerPage;
        }

        // The current destination first, then destinations that would be
        // accepted, then the refused ones; within each, by name or distance.
        private int Compare(Destination left, Destination right)
        {
            // A negative result puts left first, so the current destination sorts before
            // everything else.
            if (left.Current != right.Current) return left.Current ? -1 : 1;
            // Within each group, accepted rows (Refusal null) come before refused ones.
            if ((left.Refusal == null) != (right.Refusal == null)) return left.Refusal == null ? -1 : 1;
            if (_byName)
            {
                int byName = string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
                if (byName != 0) return byName;
            }
            // Distance decides the order in distance mode, and also breaks ties between equal
            // names in name mode.
            return left.Distance.CompareTo(right.Distance);
        }

        private ZDOID CursorId()
        {
            // ZDOID.None is returned for an empty list, so a later Filter puts the cursor on row
            // 0.
            return _cursor >= 0 && _cursor < _shown.Count ? _shown[_cursor].Entry.Id : ZDOID.None;
        }

        // Asks for the relink rather than writing it here.
        private void Pick(int index)
        {
            // A click gets the same grace as the keyboard.
            if (Time.unscaledTime - _openedAt < InputGraceSeconds) return;
            // Enter on an empty list arrives with cursor 0, and this bounds check ignores it.
            if (index < 0 || index >= _shown.Count) return;

            Player player = Player.m_localPlayer;
            ZDO gate = Zdo(_gateId);
            if (player == null || gate == null) return;

            Destination target = _shown[index];

            // Picking the current destination keeps it, except a permanent
            // pick on a temporary link, which goes on to be requested.
            if (target.Current && (_choice != CyronorLinkChoice.Permanent || !CyronorTemporary.IsTemporary(gate)))
            {
                Hide("kept the current destination");
                return;
            }

            ZDO destination = Zdo(target.Entry.Id);

            // Decided here from the client's own copy, which can be stale.
            string refusal = CyronorRelink.Refusal(gate, destination, _choice);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, refusal);
                CyronorDirectory.Instance?.RefreshSoon();
                Collect(CursorId());
                Draw();
                return;
            }

            // Ward access is needed at both ends.
            if (!PrivateArea.CheckAccess(gate.GetPosition(), 0f, flash: true, wardCheck: false) ||
                !PrivateArea.CheckAccess(destination.GetPosition(), 0f, flash: false, wardCheck: false))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            // Captured before anything is asked.
            bool wasLinked = CyronorLink.GetPartner(gate) != null;

            CyronorTemporaryMode temporary = CyronorTemporary.ModeFor(_choice);
            if (temporary != CyronorTemporaryMode.None) CyronorTemporary.Request(_gateId, target.Entry.Id, temporary);
            else CyronorRelink.Request(_gateId, target.Entry.Id, _choice == CyronorLinkChoice.Multi);
            // The notifier runs only when a previous link existed.
            if (wasLinked) CyronorHugin.OnRenamed();

            string gateName = NameOf(CyronorLink.GetTag(gate));
            // The message comes from the temporary mode; in the default case, Multi is chosen
            // before the vanilla check.
            player.Message(MessageHud.MessageType.Center, temporary switch
            {
                CyronorTemporaryMode.Crossing => CyronorLocalization.Format("$cyronor_msg_temp_linking_crossing", gateName, target.Name),
                CyronorTemporaryMode.Timed => CyronorLocalization.Format("$cyronor_msg_temp_linking", gateName, target.Name, CyronorTemporary.Duration(PortalManagerConfig.TemporaryLinkSeconds.Value)),
                _ => CyronorLocalization.Format(_choice == CyronorLinkChoice.Multi
                    ? "$cyronor_msg_relinking_multi"
                    : target.Entry.Vanilla
                        ? "$cyronor_msg_relinking_vanilla"
                        : "$cyronor_msg_relinking", gateName, target.Name)
            });

            CyronorDirectory.Instance?.RefreshSoon();
            // Hide runs after the refresh request, so it releases input after everything has been
            // sent.
            Hide("linked");
        }

        // Same shape as Pick: the reset is requested, not written here.
        private void ResetLink()
        {
            if (Time.unscaledTime - _openedAt < InputGraceSeconds) return;

            Player player = Player.m_localPlayer;
            ZDO gate = Zdo(_gateId);
            if (player == null || gate == null) return;

            // A locked gate is refused before anything else is checked.
            if (CyronorLock.IsLocked(gate))
            {
                player.Message(MessageHud.MessageType.Center, "$cyronor_msg_locked");
                return;
            }

            if (!CyronorRelink.CanReset(gate))
            {
                player.Message(MessageHud.MessageType.Center, CyronorLocalization.Format("$cyronor_msg_relink_reset_none", NameOf(CyronorLink.GetTag(gate))));
                return;
            }

            ZDO partner = CyronorLink.GetPartner(gate);
            // The far end is checked only when the gate has a partner.
            if (!PrivateArea.CheckAccess(gate.GetPosition(), 0f, flash: true, wardCheck: false) ||
                (partner != null && !PrivateArea.CheckAccess(partner.GetPosition(), 0f, flash: false, wardCheck: false)))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }

            // Captured before the request is sent.
            bool wasTemporary = CyronorTemporary.IsTemporary(gate);
            // The previous name is read before the request, which can clear it.
            string restored = CyronorTemporary.PreviousName(gate);

            CyronorRelink.RequestReset(_gateId);
            // Unlike Pick, the notifier here runs on every reset.
            CyronorHugin.OnRenamed();

            string name = NameOf(CyronorLink.GetTag(gate));
            // Not temporary gives the plain reset message; temporary gives the ended message, with
            // the restored name when one is known.
            player.Message(MessageHud.MessageType.Center, !wasTemporary
                ? CyronorLocalization.Format("$cyronor_msg_relink_reset", name)
                : restored != null ? CyronorLocalization.Format("$cyronor_msg_temp_ended", name, restored) : CyronorLocalization.Format("$cyronor_msg_temp_ended_none", name));

            CyronorDirectory.Instance?.RefreshSoon();
            Hide("reset to the original link");
        }

        private void MoveCursor(int delta)
        {
            // Movement is clamped and does not wrap; for example, with 20 rows, moving down from
            // cursor 7 reaches 8, on page 1, which forces a full Draw.
            if (_shown.Count == 0) return;
            _cursor = Mathf.Clamp(_cursor + delta, 0, _shown.Count - 1);
            int page = _cursor / RowsPerPage;
            if (page != _page)
            {
                _page = page;
                Draw();
            }
            else
            {
                // When the page stays the same, only the highlight changes and no rows are
                // rebuilt.
                ShowCursor();
            }
        }

        private void TurnPage(int delta)
        {
            int pages = Pages();
            // With 20 rows there are 3 pages; going from page 0 to page 1 puts the cursor on row
            // 8. An empty list has one page, so turning returns at once.
            int next = Mathf.Clamp(_page + delta, 0, pages - 1);
            if (next == _page) return;

            _page = next;
            // The cursor goes to the first row of the new page, limited to the last row and never
            // below 0.
            _cursor = Mathf.Min(_page * RowsPerPage, Mathf.Max(0, _shown.Count - 1));
            Draw();
        }

        private int Pages()
        {
            // This rounds up, with at least 1 page, so an empty list shows page 1 of 1 and Draw's
            // clamp stays valid.
            return Mathf.Max(1, (_shown.Count + RowsPerPage - 1) / RowsPerPage);
        }

        // ----- building ------------------------------------------------------

        private bool Build()
        {
            if (GUIManager.CustomGUIFront == null) return false;

            GUIManager gui = GUIManager.Instance;
            Transform parent = GUIManager.CustomGUIFront.transform;
            Vector2 centre = new Vector2(0.5f, 0.5f);

            // The panel is anchored and pivoted at the canvas centre; ApplyScale then moves it
            // sideways.
            _panel = gui.CreateWoodpanel(parent, centre, centre, Vector2.zero, Width, Height, false);
            _panel.name = "Solvalia_RelinkPanel";
            ((RectTransform)_panel.transform).pivot = centre;
            _builtLanguage = CyronorLocalization.Language;
            Transform root = _panel.transform;

            // The title is Width - 68 wide, leaving room for the close button at x 436.
            _title = ValheimPortalUiKit.Label(root, "", Pad, 12f, Width - 68f, 26f, 17, gui.ValheimOrange,
                TextAlignmentOptions.Left, false);

            ValheimPortalUiKit.Button(root, "X", 436f, 12f, 30f, 26f, delegate { Hide("close button"); }, 13);

            _current = ValheimPortalUiKit.Label(root, "", Pad, 40f, InnerWidth, 20f, 12, ValheimPortalUiKit.Dim,
                TextAlignmentOptions.Left, false);

            ValheimPortalUiKit.Divider(root, Pad, 64f, InnerWidth, 1f);

            GameObject searchField = gui.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, CyronorLocalization.L("$cyronor_relink_search"),
                14, 132f, 28f);
            ValheimPortalUiKit.Place(searchField, Pad, 72f, 132f, 28f, root);
            _search = searchField.GetComponent<InputField>();
            if (_search != null)
            {
                // Search text is limited to 20 characters.
                _search.characterLimit = 20;
                _search.onValueChanged.AddListener(delegate (string value)
                {
                    _filter = value ?? string.Empty;
                    // Typing drops the previous selection and puts the cursor on the first match.
                    Filter(ZDOID.None);
                    Draw();
                });
            }

            // Sort, link mode and reset share the search box's row.
            _sort = ValheimPortalUiKit.Button(root, "", 152f, 72f, 84f, 28f, delegate
            {
                _byName = !_byName;
                // Re-sorting keeps the cursor on the same destination.
                Filter(CursorId());
                Draw();
            }, 13);

            // Cycles the link mode rather than opening a second menu.
            _mode = ValheimPortalUiKit.Button(root, "", 242f, 72f, 150f, 28f, delegate
            {
                _choice = NextChoice(_choice);
                // Collect, rather than Filter, runs here because each row's refusal depends on the
                // new mode.
                Collect(CursorId());
                Draw();
            }, 13);

            _reset = ValheimPortalUiKit.Button(root, CyronorLocalization.L("$cyronor_relink_reset"),
                398f, 72f, 68f, 28f, ResetLink, 13);

            _rows = ValheimPortalUiKit.Container("RelinkRows", root, Pad, RowsTop, InnerWidth, RowsPerPage * RowHeight);

            // Sits over the rows area, shown when there is nothing to list.
            _hint = ValheimPortalUiKit.Label(root, "", 22f, RowsTop + 8f, 436f, 60f, 13,
                ValheimPortalUiKit.Dim, TextAlignmentOptions.Left, true);

            // Below the rows, with the arrows at the edges and the count
            // between them.
            float footerY = 434f;
            ValheimPortalUiKit.Button(root, "<", Pad, footerY, 36f, 26f, delegate { TurnPage(-1); },
                14);
            ValheimPortalUiKit.Button(root, ">", 430f, footerY, 36f, 26f, delegate { TurnPage(1); },
                14);
            _footer = ValheimPortalUiKit.Label(root, "", 56f, footerY + 3f, Width - 112f, 20f, 11,
                ValheimPortalUiKit.Dim, TextAlignmentOptions.Center, false);

            // The panel is built hidden; only Open shows it.
            _panel.SetActive(false);
            return true;
        }

        private void ApplyScale()
        {
            if (_panel == null) return;

            RectTransform canvas = GUIManager.CustomGUIFront != null
                ? GUIManager.CustomGUIFront.transform as RectTransform
                : null;

            // Shrinks, never grows, to fit the screen, and sits to the right
            // of the centre.
            float scale = PortalManagerConfig.MenuScale.Value;
            float shift = 280f;
            if (canvas != null && canvas.rect.width > 0f && canvas.rect.height > 0f)
            {
                // For example, on a 1920×1080 canvas the fits are 3.93 and 2.22, so the configured
                // scale is used if it is smaller; on 600×400 the fit is 364 / 470 = 0.77. The
                // floor of 0.5 means a very small screen can still overflow.
                scale = Mathf.Min(scale, Mathf.Max(0.5f,
                    Mathf.Min((canvas.rect.width - 36f) / Width, (canvas.rect.height - 36f) / Height)));
                // At scale 1 on a wide canvas the shift is 240 + 40 = 280; on an 800-wide canvas
                // it is capped at (800 - 480) / 2 - 18 = 142, keeping the right edge 18 units
                // inside.
                shift = Mathf.Clamp(Width * scale * 0.5f + 40f, 0f, Mathf.Max(0f,
                    (canvas.rect.width - Width * scale) * 0.5f - 18f));
            }

            _panel.transform.localScale = new Vector3(scale, scale, 1f);
            ((RectTransform)_panel.transform).anchoredPosition = new Vector2(shift, 0f);
        }

        // ----- drawing -------------------------------------------------------

        private void Draw()
        {
            // Draw does nothing before Build or after Discard.
            if (_rows == null) return;

            // Every draw destroys and recreates the row objects, together with their listeners.
            ValheimPortalUiKit.DestroyChildren(_rows);
            _rowWells.Clear();

            int pages = Pages();
            // The page is clamped again because a narrower filter can leave it past the last page.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            if (_sort.HasValue) _sort.Value.Text.text = CyronorLocalization.L(_byName ? "$cyronor_ui_sort_name" : "$cyronor_ui_sort_distance");
            if (_mode.HasValue) _mode.Value.Text.text = ChoiceLabel(_choice);

            if (_hint != null)
            {
                // An empty _all means nothing to list at all, while an empty _shown means nothing
                // matches the search; otherwise the hint is blank.
                _hint.text = _all.Count == 0
                    ? CyronorLocalization.L("$cyronor_relink_empty")
                    : _shown.Count == 0 ? CyronorLocalization.L("$cyronor_ui_hint_no_match") : string.Empty;
            }
            if (_footer != null)
                _footer.text = CyronorLocalization.Format("$cyronor_relink_footer", _page + 1, pages, _shown.Count);

            Transform parent = _rows.transform;
            int first = _page * RowsPerPage;
            for (int i = first; i < Mathf.Min(_shown.Count, first + RowsPerPage); i++)
            {
                Destination destination = _shown[i];
                CyronorEntry entry = destination.Entry;
                float y = (i - first) * RowHeight;
                // The loop index is copied into a local, so each row's click and hover callbacks
                // get their own row number.
                int index = i;

                // Each row is 3 units shorter than its 40-unit step, which leaves a gap between
                // wells.
                RectTransform row = ValheimPortalUiKit.Well(parent, "RelinkRow", 0f, y, InnerWidth, RowHeight - 3f);
                Image rowImage = row.GetComponent<Image>();
                _rowWells.Add(rowImage);

                // The whole row is one click target.
                Button rowTarget = row.gameObject.AddComponent<Button>();
                rowTarget.targetGraphic = rowImage;
                rowTarget.transition = Selectable.Transition.None;
                // With navigation off, the EventSystem does not move between rows; Update's own
                // keys move the cursor instead.
                rowTarget.navigation = new Navigation { mode = Navigation.Mode.None };
                rowTarget.onClick.AddListener(() => Pick(index));

                // Pointing at a row moves the cursor to it.
                EventTrigger trigger = row.gameObject.AddComponent<EventTrigger>();
                EventTrigger.Entry pointed = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                pointed.callback.AddListener(delegate { SetCursor(index); });
                trigger.triggers.Add(pointed);

                bool available = destination.Refusal == null;
                // The current destination is orange, accepted rows use Off, and refused rows are
                // dimmed.
                Color ink = destination.Current
                    ? GUIManager.Instance.ValheimOrange
                    : available ? ValheimPortalUiKit.Off : ValheimPortalUiKit.Dim;
                ValheimPortalUiKit.Label(row, destination.Name, 8f, 2f,
                    302f, 20f, 14, ink, TextAlignmentOptions.Left, false);

                // The place type, at the right of the name.
                ValheimPortalUiKit.Label(row, entry.Vanilla ? entry.Kind : CyronorLocalization.L("$piece_cyronor"), 314f,
                    3f, 130f, 18f, 12, entry.Vanilla ? PortalColor : GateColor,
                    TextAlignmentOptions.Right, false);

                // Biome, distance, and the destination's state on one line,
                // the same string a search is matched against.
                ValheimPortalUiKit.Label(row, destination.Details, 8f, 20f,
                    436f, 16f, 11, ValheimPortalUiKit.Dim,
                    TextAlignmentOptions.Left, false);
            }

            ShowCursor();
        }

        private void SetCursor(int index)
        {
            // Out-of-range or unchanged indices are ignored, so hovering over the same row again
            // does no work.
            if (index < 0 || index >= _shown.Count || index == _cursor) return;
            _cursor = index;
            ShowCursor();
        }

        private void ShowCursor()
        {
            int first = _page * RowsPerPage;
            for (int i = 0; i < _rowWells.Count; i++)
            {
                // Well i belongs to row first + i, so the highlight matches the cursor only on the
                // current page.
                if (_rowWells[i] != null)
                    _rowWells[i].color = first + i == _cursor ? CursorColor : ValheimPortalUiKit.WellColor;
            }
        }

        // ----- teardown ------------------------------------------------------

        private void Discard()
        {
            // Hiding first releases the input block before the widgets are destroyed.
            if (IsVisible) Hide("world or GUI changed");

            if (_panel != null) Destroy(_panel);
            _panel = null;
            _title = null;
            _current = null;
            _hint = null;
            _footer = null;
            _search = null;
            // The buttons are set back to null, so the HasValue checks skip them until the next
            // Build.
            _sort = null;
            _reset = null;
            _mode = null;
            _rows = null;
            _rowWells.Clear();
            // Both lists are cleared, and the next Open collects them again.
            _all.Clear();
            _shown.Clear();
        }

        // ----- data ----------------------------------------------------------

        private static string NameOf(string tag)
        {
            // An empty tag shows the localized no-tag placeholder in its place.
            return tag.Length > 0 ? tag : CyronorLocalization.L("$cyronor_ui_no_tag");
        }

        private static CyronorLinkChoice NextChoice(CyronorLinkChoice choice)
        {
            // Multi wraps back to Permanent; any other choice moves to the next value in the enum.
            CyronorLinkChoice next = choice == CyronorLinkChoice.Multi ? CyronorLinkChoice.Permanent : choice + 1;
            // With temporary links turned off, the temporary choices are
            // skipped.
            if (!PortalManagerConfig.EnableTemporaryLinks.Value &&
                (next == CyronorLinkChoice.Timed || next == CyronorLinkChoice.Crossing)) next = CyronorLinkChoice.Multi;
            return next;
        }

        private static string ChoiceLabel(CyronorLinkChoice choice)
        {
            // Unlisted values fall through to the permanent label.
            switch (choice)
            {
                case CyronorLinkChoice.Timed:
                    return CyronorLocalization.Format("$cyronor_relink_mode_timed",
                        CyronorTemporary.Duration(PortalManagerConfig.TemporaryLinkSeconds.Value));
                case CyronorLinkChoice.Crossing:
                    return CyronorLocalization.L("$cyronor_relink_mode_crossing");
                case CyronorLinkChoice.Multi:
                    return CyronorLocalization.L("$cyronor_relink_multi_on");
                default:
                    return CyronorLocalization.L("$cyronor_relink_mode_permanent");
            }
        }

        private static ZDO Zdo(ZDOID id)
        {
            // Returns null for ZDOID.None, or when no ZDOMan instance exists yet.
            return id == ZDOID.None || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// A destination's row data, computed once in Add and used by filtering, sorting and
        /// drawing.
        /// </summary>
        private sealed class Destination
        {
            public CyronorEntry Entry;
            public string Name = string.Empty;
            public float Distance;
            public bool Current;
            public string Refusal;
            public string Details = string.Empty;
        }
    }
}
