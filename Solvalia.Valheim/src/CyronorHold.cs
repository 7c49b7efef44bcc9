using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Holding a Cyronor out of the pool in which it pairs, so its link
    /// stops changing while it is carried. The client asks; the server
    /// unlinks the gate and its partner, or releases it again.
    /// </summary>
    internal static class CyronorHold
    {
        /// <summary>
        /// The RPC name is the same string as the Hold zdo key. RPC names and zdo keys are looked
        /// up separately, so the two do not collide.
        /// </summary>
        private const string RpcHold = "SeamlessPortal_Hold";

        private static ZRoutedRpc _registered;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The instance is replaced when a new session starts. Comparing against the last one
            // registers each instance exactly once, and registers again after a reconnect.
            if (rpc == null || rpc == _registered)
            {
                return;
            }

            _registered = rpc;
            rpc.Register<ZDOID, bool>(RpcHold, RPC_Hold);
        }

        /// <summary>Asks the server to hold a gate out of the pools, or to
        /// give it back.</summary>
        internal static void Request(ZDOID portal, bool hold)
        {
            EnsureRegistered();
            // Does nothing when no routed RPC exists yet or no gate is named.
            if (ZRoutedRpc.instance == null || portal == ZDOID.None)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RpcHold, portal, hold);
        }

        private static void RPC_Hold(long sender, ZDOID portal, bool hold)
        {
            // Only the server changes links. A copy of this call on a client does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            ZDO gate = ZDOMan.instance.GetZDO(portal);
            // Every refusal is checked before anything is written, so a refused request leaves the
            // gate untouched.
            if (gate == null || !CyronorLink.IsGate(gate) || CyronorLock.Refuse(sender, gate) || !CyronorAccess.Check(sender, gate))
            {
                return;
            }

            if (!hold)
            {
                // Releasing a gate that is not held writes nothing and logs nothing.
                if (!CyronorLink.IsHeld(gate))
                {
                    return; // already lawful to pair
                }

                // Zero is enough to release, since IsHeld counts only an exact 1.
                CyronorPairing.WriteAsServer(gate,
                    target => target.Set(CyronorKeys.Hold, 0));

                SolvaliaPlugin.LogInfo("Cyronor " + portal + ": released to pair on \"" + CyronorLink.GetTag(gate) + "\" again.");
                return;
            }

            // Where it leads stops mattering the moment it is held, so its pair is
            // released with it unless that one is locked.
            CyronorTemporary.Release(gate, ZDOMan.instance);
            // The partner is looked up before Unlink runs, so it is still found through the link
            // the gate held.
            ZDO other = ZDOMan.instance.GetZDO(CyronorLink.Get(gate));
            CyronorPairing.Unlink(gate, true);
            // The partner is left alone if it no longer points back here or is locked.
            if (other != null && CyronorLink.LinksBack(other, portal) && !CyronorLock.IsLocked(other))
            {
                if (CyronorLink.IsGate(other))
                {
                    CyronorPairing.Unlink(other, true);
                }
                else
                {
                    // A vanilla portal has no custom link key, so its own portal connection is
                    // cleared instead.
                    CyronorPairing.WriteVanillaConnection(other, ZDOID.None);
                }
            }

            SolvaliaPlugin.LogInfo("Cyronor " + portal + ": unlinked and held from the manager.");
        }
    }
}
