/*
 * Steers monster AI through linked gates when walking to the gate, crossing and continuing from
 * the paired exit is shorter than walking straight to the current objective. A Harmony prefix on
 * MonsterAI.UpdateAI calls BeginUpdate, which selects, continues or cancels a per-AI Route and
 * marks that AI as the one being updated. A MoveTo prefix then rewrites the destination toward the
 * entrance or, while crossing, drives the creature straight through. Routes and NextEvaluation are
 * static dictionaries keyed by the AI and pruned by Purge. Movements such as fleeing raise a
 * suppression counter that lets MoveTo run unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Solvalia.Core;
using UnityEngine;
using Vector3N = Solvalia.Mathematics.Vector3;

namespace Solvalia.Valheim
{
    // Makes NPCs see an open gate as part of their shortest route.
    //
    // The unmodified decision is ordinary:
    //
    //     distance to portal + 2 + pair to destination
    //     versus the distance directly to the current objective.
    //
    // Putting additional baked-in advantage in Valheim's own navigation costs
    // would make creatures especially eager each time their pathfinder rebuilds.
    // A switchable directional candidate instead uses the live distances above
    // and keeps Valheim's ordinary walking, swimming, steering and attacking.
    //
    // While the route is active the movement target is the point directly in
    // front of the chosen opening.
    //
    // A creature reaching the opening is then steered straight through to a
    // point on the far side.  When it reaches the exit it becomes a normal
    // Valheim creature again.
    internal static partial class CyronorCreatureNavigation
    {
        // Distance in front of the opening targeted during approach, and the
        // far-side point steered to while crossing.
        private const float ApproachDistance = 2.2F;
        private const float ThroughDistance = 2.5F;
        /// <summary>
        /// Within this horizontal distance of the entrance point, the approach switches to
        /// crossing.
        /// </summary>
        private const float HandoverRadius = 1.2F;
        // Fixed cost of passing through a gate.  It is not extra advantage
        // (2 + route < direct is still decided live); the phase-specific timers
        // below leave a route that stops paying off.
        private const float TraversalCost = 2F;
        /// <summary>
        /// Re-evaluation intervals are drawn at random between these bounds, which spreads
        /// evaluations of many creatures over different frames.
        /// </summary>
        private const float EvaluateMinSeconds = 0.75F;
        private const float EvaluateMaxSeconds = 1.25F;
        // An approach without appreciable progress for this long is given up.
        private const float ApproachStuckSeconds = 6F;
        /// <summary>
        /// The entrance distance must shrink by more than this to count as progress and reset the
        /// stuck timer.
        /// </summary>
        private const float ProgressMetres = 0.5F;
        /// <summary>
        /// A crossing still unfinished after this many seconds is cancelled with a retry delay.
        /// </summary>
        private const float TraverseTimeoutSeconds = 5F;
        /// <summary>
        /// After a failed approach or crossing the creature waits this long before selecting again;
        /// other cancellations wait only EvaluateMaxSeconds.
        /// </summary>
        private const float RetryAfterFailureSeconds = 10F;
        /// <summary>
        /// Wait that OnTraversed sets before the creature may choose another route.
        /// </summary>
        private const float PauseAfterTraversalSeconds = 2F;

        /// <summary>
        /// While within this range of the gate, or while crossing, the creature gets a
        /// CyronorTraveller attached each tick.
        /// </summary>
        private const float TravellerDistance = 12F;
        /// <summary>
        /// Also the age past which an unused schedule entry counts as stale in Purge.
        /// </summary>
        private const float PurgeIntervalSeconds = 10F;

        /// <summary>
        /// The active route for each AI. An entry exists only between selection and OnTraversed,
        /// Cancel or CancelAll.
        /// </summary>
        private static readonly Dictionary<BaseAI, Route> Routes = new();
        /// <summary>
        /// Earliest time at which each AI may run TrySelect again.
        /// </summary>
        private static readonly Dictionary<BaseAI, float> NextEvaluation = new();
        /// <summary>
        /// Scratch list that lets Purge collect keys first and remove them after enumerating the
        /// dictionary.
        /// </summary>
        private static readonly List<BaseAI> Stale = new();

        /// <summary>
        /// The AI whose UpdateAI is running with an active route. RedirectMoveTo acts only for this
        /// AI.
        /// </summary>
        private static BaseAI _updating;
        /// <summary>
        /// Nesting depth of the own-goal movement methods currently running.
        /// </summary>
        private static int _suppressed;
        private static float _nextPurge;
        /// <summary>
        /// Keeps CancelAll from logging more than once until traversal is enabled again.
        /// </summary>
        private static bool _disabledLogged;

        /// <summary>
        /// Both field accessors must resolve. Every patch's Prepare returns this value, so Harmony
        /// skips all the patches otherwise.
        /// </summary>
        internal static bool IsAvailable =>
            CharacterRef != null && NetworkViewRef != null;

        /// <summary>
        /// Runs before each MonsterAI.UpdateAI. It either continues an existing route or, at most
        /// once per randomised interval, tries to select a new one; _updating is set only when a
        /// route is active afterwards.
        /// </summary>
        internal static void BeginUpdate(MonsterAI ai)
        {
            // Reset first so state from an earlier tick cannot leak in, even when the method
            // returns early.
            _updating = null;
            _suppressed = 0;

            CyronorManager manager = SolvaliaPlugin.Manager;
            if (!PortalManagerConfig.IsCreatureTraversalEnabled || manager == null)
            {
                // Disabling traversal drops every route and schedule at once.
                if (Routes.Count > 0)
                    CancelAll("creature traversal disabled");
                return;
            }

            _disabledLogged = false;

            // A world normally has no gates.  Every creature's tick would then
            // only rediscover that, so leave the vanilla update entirely alone.
            if (manager.LivePortals.Count == 0 && Routes.Count == 0)
                return;

            ZNetView view = NetworkViewRef(ai);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                // Never overlap two local steering systems for one character
                // after a handoff or ownership transfer.
                if (Routes.Remove(ai))
                    NextEvaluation.Remove(ai);
                return;
            }

            float now = Time.time;
            if (now >= _nextPurge)
                Purge(now);

            // An active route is continued rather than reselected. If Continue cancels it,
            // _updating stays null and vanilla movement runs this tick.
            if (Routes.TryGetValue(ai, out Route route))
            {
                if (Continue(ai, route, manager, now))
                    _updating = ai;
                return;
            }

            // An AI without an entry evaluates immediately.
            if (NextEvaluation.TryGetValue(ai, out float scheduled) &&
                now < scheduled)
                return;

            // The next attempt is scheduled before trying, so a failed selection also waits
            // 0.75–1.25 s.
            NextEvaluation[ai] =
                now + UnityEngine.Random.Range(EvaluateMinSeconds, EvaluateMaxSeconds);
            if (TrySelect(ai, manager, now))
                _updating = ai;
        }

        internal static void EndUpdate()
        {
            _updating = null;
            _suppressed = 0;
        }

        internal static void Suppress()
        {
            _suppressed++;
        }

        internal static void Unsuppress()
        {
            if (_suppressed > 0)
                _suppressed--;
        }

        /// <summary>
        /// Body of the MoveTo prefix. Returning true runs Valheim's MoveTo, possibly with a
        /// rewritten point. Returning false skips MoveTo, and result becomes its return value.
        /// </summary>
        internal static bool RedirectMoveTo(
            BaseAI ai, ref Vector3 point, ref float dist, bool run, ref bool result)
        {
            // Only the AI in its patched update, with a route and outside own-goal movement, is
            // redirected.
            if (_updating != ai ||
                _suppressed > 0 ||
                !Routes.TryGetValue(ai, out Route route))
                return true;

            CyronorManager manager = SolvaliaPlugin.Manager;
            // Without the gate's floor point, MoveTo keeps its original target.
            if (manager == null ||
                !manager.TryGetFloor(route.Source.Id, out Vector3 floor))
                return true;

            Vector3 normal = Normal(route.Source);
            if (!route.Traversing)
            {
                // Approach target: 2.2 m out from the opening on the route's side. For Side -1
                // this point lies along -normal.
                point = floor + normal * (route.Side * ApproachDistance);
                // A zero arrival distance keeps MoveTo from treating the creature as arrived
                // before it reaches the entrance point.
                dist = 0F;
                return true;
            }

            // Pass the opening and a few more metres on the far side.  The
            // local crossing gate below must already recognise that point as
            // "through"; otherwise a creature can reach the pair without ever
            // being handed to it.
            Vector3 target =
                floor - normal * (route.Side * ThroughDistance) -
                ai.transform.position;
            // Only the horizontal direction is used. Example: floor at the origin, normal +Z, Side
            // 1 gives a far point of (0,0,-2.5), so the creature heads out the other face.
            target.y = 0F;
            // Already at the far point: MoveTo runs normally instead of normalising a near-zero
            // vector.
            if (target.sqrMagnitude < 0.0001F)
                return true;

            // Moves in a straight line without MoveTo's pathfinding. Returning false with result
            // false skips the original method.
            ai.MoveTowards(target.normalized, run);
            result = false;
            return false;
        }

        /// <summary>
        /// Picks the cheapest eligible gate within the search radius and records a Route for it.
        /// Example: with an advantage of 5, a direct distance of 30 m and a route cost of 20 m, 20
        /// + 5 &lt; 30, so the gate qualifies.
        /// </summary>
        private static bool TrySelect(BaseAI ai, CyronorManager manager, float now)
        {
            if (manager.LivePortals.Count == 0 ||
                !TryGetObjective(ai, out Vector3 objective))
                return false;

            Character character = CharacterRef(ai);
            if (character == null ||
                character.IsDead() ||
                character.IsFlying() ||
                character.IsTeleporting() ||
                CyronorCreatureTraversal.IsCoolingDown(character))
                return false;

            Vector3 position = character.transform.position;
            float direct = Vector3.Distance(position, objective);
            float advantage = PortalManagerConfig.PortalRouteAdvantage.Value;
            // RouteCost is at least TraversalCost. A direct distance at or below advantage + 2 can
            // therefore never lose, so the loop is skipped.
            if (direct <= advantage + TraversalCost)
                return false;

            float search = PortalManagerConfig.CreaturePortalSearchRadius.Value;
            Portal best = null;
            float bestCost = float.MaxValue;
            int bestSide = 0;
            foreach (Portal candidate in manager.LivePortals)
            {
                // Skips unlinked gates, gates without a floor point and gates beyond the search
                // radius, comparing squared distances.
                if (!candidate.IsTraversable ||
                    !manager.TryGetFloor(candidate.Id, out Vector3 floor) ||
                    (floor - position).sqrMagnitude > search * search)
                    continue;

                float cost = RouteCost(
                    candidate, floor, position, objective,
                    0, out int side);
                // Cheap cost checks run first. The sealed-side and RejectReason checks run only
                // for a candidate that would become the new best.
                if (cost + advantage >= direct || cost >= bestCost) continue;
                if (!candidate.IsSideOpen(side))
                {
                    LogOnce(character, candidate, "sealed on this side");
                    continue;
                }

                // A non-null reason refuses the gate. Each creature and gate pair is logged at
                // most once.
                string rejected = CyronorCreatureTraversal.RejectReason(
                    manager, character, candidate);
                if (rejected != null)
                {
                    LogOnce(character, candidate, rejected);
                    continue;
                }

                best = candidate;
                bestCost = cost;
                bestSide = side;
            }

            if (best == null)
                return false;

            // Destination is captured now so that Continue can cancel when the gate is relinked.
            // BestDistance starts at float.MaxValue.
            Routes[ai] = new Route
            {
                Character = character,
                Source = best,
                Destination = best.Pair,
                Side = bestSide,
                PhaseStarted = now,
                LastProgress = now,
                NextCheck = now +
                    UnityEngine.Random.Range(
                        EvaluateMinSeconds,
                        EvaluateMaxSeconds)
            };
            SolvaliaPlugin.LogDebug(
                "[Cyronor] " + CyronorCreatureTraversal.Name(character) +
                " selected gate " + best.Id + " -> " + best.Pair.Id + " " +
                $"(route {bestCost:0} m, direct {direct:0} m).");
            return true;
        }

        /// <summary>
        /// Path length through a gate: distance to the entrance on the chosen side, plus
        /// TraversalCost, plus the distance from the mapped exit point to the objective. A
        /// fixedSide of 0 derives the side from the position. Example: entrance 10 m away and exit
        /// 8 m from the objective gives 10 + 2 + 8 = 20.
        /// </summary>
        private static float RouteCost(
            Portal portal,
            Vector3 floor,
            Vector3 position,
            Vector3 objective,
            int fixedSide,
            out int side)
        {
            Vector3 normal = Normal(portal);
            // Side 1 means the creature is on the face the normal points to; a point exactly on
            // the plane also counts as 1.
            side = fixedSide != 0
                ? fixedSide
                : Vector3.Dot(position - floor, normal) >= 0F ? 1 : -1;
            Vector3 entrance = floor + normal * (side * ApproachDistance);
            Core.PortalTransform transform = portal.GetTransformToPair();
            // The far-side point is mapped through the portal transform into the pair's space, so
            // the second leg is measured from where the creature emerges.
            Vector3 exit = ValheimPortalMath.TransformPoint(
                transform,
                floor - normal * (side * ThroughDistance));
            return
                Vector3.Distance(position, entrance) +
                TraversalCost +
                Vector3.Distance(exit, objective);
        }

        /// <summary>
        /// Advances an active route by one tick and returns false after cancelling it. The first
        /// failing check becomes the reason, and retry lengthens the wait before reselection.
        /// </summary>
        private static bool Continue(
            BaseAI ai, Route route, CyronorManager manager, float now)
        {
            Character character = route.Character;
            string cancel = null;
            bool retry = false;
            Vector3 gate = Vector3.zero;
            Vector3 objective = Vector3.zero;

            if (character == null || character.IsDead())
            {
                cancel = "creature died";
            }
            else if (!manager.TryGetPortal(route.Source.Id, out Portal source) ||
                     !ReferenceEquals(source, route.Source) ||
                     !route.Source.IsTraversable ||
                     !ReferenceEquals(route.Source.Pair, route.Destination) ||
                     !manager.IsLiveView(route.Source.Id))
            {
                // Cancels when the gate was replaced under the same id, lost its link, was
                // relinked to another pair, or no longer has a live view.
                cancel = "destination disconnected";
            }
            else if (!manager.TryGetFloor(route.Source.Id, out gate))
            {
                cancel = "gate unloaded";
            }
            else if (!TryGetObjective(ai, out objective))
            {
                cancel = "target lost";
            }

            // Character is null only when cancel is already set. In that case the later checks
            // that use position are skipped.
            Vector3 position = character != null
                ? character.transform.position
                : Vector3.zero;
            float search = PortalManagerConfig.CreaturePortalSearchRadius.Value;
            // The limit is 1.5 times the search radius, because 2.25 = 1.5². For example, a 20 m
            // search radius cancels beyond 30 m.
            if (cancel == null &&
                (gate - position).sqrMagnitude > search * search * 2.25F)
                cancel = "too far from the gate";

            if (cancel == null)
            {
                Vector3 normal = Normal(route.Source);
                // Signed depth in front of the gate on the route's side. It is positive on the
                // approach face and negative once the creature is past the plane.
                float side = Vector3.Dot(position - gate, normal) * route.Side;
                if (!route.Traversing)
                {
                    // During approach the side follows the creature, so walking around the gate
                    // switches the face it heads for.
                    route.Side = Vector3.Dot(position - gate, normal) >= 0F ? 1 : -1;
                    // Taken as absolute because Side has just been reassigned to the creature's
                    // current face.
                    side = Mathf.Abs(side);
                    Vector3 entrance = gate + normal * (route.Side * ApproachDistance);
                    float entranceDistance = Utils.DistanceXZ(position, entrance);
                    // Progress needs an improvement of more than 0.5 m over the best distance.
                    // BestDistance starts at float.MaxValue, so the first tick always counts.
                    if (entranceDistance < route.BestDistance - ProgressMetres)
                    {
                        route.BestDistance = entranceDistance;
                        route.LastProgress = now;
                    }

                    // Sideways offset from the gate centre along the horizontal axis in the gate
                    // plane.
                    float beside =
                        Mathf.Abs(Vector3.Dot(
                            position - gate,
                            Vector3.Cross(Vector3.up, normal).normalized));
                    // Crossing starts at the entrance point, or 0.2–2.7 m in front of the plane
                    // within 30% of the aperture width sideways (0.6 m for a 2 m opening). The &&
                    // binds tighter than ||.
                    if (entranceDistance < HandoverRadius ||
                        side > 0.2F && side < 2.7F &&
                        beside < route.Source.Aperture.Width * 0.3F)
                    {
                        route.Traversing = true;
                        route.PhaseStarted = now;
                    }
                    else if (now - route.LastProgress > ApproachStuckSeconds)
                    {
                        // No progress for 6 s. The route is dropped and reselection waits
                        // RetryAfterFailureSeconds.
                        cancel = "could not reach the gate";
                        retry = true;
                    }
                }
                else if (side < -0.5F)
                {
                    // More than 0.5 m past the plane while OnTraversed has not yet removed the
                    // route.
                    cancel = "walked through without crossing";
                    retry = true;
                }
                else if (now - route.PhaseStarted > TraverseTimeoutSeconds)
                {
                    cancel = "could not pass through the opening";
                    retry = true;
                }

                // A traveller is attached near the gate and throughout the crossing.
                if (cancel == null &&
                    (route.Traversing ||
                     (gate - position).sqrMagnitude <
                     TravellerDistance * TravellerDistance))
                    CyronorTraveller.Attach(character.gameObject, false);
            }

            // Periodic recheck with the side fixed. Unlike selection, no advantage is added here,
            // so a chosen route holds until it is no longer strictly shorter than walking direct.
            if (cancel == null && now >= route.NextCheck)
            {
                route.NextCheck =
                    now + UnityEngine.Random.Range(
                        EvaluateMinSeconds,
                        EvaluateMaxSeconds);
                float direct = Vector3.Distance(position, objective);
                float cost = RouteCost(route.Source, gate, position, objective,
                                       route.Side, out _);
                if (cost >= direct)
                    cancel = "direct route is shorter";
                else if (!route.Source.IsSideOpen(route.Side))
                    cancel = "sealed on this side";
                else
                    cancel = CyronorCreatureTraversal.RejectReason(
                        manager, character, route.Source);
            }

            if (cancel == null)
                return true;

            Cancel(ai, route, cancel, retry, now);
            return false;
        }

        /// <summary>
        /// Called from CyronorCreatureTraversal.OnTraversed after a crossing. It ends the route
        /// without logging a cancellation.
        /// </summary>
        internal static void OnTraversed(BaseAI ai)
        {
            Routes.Remove(ai);

            // Avoid an immediate return while exit-side approach conditions are
            // still true. A new route can be considered after the pause.
            NextEvaluation[ai] = Time.time + PauseAfterTraversalSeconds;
        }

        /// <summary>
        /// Removes the route and schedules the next selection: 10 s after a failure, otherwise 1.25
        /// s.
        /// </summary>
        private static void Cancel(
            BaseAI ai, Route route, string reason, bool retry, float now)
        {
            Routes.Remove(ai);
            NextEvaluation[ai] = now + (retry ? RetryAfterFailureSeconds : EvaluateMaxSeconds);
            string subject = route.Character != null
                ? CyronorCreatureTraversal.Name(route.Character)
                : "creature";
            SolvaliaPlugin.LogDebug(
                $"[Cyronor] {subject} portal route cancelled: {reason}.");
        }

        /// <summary>
        /// Clears both dictionaries and logs only the first time until traversal is enabled again.
        /// </summary>
        private static void CancelAll(string reason)
        {
            Routes.Clear();
            NextEvaluation.Clear();
            if (_disabledLogged) return;
            _disabledLogged = true;
            SolvaliaPlugin.LogDebug(
                "[Cyronor] Creature portal routes cancelled: " + reason + ".");
        }

        /// <summary>
        /// Drops schedules whose AI is destroyed (Unity's == null), or whose time passed more than
        /// 10 s ago with no route. Also drops routes whose AI is destroyed. Example at now 100: an
        /// entry due at 85 without a route goes, one due at 95 stays.
        /// </summary>
        private static void Purge(float now)
        {
            _nextPurge = now + PurgeIntervalSeconds;
            Stale.Clear();
            foreach (KeyValuePair<BaseAI, float> pair in NextEvaluation)
            {
                if (pair.Key == null ||
                    pair.Value < now - PurgeIntervalSeconds &&
                    !Routes.ContainsKey(pair.Key))
                    Stale.Add(pair.Key);
            }
            foreach (BaseAI ai in Stale)
                NextEvaluation.Remove(ai);

            Stale.Clear();
            foreach (KeyValuePair<BaseAI, Route> pair in Routes)
            {
                if (pair.Key == null)
                    Stale.Add(pair.Key);
            }
            foreach (BaseAI ai in Stale)
                Routes.Remove(ai);
        }

        /// <summary>
        /// Pairs already logged by LogOnce. The set is cleared wholesale above 1024 entries, after
        /// which pairs may log again.
        /// </summary>
        private static readonly HashSet<(int Creature, string Portal)> Logged = new();
        private static void LogOnce(Character character, Portal portal, string reason)
        {
            if (Logged.Count > 1024) Logged.Clear();
            if (!Logged.Add((character.GetInstanceID(), portal.Id))) return;
            SolvaliaPlugin.LogDebug(
                "[Cyronor] " + CyronorCreatureTraversal.Name(character) +
                " rejected for gate " + portal.Id + ": " + reason + ".");
        }

        /// <summary>
        /// The gate's local +Z axis in world space. Side 1 is the face it points to.
        /// </summary>
        private static Vector3 Normal(Portal portal) =>
            ValheimPortalMath.ToUnity(portal.Pose.ToWorldDirection(Vector3N.UnitZ));

        /// <summary>
        /// Accessors to private Valheim fields. IsAvailable requires the first two.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef =
            CyronorManager.TryRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> NetworkViewRef =
            CyronorManager.TryRef<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStaticRef =
            CyronorManager.TryRef<MonsterAI, StaticTarget>("m_targetStatic");

        /// <summary>
        /// Mutable per-route state, changed in place by Continue each tick.
        /// </summary>
        private sealed class Route
        {
            public Character Character;
            public Portal Source;
            public Portal Destination;
            /// <summary>
            /// +1 or -1: the face of the gate, along Normal, from which the creature approaches.
            /// </summary>
            public int Side;
            public bool Traversing;
            /// <summary>
            /// Start of the current phase. During crossing it is compared with
            /// TraverseTimeoutSeconds.
            /// </summary>
            public float PhaseStarted;
            public float LastProgress;
            public float NextCheck;
            public float BestDistance = float.MaxValue;
        }
    }

    /// <summary>
    /// Harmony runs the finalizer even when UpdateAI throws, so the per-tick state is cleared after
    /// every update.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAIUpdateRoutePatch
    {
        private static bool Prepare() => CyronorCreatureNavigation.IsAvailable;

        private static void Prefix(MonsterAI __instance)
        {
            if (SolvaliaPlugin.IsEnabled)
                CyronorCreatureNavigation.BeginUpdate(__instance);
        }

        private static void Finalizer()
        {
            CyronorCreatureNavigation.EndUpdate();
        }
    }

    /// <summary>
    /// Lets RedirectMoveTo replace or skip MoveTo for the AI being updated.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    internal static class BaseAIMoveToRoutePatch
    {
        private static bool Prepare() => CyronorCreatureNavigation.IsAvailable;

        private static bool Prefix(
            BaseAI __instance,
            ref Vector3 point,
            ref float dist,
            bool run,
            ref bool __result)
        {
            return CyronorCreatureNavigation.RedirectMoveTo(
                __instance, ref point, ref dist, run, ref __result);
        }
    }

    // Flee, despawn, water, fire and random wandering are separate objective
    // owners. Pause the gate-reactive target portion of MoveTo for their selected
    // short movement.
    [HarmonyPatch]
    internal static class BaseAIOwnGoalMovementPatch
    {
        /// <summary>
        /// Resolved by name at patch time. TargetMethods skips names that BaseAI does not have.
        /// </summary>
        private static readonly string[] Methods =
        {
            "Flee",
            "MoveAwayAndDespawn",
            "MoveToWater",
            "AvoidFire",
            "RandomMovementArroundPoint"
        };

        private static bool Prepare() => CyronorCreatureNavigation.IsAvailable;

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in Methods)
            {
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(BaseAI), name);
                if (method != null) yield return method;
            }
        }

        /// <summary>
        /// Prefix and finalizer keep the counter balanced even on exceptions, and nested calls
        /// simply count deeper.
        /// </summary>
        private static void Prefix() => CyronorCreatureNavigation.Suppress();

        private static void Finalizer() => CyronorCreatureNavigation.Unsuppress();
    }
}
