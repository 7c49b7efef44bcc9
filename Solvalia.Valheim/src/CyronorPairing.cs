using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Server-side pairing of Solvalia by explicit binding or tag, with optional links to
    /// vanilla portals.
    /// </summary>
    internal sealed class CyronorPairing
    {
        private const float ScanIntervalSeconds = 2f;
        /// <summary>
        /// A free vanilla portal is offered to an unpaired Cyronor only after it has stayed
        /// free this long.
        /// </summary>
        private const float VanillaSettleSeconds = 6f;
        private readonly ManualLogSource _logger;
        private readonly CyronorZdoCollector _collector;
        private bool _scanning;
        private float _nextScan;
        internal static IReadOnlyList<ZDO> KnownGates { get; private set; }

        /// <summary>
        /// Scan work buffers, reused on every pass instead of reallocated. All are cleared before
        /// use each pass; the tag dictionary's per-tag lists are cleared in place.
        /// </summary>
        private readonly List<ZDO> _valid = new List<ZDO>();
        private readonly List<ZDO> _leftovers = new List<ZDO>();
        private readonly Dictionary<string, List<ZDO>> _unlinkedByTag = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
        private readonly Dictionary<ZDOID, float> _vanillaFreeSince = new Dictionary<ZDOID, float>();
        private readonly HashSet<ZDOID> _vanillaFreeNow = new HashSet<ZDOID>();
        private readonly List<ZDOID> _vanillaTaken = new List<ZDOID>();
        private readonly Dictionary<ZDOID, int> _entrances = new Dictionary<ZDOID, int>();

        internal CyronorPairing(ManualLogSource logger)
        {
            _logger = logger;
            _collector = new CyronorZdoCollector(logger);
        }

        /// <summary>Driven every frame; starts a scan at most once per interval.</summary>
        internal void Tick()
        {
            ZNet net = ZNet.instance;
            ZDOMan zdoMan = ZDOMan.instance;
            // Off the server, all scan state is dropped: grace timers, the half-done collection
            // and the published gate list.
            if (net == null || zdoMan == null || !net.IsServer())
            {
                _scanning = false;
                _collector.Reset();
                _vanillaFreeSince.Clear();
                KnownGates = null;
                return;
            }

            // A scan may span several ticks. While Collect returns false, the collector is still
            // gathering, and later ticks resume it without waiting for the interval. The next
            // interval counts from when collection finishes, not from when it started.
            if (!_scanning)
            {
                if (Time.unscaledTime < _nextScan) return;
                _scanning = true;
            }

            if (!_collector.Collect(zdoMan)) return;
            _scanning = false;
            // The next scan is scheduled before Pair runs, so a pass that throws still waits a
            // full interval before retrying.
            _nextScan = Time.unscaledTime + ScanIntervalSeconds;

            try { Pair(zdoMan); }
            catch (Exception exc)
            {
                _logger?.LogWarning($"Cyronor pairing failed: {exc.GetType().Name}: {exc.Message}");
            }
        }

        private void Pair(ZDOMan zdoMan)
        {
            _valid.Clear();
            _seen.Clear();
            foreach (ZDO zdo in _collector.Found)
            {
                // Null entries, entries without an id, other prefabs and repeated ids are skipped.
                // The first occurrence of an id wins.
                if (zdo == null || zdo.m_uid == ZDOID.None
                    || zdo.GetPrefab() != CyronorKeys.PrefabHash
                    || !_seen.Add(zdo.m_uid))
                    continue;
                _valid.Add(zdo);
            }

            // KnownGates is the reused _valid list itself, not a copy. Readers see it cleared and
            // refilled on the next pass.
            KnownGates = _valid;

            // The setting is read once, so the whole pass uses a single value.
            bool allowVanilla = PortalManagerConfig.AllowVanillaLinks.Value;
            CyronorLock.Enforce(_valid);

            // 1) Adopt the portal connection as the link where the two differ.
            foreach (ZDO zdo in _valid)
            {
                ZDOID target = CyronorLink.Connection(zdo);
                // A connection is adopted only when it points at another Cyronor or a vanilla
                // portal. Connections to anything else are left alone.
                if (target == ZDOID.None || target == CyronorLink.Get(zdo)) continue;
                ZDO targetZdo = zdoMan.GetZDO(target);
                if (CyronorLink.IsGate(targetZdo) || CyronorLink.IsVanilla(targetZdo))
                    Write(zdo, target);
            }

            CyronorTemporary.Maintain(_valid, zdoMan);

            // 2) Discard any link that is no longer compatible.
            foreach (ZDO zdo in _valid)
            {
                ZDOID linked = CyronorLink.Get(zdo);
                if (linked == ZDOID.None) continue;
                ZDO target = zdoMan.GetZDO(linked);
                if (!IsValidLink(zdo, target, allowVanilla))
                {
                    Unlink(zdo, false);
                    // The vanilla partner is cleared only while it still points at this Cyronor,
                    // so a portal already reconnected elsewhere is kept.
                    if (CyronorLink.IsVanilla(target)
                        && CyronorLink.Connection(target) == zdo.m_uid)
                        WriteVanillaConnection(target, ZDOID.None);
                }
            }

            // Count the links into each destination, leaving out exit stacks and temporary
            // reservations.
            _entrances.Clear();
            foreach (ZDO zdo in _valid)
            {
                ZDOID linked = CyronorLink.Get(zdo);
                if (linked == ZDOID.None) continue;
                if (zdo.GetInt("SeamlessPortal_Feeds", 0) == 1) continue; // exit stacks are not entrances
                ZDO target = zdoMan.GetZDO(linked);
                if (CyronorTemporary.IsReservedFor(target, zdo)) continue; // temporary — never counted
                _entrances[linked] = _entrances.TryGetValue(linked, out int n) ? n + 1 : 1;
            }

            // 2b) An exit stack into a destination that already has five entrances is unlinked.
            foreach (ZDO zdo in _valid)
            {
                ZDOID linked = CyronorLink.Get(zdo);
                if (linked == ZDOID.None) continue;
                if (zdo.GetInt("SeamlessPortal_Feeds", 0) != 1) continue;
                int count = _entrances.TryGetValue(linked, out int n) ? n : 0;
                if (count >= CyronorLink.MaxEntrances)
                {
                    Unlink(zdo, false);
                    _logger?.LogInfo($"Cyronor {zdo.m_uid}: dropped as an extra entrance into {linked}, " +
                        $"which already has {CyronorLink.MaxEntrances}.");
                    continue;
                }
                // Accepted exit stacks raise the count as they go, so the limit is applied in
                // _valid order. With a limit of L and L-1 regular entrances, only the first exit
                // stack into that destination survives.
                _entrances[linked] = count + 1;
            }

            // 3) Complete one-sided links: a free partner Cyronor links back, a free vanilla
            // portal takes the connection.
            foreach (ZDO zdo in _valid)
            {
                ZDOID linked = CyronorLink.Get(zdo);
                if (linked == ZDOID.None) continue;
                if (zdo.GetInt("SeamlessPortal_Feeds", 0) == 1) continue; // exit stacks are one-way

                ZDO target = zdoMan.GetZDO(linked);
                if (CyronorLink.IsGate(target))
                {
                    // A partner that already has a link, or is locked, is never overwritten here.
                    // The one-sided link stays as it is.
                    if (CyronorLink.Get(target) != ZDOID.None || CyronorLock.IsLocked(target)) continue;
                    Write(target, zdo.m_uid);
                    continue;
                }
                if (CyronorLink.IsVanilla(target) && CyronorLink.Connection(target) == ZDOID.None)
                    WriteVanillaConnection(target, zdo.m_uid);
            }

            // 4) Mirror each link into the Cyronor's portal connection and tag.
            foreach (ZDO zdo in _valid)
                Mirror(zdo, zdoMan);

            // 5) Pair by tag. Any number of Solvalia may share a tag: they sort by waiting
            // time and link up in pairs. An odd leftover may link to a vanilla portal on the
            // same tag further down.
            long now = ZNet.instance.GetTime().Ticks;
            // Per-tag lists are emptied but never removed, so every tag seen since start keeps an
            // empty entry.
            foreach (List<ZDO> leftover in _unlinkedByTag.Values)
                leftover.Clear();
            foreach (ZDO zdo in _valid)
            {
                if (CyronorLink.Get(zdo) != ZDOID.None)
                {
                    // The waiting fields are cleared only when set, so a settled pass sends
                    // nothing.
                    if (zdo.GetString("SeamlessPortal_WaitingTag", "").Length > 0)
                        WriteAsServer(zdo, value =>
                        {
                            value.Set("SeamlessPortal_WaitingTag", "");
                            value.Set("SeamlessPortal_WaitingSince", 0L);
                        });
                    continue;
                }
                // Held and locked Solvalia stay out of tag pairing, and their waiting fields are
                // left as they are.
                if (CyronorLink.IsHeld(zdo) || CyronorLock.IsLocked(zdo)) continue;

                string tag = CyronorLink.GetTag(zdo);
                if (tag.Length == 0) continue;

                // The waiting stamp is written only when the tag changes. Waiting time therefore
                // survives across scans, and a retagged Cyronor starts waiting afresh.
                if (zdo.GetString("SeamlessPortal_WaitingTag", "") != tag)
                    WriteAsServer(zdo, value =>
                    {
                        value.Set("SeamlessPortal_WaitingTag", tag);
                        value.Set("SeamlessPortal_WaitingSince", now);
                    });

                if (!_unlinkedByTag.TryGetValue(tag, out List<ZDO> list))
                    _unlinkedByTag[tag] = list = new List<ZDO>();
                list.Add(zdo);
            }

            // Longest-waiting first, ties broken by ZDOID: adjacent pairing then matches the
            // oldest waiters together.
            _leftovers.Clear();
            foreach (KeyValuePair<string, List<ZDO>> group in _unlinkedByTag)
            {
                List<ZDO> list = group.Value;
                if (list.Count == 0) continue;
                list.Sort(ByWaiting);

                int i = 0;
                // Adjacent pairs are taken from the sorted list. With five waiters, 0↔1 and 2↔3
                // are linked and index 4, the most recent waiter, is left over. Each tag leaves at
                // most one leftover.
                for (; i + 1 < list.Count; i += 2)
                {
                    Write(list[i], list[i + 1].m_uid);
                    Write(list[i + 1], list[i].m_uid);
                    Mirror(list[i], zdoMan);
                    Mirror(list[i + 1], zdoMan);
                    _logger?.LogInfo($"Solvalia paired on tag '{group.Key}': {list[i].m_uid} <-> {list[i + 1].m_uid}.");
                }
                if (i < list.Count) _leftovers.Add(list[i]);
            }

            if (!allowVanilla)
            {
                // Disabling vanilla links clears all free-since times. Re-enabling them waits a
                // full settle interval again.
                _vanillaFreeSince.Clear(); // a disable abandons any grace in progress
                return;
            }

            // 6) Offer unpaired Solvalia to ordinary portals that have remained free for the
            // settle interval.
            TrackFreeVanillaPortals(zdoMan);

            foreach (ZDO zdo in _leftovers)
            {
                string wanted = CyronorLink.GetTag(zdo);
                ZDO best = null;
                float bestSince = float.MaxValue;
                // The matching portal that has been free the longest wins.
                foreach (KeyValuePair<ZDOID, float> candidate in _vanillaFreeSince)
                {
                    // A portal must have been free for at least VanillaSettleSeconds. For example,
                    // one first seen free at 100s becomes eligible from 106s.
                    if (Time.unscaledTime - candidate.Value < VanillaSettleSeconds) continue;
                    // Only a strictly older free-since time replaces the current best. Among equal
                    // times, the first one found in dictionary order wins.
                    if (candidate.Value >= bestSince && best != null) continue;
                    ZDO portal = zdoMan.GetZDO(candidate.Key);
                    // The portal's live connection is checked again here, because step 3 or an
                    // earlier leftover in this loop may already have connected it.
                    if (portal == null || CyronorLink.Connection(portal) != ZDOID.None
                        || !string.Equals(CyronorLink.GetVanillaTag(portal), wanted, StringComparison.Ordinal))
                        continue;
                    best = portal;
                    bestSince = candidate.Value;
                }

                if (best == null) continue;
                Write(zdo, best.m_uid);
                WriteVanillaConnection(best, zdo.m_uid);
                Mirror(zdo, zdoMan);
                // Dropping the entry keeps later leftovers in this pass from choosing the same
                // portal. If the portal becomes free again later, its settle clock restarts.
                _vanillaFreeSince.Remove(best.m_uid);
                _logger?.LogInfo($"Cyronor {zdo.m_uid} linked to vanilla portal {best.m_uid} on tag '{wanted}' (classic teleport both ways).");
            }
        }

        private static bool IsValidLink(ZDO zdo, ZDO target, bool allowVanilla)
        {
            if (target == null || CyronorLink.IsHeld(zdo)) return false;
            bool feeds = zdo.GetInt("SeamlessPortal_Feeds", 0) == 1;
            // Exit stacks are checked by their feed relation alone.
            if (feeds) return CyronorLink.IsFeeder(zdo, target);

            // A link needs a tag or an explicit binding.
            string tag = CyronorLink.GetTag(zdo);
            bool hasBinding = CyronorLink.IsBound(zdo);
            if (tag.Length == 0 && !hasBinding) return false;

            if (CyronorLink.IsGate(target))
            {
                ZDOID expectedPartner = CyronorLink.Get(target);
                bool aligned = hasBinding
                    || string.Equals(CyronorLink.GetTag(target), tag, StringComparison.Ordinal);
                // A temporary reservation for this Cyronor keeps the link valid even if the target
                // is held. That is why this check comes before the hold check.
                if (aligned && CyronorTemporary.IsReservedFor(target, zdo)) return true;
                if (CyronorLink.IsHeld(target)) return false;
                bool targetAligned = hasBinding
                    ? CyronorLink.IsBound(target)
                    : string.Equals(CyronorLink.GetTag(target), tag, StringComparison.Ordinal);
                // The target must point back here, or be free and unlocked. It must also agree on
                // the same kind of match: bound to bound, or the same tag.
                return targetAligned && (expectedPartner == zdo.m_uid
                    || (expectedPartner == ZDOID.None && !CyronorLock.IsLocked(target)));
            }

            if (CyronorLink.IsVanilla(target))
            {
                ZDOID expectedPartner = CyronorLink.Connection(target);
                return allowVanilla && (hasBinding
                    || string.Equals(CyronorLink.GetVanillaTag(target), tag, StringComparison.Ordinal))
                    && (expectedPartner == zdo.m_uid || expectedPartner == ZDOID.None);
            }
            return false;
        }

        /// <summary>Bind a Cyronor to a new destination, releasing the old partners of both.</summary>
        internal static void Relink(ZDO gate, ZDO destination, ZDOMan zdoMan)
        {
            // Both former partners are released first. The keep argument spares the new pair, so
            // relinking an existing pair releases nothing.
            LetGo(gate, destination.m_uid, zdoMan);
            LetGo(destination, gate.m_uid, zdoMan);

            Bind(gate, destination.m_uid);
            if (CyronorLink.IsGate(destination)) Bind(destination, gate.m_uid);
            else WriteVanillaConnection(destination, gate.m_uid);
            Mirror(gate, zdoMan);
            if (CyronorLink.IsGate(destination)) Mirror(destination, zdoMan);
        }

        /// <summary>
        /// Bind an exit stack to its destination as a *one-way feed*. The destination's own link
        /// is *not* touched.
        /// </summary>
        internal static void Feed(ZDO gate, ZDO exit, ZDOMan zdoMan)
        {
            // Only the gate's former partner is released. The exit keeps its own link and any
            // partner it has.
            LetGo(gate, exit.m_uid, zdoMan);
            Bind(gate, exit.m_uid, feeds: true);
            Mirror(gate, zdoMan);
        }

        /// <summary>
        /// Record an explicit binding; clears the hold and the waiting state.
        /// </summary>
        internal static void Bind(ZDO gate, ZDOID target, bool feeds = false) =>
            WriteAsServer(gate, value =>
            {
                CyronorLink.Set(value, target);
                value.Set("SeamlessPortal_Feeds", feeds ? 1 : 0);
                // Bound marks this as an explicit binding. It lets IsValidLink accept the link
                // without a tag and clears any hold.
                value.Set("SeamlessPortal_Bound", 1);
                value.Set("SeamlessPortal_Hold", 0);
                value.Set("SeamlessPortal_WaitingTag", "");
                value.Set("SeamlessPortal_WaitingSince", 0L);
            });

        /// <summary>Release a portal's previous partner if that partner still links back.</summary>
        private static void LetGo(ZDO portal, ZDOID keep, ZDOMan zdoMan)
        {
            // A Cyronor is read through its link, a vanilla portal through its raw connection.
            ZDOID current = CyronorLink.IsGate(portal) ? CyronorLink.Get(portal)
                : CyronorLink.Connection(portal);
            if (current == ZDOID.None || current == keep) return;
            ZDO previous = zdoMan.GetZDO(current);
            if (previous == null || !CyronorLink.LinksBack(previous, portal.m_uid)) return;
            if (CyronorLink.IsGate(previous)) Unlink(previous, false);
            else WriteVanillaConnection(previous, ZDOID.None);
        }

        /// <summary>
        /// Track since when each tagged vanilla portal has been free. A portal keeps its clock
        /// while it stays free; one that is linked or gone drops out and starts afresh.
        /// </summary>
        private void TrackFreeVanillaPortals(ZDOMan zdoMan)
        {
            _vanillaFreeNow.Clear();
            foreach (ZDO zdo in zdoMan.GetPortalList())
            {
                if (zdo == null || CyronorLink.Connection(zdo) != ZDOID.None
                    || CyronorLink.GetVanillaTag(zdo).Length <= 0) continue;
                _vanillaFreeNow.Add(zdo.m_uid);
                if (!_vanillaFreeSince.ContainsKey(zdo.m_uid))
                    _vanillaFreeSince[zdo.m_uid] = Time.unscaledTime;
            }
            // Collect the entries to drop first; none of them is free on this scan.
            _vanillaTaken.Clear();
            // Removing keys while enumerating the dictionary would throw, hence the separate
            // removal pass.
            foreach (ZDOID uid in _vanillaFreeSince.Keys)
                if (!_vanillaFreeNow.Contains(uid)) _vanillaTaken.Add(uid);
            foreach (ZDOID uid in _vanillaTaken) _vanillaFreeSince.Remove(uid);
        }

        /// <summary>
        /// Orders by waiting stamp, then by ZDOID.
        /// </summary>
        private static int ByWaiting(ZDO left, ZDO right)
        {
            int c = left.GetLong("SeamlessPortal_WaitingSince", 0L)
                .CompareTo(right.GetLong("SeamlessPortal_WaitingSince", 0L));
            // Ties on the stamp fall back to ZDOID, so the order and therefore the pairs are the
            // same on every scan.
            return c != 0 ? c : left.m_uid.CompareTo(right.m_uid);
        }

        /// <summary>
        /// Mirror a Cyronor's link into its own portal connection, and a vanilla destination's
        /// tag into its tag. State is compared before sending, so a settled scan sends nothing.
        /// </summary>
        internal static void Mirror(ZDO zdo, ZDOMan zdoMan)
        {
            ZDOID link = CyronorLink.Get(zdo);
            ZDO target = link == ZDOID.None ? null : zdoMan.GetZDO(link);
            // When the link is not a vanilla portal, the mirrored tag is empty.
            string vanillaTag = CyronorLink.IsVanilla(target)
                ? CyronorLink.GetVanillaTag(target) : string.Empty;
            if (CyronorLink.Connection(zdo) == link
                && CyronorLink.GetVanillaTag(zdo) == vanillaTag) return;
            WriteAsServer(zdo, value =>
            {
                if (link == ZDOID.None) value.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                else value.SetConnection(ZDOExtraData.ConnectionType.Portal, link);
                if (CyronorLink.GetVanillaTag(value) != vanillaTag)
                    value.Set(ZDOVars.s_tag, vanillaTag);
            });
        }

        private static void Write(ZDO zdo, ZDOID target)
        {
            // A write that changes nothing is skipped, which avoids taking ownership and
            // force-sending.
            if (CyronorLink.Get(zdo) == target) return;
            WriteAsServer(zdo, value => CyronorLink.Set(value, target));
        }

        /// <summary>Clear a Cyronor's link, connection, tag and binding; optionally hold it unlinked.</summary>
        internal static void Unlink(ZDO zdo, bool hold)
        {
            // If everything is already clear, the only remaining reason to write is a requested
            // hold that is not yet set. The hold is only ever set here; Bind clears it.
            if (CyronorLink.Get(zdo) == ZDOID.None && CyronorLink.Connection(zdo) == ZDOID.None
                && CyronorLink.GetVanillaTag(zdo).Length == 0 && !CyronorLink.IsBound(zdo)
                && zdo.GetInt("SeamlessPortal_Feeds", 0) == 0)
            {
                if (!hold || CyronorLink.IsHeld(zdo)) return;
            }
            WriteAsServer(zdo, value =>
            {
                CyronorLink.Set(value, ZDOID.None);
                value.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                if (CyronorLink.GetVanillaTag(value).Length > 0) value.Set(ZDOVars.s_tag, string.Empty);
                value.Set("SeamlessPortal_Bound", 0);
                value.Set("SeamlessPortal_Feeds", 0);
                if (hold) value.Set("SeamlessPortal_Hold", 1);
            });
        }

        /// <summary>Clear or assign only Valheim's portal connection, leaving its tag untouched.</summary>
        internal static void WriteVanillaConnection(ZDO portal, ZDOID target)
        {
            if (CyronorLink.Connection(portal) == target) return;
            WriteAsServer(portal, value =>
            {
                if (target == ZDOID.None) value.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                else value.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
            });
        }

        /// <summary>
        /// Take ownership as the server where its id is known, apply the write and force-send the ZDO.
        /// </summary>
        internal static void WriteAsServer(ZDO zdo, Action<ZDO> write)
        {
            long serverId = SessionId();
            // When no session id is found, ownership is left unchanged, but the write and the send
            // still happen.
            if (serverId != 0L) zdo.SetOwner(serverId);
            write(zdo);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        private static long SessionId()
        {
            try
            {
                // The static GetSessionID is preferred. The instance GetMyID is the fallback and
                // needs ZDOMan.instance. Any exception from the reflective call yields 0.
                if (SessionIdStatic != null && SessionIdStatic.IsStatic)
                    return (long)SessionIdStatic.Invoke(null, null);
                if (MyIdInstance != null && !MyIdInstance.IsStatic && ZDOMan.instance != null)
                    return (long)MyIdInstance.Invoke(ZDOMan.instance, null);
            }
            catch { }
            return 0L;
        }

        private static readonly MethodInfo SessionIdStatic = AccessTools.Method(typeof(ZDOMan), "GetSessionID");
        /// <summary>
        /// Static initializers run in textual order. SessionIdStatic must stay declared above this
        /// field, or it reads as null here and GetMyID is always looked up.
        /// </summary>
        private static readonly MethodInfo MyIdInstance = SessionIdStatic == null
            ? AccessTools.Method(typeof(ZDOMan), "GetMyID") : null;
    }
}
