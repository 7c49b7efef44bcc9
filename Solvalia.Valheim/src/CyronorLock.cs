using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// The gate's lock.
    ///
    /// The lock lives on the gate's ZDO, beside its tag, and is written by the
    /// server — the one process with the authority the lock is meant to model. A
    /// client asks for the change, the server verifies who asked and writes it,
    /// and the ZDO layer carries the result to every client.
    internal static class CyronorLock
    {
        private const string RpcSetLock = "SeamlessPortal_SetLock";
        private static ZRoutedRpc _registered;

        // --- ZDO state -----------------------------------------------------------

        internal static bool IsLocked(ZDO zdo) => zdo != null
            && zdo.GetInt("SeamlessPortal_Locked", 0) == 1;

        /// <summary>
        /// A missing zdo and a missing key both give an empty name.
        /// </summary>
        internal static string LockedByName(ZDO zdo) =>
            zdo?.GetString("SeamlessPortal_LockedByName", string.Empty) ?? string.Empty;

        internal static void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            // A new ZRoutedRpc instance, such as a new session, gets the handler again. The same
            // instance is registered only once.
            if (rpc == null || ReferenceEquals(rpc, _registered))
            {
                return;
            }

            _registered = rpc;
            rpc.Register<ZDOID, bool>(RpcSetLock, RPC_SetLock);
        }

        // --- Asking for the change -----------------------------------------------
        //
        // Any peer may ask; only the server acts. A host petitions itself the same
        // way, which keeps the rule in one place.

        internal static void Request(ZDOID gate, bool locked)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || gate == ZDOID.None)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSetLock, gate, locked);
        }

        /// Whether this peer may even try — the client check that decides whether
        /// the lock interaction is offered. The server runs MayChange again.
        ///
        /// Without a network, on the server and for an admin always. A gate nobody
        /// has claimed follows the ward rule at its position; otherwise its builder
        /// may, and whoever locked it may unlock it.
        internal static bool LocalMayChange(ZDO gate)
        {
            // Without a local player nothing is offered, even on a server.
            var me = Player.m_localPlayer;
            if (gate == null || me == null)
            {
                return false;
            }

            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return true;
            }

            try
            {
                if (SynchronizationManager.Instance.PlayerIsAdmin)
                {
                    return true;
                }
            }
            catch
            {
                // An unavailable admin state counts as not admin.
            }

            var myId = me.GetPlayerID();
            // A creator id of 0 means the gate has no recorded builder.
            var creatorId = gate.GetLong(ZDOVars.s_creator, 0L);
            if (creatorId == 0L)
            {
                // Nobody has claimed it: the ward rule at its position decides.
                return PrivateArea.CheckAccess(gate.GetPosition(), 0f, false, false);
            }

            if (myId != creatorId)
            {
                // Anyone but the builder may only undo a lock of their own: the gate must be
                // locked, and locked by this player.
                return IsLocked(gate) && myId == gate.GetLong("SeamlessPortal_LockedBy", 0L);
            }

            return true;
        }

        // --- The server's side ----------------------------------------------------

        private static bool MayChange(long sender, ZDO gate)
        {
            // The host and admins always, so a broken gate can be unlocked.
            if (CyronorAccess.IsHostOrAdmin(sender))
            {
                return true;
            }

            var creatorId = gate.GetLong(ZDOVars.s_creator, 0L);
            if (creatorId == 0L)
            {
                // No claim: the access rule decides.
                return CyronorAccess.Allows(sender, gate);
            }

            // An id of 0 means the sender's player is unknown; such a sender is refused for a
            // claimed gate.
            var senderId = CyronorAccess.PlayerIdOf(sender);

            // The builder always, and whoever locked it.
            return senderId != 0L && (senderId == creatorId
                || (IsLocked(gate) && senderId
                    == gate.GetLong("SeamlessPortal_LockedBy", 0L)));
        }

        private static void RPC_SetLock(long sender, ZDOID gateId, bool locked)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            var gate = ZDOMan.instance.GetZDO(gateId);
            // A request for the current state is dropped silently, without the access check or a
            // denial message.
            if (!CyronorLink.IsGate(gate) || IsLocked(gate) == locked)
            {
                return; // not resident, not a gate, or nothing to do
            }

            if (!MayChange(sender, gate))
            {
                SolvaliaPlugin.LogInfo(
                    $"Cyronor {gateId}: {(locked ? "lock" : "unlock")} from peer "
                    + $"{sender} refused (not its builder, locker or an admin).");
                CyronorAccess.Tell(sender, "$cyronor_msg_lock_denied");
                return;
            }

            var by = CyronorAccess.PlayerIdOf(sender);
            var name = CyronorAccess.PlayerNameOf(sender);
            CyronorPairing.WriteAsServer(gate, value =>
            {
                value.Set("SeamlessPortal_Locked", locked ? 1 : 0);
                // Unlocking clears the locker, the name and the recorded tag along with the flag.
                // Later checks then see no locker.
                value.Set("SeamlessPortal_LockedBy", locked ? by : 0L);
                value.Set("SeamlessPortal_LockedByName", locked ? name : string.Empty);

                // The lock records the tag it was taken with, so Enforce can restore it.
                value.Set("SeamlessPortal_LockedTag", locked ? CyronorLink.GetTag(value) : string.Empty);
            });

            SolvaliaPlugin.LogInfo(
                $"Cyronor {gateId}: {(locked ? "locked" : "unlocked")} by peer {sender} ({name}).");
        }

        /// Whether a change to this gate must be refused while it is locked.
        internal static bool Refuse(long sender, ZDO gate)
        {
            if (!IsLocked(gate))
            {
                return false;
            }

            // Each call on a locked gate logs the refusal and messages the sender once.
            SolvaliaPlugin.LogInfo($"Cyronor {gate.m_uid}: change from peer {sender} refused (locked).");
            CyronorAccess.Tell(sender, "$cyronor_msg_locked");
            return true;
        }

        /// A locked gate keeps the tag it was locked with: a tag that has changed
        /// since is written back.
        internal static void Enforce(List<ZDO> gates)
        {
            foreach (var gate in gates)
            {
                if (!IsLocked(gate))
                {
                    continue;
                }

                var lockedTag = gate.GetString("SeamlessPortal_LockedTag", string.Empty);
                var now = CyronorLink.GetTag(gate);
                // An unchanged tag is not rewritten, so Enforce can run repeatedly without
                // producing writes.
                if (now == lockedTag)
                {
                    continue;
                }

                // Only the tag key is written back; the lock fields stay as they are.
                CyronorPairing.WriteAsServer(gate,
                    value => value.Set("SeamlessPortal_Tag", lockedTag));
                SolvaliaPlugin.LogWarning(
                    $"Cyronor {gate.m_uid}: locked, but its tag changed to \"{now}\"; restored \"{lockedTag}\".");
            }
        }
    }
}
