/*
 * Once a client has a local player, it sends its mod version to the server over a routed RPC. The
 * server logs any mismatch and answers with its own version, and the client logs a mismatch in
 * that answer. Tick must run regularly: it registers both handlers on each new ZRoutedRpc and
 * resets the ask state for that connection.
 */
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Asks the server whether it runs the same Solvalia as this client,
    /// once per connection, and logs a warning on either side when the
    /// versions differ.
    /// </summary>
    internal static class SolvaliaServerCheck
    {
        private const string RpcHello = "SeamlessPortal_Hello";
        private const string RpcHelloAck = "SeamlessPortal_HelloAck";
        /// <summary>
        /// Compared as exact strings on both sides.
        /// </summary>
        private const string ModVersion = "1.3.0";
        private const float AnswerSeconds = 15f;

        private static ZRoutedRpc _registered;
        /// <summary>
        /// Below zero means this connection has not asked yet.
        /// </summary>
        private static float _askedAt = -1f;
        private static bool _answered;

        /// <summary>
        /// Example: asked at t=100, this stays true until t=115; after that only an answer keeps it
        /// true. The server itself, and a client that has not asked yet, count as having it.
        /// </summary>
        internal static bool ServerHasMod
            => ZNet.instance == null || ZNet.instance.IsServer() || _answered || _askedAt < 0f
                || Time.unscaledTime - _askedAt < AnswerSeconds;

        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // A new ZRoutedRpc means a new connection, so the question is asked again.
            if (rpc != _registered)
            {
                _registered = rpc;
                _askedAt = -1f;
                _answered = false;
                rpc.Register<string>(RpcHello, RPC_Hello);
                rpc.Register<string>(RpcHelloAck, RPC_HelloAck);
            }

            // The question goes out only from a client, and only once a local player exists.
            if (_askedAt >= 0f || ZNet.instance == null || ZNet.instance.IsServer() || Player.m_localPlayer == null)
            {
                return;
            }

            _askedAt = Time.unscaledTime;
            rpc.InvokeRoutedRPC(RpcHello, ModVersion);
        }

        private static void RPC_Hello(long sender, string version)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (version != ModVersion)
            {
                SolvaliaPlugin.LogWarning("Peer " + sender + " runs Solvalia " + version + "; this server runs " + ModVersion + ".");
            }

            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcHelloAck, ModVersion);
        }

        private static void RPC_HelloAck(long sender, string version)
        {
            // Any answer counts, even one with a different version.
            _answered = true;
            if (version != ModVersion)
            {
                SolvaliaPlugin.LogWarning("The server runs Solvalia " + version + "; this client runs " + ModVersion + ".");
            }
        }
    }
}
