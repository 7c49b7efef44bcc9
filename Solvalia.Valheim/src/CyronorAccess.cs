/*
 * Decides on the server whether the sender of a routed request may change a Cyronor, and sends any
 * refusal back to that sender. Check and Allows both go through DenyReason, which lets the host
 * and admins through and otherwise tests the gate's position against a cached list of enabled
 * wards. Tick rebuilds that list every ten seconds on the server, and DenyReason fills it at once
 * if no list has been built yet. EnsureRegistered must run for each new ZRoutedRpc so the denial
 * RPC is registered and ward state from an earlier session is dropped. Ward radii come from the
 * ward prefab's PrivateArea and are kept per prefab hash.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Who may reconfigure a Cyronor: the host, an admin, or a player not
    /// standing in a ward that excludes them. Enforced on the server.
    /// </summary>
    internal static class CyronorAccess
    {
        /// <summary>
        /// Name of the routed RPC that carries a refusal message from the server to a remote
        /// client; its handler is registered in EnsureRegistered.
        /// </summary>
        private const string RpcDenied = "SeamlessPortal_Denied";
        /// <summary>
        /// Passed to the ward collector as the prefab to gather.
        /// </summary>
        private const string WardPrefab = "guard_stone";
        /// <summary>
        /// Delay between ward rescans; a synchronous refresh also sets it, so Tick does not rescan
        /// straight afterwards.
        /// </summary>
        private const float WardRefreshSeconds = 10f;
        /// <summary>
        /// Radius used when the ward prefab or its PrivateArea cannot be found.
        /// </summary>
        private const float DefaultWardRadius = 32f;

        /// <summary>
        /// Either reflected member may come back null; IsAdmin then skips the reflective path and
        /// uses GetAdminList.
        /// </summary>
        private static readonly MethodInfo ListContainsIdMethod =
            AccessTools.Method(typeof(ZNet), "ListContainsId");
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");

        /// <summary>
        /// The ZRoutedRpc the denial handler was registered on; a different instance means
        /// registration and ward state are redone.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static float _nextWardScan;
        /// <summary>
        /// False until a ward list has been built for this session, so an empty list is never
        /// mistaken for "no wards".
        /// </summary>
        private static bool _haveWards;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
            {
                return;
            }

            _registered = rpc;
            rpc.Register<string>(RpcDenied, RPC_Denied);
            // Wards from a previous session may be gone, so the cache and the collector start
            // over.
            KnownWards.Clear();
            _haveWards = false;
            Wards.Reset();
        }

        /// <summary>Server only: rescans the wards every few seconds.</summary>
        internal static void Tick()
        {
            ZDOMan manager = ZDOMan.instance;
            // Only the server scans, and only once the refresh time has passed; _nextWardScan
            // starts at zero, so the first server tick scans at once.
            if (manager == null || ZNet.instance == null || !ZNet.instance.IsServer() || Time.unscaledTime < _nextWardScan)
            {
                return;
            }

            // A false return leaves the old list and scan time untouched, so Collect is called
            // again on the next tick.
            if (!Wards.Collect(manager))
            {
                return;
            }

            KnownWards.Clear();
            KnownWards.AddRange(Wards.Found);
            _haveWards = true;
            _nextWardScan = Time.unscaledTime + WardRefreshSeconds;
        }

        /// <summary>True when <paramref name="sender"/> may reconfigure
        /// <paramref name="gate"/>.</summary>
        internal static bool Allows(long sender, ZDO gate)
        {
            // Same rule as Check, but without a log line or a message to the sender.
            return DenyReason(sender, gate.GetPosition()) == null;
        }

        /// <summary>True for the host itself and for admins.</summary>
        internal static bool IsHostOrAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }

            if (sender == ZNet.GetUID())
            {
                return true;
            }

            ZNetPeer peer = net.GetPeer(sender);
            return peer != null && IsAdmin(net, peer);
        }

        private static string DenyReason(long sender, Vector3 position)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return "no network";
            }

            // The host at the keyboard.
            if (sender == ZNet.GetUID())
            {
                return null;
            }

            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null)
            {
                return "unknown peer";
            }

            if (IsAdmin(net, peer))
            {
                return null;
            }

            // An active ward at the gate refuses the change unless the player
            // built it or is permitted on it.
            long playerId = PlayerIdOf(sender);
            // Before the first finished scan the list is empty and would let everyone through, so
            // it is filled now.
            if (!_haveWards)
            {
                RefreshWardsNow();
            }

            bool blocked = false;
            foreach (ZDO ward in KnownWards)
            {
                // Missing, invalid and disabled wards never restrict.
                if (ward == null || !ward.IsValid() || !ward.GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }

                Vector3 offset = ward.GetPosition() - position;
                // Distance is measured on the ground plane only: a ward at (20, 50, 0) and a gate
                // at the origin are 20 apart, inside the default 32, whatever the height
                // difference.
                offset.y = 0f;
                if (offset.magnitude >= WardRadius(ward.GetPrefab()))
                {
                    continue;
                }
                // An unresolved player id of 0 can never match a creator or a permit, so any
                // covering ward blocks.
                if (playerId != 0L)
                {
                    if (ward.GetLong("creator", 0L) == playerId || IsPermitted(ward, playerId))
                    {
                        // One covering ward that accepts the player is enough, even if another
                        // covering ward already set blocked.
                        return null;
                    }
                }
                blocked = true;
            }

            return blocked ? "inside a ward the player is not permitted on" : null;
        }

        private static void RefreshWardsNow()
        {
            ZDOMan manager = ZDOMan.instance;
            if (manager == null)
            {
                return;
            }

            Wards.Reset();
            // Runs the collector until it returns true; the counter only caps the number of
            // passes.
            for (int guard = 0; guard < 1000000 && !Wards.Collect(manager); guard++)
            {
            }

            KnownWards.Clear();
            KnownWards.AddRange(Wards.Found);
            _haveWards = true;
            _nextWardScan = Time.unscaledTime + WardRefreshSeconds;
        }

        private static float WardRadius(int prefab)
        {
            float cached;
            if (WardRadii.TryGetValue(prefab, out cached))
            {
                return cached;
            }

            PrivateArea area = null;
            if (ZNetScene.instance != null)
            {
                GameObject wardObject = ZNetScene.instance.GetPrefab(prefab);
                area = wardObject != null ? wardObject.GetComponent<PrivateArea>() : null;
            }

            // Cached only once the scene stands.
            cached = area != null ? area.m_radius : DefaultWardRadius;
            // Without a scene the default is returned but not stored, so a later call can still
            // read the prefab's real radius.
            if (ZNetScene.instance != null)
            {
                WardRadii[prefab] = cached;
            }

            return cached;
        }

        private static bool IsPermitted(ZDO ward, long playerId)
        {
            // Permitted players are stored as a count plus keys pu_id0, pu_id1 and so on; a count
            // of 0 permits no one.
            int count = ward.GetInt("permitted", 0);
            for (int i = 0; i < count; i++)
            {
                if (ward.GetLong("pu_id" + i, 0L) == playerId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Tells a remote client why its request failed. The host
        /// itself is told through the local player.</summary>
        internal static void Tell(long peer, string message)
        {
            if (peer == ZNet.GetUID())
            {
                ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, message);
                return;
            }

            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcDenied, new object[] { message });
        }

        private static void RPC_Denied(long sender, string message)
        {
            // Only a client with a local player shows the message; a server receiving it ignores
            // it.
            if (ZNet.instance == null || ZNet.instance.IsServer() || Player.m_localPlayer == null)
            {
                return;
            }

            ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center, message);
        }

        internal static long PlayerIdOf(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return 0L;
            }

            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }

            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null)
            {
                return 0L;
            }

            // A peer's player id can still be 0; it is then read from the character's ZDO, and
            // stays 0 if neither source knows it.
            long id = peer.m_playerID;
            if (id == 0L && peer.m_characterID != ZDOID.None)
            {
                id = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            }

            return id;
        }

        /// <summary>Display name of the peer behind a routed request, for
        /// logging.</summary>
        internal static string PlayerNameOf(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return string.Empty;
            }

            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty;
            }

            ZNetPeer peer = net.GetPeer(sender);
            return peer != null ? peer.m_playerName : string.Empty;
        }

        private static bool IsAdmin(ZNet net, ZNetPeer peer)
        {
            // Admins are matched by socket host name; a peer without a socket or host name is
            // never an admin.
            string hostName = peer.m_socket != null ? peer.m_socket.GetHostName() : string.Empty;
            if (hostName.Length == 0)
            {
                return false;
            }

            try
            {
                if (ListContainsIdMethod != null && AdminListField != null)
                {
                    object list = AdminListField.GetValue(net);
                    if (list != null)
                    {
                        return (bool)ListContainsIdMethod.Invoke(net, new object[] { list, hostName });
                    }
                }
            }
            catch
            {
            }

            // Reached when a reflected member is missing, the list is null or the call threw: an
            // exact match on the host name.
            List<string> admins = net.GetAdminList();
            return admins != null && admins.Contains(hostName);
        }

        /// <summary>Server only: refuses the request unless its origin may
        /// change the Cyronor.</summary>
        internal static bool Check(long sender, ZDO gate)
        {
            // Refusals are logged with their reason and reported to the sender only as the generic
            // no-access message.
            string reason = DenyReason(sender, gate.GetPosition());
            if (reason == null)
            {
                return true;
            }

            SolvaliaPlugin.LogInfo("Cyronor " + gate.m_uid + ": change from peer " + sender + " refused (" + reason + ").");
            Tell(sender, "$piece_noaccess");
            return false;
        }

        // Wards come up while areas load; rescanned rather than watched.
        private static readonly CyronorZdoCollector Wards = new CyronorZdoCollector(null, WardPrefab);
        /// <summary>
        /// Ward snapshot read by DenyReason; replaced as a whole after each finished scan.
        /// </summary>
        private static readonly List<ZDO> KnownWards = new List<ZDO>();
        /// <summary>
        /// Ward radius per prefab hash, kept across sessions.
        /// </summary>
        private static readonly Dictionary<int, float> WardRadii = new Dictionary<int, float>();
    }
}
