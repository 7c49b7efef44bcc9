/*
 * Keeps a per-portal climate-spread mode as an int on the portal's ZDO and resolves it against the
 * config default. Callers ask for a change through RequestSpread or Request, which send a routed
 * RPC that is registered on first use for the current ZRoutedRpc instance. Only the server acts on
 * it: the handler checks the value's range, the prefab, whether the mode would change, and sender
 * access, then writes the value through CyronorPairing.WriteAsServer.
 */
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal static class CyronorClimateSpread
    {
        private const string RpcSetClimateMode = "SeamlessPortal_SetClimateMode";
        /// <summary>
        /// Holds the ZRoutedRpc instance that already has the handler, so registration happens
        /// again only when ZRoutedRpc.instance is a different object.
        /// </summary>
        private static ZRoutedRpc _registered;

        internal static CyronorClimateMode GetMode(ZDO zdo)
        {
            // A null ZDO or a missing key gives Default, and the switch below turns any
            // unrecognised stored value into Default as well.
            int value = zdo == null ? (int)CyronorClimateMode.Default
                : zdo.GetInt("SeamlessPortal_ClimateMode", (int)CyronorClimateMode.Default);
            switch (value)
            {
                case (int)CyronorClimateMode.Off: return CyronorClimateMode.Off;
                case (int)CyronorClimateMode.On: return CyronorClimateMode.On;
                default: return CyronorClimateMode.Default;
            }
        }

        internal static bool DefaultSpreads => PortalManagerConfig.EnableClimateSpread.Value;

        internal static bool Spreads(CyronorClimateMode mode)
        {
            return mode == CyronorClimateMode.On
                || (mode == CyronorClimateMode.Default && DefaultSpreads);
        }

        internal static bool Spreads(ZDO zdo) => Spreads(GetMode(zdo));

        internal static void RequestSpread(ZDOID portal, bool spread)
        {
            // Example: with the config default enabled, spread=true stores Default (0), not On, so
            // the portal keeps following the config; spread=false stores Off (1).
            Request(portal, spread == DefaultSpreads
                ? CyronorClimateMode.Default
                : spread ? CyronorClimateMode.On : CyronorClimateMode.Off);
        }

        internal static void EnsureRegistered()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || ReferenceEquals(routed, _registered)) return;
            _registered = routed;
            routed.Register<ZDOID, int>(RpcSetClimateMode, RPC_SetClimateMode);
        }

        internal static void Request(ZDOID portal, CyronorClimateMode mode)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || portal == ZDOID.None) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSetClimateMode, portal, (int)mode);
        }

        private static void RPC_SetClimateMode(long sender, ZDOID portal, int value)
        {
            // Clients return here, so a routed call changes state only on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // Rejects anything outside 0..2 before the cast, so no undefined enum value is stored.
            if (value < (int)CyronorClimateMode.Default || value > (int)CyronorClimateMode.On) return;
            CyronorClimateMode mode = (CyronorClimateMode)value;

            ZDO zdo = ZDOMan.instance.GetZDO(portal);
            // An unchanged mode returns early, which avoids a needless ownership change and
            // force-send.
            if (zdo == null || zdo.GetPrefab() != CyronorKeys.PrefabHash || GetMode(zdo) == mode)
                return;
            if (!CyronorAccess.Check(sender, zdo))
                return;

            CyronorPairing.WriteAsServer(zdo, target =>
            {
                target.Set("SeamlessPortal_ClimateMode", value);
            });
            SolvaliaPlugin.LogInfo($"Cyronor {portal}: climate spread mode {mode}.");
        }
    }

    internal enum CyronorClimateMode { Default = 0, Off = 1, On = 2 }
}
