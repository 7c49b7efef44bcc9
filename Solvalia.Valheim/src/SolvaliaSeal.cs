/*
 * Reads and changes which side of a gate is sealed, an int stored under one key in the gate's ZDO.
 * Request registers the routed RPC on first use and sends it. The server handler validates the
 * value and the gate, checks lock and access for the sender, and writes through
 * CyronorPairing.WriteAsServer. Get maps any stored value other than Back or Front to None.
 */
extern alias Unity;
using BepInEx.Logging;
using Solvalia.Core;
using Unity::UnityEngine;

namespace Solvalia.Valheim;

internal static class SolvaliaSeal
{
    // Which side of a gate is sealed, as stored in its ZDO.
    internal static PortalSealedSide Get(ZDO zdo)
    {
        // A null ZDO reads as 0, which Get reports as None.
        var seal = zdo?.GetInt("SeamlessPortal_SealedSide", 0) ?? 0;
        if (seal == (int)PortalSealedSide.Back) { return PortalSealedSide.Back; }
        return seal == (int)PortalSealedSide.Front ? PortalSealedSide.Front : PortalSealedSide.None;
    }

    // The localization token for the row of the sealed side.
    internal static string RowToken(PortalSealedSide side) => side switch
    {
        PortalSealedSide.Back => "$cyronor_ui_row_back_sealed",
        PortalSealedSide.Front => "$cyronor_ui_row_front_sealed",
        _ => null
    };

    private const string RpcSetSealedSide = "SeamlessPortal_SetSealedSide";
    /// <summary>
    /// Remembers the ZRoutedRpc instance the handler was registered on, so a new instance is
    /// registered again while the same one is never registered twice.
    /// </summary>
    private static ZRoutedRpc _registered;

    internal static void EnsureRegistered()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, _registered)) { return; }
        _registered = rpc;
        rpc.Register<ZDOID, int>(RpcSetSealedSide, RPC_SetSealedSide);
    }

    // Server authority: the client asks, the server writes.
    internal static void Request(ZDOID gate, PortalSealedSide side)
    {
        EnsureRegistered();
        // An empty gate id is dropped locally instead of being sent.
        if (ZRoutedRpc.instance == null || gate == ZDOID.None) { return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcSetSealedSide, gate, (int)side);
    }

    private static void RPC_SetSealedSide(long sender, ZDOID gateId, int value)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) { return; }
        // Accepts only values from 0 up to the numeric value of Back.
        if (value < 0 || value > (int)PortalSealedSide.Back) { return; }
        var zdo = ZDOMan.instance.GetZDO(gateId);
        // Also returns when the stored value already matches, so a repeated request neither writes
        // nor logs.
        if (!CyronorLink.IsGate(zdo) || zdo.GetInt("SeamlessPortal_SealedSide", 0) == value) { return; }
        if (CyronorLock.Refuse(sender, zdo) || !CyronorAccess.Check(sender, zdo)) { return; }
        CyronorPairing.WriteAsServer(zdo, target => target.Set("SeamlessPortal_SealedSide", value));
        SolvaliaPlugin.LogInfo($"Cyronor {gateId}: sealed side {(PortalSealedSide)value}.");
    }
}
