/*
 * Decides whether a creature may use a gate and keeps its AI consistent after it crosses.
 * RejectReason runs ordered checks: settings, creature type, direction, exclusion list, measured
 * size and exit readiness. It returns the first failing reason or null. After a crossing,
 * OnTraversed sets a cooldown on the exit gate, remaps the AI's remembered positions through the
 * portal transform, clears its path and hands back to CyronorCreatureNavigation. RefreshCooldown
 * later lifts the cooldown once the creature has left the exit area.
 */
using System.Collections.Generic;
using HarmonyLib;
using Solvalia.Core;
using UnityEngine;
using Vector3N = Solvalia.Mathematics.Vector3;

namespace Solvalia.Valheim
{
    // A character's capsule at the portal, judged against the portal's aperture.
    // Creatures larger than the configured size, bosses, players, riders on
    // tames and non-portal worlds are all refused.
    internal static class CyronorCreatureTraversal
    {
        /// <summary>
        /// Clearance used in the aperture capsule test, and the height added above ground in
        /// AboveGround.
        /// </summary>
        private const float FitMargin = 0.05F;
        // How close to the plane counts as "at the exit" for the cooldown.
        private const float ExitClearDepth = 1F;
        /// <summary>
        /// Extra radius, beyond half the larger aperture side, that still counts as being at the
        /// exit.
        /// </summary>
        private const float ExitClearRim = 0.5F;

