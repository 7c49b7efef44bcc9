using System;
using System.Collections.Generic;
using HarmonyLib;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Links that are allowed to fade.
    ///
    /// A temporary link has to be restored exactly: the gate's previous aim comes back,
    /// the farther end goes back to whoever it was waiting for, and nothing is doubled or
    /// left dangling if the other end disappears mid-way.
    ///
    /// Every piece of state that says "this was temporary" is a ZDO field, written by the
    /// server only. The next pass over the gates simply looks at what is written down and
    /// repairs a link that is no longer intact.
    /// </summary>
    internal static class CyronorTemporary
    {
        /// <summary>What a gate was linked to before its temporary link.</summary>
        private readonly struct Previous
        {
            public Previous(CyronorTemporaryPrevious kind, ZDO target, bool bound)
            {
                Kind = kind;
                Target = target;
                Bound = bound;
            }

            public CyronorTemporaryPrevious Kind { get; }
            public ZDO Target { get; }       // the gate, feeder or vanilla portal it was linked to
            public bool Bound { get; }
        }

        private const string RpcRequest = "SeamlessPortal_TempLink";
        private const string RpcCrossed = "SeamlessPortal_TempCrossed";

        // Two gates linked from their own menus sit in the same place.
        private const float SamePlace = 0.3f;

        /// <summary>
        /// A crossing is accepted from a client no further from either end of the link
        /// than this. The claim has to be checkable against where that peer's character
        /// actually is.
        /// </summary>
        private const float CrossingWitnessRange = 64f;

        /// <summary>
        /// The routed-RPC instance the handlers were last registered on. A new instance gets them
        /// again, and the same one never gets them twice.
        /// </summary>
        private static ZRoutedRpc _registered;

        /// <summary>
        /// Last crossing sent to the server and when it was sent, used to drop repeats.
        /// </summary>
        private static string _lastReported = string.Empty;
        private static float _lastReportedAt;

        // --- Reading the state ---------------------------------------------------------

        internal static CyronorTemporaryMode GetMode(ZDO zdo)
        {
            // A null zdo reads as 0, and any stored value other than Timed or Crossing is treated
            // as None.
            switch (zdo?.GetInt("SeamlessPortal_TempMode", (int)CyronorTemporaryMode.None) ?? 0)
            {
                case (int)CyronorTemporaryMode.Timed:    return CyronorTemporaryMode.Timed;
                case (int)CyronorTemporaryMode.Crossing: return CyronorTemporaryMode.Crossing;
                default:                              return CyronorTemporaryMode.None;
            }
        }

        internal static bool IsTemporary(ZDO zdo) => GetMode(zdo) != CyronorTemporaryMode.None;

        /// <summary>Seconds left on a timed link; -1 when there is nothing timed to count.</summary>
        internal static float RemainingSeconds(ZDO zdo)
        {
            if (GetMode(zdo) != CyronorTemporaryMode.Timed || ZNet.instance == null)
                return -1f;
            long until = zdo.GetLong("SeamlessPortal_TempUntil", 0L);
            long left = until - ZNet.instance.GetTime().Ticks;
            // Ticks are 100 ns each, so 25,000,000 ticks left gives 2.5 s. A link already past its
            // time gives 0, never a negative value.
            return Mathf.Max(0f, (float)(left / (double)TimeSpan.TicksPerSecond));
        }

        /// <summary>The tag of the gate this one will go back to; null when nothing will.</summary>
        internal static string PreviousName(ZDO zdo)
        {
            if (zdo == null)
                return null;
            var kind = (CyronorTemporaryPrevious)zdo.GetInt("SeamlessPortal_TempPrevKind", 0);
            // Held and None record no target gate, so there is no name to show.
            if (kind == CyronorTemporaryPrevious.None || kind == CyronorTemporaryPrevious.Held)
                return null;

            string name = zdo.GetString("SeamlessPortal_TempPrevName", string.Empty);
            // A target recorded without a tag still shows a placeholder, so callers can tell
            // "returns somewhere" from "returns nowhere".
            return name.Length > 0 ? name : CyronorLocalization.L("$cyronor_ui_no_tag");
        }

        /// <summary>One line about a temporary link, or null when the gate is permanent.</summary>
        internal static string Describe(ZDO zdo)
        {
            CyronorTemporaryMode mode = GetMode(zdo);
            if (mode == CyronorTemporaryMode.None)
                return null;

            string back = PreviousName(zdo);
            if (mode == CyronorTemporaryMode.Timed)
            {
                string left = Duration(RemainingSeconds(zdo));
                return back != null
                    ? CyronorLocalization.Format("$cyronor_temp_status_timed", back, left)
                    : CyronorLocalization.Format("$cyronor_temp_status_timed_none", left);
            }
            return back != null
                ? CyronorLocalization.Format("$cyronor_temp_status_crossing", back)
                : CyronorLocalization.L("$cyronor_temp_status_crossing_none");
        }

        /// <summary>m:ss, or h:mm:ss once it passes an hour.</summary>
        internal static string Duration(float seconds)
        {
            // Rounding up keeps 0.2 s showing 0:01 until it is really over. For example, 125 s
            // gives "2:05" and 3725 s (62 minutes) gives "1:02:05".
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int minutes = total / 60;
            if (minutes < 60)
                return $"{minutes}:{total % 60:00}";
            return $"{minutes / 60}:{minutes % 60:00}:{total % 60:00}";
        }

        /// <summary>
        /// True while <paramref name="target"/> is in a temporary link that will go back
        /// to <paramref name="source"/>.
        /// </summary>
        internal static bool IsReservedFor(ZDO target, ZDO source)
        {
            if (source == null || target == null)
                return false;
            if (!IsTemporary(target))
                return false;
            if ((CyronorTemporaryPrevious)target.GetInt("SeamlessPortal_TempPrevKind", 0) !=
                CyronorTemporaryPrevious.Gate)
                return false;
            // The earlier partner is matched by its recorded position within SamePlace, not by id,
            // because only the position is written down.
            return Near(target.GetVec3("SeamlessPortal_TempPrevPos", Vector3.zero),
                source.GetPosition());
        }

        // --- Asking the server ----------------------------------------------------------

        /// <summary>Register the RPCs once the routed-RPC layer exists.</summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Comparing against the stored instance registers again when a new routed-RPC layer
            // appears and skips a second registration on the same one.
            if (rpc == null || rpc == _registered)
                return;
            _registered = rpc;

            rpc.Register<ZDOID, ZDOID, int>(RpcRequest, RPC_Request);
            rpc.Register<ZDOID, ZDOID>(RpcCrossed, RPC_Crossed);
        }

        /// <summary>A client asks for a temporary link instead of a permanent one.</summary>
        internal static void Request(ZDOID gate, ZDOID destination, CyronorTemporaryMode mode)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null)
                return;
            if (gate == ZDOID.None || destination == ZDOID.None)
                return;
            if (mode == CyronorTemporaryMode.None)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest, gate, destination, (int)mode);
        }

        /// <summary>A real teleport just moved someone from one of our gates to its partner.</summary>
        internal static void OnPlayerCrossed(string sourceId, string destinationId)
        {
            if (ZDOMan.instance == null)
                return;
            if (!CyronorLink.TryParse(sourceId, out ZDOID sourceUid) ||
                !CyronorLink.TryParse(destinationId, out ZDOID destinationUid))
                return;

            ZDO zdo = ZDOMan.instance.GetZDO(sourceUid);
            if (GetMode(zdo) != CyronorTemporaryMode.Crossing)
                return;

            // One crossing can be reported several times in quick succession.
            // The server ends it once; echoing it back would be pure noise.
            if (sourceId == _lastReported && Time.unscaledTime - _lastReportedAt < ReportAgainSeconds)
                return;
            // The report is recorded only after it has passed every check, so a rejected call
            // never suppresses a later real one.
            _lastReported = sourceId;
            _lastReportedAt = Time.unscaledTime;

            EnsureRegistered();
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcCrossed, sourceUid, destinationUid);
        }

        /// <summary>How long a repeated report of the same crossing is ignored.</summary>
        private const float ReportAgainSeconds = 2f;

        private static void RPC_Request(long sender, ZDOID gateId, ZDOID destinationId, int value)
        {
            // Only the server changes link state. On a client this handler does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            var mode = (CyronorTemporaryMode)value;
            if (mode != CyronorTemporaryMode.Timed && mode != CyronorTemporaryMode.Crossing)
                return;

            ZDO gate = ZDOMan.instance.GetZDO(gateId);
            ZDO destination = ZDOMan.instance.GetZDO(destinationId);

            // Say why it was refused.
            string refusal = CyronorRelink.Refusal(gate, destination, ChoiceFor(mode));
            // Rule refusals are told to the sender before the access check runs on either gate.
            if (refusal != null)
            {
                CyronorAccess.Tell(sender, refusal);
                return;
            }

            if (!CyronorAccess.Check(sender, gate) || !CyronorAccess.Check(sender, destination))
                return;

            Begin(gate, destination, mode, ZDOMan.instance);
        }

        private static void RPC_Crossed(long sender, ZDOID sourceId, ZDOID destinationId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDO gate = ZDOMan.instance.GetZDO(sourceId);
            ZDO destination = ZDOMan.instance.GetZDO(destinationId);
            if (GetMode(gate) != CyronorTemporaryMode.Crossing)
                return;
            // A client can only report a crossing of a link that really exists.
            if (destination == null || Partner(gate) != destination)
                return;

            if (!Witnessed(sender, gate.GetPosition(), destination.GetPosition()))
            {
                SolvaliaPlugin.LogInfo($"Cyronor {sourceId}: crossing reported by peer {sender}, " +
                    "who is not near either end; ignored.");
                return;
            }

            End(gate, ZDOMan.instance, "crossed once");
        }

        /// <summary>Was this peer near one of the two gates recently enough to believe them?</summary>
        private static bool Witnessed(long sender, Vector3 a, Vector3 b)
        {
            float range = CrossingWitnessRange;

            // The local peer is the host itself; it has no view onto its own connections.
            if (sender == ZNet.GetUID())
            {
                var player = Player.m_localPlayer;
                if (player == null)
                    return true;
                return (player.transform.position - a).sqrMagnitude < range * range ||
                       (player.transform.position - b).sqrMagnitude < range * range;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
                return false;
            // Squared distances are compared: 64 m becomes 4096.
            if ((peer.m_refPos - a).sqrMagnitude < range * range ||
                (peer.m_refPos - b).sqrMagnitude < range * range)
                return true;

            // m_refPos is last sync; the character knows where they are *now*.
            ZDO character = peer.m_characterID != ZDOID.None
                ? ZDOMan.instance.GetZDO(peer.m_characterID)
                : null;
            if (character == null)
                return false;
            Vector3 now = character.GetPosition();
            return (now - a).sqrMagnitude < range * range ||
                   (now - b).sqrMagnitude < range * range;
        }

        // --- Doing it ---------------------------------------------------------------------

        /// <summary>Server: link two gates for a while, remembering what was there before.</summary>
        internal static void Begin(ZDO gate, ZDO destination, CyronorTemporaryMode mode, ZDOMan zdoMan)
        {
            // Whatever was temporary before is finished first. Otherwise asking for a new
            // temporary link over an unclosed one would capture the half-done link as the
            // thing to go back to, and the real "previous" would be lost.
            if (IsTemporary(gate))
                End(gate, zdoMan, "replaced by a new temporary link");
            // Ending the gate's link may already have restored the destination if the two were
            // partners. This check then finds it permanent and skips it.
            if (IsTemporary(destination))
                End(destination, zdoMan, "replaced by a new temporary link");

            // Already linked exactly that way; nothing to remember or change.
            if (CyronorLink.Get(gate) == destination.m_uid &&
                CyronorLink.LinksBack(destination, gate.m_uid))
                return;

            // Both ends are captured before anything is written. Mark overwrites the links these
            // captures read.
            Previous previous = Capture(gate, zdoMan);
            var destinationPrevious = Capture(destination, zdoMan);

            // If a gate was holding a vanilla portal's connection, take it off that
            // portal first; the temporary link is a Cyronor one.
            LetGoVanilla(previous, gate, zdoMan);
            LetGoVanilla(destinationPrevious, destination, zdoMan);

            // The duration is at least 1 s, so a config value of 0 still gives 1 s. For example,
            // 300 s adds 3,000,000,000 ticks. Crossing links store 0 and are never timed out.
            float duration = Mathf.Max(1f, PortalManagerConfig.TemporaryLinkSeconds.Value);
            long until = mode == CyronorTemporaryMode.Timed
                ? ZNet.instance.GetTime().Ticks + (long)(duration * TimeSpan.TicksPerSecond)
                : 0L;

            // Only the requesting gate is marked as the origin. Both ends carry the full record of
            // what they go back to.
            Mark(gate, destination, previous, mode, until, origin: true);
            Mark(destination, gate, destinationPrevious, mode, until, origin: false);

            CyronorPairing.Mirror(gate, zdoMan);
            CyronorPairing.Mirror(destination, zdoMan);

            SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: temporarily linked to {destination.m_uid} " +
                (mode == CyronorTemporaryMode.Timed ? $"for {duration:0} s" : "until the first crossing") +
                $"; returns to {previous.Kind}, the far end to {destinationPrevious.Kind}.");
        }

        /// <summary>Server: finish a temporary link and put both ends back.</summary>
        internal static void End(ZDO gate, ZDOMan zdoMan, string reason)
        {
            if (!IsTemporary(gate))
                return;

            // Partner must be read before Restore clears the record. Afterwards the gate is no
            // longer temporary and Partner would return null.
            ZDO destination = Partner(gate);

            // Restore the gate itself first, so that restoring the destination never sees
            // a half-ended link pointing back at it.
            Restore(gate, zdoMan);
            if (destination != null)
                Restore(destination, zdoMan);

            SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: temporary link " +
                $"{(destination != null ? $"to {destination.m_uid} " : "")}ended ({reason}).");
        }

        /// <summary>
        /// Server: the link changed by something other than its timer. This end's record is
        /// wiped without restoring it, because the new link is already the truth; the far
        /// end goes back to what it had before.
        /// </summary>
        internal static void Release(ZDO gate, ZDOMan zdoMan)
        {
            if (!IsTemporary(gate))
                return;

            // The partner is taken before Clear for the same reason as in End.
            ZDO destination = Partner(gate);
            CyronorPairing.WriteAsServer(gate, Clear);

            if (destination != null)
                Restore(destination, zdoMan);

            SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: temporary link ended by a change to the gate.");
        }

        /// <summary>Server: expire timed links and repair any that are no longer intact.</summary>
        internal static void Maintain(List<ZDO> gates, ZDOMan zdoMan)
        {
            // Handled is shared and static, so it is emptied at the start of each pass. A pair is
            // handled once, from whichever end the list reaches first.
            Handled.Clear();
            long now = ZNet.instance.GetTime().Ticks;
            foreach (ZDO gate in gates)
            {
                if (!IsTemporary(gate) || Handled.Contains(gate))
                    continue;

                ZDO destination = Partner(gate);
                if (destination == null)
                {
                    // A half-made link: one end died, was changed, or was never finished.
                    // Put this end back rather than leaving it refusing to relink.
                    Restore(gate, zdoMan);
                    SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: its temporary link broke; restored.");
                    continue;
                }
                // The far end is skipped later in this pass. End on this gate restores both ends,
                // so the timer is checked from one side only.
                Handled.Add(destination);

                // The expiry time is read from this end only. Both ends were written with the same
                // value in Begin.
                if (GetMode(gate) == CyronorTemporaryMode.Timed &&
                    now >= gate.GetLong("SeamlessPortal_TempUntil", 0L))
                {
                    End(gate, zdoMan, "time up");
                }
            }
        }

        private static readonly List<ZDO> Handled = new List<ZDO>();

        /// <summary>The gate this one is joined to, or null unless the two ends mirror each other.</summary>
        private static ZDO Partner(ZDO gate)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null || !IsTemporary(gate))
                return null;

            ZDOID target = CyronorLink.Get(gate);
            ZDO partner = target != ZDOID.None ? zdoMan.GetZDO(target) : null;
            // The partner must be a Cyronor gate that is itself temporary and points back here; a
            // one-sided link is treated as broken.
            if (!CyronorLink.IsGate(partner) || !IsTemporary(partner))
                return null;
            if (CyronorLink.Get(partner) != gate.m_uid)
                return null;

            // Both ends must agree that they are in a link together.
            if (!Near(gate.GetVec3("SeamlessPortal_TempWith", Vector3.zero), partner.GetPosition()) ||
                !Near(partner.GetVec3("SeamlessPortal_TempWith", Vector3.zero), gate.GetPosition()))
                return null;

            return partner;
        }

        // --- State capture ----------------------------------------------------------

        /// <summary>The link choice that asks for this mode.</summary>
        internal static CyronorLinkChoice ChoiceFor(CyronorTemporaryMode mode)
        {
            switch (mode)
            {
                case CyronorTemporaryMode.Crossing:    return CyronorLinkChoice.Crossing;
                case CyronorTemporaryMode.Timed:       return CyronorLinkChoice.Timed;
                default:                            return CyronorLinkChoice.Permanent;
            }
        }

        /// <summary>The temporary mode a link choice asks for; None for a permanent link.</summary>
        internal static CyronorTemporaryMode ModeFor(CyronorLinkChoice choice)
        {
            switch (choice)
            {
                case CyronorLinkChoice.Crossing: return CyronorTemporaryMode.Crossing;
                case CyronorLinkChoice.Timed:    return CyronorTemporaryMode.Timed;
                default:                           return CyronorTemporaryMode.None;
            }
        }

        private static Previous Capture(ZDO gate, ZDOMan zdoMan)
        {
            bool wasBound = CyronorLink.IsBound(gate);
            ZDOID currentUid = CyronorLink.Get(gate);
            ZDO current = currentUid != ZDOID.None ? zdoMan.GetZDO(currentUid) : null;

            // A gate that feeds another goes back to feeding it.
            if (current != null && gate.GetInt("SeamlessPortal_Feeds", 0) == 1 && CyronorLink.IsFeeder(gate, current))
                return new Previous(CyronorTemporaryPrevious.Feeder, current, wasBound);

            if (current != null)
            {
                // A gate counts when it links back, or is reserved for this one.
                if (CyronorLink.IsGate(current) &&
                    (CyronorLink.LinksBack(current, gate.m_uid) || IsReservedFor(current, gate)))
                    return new Previous(CyronorTemporaryPrevious.Gate, current, wasBound);
                if (CyronorLink.IsVanilla(current) && CyronorLink.LinksBack(current, gate.m_uid))
                    return new Previous(CyronorTemporaryPrevious.Vanilla, current, wasBound);
            }

            // Nothing linked back, so no target is kept. Only whether the gate was held survives,
            // and it is never bound.
            return new Previous(CyronorLink.IsHeld(gate) ? CyronorTemporaryPrevious.Held : CyronorTemporaryPrevious.None,
                null, false);
        }

        /// <summary>
        /// A temporary link is Cyronor-to-Cyronor, so a vanilla portal this gate was
        /// joined to lets go of it. The connection is handed back when the link ends
        /// (<see cref="Restore"/>).
        /// </summary>
        private static void LetGoVanilla(Previous previous, ZDO gate, ZDOMan zdoMan)
        {
            if (previous.Kind != CyronorTemporaryPrevious.Vanilla)
                return;
            ZDO vanilla = previous.Target;
            // The vanilla connection is cleared only while it still points at this gate, so one
            // taken by another gate is left alone.
            if (CyronorLink.Connection(vanilla) != gate.m_uid)
                return;
            CyronorPairing.WriteVanillaConnection(vanilla, ZDOID.None);
        }

        private static void Mark(ZDO gate, ZDO with, Previous previous, CyronorTemporaryMode mode,
            long until, bool origin)
        {
            CyronorPairing.Bind(gate, with.m_uid);
            // The link is bound before the record is written, so both describe the same partner.
            CyronorPairing.WriteAsServer(gate, zdo =>
            {
                zdo.Set("SeamlessPortal_TempMode", (int)mode);
                zdo.Set("SeamlessPortal_TempUntil", until);
                zdo.Set("SeamlessPortal_TempWith", with.GetPosition());
                zdo.Set("SeamlessPortal_TempOrigin", origin ? 1 : 0);

                zdo.Set("SeamlessPortal_TempPrevKind", (int)previous.Kind);
                // The earlier target is stored by position rather than id, and Restore finds it
                // again within SamePlace. An absent target is stored as zero with kind None or
                // Held.
                zdo.Set("SeamlessPortal_TempPrevPos",
                    previous.Target != null ? previous.Target.GetPosition() : Vector3.zero);
                zdo.Set("SeamlessPortal_TempPrevBound", previous.Bound ? 1 : 0);
                zdo.Set("SeamlessPortal_TempPrevName",
                    previous.Target != null ? CyronorLink.GetName(previous.Target) : string.Empty);
            });
        }

        private static void Clear(ZDO zdo)
        {
            zdo.Set("SeamlessPortal_TempMode", (int)CyronorTemporaryMode.None);
            zdo.Set("SeamlessPortal_TempUntil", 0L);
            zdo.Set("SeamlessPortal_TempWith", Vector3.zero);
            zdo.Set("SeamlessPortal_TempOrigin", 0);
            zdo.Set("SeamlessPortal_TempPrevKind", (int)CyronorTemporaryPrevious.None);
            zdo.Set("SeamlessPortal_TempPrevPos", Vector3.zero);
            zdo.Set("SeamlessPortal_TempPrevBound", 0);
            zdo.Set("SeamlessPortal_TempPrevName", string.Empty);
        }

        /// <summary>Put a gate back to whatever it was linked to before the temporary link.</summary>
        private static void Restore(ZDO gate, ZDOMan zdoMan)
        {
            var previous = (CyronorTemporaryPrevious)gate.GetInt("SeamlessPortal_TempPrevKind", 0);
            // All three fields are read before Clear wipes them.
            Vector3 targetPos = gate.GetVec3("SeamlessPortal_TempPrevPos", Vector3.zero);
            bool wasBound = gate.GetInt("SeamlessPortal_TempPrevBound", 0) == 1;

            // Clear the record first, so restoring the other end sees this one as no
            // longer temporary.
            CyronorPairing.WriteAsServer(gate, Clear);
            // The existing link is dropped first, and whether the gate was held is passed on.
            CyronorPairing.Unlink(gate, previous == CyronorTemporaryPrevious.Held);

            // None and Held have no target to go back to, so unlinking alone completes them.
            bool restored = previous == CyronorTemporaryPrevious.None ||
                            previous == CyronorTemporaryPrevious.Held;

            switch (previous)
            {
                case CyronorTemporaryPrevious.Gate:
                    restored = RestoreGate(gate, FindGate(targetPos, gate, zdoMan), wasBound);
                    break;

                case CyronorTemporaryPrevious.Feeder:
                    ZDO feeder = FindGate(targetPos, gate, zdoMan);
                    // The feeder is rebound only while its entrance count is below MaxEntrances.
                    if (feeder != null && CyronorRelink.Entrances(feeder.m_uid, gate.m_uid) < CyronorLink.MaxEntrances)
                    {
                        CyronorPairing.Bind(gate, feeder.m_uid, true);
                        restored = true;
                    }
                    break;

                case CyronorTemporaryPrevious.Vanilla:
                    ZDO vanilla = FindVanilla(targetPos, zdoMan);
                    ZDOID taken = CyronorLink.Connection(vanilla);
                    // AllowVanillaLinks is read when the link ends, so disabling it during a
                    // temporary link leaves the gate unlinked.
                    if (vanilla != null && PortalManagerConfig.AllowVanillaLinks.Value &&
                        (taken == ZDOID.None || taken == gate.m_uid))
                    {
                        WriteLink(gate, vanilla.m_uid, wasBound);
                        CyronorPairing.WriteVanillaConnection(vanilla, gate.m_uid);
                        restored = true;
                    }
                    break;
            }

            // This runs whether or not the earlier link came back, so clients always see the final
            // state.
            CyronorPairing.Mirror(gate, zdoMan);

            if (!restored)
                SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: could not go back to its earlier {previous} link " +
                    "(gone or taken); left unlinked.");
        }

        private static bool RestoreGate(ZDO gate, ZDO previous, bool wasBound)
        {
            if (previous == null)
                return false;

            ZDOID taken = CyronorLink.Get(previous);
            bool free = taken == gate.m_uid || taken == ZDOID.None;
            // A partner in its own temporary link counts as held, so its record is not overwritten
            // here.
            bool held = CyronorLink.IsHeld(previous) || IsTemporary(previous);

            if (free && !held)
            {
                WriteLink(gate, previous.m_uid, wasBound);
                WriteLink(previous, gate.m_uid, wasBound);
                CyronorPairing.Mirror(previous, ZDOMan.instance);
                return true;
            }

            // The earlier partner is itself in a temporary link that will go back to this
            // gate; link this end back without disturbing it.
            if (IsReservedFor(previous, gate))
            {
                WriteLink(gate, previous.m_uid, wasBound);
                return true;
            }
            return false;
        }

        /// <summary>Write a plain link: not feeding, not held, bound as recorded.</summary>
        private static void WriteLink(ZDO gate, ZDOID target, bool bound)
        {
            CyronorPairing.WriteAsServer(gate, zdo =>
            {
                CyronorLink.Set(zdo, target);
                zdo.Set("SeamlessPortal_Feeds", 0);
                zdo.Set("SeamlessPortal_Bound", bound ? 1 : 0);
                zdo.Set("SeamlessPortal_Hold", 0);
            });
        }

        /// <summary>Find a Cyronor gate that was recorded at a position, and still is.</summary>
        private static ZDO FindGate(Vector3 position, ZDO except, ZDOMan zdoMan)
        {
            // Until the running collection knows the gates, collect them from the start.
            IReadOnlyList<ZDO> source = CyronorPairing.KnownGates;
            // Collect is stepped until it reports true. The limit of 1,000,000 steps bounds the
            // loop, and whatever was found by then is used.
            if (source == null)
            {
                StartupCollector.Reset();
                const int limit = 1000000;
                for (int i = 0; i < limit; i++)
                    if (StartupCollector.Collect(zdoMan))
                        break;
                source = StartupCollector.Found;
            }
            foreach (ZDO gate in source)
            {
                // The gate being restored is skipped. So is any stale reference the ZDO manager no
                // longer holds as that exact object.
                if (gate == null || gate == except || ((object)zdoMan.GetZDO(gate.m_uid) != gate))
                    continue;
                // The first gate within SamePlace wins. Two gates within 0.3 m of each other
                // cannot be told apart.
                if (Near(gate.GetPosition(), position))
                    return gate;
            }
            return null;
        }

        /// <summary>Find a vanilla portal that was recorded at a position, and still is.</summary>
        private static ZDO FindVanilla(Vector3 position, ZDOMan zdoMan)
        {
            List<ZDO> portals = zdoMan.GetPortalList();
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO candidate = portals[i];
                // This matches on position only, the same way FindGate does for gates.
                if (candidate != null && Near(candidate.GetPosition(), position))
                    return candidate;
            }
            return null;
        }

        private static readonly CyronorZdoCollector StartupCollector =
            new CyronorZdoCollector(null, "SeamlessPortal_Wood");

        /// <summary>
        /// 0.3 squared is 0.09, which saves a square root on every comparison.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < SamePlace * SamePlace;
    }

    /// <summary>The kind of temporary link on a gate, stored on its zdo.</summary>
    internal enum CyronorTemporaryMode { None = 0, Timed = 1, Crossing = 2 }

    /// <summary>What a temporarily linked gate goes back to, stored on its zdo.</summary>
    internal enum CyronorTemporaryPrevious { None = 0, Held = 1, Gate = 2, Feeder = 3, Vanilla = 4 }
}
