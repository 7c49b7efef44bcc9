/*
 * Stores, reads and changes a gate's traversal direction, and gives feedback when a player is
 * refused. The direction is an int in the gate ZDO, and Get turns missing or unknown values into
 * Both. Clients call Request, which sends a routed RPC. RPC_SetDirection acts only on the server,
 * validates the value and the sender, and writes through CyronorPairing. Blocks combines the
 * gate's link state with the traveller kinds that the one-way setting covers.
 */
using UnityEngine;

using Solvalia.Core;

namespace Solvalia.Valheim
{
    // Three switchable traversal modes per gate, stored under their own ZDO
    // key. Absent means Both, which keeps every gate built before this
    // existed passable as ever.
    internal static class CyronorDirection
    {
        /// <summary>
        /// RPC name and ZDO key; sender and receiver must use the same strings.
        /// </summary>
        private const string RpcSetDirection = "SeamlessPortal_SetDirection";
        private const string DirectionKey = "SeamlessPortal_Direction";

        /// <summary>
        /// The instance the handler was registered on. A new ZRoutedRpc instance gets registered
        /// again.
        /// </summary>
        private static ZRoutedRpc _registered;

        internal static void EnsureRegistered()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            if (instance == null || instance == _registered) return;
            _registered = instance;
            instance.Register<ZDOID, int>(RpcSetDirection, RPC_SetDirection);
        }

        /// <summary>
        /// A null ZDO or an out-of-range stored value both yield Both.
        /// </summary>
        internal static Core.PortalTraversalDirection Get(ZDO zdo)
        {
            int value = zdo != null
                ? zdo.GetInt(DirectionKey,
                             (int)Core.PortalTraversalDirection.Both)
                : (int)Core.PortalTraversalDirection.Both;
            switch (value)
            {
                case (int)Core.PortalTraversalDirection.OutboundOnly:
                    return Core.PortalTraversalDirection.OutboundOnly;
                case (int)Core.PortalTraversalDirection.InboundOnly:
                    return Core.PortalTraversalDirection.InboundOnly;
                default:
                    return Core.PortalTraversalDirection.Both;
            }
        }

        // Which kinds of traveller a one-way gate restricts; without the
        // setting it restricts every kind.
        internal static bool AppliesTo(CyronorTravellerKinds kind)
        {
            // Flag test. For example, a setting covering Players and Tames blocks those kinds but
            // not Creatures.
            return PortalManagerConfig.OneWayAppliesTo == null ||
                   (PortalManagerConfig.OneWayAppliesTo.Value & kind) != 0;
        }

        // One call decides it for every traveller the gate speaks to.
        internal static bool Blocks(Portal source, CyronorTravellerKinds kind)
        {
            // Only a linked gate that disallows traversal to its pair can block.
            return source.IsLinked && !source.AllowsTraversalToPair &&
                   AppliesTo(kind);
        }

        /// <summary>
        /// Players first. Among non-players, tamed characters are Tames and all others Creatures.
        /// </summary>
        internal static CyronorTravellerKinds KindOf(Character character)
        {
            if (character.IsPlayer())
                return CyronorTravellerKinds.Players;
            return character.IsTamed()
                ? CyronorTravellerKinds.Tames
                : CyronorTravellerKinds.Creatures;
        }

        /// <summary>
        /// Localization tokens for hover text. Both returns null, so it has no extra line.
        /// </summary>
        internal static string Describe(Core.PortalTraversalDirection direction)
        {
            switch (direction)
            {
                case Core.PortalTraversalDirection.OutboundOnly:
                    return "$cyronor_direction_hover_in";
                case Core.PortalTraversalDirection.InboundOnly:
                    return "$cyronor_direction_hover_out";
                default:
                    return null;
            }
        }

        // The client has no authority over the gate's ZDO; the lock is read
        // server side and the write reaches the owner by routing.
        internal static void Request(
            ZDOID gate, Core.PortalTraversalDirection direction)
        {
            EnsureRegistered();
            // Dropped when there is no RPC system or no gate id.
            if (ZRoutedRpc.instance == null || gate == ZDOID.None) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                RpcSetDirection, new object[] { gate, (int)direction });
        }

        private static void RPC_SetDirection(long sender, ZDOID gateId, int value)
        {
            // Ignored anywhere but the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null)
                return;
            // Only the three mode values 0–2 are accepted.
            if (value < 0 || value > 2) return;
            ZDO gate = ZDOMan.instance.GetZDO(gateId);
            if (!CyronorLink.IsGate(gate)) return;
            // An unchanged value returns before the lock and access checks, and before any write
            // or log.
            if (gate.GetInt(DirectionKey, 0) == value) return;
            if (CyronorLock.Refuse(sender, gate)) return;
            if (!CyronorAccess.Check(sender, gate)) return;

            // The setter is handed to CyronorPairing.WriteAsServer, which applies the new value.
            CyronorPairing.WriteAsServer(gate, target =>
                target.Set(DirectionKey, value));
            SolvaliaPlugin.LogInfo(
                $"Cyronor {gateId}: traversal direction {(Core.PortalTraversalDirection)value}.");
        }

        /// <summary>
        /// Last gate and unscaled time of refusal feedback, shared by all gates.
        /// </summary>
        private static string _lastFeedbackGate = string.Empty;
        private static float _lastFeedbackAt;
        private const float FeedbackSeconds = 1.2F;

        // The gate's teleport reaction and a door's locked effect, at most
        // once per gate within the feedback interval.
        internal static void OnPlayerRefused(Cyronor gate, Vector3 position)
        {
            // A null gate uses the empty key and is throttled like any other.
            string key = gate != null ? gate.Id : string.Empty;
            // Example: a second refusal at the same gate 0.5 s later is silent, while one at
            // another gate plays at once.
            if (key == _lastFeedbackGate &&
                Time.unscaledTime - _lastFeedbackAt < FeedbackSeconds) return;
            _lastFeedbackGate = key;
            _lastFeedbackAt = Time.unscaledTime;

            if (gate != null) gate.m_odinVisual?.ReactToTeleport();
            EffectList sound = RefusedEffect();
            sound?.Create(position, Quaternion.identity, null, 1F);
        }

        private static EffectList _refusedEffect;
        private static bool _effectSearched;

        private static EffectList RefusedEffect()
        {
            // Searched once, after ZNetScene exists. The result, possibly null, is then cached.
            if (_effectSearched || ZNetScene.instance == null) return _refusedEffect;
            _effectSearched = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // The first Door prefab with locked effects supplies the sound.
                Door door = prefab != null ? prefab.GetComponent<Door>() : null;
                if (door?.m_lockedEffects?.m_effectPrefabs != null &&
                    door.m_lockedEffects.m_effectPrefabs.Length > 0)
                {
                    _refusedEffect = door.m_lockedEffects;
                    break;
                }
            }
            return _refusedEffect;
        }
    }
}
