/*
 * Keeps a once-per-second snapshot of this mod's gates and of vanilla portals, and the local
 * player's map pins for the ones they marked. Update clears everything when no world or player is
 * loaded. It resets the pin table when the minimap object changes and reloads marks when the local
 * player changes. Then, once the timer has run out and the collector's Collect returns true, it
 * calls Rebuild and then SyncPins. Marks live in the player's m_customData under a key per world,
 * and _pins mirrors them on the minimap. Version rises whenever the lists are replaced or cleared,
 * so readers can tell when to re-read them. WaitingHint reads the same snapshot, so its answer can
 * lag by up to one refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal sealed class CyronorDirectory : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at the instance being
        /// destroyed, so an older instance going away cannot null out a newer one.
        /// </summary>
        internal static CyronorDirectory Instance { get; private set; }

        /// <summary>
        /// Sorted gate snapshot. Rebuild swaps its contents only when Same reports a difference, so
        /// a cached copy stays valid while Version is unchanged.
        /// </summary>
        internal IReadOnlyList<CyronorEntry> Entries => _entries;

        internal IReadOnlyList<CyronorEntry> VanillaEntries => _vanilla;

        /// <summary>
        /// Count of distinct gate ZDOs seen in the last rebuild, vanilla portals excluded. It is
        /// updated even when the lists themselves are kept.
        /// </summary>
        internal int KnownGateCount { get; private set; }

        internal int Version { get; private set; }

        private const float RefreshSeconds = 1f;
        /// <summary>
        /// LoadMarks appends the world UID, so each world keeps its own pin list inside the same
        /// player's custom data.
        /// </summary>
        private const string MarksKeyPrefix = "Cyronor_MapPins_";
        private const Minimap.PinType PinType = Minimap.PinType.Icon4;

        private readonly CyronorZdoCollector _collector =
            new CyronorZdoCollector(null, "SeamlessPortal_Wood");
        private readonly List<CyronorEntry> _entries = new List<CyronorEntry>();
        private readonly List<CyronorEntry> _vanilla = new List<CyronorEntry>();
        private readonly Dictionary<int, string> _kindNames = new Dictionary<int, string>();
        /// <summary>
        /// The persistent marks: the position and tag recorded when marked, plus whether the target
        /// is a vanilla portal. SaveMarks writes this dictionary, and _pins is only its on-map
        /// mirror.
        /// </summary>
        private readonly Dictionary<ZDOID, (Vector3 position, string tag, bool vanilla)> _marks =
            new Dictionary<ZDOID, (Vector3, string, bool)>();
        private readonly Dictionary<ZDOID, Minimap.PinData> _pins =
            new Dictionary<ZDOID, Minimap.PinData>();
        private Minimap _minimap;
        /// <summary>
        /// Whose marks are loaded. Setting it to null makes the next in-world frame run LoadMarks
        /// again.
        /// </summary>
        private Player _marksOwner;
        private string _marksKey = string.Empty;
        /// <summary>
        /// Unscaled time before which Update will not rebuild. Zero, as set by RefreshSoon, allows
        /// a rebuild on the very next frame.
        /// </summary>
        private float _nextRefresh;

        private void Awake()
        {
            Instance = this;
        }

        internal void RefreshSoon()
        {
            // This lifts only the timer. The rebuild still waits until the collector's Collect
            // returns true.
            _nextRefresh = 0f;
        }

        /// <summary>
        /// Returns a localization token built from the biome name, for example Meadows gives
        /// "$biome_meadows". It returns null when no world generator exists or the biome is None.
        /// </summary>
        internal static string BiomeToken(Vector3 position)
        {
            if (WorldGenerator.instance == null)
                return null;
            Heightmap.Biome main = WorldGenerator.instance.GetBiome(position);
            return main == Heightmap.Biome.None ? null : "$biome_" + main.ToString().ToLowerInvariant();
        }

        private void OnDestroy()
        {
            // Takes this component's pins off the current minimap so they do not outlive it.
            RemoveAllPins();
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // Runs every frame, before the early return, so it ticks even outside a world.
            CyronorHugin.Tick();

            ZDOMan zdoMan = ZDOMan.instance;
            Player player = Player.m_localPlayer;
            if (zdoMan == null || player == null || ZNet.instance == null)
            {
                // Version is bumped only when something was actually cleared, so sitting in a menu
                // does not report a change on every frame.
                if (_entries.Count > 0 || _vanilla.Count > 0)
                {
                    _entries.Clear();
                    _vanilla.Clear();
                    Version++;
                }
                _collector.Reset();
                // Forces a fresh LoadMarks for whichever player appears next, even the same
                // object.
                _marksOwner = null;
                return;
            }

            if (_minimap != Minimap.instance)
            {
                // A world change hands us a released map; its pins are already gone.
                _minimap = Minimap.instance;
                _pins.Clear();
            }

            // LoadMarks removes all pins and reloads _marks, so it has to run before any SyncPins.
            if (_marksOwner != player)
                LoadMarks(player);

            // Both gates must pass. When Collect returns false the timer is left alone, so the
            // next frame tries again.
            if (Time.unscaledTime < _nextRefresh || !_collector.Collect(zdoMan))
                return;

            // For example, a rebuild at unscaled time 10.3 means the next one comes no earlier
            // than 11.3.
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            Rebuild(zdoMan);
            SyncPins();
        }

        /// <summary>
        /// Builds fresh gate and vanilla lists, moves or renames marks to match them, prunes dead
        /// marks on the server, and swaps the public lists only if they differ.
        /// </summary>
        private void Rebuild(ZDOMan zdoMan)
        {
            List<CyronorEntry> next = new List<CyronorEntry>();
            // Collector results may repeat a ZDO, and the seen set keeps one entry per uid.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();

            foreach (ZDO zdo in _collector.Found)
            {
                if (zdo == null || zdo.m_uid == ZDOID.None || !seen.Add(zdo.m_uid))
                    continue;

                ZDOID pairId = CyronorLink.Get(zdo);
                ZDO pair = pairId == ZDOID.None ? null : zdoMan.GetZDO(pairId);
                // Pair fields are filled only when Reaches holds. A stored link that does not
                // reach leaves PairId None and PairPosition zero, so such a gate sorts and shows
                // as unlinked.
                bool hasExit = CyronorLink.Reaches(zdo, pair);
                next.Add(new CyronorEntry
                {
                    Id = zdo.m_uid,
                    PairId = hasExit ? pairId : ZDOID.None,
                    Tag = CyronorLink.GetTag(zdo),
                    Position = zdo.GetPosition(),
                    PairPosition = hasExit ? pair.GetPosition() : Vector3.zero,
                    HasExit = hasExit,
                    Held = CyronorLink.IsHeld(zdo),
                    PairIsOtherKind = hasExit && CyronorLink.IsVanilla(pair),
                    Direction = CyronorDirection.Get(zdo),
                    SealedSide = SolvaliaSeal.Get(zdo),
                    Locked = CyronorLock.IsLocked(zdo)
                });
            }

            // Taken before sorting and before any vanilla portals are added.
            KnownGateCount = next.Count;
            // Ready pairs first, then by tag: each gate lands next to its partner.
            next.Sort(Compare);

            // Vanilla portals keep their own links.
            List<CyronorEntry> vanilla = new List<CyronorEntry>();
            seen.Clear();
            // Portals are grouped by sector, and seen (cleared above) guards against one ZDO
            // appearing in several groups.
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = zdoMan.GetPortals();
            if (portals != null)
            {
                foreach (List<ZDO> group in portals.Values)
                {
                    foreach (ZDO zdo in group)
                    {
                        if (zdo == null || zdo.m_uid == ZDOID.None || !seen.Add(zdo.m_uid))
                            continue;

                        // Vanilla entries keep the stored PairId even when the partner ZDO is not
                        // loaded. In that case HasExit is false and PairPosition is zero.
                        ZDOID pairId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                        ZDO pair = pairId == ZDOID.None ? null : zdoMan.GetZDO(pairId);
                        vanilla.Add(new CyronorEntry
                        {
                            Id = zdo.m_uid,
                            PairId = pairId,
                            Tag = zdo.GetString(ZDOVars.s_tag, string.Empty),
                            Position = zdo.GetPosition(),
                            PairPosition = pair != null ? pair.GetPosition() : Vector3.zero,
                            HasExit = pair != null,
                            Vanilla = true,
                            PairIsOtherKind = CyronorLink.IsGate(pair),
                            Kind = KindName(zdo.GetPrefab())
                        });
                    }
                }
            }

            vanilla.Sort(Compare);

            // Called once per kind, so a vanilla pin is never handed to a gate or the other way
            // round.
            RefreshMarks(next, false);
            RefreshMarks(vanilla, true);

            // Forget points whose gate is gone; run only on the server.
            if (ZNet.instance.IsServer())
            {
                // Checks every mark against loaded ZDOs. A mark goes when its ZDO is missing or
                // has moved beyond Near of the recorded spot.
                List<ZDOID> gone = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, (Vector3 position, string tag, bool vanilla)> pin in _marks)
                {
                    ZDO zdo = zdoMan.GetZDO(pin.Key);
                    if (zdo == null || !Near(zdo.GetPosition(), pin.Value.position))
                        gone.Add(pin.Key);
                }
                foreach (ZDOID id in gone)
                    _marks.Remove(id);
                if (gone.Count > 0)
                    SaveMarks();
            }

            // Replace the lists only on change.
            if (!Same(next, _entries) || !Same(vanilla, _vanilla))
            {
                _entries.Clear();
                _entries.AddRange(next);
                _vanilla.Clear();
                _vanilla.AddRange(vanilla);
                Version++;
            }
        }

        /// <summary>
        /// Orders linked entries first, then by tag ignoring case, then by PairKey, and finally by
        /// own id for a stable total order.
        /// </summary>
        private static int Compare(CyronorEntry left, CyronorEntry right)
        {
            if (left.Linked != right.Linked)
                return left.Linked ? -1 : 1;
            int byTag = string.Compare(left.Tag, right.Tag, StringComparison.OrdinalIgnoreCase);
            if (byTag != 0)
                return byTag;
            // If gates A and B are linked to each other with the same tag, both get the smaller id
            // string as key, so they sort side by side and the id tiebreak orders them within the
            // pair.
            int byPair = string.CompareOrdinal(PairKey(left), PairKey(right));
            return byPair != 0 ? byPair
                : string.CompareOrdinal(left.Id.ToString(), right.Id.ToString());
        }

        /// <summary>
        /// For a linked entry this returns the ordinally smaller of its own and its partner's id
        /// string. An unlinked entry uses its own id.
        /// </summary>
        private static string PairKey(CyronorEntry entry)
        {
            string self = entry.Id.ToString();
            if (!entry.Linked)
                return self;
            string partner = entry.PairId.ToString();
            return string.CompareOrdinal(self, partner) > 0 ? partner : self;
        }

        /// <summary>
        /// Keeps the pins of one kind in step with the gates: follows tag changes
        /// and hands a pin to a new gate standing at the same place.
        /// </summary>
        private void RefreshMarks(List<CyronorEntry> entries, bool vanilla)
        {
            // Lookup by id over the deduplicated list. On a repeated id the last one would win.
            Dictionary<ZDOID, CyronorEntry> byId = new Dictionary<ZDOID, CyronorEntry>();
            foreach (CyronorEntry entry in entries)
                byId[entry.Id] = entry;

            bool changed = false;
            // Walks a copy of the keys, since the loop rewrites and removes entries of _marks.
            foreach (ZDOID id in new List<ZDOID>(_marks.Keys))
            {
                (Vector3 position, string tag, bool kind) pin = _marks[id];
                if (pin.kind != vanilla)
                    continue;
                // The mark's recorded position is not updated here. The gate must still stand
                // within Near of where it was marked.
                if (byId.TryGetValue(id, out CyronorEntry entry) && Near(entry.Position, pin.position))
                {
                    // Still here: catch a renamed gate.
                    if (entry.Tag != pin.tag)
                    {
                        _marks[id] = (pin.position, entry.Tag, vanilla);
                        changed = true;
                    }
                    continue;
                }
                // Gone: hand its pin to an unpinned gate at the same place.
                foreach (CyronorEntry candidate in entries)
                {
                    // Skips gates that already have a mark, including ones given a pin earlier in
                    // this pass, so two old pins never land on the same gate.
                    if (_marks.ContainsKey(candidate.Id) || !Near(candidate.Position, pin.position))
                        continue;
                    _marks.Remove(id);
                    // The moved mark takes the new gate's position and tag. If no candidate
                    // matches, the mark stays as it is until the server prune removes it.
                    _marks[candidate.Id] = (candidate.Position, candidate.Tag, vanilla);
                    changed = true;
                    break;
                }
            }
            if (changed)
                SaveMarks();
        }

        /// <summary>
        /// Horizontal distance under 1 m and height difference under 2 m. An offset of (0.6, 1.5,
        /// 0.6) gives 0.72 &lt; 1 and is near; (0.8, 0, 0.8) gives 1.28 and is not.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.z * d.z < 1f && Mathf.Abs(d.y) < 2f;
        }

        /// <summary>
        /// Picks a single localized hint in a fixed priority order: missing server mod, partner
        /// away, locked, held, untagged, a free gate with the same tag, a vanilla portal with the
        /// tag, then waiting. It returns null for a null ZDO or when no directory exists.
        /// </summary>
        internal static string WaitingHint(ZDO zdo)
        {
            if (zdo == null)
                return null;
            // Without the server's half the gate cannot link; nothing else matters.
            if (!SolvaliaServerCheck.ServerHasMod)
                return CyronorLocalization.L("$cyronor_hint_no_server_mod");
            ZDOID heldFor = CyronorLink.Get(zdo);
            ZDO partner = heldFor == ZDOID.None ? null : ZDOMan.instance?.GetZDO(heldFor);
            // The partner is away on its link; its tag belongs to us for now.
            if (CyronorTemporary.IsReservedFor(partner, zdo))
            {
                string who = CyronorLink.GetName(partner).Length > 0
                    ? CyronorLink.GetName(partner)
                    : CyronorLocalization.L("$cyronor_ui_no_tag");
                return CyronorLocalization.Format("$cyronor_hint_partner_away", who);
            }
            if (CyronorLock.IsLocked(zdo))
                return CyronorLocalization.L("$cyronor_hint_locked");
            if (CyronorLink.IsHeld(zdo))
                return CyronorLocalization.L("$cyronor_hint_on_hold");
            string mine = CyronorLink.GetTag(zdo);
            if (mine.Length == 0)
                return CyronorLocalization.L("$cyronor_hint_untagged");
            CyronorDirectory directory = Instance;
            if (directory == null)
                return null;
            // paired counts linked gates with exactly this tag, and waiting counts free ones that
            // are neither held nor locked.
            int paired = 0;
            int waiting = 0;
            string nearTag = null; // a gate wearing the tag in another case
            foreach (CyronorEntry entry in directory._entries)
            {
                if (entry.Id == zdo.m_uid)
                    continue;
                // Exact: the game's matching is too.
                if (string.Equals(entry.Tag, mine, StringComparison.Ordinal))
                {
                    if (entry.Linked)
                        paired++;
                    else if (!entry.Held && !entry.Locked)
                        waiting++;
                }
                else if (nearTag == null
                    && string.Equals(entry.Tag, mine, StringComparison.OrdinalIgnoreCase))
                {
                    nearTag = entry.Tag;
                }
            }
            // A free gate with the same exact tag outranks any vanilla portal that bears it.
            if (waiting > 0)
                return CyronorLocalization.L("$cyronor_hint_linking");

            // A vanilla portal bearing the tag decides the hint on its own.
            CyronorEntry vanilla = null;
            foreach (CyronorEntry entry in directory._vanilla)
            {
                if (string.Equals(entry.Tag, mine, StringComparison.Ordinal))
                {
                    // Keeps the first match but trades a linked vanilla portal for an unlinked one
                    // when one turns up.
                    if (vanilla == null || (vanilla.Linked && !entry.Linked))
                        vanilla = entry;
                }
                else if (nearTag == null
                    && string.Equals(entry.Tag, mine, StringComparison.OrdinalIgnoreCase))
                {
                    nearTag = entry.Tag;
                }
            }
            if (vanilla != null)
            {
                // When vanilla links are disabled, a matching vanilla portal still decides the
                // hint, only with a different message.
                if (!PortalManagerConfig.AllowVanillaLinks.Value)
                    return CyronorLocalization.L("$cyronor_hint_vanilla_off");
                return CyronorLocalization.L(vanilla.Linked
                    ? "$cyronor_hint_vanilla_taken" : "$cyronor_hint_vanilla_linking");
            }

            // The paired variant is used when the tag is already worn by at least one linked gate.
            string hint = CyronorLocalization.Format(
                paired > 0 ? "$cyronor_hint_paired_waiting" : "$cyronor_hint_waiting", mine);
            // Names the first tag that differs only in case, searching gates before vanilla
            // portals.
            return nearTag != null
                ? hint + CyronorLocalization.Format("$cyronor_hint_case", nearTag)
                : hint;
        }

        /// <summary>
        /// Returns the localized piece name for a prefab hash, falling back to "$piece_portal". The
        /// result is cached only while ZNetScene.instance exists.
        /// </summary>
        private string KindName(int prefab)
        {
            if (_kindNames.TryGetValue(prefab, out string cached))
                return cached;

            Piece piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>() : null;
            string name = piece != null && Localization.instance != null
                ? Localization.instance.Localize(piece.m_name)
                : CyronorLocalization.L("$piece_portal");
            if (ZNetScene.instance != null)
                _kindNames[prefab] = name;
            return name;
        }

        /// <summary>
        /// Compares position by position, so the same entries in a different order count as a
        /// change. Positions may differ by up to a squared distance of 0.01, about 10 cm.
        /// </summary>
        private static bool Same(List<CyronorEntry> entries, List<CyronorEntry> current)
        {
            if (entries.Count != current.Count)
                return false;
            for (int i = 0; i < entries.Count; i++)
            {
                CyronorEntry a = entries[i];
                CyronorEntry b = current[i];
                if (a.Id != b.Id
                    || a.PairId != b.PairId
                    || a.Tag != b.Tag
                    || a.HasExit != b.HasExit
                    || a.Held != b.Held
                    || a.Direction != b.Direction
                    || a.SealedSide != b.SealedSide
                    || a.Locked != b.Locked
                    || (a.Position - b.Position).sqrMagnitude > 0.01f
                    || (a.PairPosition - b.PairPosition).sqrMagnitude > 0.01f)
                {
                    return false;
                }
            }
            return true;
        }

        internal bool IsMarked(ZDOID id)
        {
            return _marks.ContainsKey(id);
        }

        /// <summary>
        /// Marking records the entry's current position and tag. Unmarking an id that was not
        /// marked returns before saving or touching pins.
        /// </summary>
        internal void SetMarked(CyronorEntry entry, bool marked)
        {
            if (marked)
                _marks[entry.Id] = (entry.Position, entry.Tag, entry.Vanilla);
            else if (!_marks.Remove(entry.Id))
                return;
            SaveMarks();
            // Updates pins at once instead of waiting for the next rebuild.
            SyncPins();
        }

        /// <summary>
        /// Drops pins whose mark is gone or whose position or name no longer match, then adds a pin
        /// for every mark without one. A renamed or moved mark is therefore replaced within the
        /// same call.
        /// </summary>
        private void SyncPins()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null)
                return;

            // Collect first, then remove: no removal while enumerating.
            List<ZDOID> stale = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pin in _pins)
            {
                if (!_marks.TryGetValue(pin.Key, out (Vector3 position, string tag, bool vanilla) mark)
                    || !SamePin(pin.Value, mark.position, PinName(mark.tag, mark.vanilla)))
                {
                    stale.Add(pin.Key);
                }
            }
            foreach (ZDOID id in stale)
            {
                if (_pins.TryGetValue(id, out Minimap.PinData stalePin))
                    minimap.RemovePin(stalePin);
                _pins.Remove(id);
            }

            foreach (KeyValuePair<ZDOID, (Vector3 position, string tag, bool vanilla)> mark in _marks)
            {
                if (!_pins.ContainsKey(mark.Key))
                    _pins[mark.Key] = minimap.AddPin(mark.Value.position, PinType, PinName(mark.Value.tag, mark.Value.vanilla), false, false);
            }
        }

        private static bool SamePin(Minimap.PinData pin, Vector3 position, string name)
        {
            // A null pin never matches, so it gets recreated.
            return pin != null && (pin.m_pos - position).sqrMagnitude < 0.01f && pin.m_name == name;
        }

        private static string PinName(string tag, bool vanilla)
        {
            // Untagged marks fall back to a generic localized name for their kind.
            return string.IsNullOrEmpty(tag)
                ? CyronorLocalization.L(vanilla ? "$piece_portal" : "$piece_cyronor")
                : tag;
        }

        private void RemoveAllPins()
        {
            Minimap minimap = Minimap.instance;
            if (minimap != null)
            {
                foreach (Minimap.PinData pin in _pins.Values)
                {
                    if (pin != null)
                        minimap.RemovePin(pin);
                }
            }
            _pins.Clear();
        }

        /// <summary>
        /// For a world UID of 12345 the key becomes "Cyronor_MapPins_12345". Malformed entries are
        /// skipped one by one, not treated as a failure of the whole list.
        /// </summary>
        private void LoadMarks(Player player)
        {
            // Unpin the outgoing world's markers before swapping `_marksKey`.
            RemoveAllPins();
            _marks.Clear();
            _marksOwner = player;
            _marksKey = MarksKeyPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            if (!player.m_customData.TryGetValue(_marksKey, out string text) || string.IsNullOrEmpty(text))
                return;

            foreach (string entry in text.Split(';'))
            {
                // Splitting into at most five parts keeps an '@' inside a tag in parts[4].
                string[] parts = entry.Split('@', 5);
                // An entry with only four parts loads with an empty tag.
                if (parts.Length < 4)
                    continue;

                bool vanilla = parts[0].StartsWith("v", StringComparison.Ordinal);
                if (!CyronorLink.TryParse(vanilla ? parts[0].Substring(1) : parts[0], out ZDOID id)
                    || !TryFloat(parts[1], out float x)
                    || !TryFloat(parts[2], out float y)
                    || !TryFloat(parts[3], out float z))
                {
                    continue;
                }
                // When an id repeats, the later entry overwrites the earlier one.
                _marks[id] = (new Vector3(x, y, z), parts.Length > 4 ? parts[4] : string.Empty, vanilla);
            }
        }

        private void SaveMarks()
        {
            Player player = _marksOwner;
            // Nothing is written before LoadMarks has set an owner and a key.
            if (player == null || string.IsNullOrEmpty(_marksKey))
                return;

            if (_marks.Count == 0)
            {
                // An empty set removes the key, so no empty string is stored.
                player.m_customData.Remove(_marksKey);
                return;
            }

            // Format: [v]id@x@y@z@tag, entries split by ';' (a ';' in a tag becomes ',').
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<ZDOID, (Vector3 position, string tag, bool vanilla)> pin in _marks)
            {
                if (builder.Length > 0)
                    builder.Append(';');
                Vector3 p = pin.Value.position;
                // 'v' flags a vanilla portal's pin.
                if (pin.Value.vanilla)
                    builder.Append('v');
                // The "R" format with the invariant culture lets TryFloat read back the same float
                // under any locale.
                builder.Append(pin.Key.ToString())
                    .Append('@').Append(p.x.ToString("R", CultureInfo.InvariantCulture))
                    .Append('@').Append(p.y.ToString("R", CultureInfo.InvariantCulture))
                    .Append('@').Append(p.z.ToString("R", CultureInfo.InvariantCulture))
                    .Append('@').Append(pin.Value.tag.Replace(';', ','));
            }
            player.m_customData[_marksKey] = builder.ToString();
        }

        private static bool TryFloat(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
