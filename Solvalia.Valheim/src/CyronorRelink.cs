using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Server side of retargeting and resetting a Cyronor at the gate.
    ///
    /// **Relink** changes where a gate leads, or adds it as another entrance
    /// to a gate (a multi-link). **Reset** puts the gate back to an unpaired
    /// portal; a temporary link is ended instead. Both are refused for locked
    /// gates and where the sender may not change the gates involved.
    /// </summary>
    internal static class CyronorRelink
    {
        private const string RpcRelink = "SeamlessPortal_Relink";
        private const string RpcReset = "SeamlessPortal_ResetLink";

        /// <summary>
        /// Tracks the ZRoutedRpc instance already given handlers. A new instance, as in a new
        /// session, registers again, and the same one never does twice.
        /// </summary>
        private static ZRoutedRpc _registered;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
            {
                return;
            }

            _registered = rpc;
            rpc.Register<ZDOID, ZDOID, bool>(RpcRelink, RPC_Relink);
            rpc.Register<ZDOID>(RpcReset, RPC_Reset);
        }

        /// <summary>
        /// Asks the server to unpair a Cyronor at the gate, returning it to the
        /// pairable pool; a temporary link is ended instead.
        /// </summary>
        internal static void RequestReset(ZDOID gate)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || gate == ZDOID.None)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReset, gate);
        }

        /// <summary>True when <paramref name="gate"/> has a link worth resetting.</summary>
        internal static bool CanReset(ZDO gate)
            => CyronorLink.IsGate(gate) && (CyronorLink.IsBound(gate) || CyronorTemporary.IsTemporary(gate));

        private static void RPC_Reset(long sender, ZDOID gateId)
        {
            // Only the server acts. Any other receiver ignores the call.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            ZDO gate = ZDOMan.instance.GetZDO(gateId);
            if (!CyronorLink.IsGate(gate))
            {
                CyronorAccess.Tell(sender, "$cyronor_msg_relink_gone");
                return;
            }

            if (!CanReset(gate))
            {
                return;
            }

            ZDO partner = ZDOMan.instance.GetZDO(CyronorLink.Get(gate));
            // Mutual means the partner links back. Only then do the partner's lock and access
            // count and the partner gets unlinked; a one-way partner is left untouched.
            bool mutual = partner != null && CyronorLink.LinksBack(partner, gateId);

            if (CyronorLock.Refuse(sender, gate) || (mutual && CyronorLock.Refuse(sender, partner)))
            {
                return;
            }

            if (!CyronorAccess.Check(sender, gate) || (mutual && !CyronorAccess.Check(sender, partner)))
            {
                return;
            }

            // a temporary link's reset ends the temporary link
            if (CyronorTemporary.IsTemporary(gate))
            {
                CyronorTemporary.End(gate, ZDOMan.instance, "reset at the gate");
                return;
            }

            CyronorPairing.Unlink(gate, false);
            if (mutual)
            {
                if (CyronorLink.IsGate(partner))
                {
                    CyronorPairing.Unlink(partner, false);
                }
                else
                {
                    // A partner that is not a gate, such as a vanilla portal, has its vanilla
                    // connection cleared instead.
                    CyronorPairing.WriteVanillaConnection(partner, ZDOID.None);
                }
            }

            SolvaliaPlugin.LogInfo("Cyronor " + gateId + ": chosen link reset at the gate; pairing on \"" + CyronorLink.GetTag(gate) + "\" again.");
        }

        /// <summary>
        /// Directs a gate's exit to another gate — or, where the server allows
        /// it, to a vanilla portal. A <paramref name="multi"/> link adds it as
        /// another entrance instead.
        /// </summary>
        internal static void Request(ZDOID gate, ZDOID destination, bool multi)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || gate == ZDOID.None || destination == ZDOID.None)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRelink, gate, destination, multi);
        }

        /// <summary>How many gates enter <paramref name="exit"/> —
        /// pairings or multi-link feeds, counted the way navigation counts
        /// them (<see cref="CyronorLink.Reaches" />).</summary>
        internal static int Entrances(ZDOID exit, ZDOID except)
        {
            // except leaves out one gate, typically the one asking, so it is not counted as its
            // own entrance.
            ZDOMan manager = ZDOMan.instance;
            if (manager == null || exit == ZDOID.None)
            {
                return 0;
            }

            int count = 0;
            // The known-gates list is preferred. Only without it does the directory count entries
            // whose PairId is the exit.
            IReadOnlyList<ZDO> local = CyronorPairing.KnownGates;
            if (local != null)
            {
                ZDO target = manager.GetZDO(exit);
                foreach (ZDO candidate in local)
                {
                    if (candidate != null && candidate.m_uid != except && CyronorLink.Reaches(candidate, target))
                    {
                        count++;
                    }
                }

                return count;
            }

            CyronorDirectory directory = CyronorDirectory.Instance;
            if (directory == null)
            {
                return 0;
            }

            foreach (CyronorEntry entry in directory.Entries)
            {
                if (entry.Id != except && entry.PairId == exit)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The reason a retarget is refused, named as the message it shows.
        /// </summary>
        internal static string Refusal(ZDO gate, ZDO destination, CyronorLinkChoice choice = CyronorLinkChoice.Permanent)
        {
            // A null return means the retarget is allowed. A missing, invalid or self destination
            // all report the gate as gone.
            if (!CyronorLink.IsGate(gate) || destination == null || !destination.IsValid() || destination.m_uid == gate.m_uid)
            {
                return "$cyronor_msg_relink_gone";
            }

            if (CyronorLock.IsLocked(gate))
            {
                return "$cyronor_msg_locked";
            }

            if (choice != CyronorLinkChoice.Multi && CyronorLock.IsLocked(destination))
            {
                // a multi-link does not move the destination's link, so it may lead there
                return "$cyronor_relink_locked_destination";
            }

            // Timed and Crossing links only join two gates, and they are refused when the
            // destination is already the partner.
            if (choice == CyronorLinkChoice.Timed || choice == CyronorLinkChoice.Crossing)
            {
                if (!PortalManagerConfig.EnableTemporaryLinks.Value)
                {
                    return "$cyronor_relink_temp_off";
                }

                if (!CyronorLink.IsGate(destination))
                {
                    return "$cyronor_relink_temp_gates_only";
                }

                return CyronorLink.GetPartner(gate) == destination ? "$cyronor_relink_temp_current" : null;
            }

            if (choice == CyronorLinkChoice.Multi)
            {
                if (!CyronorLink.IsGate(destination))
                {
                    return "$cyronor_relink_multi_gates_only";
                }

                // re-linking an existing entrance is not a new one
                if (CyronorLink.Get(gate) != destination.m_uid && Entrances(destination.m_uid, gate.m_uid) >= CyronorLink.MaxEntrances)
                {
                    return "$cyronor_relink_multi_full";
                }

                return null;
            }

            // A permanent link to a vanilla portal depends on AllowVanillaLinks.
            if (CyronorLink.IsVanilla(destination))
            {
                return PortalManagerConfig.AllowVanillaLinks.Value ? null : "$cyronor_relink_vanilla_off";
            }

            return CyronorLink.IsGate(destination) ? null : "$cyronor_msg_relink_gone";
        }

        private static void RPC_Relink(long sender, ZDOID gateId, ZDOID destinationId, bool multi)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            ZDO gate = ZDOMan.instance.GetZDO(gateId);
            ZDO destination = ZDOMan.instance.GetZDO(destinationId);
            // The RPC carries only the multi flag, so only Permanent and Multi checks happen here.
            string refused = Refusal(gate, destination, multi ? CyronorLinkChoice.Multi : CyronorLinkChoice.Permanent);
            if (refused != null)
            {
                CyronorAccess.Tell(sender, refused);
                return;
            }

            // who may reconfigure a Cyronor, and both sides count:
            // retargeting reroutes whoever comes out of the destination too
            if (!CyronorAccess.Check(sender, gate) || !CyronorAccess.Check(sender, destination))
            {
                return;
            }

            // a relink ends any temporary link first
            CyronorTemporary.Release(gate, ZDOMan.instance);
            if (!multi)
            {
                // A multi-link leaves the destination's link standing, so its temporary link is
                // kept.
                CyronorTemporary.Release(destination, ZDOMan.instance);
            }

            // A multi-link adds an entrance and leaves both existing links
            // standing: the fed gate still uses its own, and the target's link
            // is untouched.
            if (multi)
            {
                //nothing to write when the link is already there
                if (CyronorLink.IsFeeder(gate, destination))
                {
                    return;
                }

                CyronorPairing.Feed(gate, destination, ZDOMan.instance);
                SolvaliaPlugin.LogInfo("Cyronor " + gateId + ": multi-linked into Cyronor " + destinationId + " at the gate.");
                return;
            }

            // Already linked both ways: nothing to write.
            if (CyronorLink.Get(gate) == destinationId && CyronorLink.LinksBack(destination, gateId) && CyronorLink.IsBound(gate))
            {
                return;
            }

            // Refusal and both access checks have passed by this point.
            CyronorPairing.Relink(gate, destination, ZDOMan.instance);
            SolvaliaPlugin.LogInfo("Cyronor " + gateId + ": relinked to " + (CyronorLink.IsGate(destination) ? "Cyronor" : "vanilla portal") + " " + destinationId + " at the gate.");
        }
    }

    /// <summary>The relink panel's link modes, in the order it cycles them.</summary>
    internal enum CyronorLinkChoice { Permanent, Timed, Crossing, Multi }
}
