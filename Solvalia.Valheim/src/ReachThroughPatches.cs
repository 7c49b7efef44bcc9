using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// The look of a reached-through point: the same transform, but
    /// running backwards. Positions carry the portal turn; vectors
    /// only turn and never slide, so a hit normal stays unit-length.
    /// </summary>
    internal readonly struct PortalReachMap
    {
        public static readonly PortalReachMap Direct;

        public PortalReachMap(Matrix4x4 toWorld, Quaternion turn)
        {
            ToWorld = toWorld;
            ToApparent = toWorld.inverse;
            Turn = turn;
            Beyond = true;
        }

        public bool Beyond { get; }
        public Matrix4x4 ToWorld { get; }
        public Matrix4x4 ToApparent { get; }
        public Quaternion Turn { get; }

        public Vector3 WorldPoint(Vector3 apparent) =>
            Beyond ? ToWorld.MultiplyPoint3x4(apparent) : apparent;

        public Vector3 ApparentPoint(Vector3 world) =>
            Beyond ? ToApparent.MultiplyPoint3x4(world) : world;

        public Vector3 WorldDirection(Vector3 apparent) =>
            Beyond ? Turn * apparent : apparent;
    }

    /// <summary>
    /// Physics queries that continue through portals: a ray that meets an
    /// open portal's opening carries on out of its pair, with its direction
    /// turned, for up to a few crossings. Its hits are reported where they
    /// appear from the side the query started on.
    /// </summary>
    internal static class PortalPhysicsQuery
    {
        private const int MaxCrossings = 3;

        /// <summary>
        /// Where a fresh ray starts so it does not instantly re-cross the
        /// portal it just left: a couple of centimetres along the direction of travel.
        /// </summary>
        private const float PlaneEpsilon = 0.02f;

        /// <summary>How deep into the opening a solid still counts as the portal's own surface.</summary>
        private const float OpeningDepth = 0.6f;

        /// <summary>
        /// How far inside the rim an opening hit is accepted, so a ray along the wall reads the
        /// wall and not the ring of solid around the hole.
        /// </summary>
        private const float RimMargin = 0.05f;

        /// <summary>The furthest a query that may bend through portals is followed.</summary>
        private const float MaxQueryDistance = 1000f;

        /// <summary>How close a portal has to be for a distance to be measured through it.</summary>
        private const float ReachDistancePortalRadius = 12f;

        /// <summary>How far on the wrong side of a portal an overlapped collider may reach and still count.</summary>
        private const float OverlapSlack = 0.1f;

        internal static bool Enabled =>
            Available && PortalManagerConfig.ReachThroughPortals != null && PortalManagerConfig.ReachThroughPortals.Value;

        /// <summary>
        /// Whether Solvalia owns spacetime this frame. Without it -- before Awake, or after a
        /// deactivation disposed its manager -- every query here is the bare physics call.
        /// </summary>
        private static bool Available => SolvaliaPlugin.IsEnabled && SolvaliaPlugin.Manager != null;

        private static bool Allowed(bool forPlayers) => forPlayers ? Enabled : Available;

        internal static int CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, RaycastHit[] results, bool fromCamera,
            bool forPlayers = true)
        {
            CyronorManager manager = SolvaliaPlugin.Manager;
            float length = direction.magnitude;
            if (!Allowed(forPlayers) || manager == null || length < 1e-6f || maxDistance <= 0f)
            {
                return Vanilla(origin, direction, radius, maxDistance, layerMask, triggers, results);
            }

            direction /= length;
            maxDistance = Mathf.Min(maxDistance, MaxQueryDistance);

            Matrix4x4 map = Matrix4x4.identity;
            Quaternion turn = Quaternion.identity;
            bool turning = false;

            // Only the camera is asked over and over for one continuing ray -- interaction, the
            // crosshair, the wear-and-tear hover -- so only there is a recorded continuation
            // trusted in open space. Every other caller may stand between two portals, or in no
            // portal's opening at all, and gets a fresh walk.
            if (fromCamera && TryGetCameraHandoff(manager, origin, out PortalHandoff handoff))
            {
                map = handoff.PointMap.inverse;
                turn = Quaternion.Inverse(handoff.Rotation);
                turning = true;
            }

            if (!turning && !manager.HasReachablePortalNear(origin, maxDistance + radius))
            {
                return Vanilla(origin, direction, radius, maxDistance, layerMask, triggers, results);
            }

            int count = 0;
            float covered = 0f;
            float remaining = maxDistance;
            Core.Portal last = null;

            // each segment runs up to the next portal crossing, or to the end of the ray; its hits
            // are carried back to the side the query started on
            for (int crossing = 0; ; crossing++)
            {
                Physics.PortalCrossing cross = default;
                var further = crossing < MaxCrossings &&
                    manager.TryFindReachCrossing(origin, origin + direction * remaining, last, out cross);

                float distance = further ? cross.Fraction * remaining : remaining;
                int segment = Vanilla(origin, direction, radius, distance, layerMask, triggers, SegmentHits);

                PortalReachMap mapping = turning
                    ? new PortalReachMap(map.inverse, Quaternion.Inverse(turn))
                    : PortalReachMap.Direct;

                for (int i = 0; i < segment && count < results.Length; i++)
                {
                    RaycastHit raw = SegmentHits[i];
                    Collider collider = raw.collider;
                    if (collider == null)
                    {
                        continue;
                    }

                    // a cast that starts inside a collider reports it at distance 0 with a zero point
                    var startOverlap = raw.distance <= 0f && raw.point == default;

                    // the opening the ray is about to cross is nothing to it
                    if (further && IsOpeningCollider(collider, cross.Portal, raw.point, startOverlap))
                    {
                        continue;
                    }

                    // nor is the opening it has just come out of
                    if (last != null && IsOpeningCollider(collider, last, raw.point, startOverlap))
                    {
                        continue;
                    }

                    if (turning)
                    {
                        raw.point = map.MultiplyPoint3x4(startOverlap ? origin : raw.point);
                        raw.normal = turn * raw.normal;
                        Remember(collider, mapping);
                    }
                    else if (beyondFrame == Time.frameCount)
                    {
                        Beyond.Remove(collider.GetInstanceID());
                    }

                    raw.distance += covered;
                    results[count++] = raw;
                }

                if (!further)
                {
                    break;
                }

                var pair = cross.Portal.GetTransformToPair();
                Matrix4x4 handoffMap = ValheimPortalMath.ToMatrix(pair);
                Quaternion handoffTurn = ValheimPortalMath.ToUnity(pair.Rotation);

                direction = (handoffTurn * direction).normalized;
                origin = handoffMap.MultiplyPoint3x4(ValheimPortalMath.ToUnity(cross.Hit.Point)) + direction * PlaneEpsilon;
                map *= handoffMap.inverse;
                turn *= Quaternion.Inverse(handoffTurn);
                covered += distance + PlaneEpsilon;
                remaining -= distance + PlaneEpsilon;
                last = cross.Portal.Pair;
                turning = true;
                if (remaining <= 0f)
                {
                    break;
                }
            }

            return count;
        }

        private static readonly RaycastHit[] SegmentHits = new RaycastHit[128];
        private static readonly RaycastHit[] SingleHits = new RaycastHit[128];
        private static readonly Collider[] OverlapHits = new Collider[128];
        private static readonly Dictionary<int, PortalReachMap> Beyond = new();
        private static int beyondFrame = -1;

        internal static bool Cast(
            Vector3 origin, Vector3 direction, float radius,
            out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers,
            bool fromCamera, out PortalReachMap map, bool forPlayers = true)
        {
            map = PortalReachMap.Direct;

            // asked before any ray is cast: a query out in open air -- the common case, checked a
            // great many times a frame -- costs no more than the bare call. The ray being cast can
            // be shorter than what it is checked against, and never longer.
            if (!MightBend(origin, maxDistance + radius, fromCamera, forPlayers))
            {
                hit = default;
                return radius > 0f
                    ? UnityEngine.Physics.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask, triggers)
                    : UnityEngine.Physics.Raycast(origin, direction, out hit, maxDistance, layerMask, triggers);
            }

            var count = CastAll(origin, direction, radius, maxDistance, layerMask, triggers,
                SingleHits, fromCamera, forPlayers);

            int best = -1;
            for (int i = 0; i < count; i++)
            {
                if (best < 0 || SingleHits[i].distance < SingleHits[best].distance)
                {
                    best = i;
                }
            }

            if (best < 0)
            {
                hit = default;
                return false;
            }

            hit = SingleHits[best];
            TryGetMap(hit.collider, out map);
            return true;
        }

        // Overlaps the sphere where it is and, where a portal stands within it, its copy beyond
        // that portal; colliders found beyond are remembered with the map that reached them.
        internal static int OverlapSphere(Vector3 center, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction triggers, Vector3 reference)
        {
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(center, radius, results, layerMask, triggers);
            // found where it is, so no map from an earlier query applies to it
            for (int i = 0; i < count; i++) if (results[i] != null) ForgetBeyond(results[i]);
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (!Enabled || manager == null || !manager.HasReachablePortalNear(center, radius))
            {
                return count;
            }

            if (manager.TryFindReachCrossing(reference, center, null, out Physics.PortalCrossing cross))
            {
                // The reference reaches the centre through a portal: keep only what lies on the
                // reference's side of it, then add what the sphere meets beyond it.
                var portal = cross.Portal;
                int referenceSide = Math.Sign(portal.Pose.ToLocalPoint(
                    ValheimPortalMath.ToCore(reference)).Z);

                int kept = 0;
                for (int i = 0; i < count; i++)
                {
                    Collider collider = results[i];
                    if (collider == null || IsGateCollider(collider, portal) || SideOf(portal, ClosestPoint(collider, center)) * referenceSide < -OverlapSlack)
                    {
                        continue;
                    }

                    results[kept++] = collider;
                }

                return kept + OverlapBeyond(manager, portal, center, radius, layerMask, triggers,
                    referenceSide, results, kept, false);
            }

            foreach (var portal in manager.LivePortals)
            {
                var local = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(center));
                if (Math.Abs(local.Z) >= radius || local.Z == 0f)
                {
                    continue;
                }

                var opening = portal.Aperture.RadiusAtAngle((float)Math.Atan2(local.Y, local.X));
                if (local.X * local.X + local.Y * local.Y > opening * opening ||
                    !manager.IsDestinationReady(portal))
                {
                    continue;
                }

                count += OverlapBeyond(manager, portal, center, radius, layerMask, triggers,
                    Math.Sign(local.Z), results, count, true);
            }

            return count;
        }

        private static int OverlapBeyond(CyronorManager manager, Core.Portal portal,
            Vector3 center, float radius, int layerMask, QueryTriggerInteraction triggers,
            int side, Collider[] results, int start, bool lateralLimit)
        {
            var pair = portal.Pair;
            if (pair == null)
            {
                return 0;
            }

            var transform = portal.GetTransformToPair();
            var map = new PortalReachMap(ValheimPortalMath.ToMatrix(transform),
                ValheimPortalMath.ToUnity(transform.Rotation));

            var point = map.WorldPoint(center);
            int hits = UnityEngine.Physics.OverlapSphereNonAlloc(point, radius, OverlapHits, layerMask, triggers);
            int count = 0;

            for (int i = 0; i < hits && start + count < results.Length; i++)
            {
                Collider collider = OverlapHits[i];
                if (collider == null || IsGateCollider(collider, pair) ||
                    Array.IndexOf(results, collider, 0, start + count) >= 0)
                {
                    continue;
                }

                var closest = ClosestPoint(collider, point);
                if (SideOf(pair, closest) * side < -OverlapSlack)
                {
                    continue;
                }

                if (lateralLimit)
                {
                    var local = pair.Pose.ToLocalPoint(ValheimPortalMath.ToCore(closest));
                    var opening = pair.Aperture.RadiusAtAngle((float)Math.Atan2(local.Y, local.X)) + OverlapSlack;
                    if (local.X * local.X + local.Y * local.Y > opening * opening)
                    {
                        continue;
                    }
                }

                results[start + count++] = collider;
                Remember(collider, map);
            }

            return count;
        }

        private static float SideOf(Core.Portal portal, Vector3 point) =>
            portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(point)).Z;

        internal static Vector3 ClosestPoint(Collider collider, Vector3 point)
        {
            // ClosestPoint only answers for convex mesh colliders; a concave one falls back to its bounds
            return collider is MeshCollider { convex: false }
                ? collider.ClosestPointOnBounds(point)
                : collider.ClosestPoint(point);
        }

        private static bool IsGateCollider(Collider collider, Core.Portal portal)
        {
            var gate = collider.GetComponentInParent<Cyronor>();
            return gate != null && string.Equals(gate.Id, portal.Id, StringComparison.Ordinal);
        }

        private static void ForgetBeyond(Collider collider)
        {
            if (beyondFrame == Time.frameCount)
            {
                Beyond.Remove(collider.GetInstanceID());
            }
        }

        /// <summary>
        /// Which map a result was reached through, keyed by collider. Only answers in the frame
        /// the query ran in; any other collider, or a later frame, gets the direct map.
        /// </summary>
        internal static bool TryGetMap(Collider collider, out PortalReachMap map)
        {
            map = PortalReachMap.Direct;
            return collider != null && beyondFrame == Time.frameCount &&
                Beyond.TryGetValue(collider.GetInstanceID(), out map);
        }

        /// <summary>
        /// Whether a query could possibly read beyond a portal: reaching through must be allowed,
        /// and either the camera is continuing a ray it handed through a portal, or a reachable
        /// portal stands within reach of the origin.
        /// </summary>
        internal static bool MightBend(Vector3 origin, float reach, bool fromCamera, bool forPlayers = true)
        {
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (!Allowed(forPlayers) || manager == null)
            {
                return false;
            }

            if (fromCamera && TryGetCameraHandoff(manager, origin, out _))
            {
                return true;
            }

            return manager.HasReachablePortalNear(origin, Mathf.Min(reach, MaxQueryDistance));
        }

        internal static float ReachDistance(Vector3 from, Vector3 to)
        {
            var direct = Vector3.Distance(from, to);
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (!Enabled || manager == null)
            {
                return direct;
            }

            foreach (var portal in manager.LivePortals)
            {
                if ((ValheimPortalMath.ToUnity(portal.Pose.Position) - from).sqrMagnitude > ReachDistancePortalRadius * ReachDistancePortalRadius ||
                    !manager.IsDestinationReady(portal))
                {
                    continue;
                }

                var beyond = ValheimPortalMath.TransformPoint(portal.GetTransformToPair(), from);
                direct = Mathf.Min(direct, Vector3.Distance(beyond, to));
            }

            return direct;
        }

        private static bool TryGetCameraHandoff(CyronorManager manager, Vector3 origin,
            out PortalHandoff handoff)
        {
            handoff = manager.CameraHandoff;
            var camera = GameCamera.instance;
            return handoff.Active && camera != null &&
                (camera.transform.position - origin).sqrMagnitude < 0.0001f;
        }

        private static int Vanilla(Vector3 origin, Vector3 direction, float radius, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, RaycastHit[] results)
        {
            return radius > 0f
                ? UnityEngine.Physics.SphereCastNonAlloc(origin, radius, direction, results, maxDistance,
                    layerMask, triggers)
                : UnityEngine.Physics.RaycastNonAlloc(origin, direction, results, maxDistance,
                    layerMask, triggers);
        }

        private static void Remember(Collider collider, PortalReachMap map)
        {
            if (beyondFrame != Time.frameCount)
            {
                Beyond.Clear();
                beyondFrame = Time.frameCount;
            }

            Beyond[collider.GetInstanceID()] = map;
        }

        // Whether a hit belongs to the given portal's own opening: a collider of its gate, met
        // either at the very start of the cast or close to the surface and inside the rim.
        private static bool IsOpeningCollider(Collider collider, Core.Portal portal, Vector3 point, bool startOverlap)
        {
            var gate = collider.GetComponentInParent<Cyronor>();
            if (gate == null || !string.Equals(gate.Id, portal.Id, StringComparison.Ordinal))
            {
                return false;
            }

            if (startOverlap)
            {
                return true;
            }

            var local = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(point));
            if (Math.Abs(local.Z) > OpeningDepth)
            {
                return false;
            }

            var radius = portal.Aperture.RadiusAtAngle((float)Math.Atan2(local.Y, local.X)) - RimMargin;
            return local.X * local.X + local.Y * local.Y < radius * radius;
        }
    }

    /// <summary>
    /// Swaps calls in a patched method's code for their reach-through
    /// counterparts, and warns about every swap that found nothing to replace.
    /// </summary>
    internal static class ReachTranspiler
    {
        internal static IEnumerable<CodeInstruction> Replace(
            IEnumerable<CodeInstruction> instructions, string patch,
            params (MethodInfo original, MethodInfo replacement)[] swaps)
        {
            var code = new List<CodeInstruction>(instructions);
            var swapped = new int[swaps.Length];

            foreach (var instruction in code)
            {
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                {
                    continue;
                }

                if (instruction.operand is not MethodInfo method)
                {
                    continue;
                }

                for (int i = 0; i < swaps.Length; i++)
                {
                    if (swaps[i].original == null || method != swaps[i].original)
                    {
                        continue;
                    }

                    instruction.opcode = OpCodes.Call;
                    instruction.operand = swaps[i].replacement;
                    swapped[i]++;
                    break;
                }
            }

            for (int i = 0; i < swaps.Length; i++)
            {
                if (swapped[i] <= 0)
                {
                    SolvaliaPlugin.LogWarning(patch + ": " + (swaps[i].original?.Name ?? swaps[i].replacement.Name) +
                        " not found; reaching through Solvalia is off there.");
                }
            }

            return code;
        }

        internal static MethodInfo Method(string name) =>
            AccessTools.Method(typeof(ReachCalls), name);

        internal static readonly MethodInfo Raycast =
            AccessTools.Method(typeof(UnityEngine.Physics), "Raycast",
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });

        internal static readonly MethodInfo RaycastNonAlloc =
            AccessTools.Method(typeof(UnityEngine.Physics), "RaycastNonAlloc",
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int) });

        internal static readonly MethodInfo RaycastNonAllocTriggers =
            AccessTools.Method(typeof(UnityEngine.Physics), "RaycastNonAlloc",
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });

        internal static readonly MethodInfo SphereCastNonAllocTriggers =
            AccessTools.Method(typeof(UnityEngine.Physics), "SphereCastNonAlloc",
                new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
    }

    internal static class ReachCalls
    {
        private static Vector3 LastApparent;
        private static PortalReachMap LastMap;
        private static bool MeleeOriginSet;
        private static Vector3 MeleeOrigin;
        private static Vector3 AreaReference;
        private static bool AreaOriginSet;
        private static Vector3 AreaOrigin;

        internal static bool CameraRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit,
            float maxDistance, int layerMask)
        {
            bool found = PortalPhysicsQuery.Cast(origin, direction, 0f, out hit, maxDistance,
                layerMask, QueryTriggerInteraction.UseGlobal, true, out var map);
            LastApparent = hit.point;
            LastMap = found ? map : PortalReachMap.Direct;
            return found;
        }

        internal static int CameraRaycastNonAlloc(Vector3 origin, Vector3 direction,
            RaycastHit[] results, float maxDistance, int layerMask) =>
            PortalPhysicsQuery.CastAll(origin, direction, 0f, maxDistance, layerMask,
                QueryTriggerInteraction.UseGlobal, results, true);

        internal static Piece FindClosestModifierPieceInRange(Vector3 point, float range)
        {
            var worldPoint = point == LastApparent ? LastMap.WorldPoint(point) : point;
            return TerrainModifier.FindClosestModifierPieceInRange(worldPoint, range);
        }

        internal static void BeginMelee() => MeleeOriginSet = false;

        internal static int MeleeSphereCast(Vector3 origin, float radius, Vector3 direction,
            RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            NoteMeleeOrigin(origin);
            return PortalPhysicsQuery.CastAll(origin, direction, radius, maxDistance,
                layerMask, triggers, results, false);
        }

        internal static int MeleeRaycast(Vector3 origin, Vector3 direction,
            RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            NoteMeleeOrigin(origin);
            return PortalPhysicsQuery.CastAll(origin, direction, 0f, maxDistance,
                layerMask, triggers, results, false);
        }

        /// <summary>
        /// Moves a hit point found beyond a portal to where its collider
        /// really is before the attack records it.
        /// </summary>
        internal static void AddHitPoint(Attack attack, List<Attack.HitPoint> list, GameObject go,
            Collider collider, Vector3 point, float distance, bool multiCollider)
        {
            if (PortalPhysicsQuery.TryGetMap(collider, out var map))
            {
                point = map.WorldPoint(point);
            }

            AddHitPointCall(attack, list, go, collider, point, distance, multiCollider);
        }

        internal static void SetHitCollider(HitData hit, Collider collider)
        {
            hit.m_hitCollider = collider;
            if (!MeleeOriginSet || !PortalPhysicsQuery.TryGetMap(collider, out var map))
            {
                return;
            }

            // A melee hit's direction runs from the swing's origin to
            // the hit. Beyond a portal that is measured in apparent
            // space, then turned into the space of the hit itself.
            var apparent = map.ApparentPoint(hit.m_point) - MeleeOrigin;
            if (apparent.sqrMagnitude > 1e-6f)
            {
                hit.m_dir = map.WorldDirection(apparent.normalized);
            }
        }

        internal static bool CanReplaceAddHitPoint =>
            AddHitPointCall != null;

        internal static int HarvestOverlap(Vector3 center, float radius,
            Collider[] results, int layerMask) =>
            PortalPhysicsQuery.OverlapSphere(center, radius, results, layerMask,
                QueryTriggerInteraction.UseGlobal,
                MeleeOriginSet ? MeleeOrigin : center);

        internal static void BeginArea(Vector3 reference)
        {
            AreaReference = reference;
            AreaOriginSet = false;
        }

        internal static int AreaOverlap(Vector3 center, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction triggers)
        {
            if (!AreaOriginSet)
            {
                AreaOrigin = center;
                AreaOriginSet = true;
            }

            return PortalPhysicsQuery.OverlapSphere(center, radius, results, layerMask,
                triggers, AreaReference);
        }

        internal static Vector3 AreaClosestPoint(Collider collider, Vector3 point) =>
            collider.ClosestPoint(
                PortalPhysicsQuery.TryGetMap(collider, out var map) ? map.WorldPoint(point) : point);

        internal static Vector3 AreaClosestPointOnBounds(Collider collider, Vector3 point) =>
            collider.ClosestPointOnBounds(
                PortalPhysicsQuery.TryGetMap(collider, out var map) ? map.WorldPoint(point) : point);

        internal static void SetAreaHitCollider(HitData hit, Collider collider)
        {
            hit.m_hitCollider = collider;
            if (!AreaOriginSet || !PortalPhysicsQuery.TryGetMap(collider, out var map))
            {
                return;
            }

            // an area hit's direction runs flat from the area's origin to the hit. Beyond a portal
            // that is measured in apparent space, then turned into the space of the hit itself.
            var apparent = map.ApparentPoint(hit.m_point) - AreaOrigin;
            apparent.y = 0f;
            if (apparent.sqrMagnitude > 1e-6f)
            {
                hit.m_dir = map.WorldDirection(apparent.normalized);
            }
        }

        private static void NoteMeleeOrigin(Vector3 origin)
        {
            if (MeleeOriginSet)
            {
                return;
            }

            MeleeOrigin = origin;
            MeleeOriginSet = true;
        }

        private static Action<Attack, List<Attack.HitPoint>, GameObject, Collider, Vector3, float, bool> CreateAddHitPoint()
        {
            try
            {
                var method = AccessTools.Method(typeof(Attack), "AddHitPoint");
                return method == null
                    ? null
                    : AccessTools.MethodDelegate<Action<Attack, List<Attack.HitPoint>, GameObject, Collider, Vector3, float, bool>>(method);
            }
            catch
            {
                return null;
            }
        }

        private static readonly Action<Attack, List<Attack.HitPoint>, GameObject, Collider, Vector3, float, bool> AddHitPointCall =
            CreateAddHitPoint();
    }

    /// <summary>
    /// The map the placement ray travelled through, valid for the
    /// frame it was set in. Otherwise the mapping is direct and
    /// every placement happens as it did before the mod.
    /// </summary>
    internal static class ReachPlacement
    {
        private static PortalReachMap map;
        private static int frame = -1;

        internal static void Set(PortalReachMap value)
        {
            map = value;
            frame = Time.frameCount;
        }

        internal static void Clear() => map = PortalReachMap.Direct;

        private static bool IsBeyond => map.Beyond && frame == Time.frameCount;

        internal static Quaternion MapRotation(Quaternion rotation) =>
            (IsBeyond ? ValheimPortalMath.YawOnly(map.Turn) * rotation : rotation) *
            CyronorPlacementTilt.Rotation;

        internal static float GetGroundHeight(ZoneSystem zoneSystem, Vector3 position)
        {
            var groundHeight = zoneSystem.GetGroundHeight(position);
            if (!IsBeyond)
            {
                return groundHeight;
            }

            position.y = groundHeight;
            return map.WorldPoint(position).y;
        }
    }

    /// <summary>
    /// The hover is the player's own. Where a portal stands in the
    /// way, the ray reads the far side, exactly as interaction does.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    internal static class PlayerFindHoverObjectPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            ReachTranspiler.Replace(instructions, "Player.FindHoverObject",
                (ReachTranspiler.RaycastNonAlloc, ReachTranspiler.Method(nameof(ReachCalls.CameraRaycastNonAlloc))));
    }

    /// <summary>
    /// The piece removal, copy and wear-and-tear hover rays, and the
    /// terrain-modifier search that measures from the player's aim point.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerPieceRayPatches
    {
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "RemovePiece", "CopyPiece", "UpdateWearNTearHover" })
            {
                var method = AccessTools.Method(typeof(Player), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var modifier = AccessTools.Method(typeof(TerrainModifier), nameof(TerrainModifier.FindClosestModifierPieceInRange));
            return ReachTranspiler.Replace(instructions, "Player." + original.Name,
                original.Name == "UpdateWearNTearHover"
                    ? new[] { (ReachTranspiler.Raycast, ReachTranspiler.Method(nameof(ReachCalls.CameraRaycast))) }
                    : new[]
                    {
                        (ReachTranspiler.Raycast, ReachTranspiler.Method(nameof(ReachCalls.CameraRaycast))),
                        (modifier, ReachTranspiler.Method(nameof(ReachCalls.FindClosestModifierPieceInRange))),
                    });
        }
    }
}
