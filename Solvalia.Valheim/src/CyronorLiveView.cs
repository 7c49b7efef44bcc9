using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Whether a Cyronor shows a live view of its destination. The mode is
    /// stored on the gate's zdo and written by the server, which checks who asks.
    /// </summary>
    internal static class CyronorLiveView
    {
        private const string RpcSetLiveMode = "SeamlessPortal_SetLiveMode";
        private static ZRoutedRpc _registered;

        /// <summary>This gate's own mode.</summary>
        internal static CyronorLiveMode GetMode(ZDO zdo)
            => (zdo == null ? 0 : zdo.GetInt(CyronorKeys.LiveViewDisabled, 0)) switch
            {
                2 => CyronorLiveMode.Live,
                1 => CyronorLiveMode.Classic,
                _ => CyronorLiveMode.Default
            };

        /// <summary>The rule a <see cref="CyronorLiveMode.Default"/> gate
        /// follows.</summary>
        internal static bool DefaultLive => !PortalManagerConfig.DefaultPortalTravel.Value;
        /// <summary>
        /// A default gate shows a view only when it travels live and rendering is on. RequestLive
        /// compares against this rule, not against DefaultLive.
        /// </summary>
        internal static bool DefaultShowsView => DefaultLive && PortalManagerConfig.EnablePortalRendering.Value;

        /// <summary>
        /// Live always counts, Classic never does, and Default follows the configured rule.
        /// </summary>
        internal static bool IsLive(CyronorLiveMode mode)
            => mode == CyronorLiveMode.Live || (mode == CyronorLiveMode.Default && DefaultLive);

        internal static bool ShowsView(CyronorLiveMode mode)
            => mode == CyronorLiveMode.Live || (mode == CyronorLiveMode.Default && DefaultShowsView);

        internal static bool IsLive(ZDO zdo) => IsLive(GetMode(zdo));
        internal static bool ShowsView(ZDO zdo) => ShowsView(GetMode(zdo));

        /// <summary>
        /// Fixes this gate's own way, or hands the choice back to
        /// <see cref="CyronorLiveMode.Default"/> when it matches the default rule.
        /// </summary>
        internal static void RequestLive(ZDOID portal, bool live)
            => Request(portal, live == DefaultShowsView
                ? CyronorLiveMode.Default
                : live ? CyronorLiveMode.Live : CyronorLiveMode.Classic);

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A new ZRoutedRpc instance, such as a new session, gets the handler again. The same
            // instance is registered only once.
            if (rpc == null || rpc == _registered)
            {
                return;
            }

            _registered = rpc;
            rpc.Register<ZDOID, int>(RpcSetLiveMode, RPC_SetLiveMode);
        }

        internal static void Request(ZDOID portal, CyronorLiveMode mode)
        {
            // Registered before sending, in case no Update has done it yet on this peer.
            EnsureRegistered();
            if (ZRoutedRpc.instance == null || portal == ZDOID.None)
            {
                return;
            }

            // The mode is sent as its int value; the server checks the range.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSetLiveMode, portal, (int)mode);
        }

        private static void RPC_SetLiveMode(long sender, ZDOID portal, int value)
        {
            // Only the server writes the mode; every other peer ignores the call.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            // Values outside 0 to 2 are dropped.
            if (value < 0 || value > (int)CyronorLiveMode.Live)
            {
                return;
            }

            var mode = (CyronorLiveMode)value;
            ZDO gate = ZDOMan.instance.GetZDO(portal);
            // A missing zdo, a different prefab or an unchanged mode ends here, before the access
            // check and the write.
            if (gate == null || gate.GetPrefab() != CyronorKeys.PrefabHash || GetMode(gate) == mode)
            {
                return;
            }

            if (!CyronorAccess.Check(sender, gate))
            {
                return;
            }

            // The stored int is the checked value itself, so GetMode reads back the same mode.
            CyronorPairing.WriteAsServer(gate, target => target.Set(CyronorKeys.LiveViewDisabled, value));
            SolvaliaPlugin.LogInfo("Cyronor " + portal + ": live view mode " + mode + ".");
        }
    }

    /// <summary>A gate's own travel mode, stored as an int on its zdo.</summary>
    internal enum CyronorLiveMode { Default = 0, Classic = 1, Live = 2 }
}