        /// <summary>
        /// Callers treat null as allowed. Flag tests run before size measurement and the
        /// destination-loading check, and the first match wins.
        /// </summary>
        internal static string RejectReason(
            CyronorManager manager, Character character, Portal portal)
        {
            if (!PortalManagerConfig.IsCreatureTraversalEnabled)
                return "creature traversal disabled";
            if (character == null) return "missing";
            if (character.IsPlayer())
                return "players cross on their own path";
            if (character.IsDead()) return "dead";
            if (character.IsBoss()) return "bosses never cross";
            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null && tameable.HaveRider())
                return "has a rider";

            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoPortals))
                return "the world has no portals";
            if (!portal.IsTraversable) return "gate not connected";

            if (CyronorDirection.Blocks(
                    portal, CyronorDirection.KindOf(character)))
                return "one-way gate, closed this way";

            if (PortalManagerConfig.IsCreatureExcluded(Name(character)))
                return "excluded in ExcludedCreatures";

            if (!TryGetSize(character, out float radius, out float height))
                return "unknown size";
            if (!Fits(portal, radius, height))
                return
                    $"exceeds portal size " +
                    $"({radius * 2F:0.00} x {height:0.00} m)";
            if (!manager.IsDestinationReady(portal))
                return "exit still loading";
            return null;
        }

        /// <summary>
        /// The configured limits and the aperture's own capsule test must all pass, and width is
        /// the capsule diameter. Example: a radius of 0.6 needs a MaxCreatureWidth of at least 1.2.
        /// </summary>
        private static bool Fits(Portal portal, float radius, float height) =>
            radius * 2F <= PortalManagerConfig.MaxCreatureWidth.Value &&
            height <= PortalManagerConfig.MaxCreatureHeight.Value &&
            portal.Aperture.FitsUprightCapsule(radius, height, FitMargin);

        // The collider's scaled capsule.  An upright capsule keeps its height;
        // any other orientation counts as a sphere of its largest radius.
        internal static bool TryGetSize(
            Character character, out float radius, out float height)
        {
            radius = height = 0F;
            // Falls back to a CapsuleCollider on the character itself.
            CapsuleCollider collider = character.GetCollider();
            if (collider == null)
                collider = character.GetComponent<CapsuleCollider>();
            if (collider == null) return false;

            Vector3 scale = collider.transform.lossyScale;
            // Direction 1 is the Y axis in Unity's CapsuleCollider. Example: radius 0.5, height
            // 1.6 and scale (2,1,1) give radius 1 and height max(1.6, 2) = 2.
            if (collider.direction == 1)
            {
                radius = collider.radius *
                         Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                height = Mathf.Max(collider.height * Mathf.Abs(scale.y), radius * 2F);
            }
            else
            {
                radius = collider.radius * Mathf.Max(
                    Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                height = radius * 2F;
            }
            // A zero scaled radius is reported as unknown size.
            return radius > 0F;
        }

        /// <summary>
        /// Private AI fields rewritten by OnTraversed. Each one is skipped when its accessor is
        /// null.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPointRef =
            CyronorManager.TryRef<BaseAI, Vector3>("m_spawnPoint");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> RandomMoveTargetRef =
            CyronorManager.TryRef<BaseAI, Vector3>("m_randomMoveTarget");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> LastPositionRef =
            CyronorManager.TryRef<BaseAI, Vector3>("m_lastPosition");
        private static readonly AccessTools.FieldRef<BaseAI, float> LastFindPathTimeRef =
            CyronorManager.TryRef<BaseAI, float>("m_lastFindPathTime");
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> PathRef =
            CyronorManager.TryRef<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTargetPosRef =
            CyronorManager.TryRef<MonsterAI, Vector3>("m_lastKnownTargetPos");

        // --- Bookkeeping -------------------------------------------------------

        internal static bool IsCoolingDown(
            CyronorTraveller traveller, Portal portal)
        {
            // True only for the gate named by the cooldown.
            return traveller.CooldownPortalId != null &&
                   traveller.CooldownPortalId == portal.Id;
        }

        internal static bool IsCoolingDown(Character character)
        {
            // Any cooldown, on any gate, keeps TrySelect from choosing a new route.
            CyronorTraveller traveller = CyronorTraveller.Find(character);
            return traveller != null && traveller.CooldownPortalId != null;
        }

        // Drops the cooldown once the character has walked away from the exit,
        // so the creature can use the gate again.
        internal static void RefreshCooldown(
            CyronorManager manager, CyronorTraveller traveller, Vector3 reference)
        {
            // Nothing to do without a cooldown, or before its minimum time has elapsed.
            if (traveller.CooldownPortalId == null ||
                Time.time < traveller.CooldownUntil) return;

            if (manager.TryGetPortal(traveller.CooldownPortalId, out Portal exit))
            {
                // Puts the reference point in the exit's local frame: Z is the depth from the
                // plane, X and Y lie in it. Example: a 2 x 3 aperture gives a limit of 1.5 + 0.5 =
                // 2, so 0.5 m deep and 1 m off centre keeps the cooldown.
                Vector3N local = exit.Pose.ToLocalPoint(ValheimPortalMath.ToCore(reference));
                float limit = Mathf.Max(exit.Aperture.Width, exit.Aperture.Height) * 0.5F +
                              ExitClearRim;
                if (Mathf.Abs(local.Z) < ExitClearDepth &&
                    local.X * local.X + local.Y * local.Y < limit * limit) return;
            }
            // Also reached when the exit gate is no longer known.
            traveller.CooldownPortalId = null;
        }

        internal static void LogRejected(
            CyronorTraveller traveller, Portal portal, string reason)
        {
            // Logs only when the rejecting gate differs from the last one.
            if (traveller.RejectedPortalId == portal.Id) return;
            traveller.RejectedPortalId = portal.Id;
            SolvaliaPlugin.LogDebug(
                $"[Cyronor] {Name(traveller.Character)} rejected at {portal.Id}: {reason}.");
        }

        // A creature carried below its ground is lifted onto the terrain so it
        // lands where it walks.
        internal static Vector3 AboveGround(Vector3 position)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Lifted only when below the ground height; otherwise the position is returned
            // unchanged.
            if (zones != null && zones.GetGroundHeight(position, out float ground) &&
                position.y < ground)
                position.y = ground + FitMargin;
            return position;
        }

        internal static void OnTraversed(CyronorTraveller traveller, Portal portal,
                                         PortalTransform transform)
        {
            // The cooldown is keyed to the pair, the gate the creature emerges from.
            traveller.CooldownPortalId = portal.Pair.Id;
            traveller.CooldownUntil = Time.time +
                PortalManagerConfig.CreatureTraversalCooldown.Value;
            // Clearing this lets the next rejection log again.
            traveller.RejectedPortalId = null;

            // Remembered positions from the old place would drag the creature
            // back to it on the next decision.
            BaseAI ai = traveller.Character.GetBaseAI();
            if (ai == null) return;
            if (SpawnPointRef != null)
            {
                // Also written to the ZDO so the stored spawn point matches the remapped one.
                SpawnPointRef(ai) = ValheimPortalMath.TransformPoint(transform, SpawnPointRef(ai));
                ZDO zdo = traveller.NetworkView != null &&
                                traveller.NetworkView.IsValid()
                    ? traveller.NetworkView.GetZDO()
                    : null;
                if (zdo != null)
                    zdo.Set(ZDOVars.s_spawnPoint, SpawnPointRef(ai));
            }
            if (RandomMoveTargetRef != null)
                RandomMoveTargetRef(ai) = ValheimPortalMath.TransformPoint(
                    transform, RandomMoveTargetRef(ai));
            if (LastPositionRef != null)
                LastPositionRef(ai) = ValheimPortalMath.TransformPoint(
                    transform, LastPositionRef(ai));
            if (ai is MonsterAI monster && LastKnownTargetPosRef != null)
                LastKnownTargetPosRef(monster) = ValheimPortalMath.TransformPoint(
                    transform, LastKnownTargetPosRef(monster));

            AccessTools.FieldRef<BaseAI, List<Vector3>> pathRef = PathRef;
            // Old waypoints lie on the source side. The path is emptied and the search time
            // backdated so that a recent timestamp does not delay a new path.
            if (pathRef != null) pathRef(ai).Clear();
            if (LastFindPathTimeRef != null)
                LastFindPathTimeRef(ai) = -1000F;
            // Done last: drops the navigation route and starts its post-crossing pause.
            CyronorCreatureNavigation.OnTraversed(ai);
        }

        /// <summary>
        /// Prefab name, used for logging and the ExcludedCreatures match.
        /// </summary>
        internal static string Name(Character character) =>
            Utils.GetPrefabName(character.gameObject);
    }
}
