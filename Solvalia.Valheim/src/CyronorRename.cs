/*
 * Sends a gate's new name as a routed RPC to the server, which normalises it, checks lock and
 * access, then writes it to the gate's zdo. A rename also releases any temporary link and clears
 * the Hold and Bound flags, so the gate is left unheld and unbound under its new name.
 */
using System;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Server side of renaming a Cyronor at the gate. The name is an
    /// ordinary string on the Cyronor's own zdo.
    /// </summary>
    internal static class CyronorRename
    {
        private const string RpcRename = "SeamlessPortal_RenameGate";

        private static ZRoutedRpc _registered;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
            {
                return;
            }

            _registered = rpc;
            rpc.Register<ZDOID, string>(RpcRename, RPC_Rename);
        }

        internal static void Request(ZDOID portal, string tag)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || portal == ZDOID.None)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRename, portal, tag ?? string.Empty);
        }

        private static void RPC_Rename(long sender, ZDOID portal, string tag)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            // A null tag becomes empty and every name is trimmed, so a request of "  Home  " is
            // stored as "Home".
            tag = (tag ?? string.Empty).Trim();
            // Longer names are cut to their first Cyronor.MaxTagLength characters rather than
            // refused.
            if (tag.Length > Cyronor.MaxTagLength)
            {
                tag = tag.Substring(0, Cyronor.MaxTagLength);
            }

            ZDO gate = ZDOMan.instance.GetZDO(portal);
            // Compared after trimming, so a request that only adds spaces writes nothing and is
            // never logged.
            if (gate == null || gate.GetPrefab() != CyronorKeys.PrefabHash || CyronorLink.GetTag(gate) == tag)
            {
                return;
            }

            if (CyronorLock.Refuse(sender, gate) || !CyronorAccess.Check(sender, gate))
            {
                return;
            }

            string old = CyronorLink.GetTag(gate);

            // Any temporary link is ended before the name changes.
            CyronorTemporary.Release(gate, ZDOMan.instance);

            CyronorPairing.WriteAsServer(gate, target =>
            {
                target.Set(CyronorKeys.Tag, tag);
                target.Set(CyronorKeys.Hold, 0);
                target.Set(CyronorKeys.Bound, 0);
            });

            SolvaliaPlugin.LogInfo("Cyronor " + portal + ": renamed from \"" + old + "\" to \"" + tag + "\".");
        }
    }
}
