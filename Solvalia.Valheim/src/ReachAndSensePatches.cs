/*
 * Harmony patches that let the player's build ray, melee and area attacks, container and
 * crafting-station range checks, and creature sight and hearing work through portal pairs.
 * Prefixes prepare state in ReachPlacement, CyronorPlacementTilt or ReachCalls before the game
 * method runs. Transpilers swap selected physics, distance and field-store calls in the game's IL
 * for ReachCalls, ReachPlacement or PortalPhysicsQuery methods, and log a warning when a call
 * cannot be found. PortalSense is driven by the two BaseAI postfixes at the end and remembers, per
 * observer and target, the portal a target was last sensed through.
 */
namespace Solvalia.Valheim
{
    using HarmonyLib;
    using Solvalia.Core;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using UnityEngine;

    /// <summary>
    /// The build ray reaches through a portal: the piece is placed at the
    /// point seen through it, mapped back into world space.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class PlayerPieceRayTestPatch
    {
        /// <summary>
        /// The layer index is looked up once, when the class is first used.
        /// </summary>
        private static readonly int WaterLayer = LayerMask.NameToLayer("Water");
        private const float RayLength = 50f;

        /// <summary>
        /// Returning true lets the game's own ray test run; returning false skips it and keeps the
        /// result and out values set here.
        /// </summary>
        private static bool Prefix(
            Player __instance,
            ref bool __result,
            out Vector3 point,
            out Vector3 normal,
            out Piece piece,
            out Heightmap heightmap,
            out Collider waterSurface,
            bool water,
            int ___m_placeRayMask,
            int ___m_placeWaterRayMask,
            GameObject ___m_placementGhost)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
            piece = null;
            heightmap = null;
            waterSurface = null;
            // Cleared on every call, so a mapping from an earlier portal hit survives only if this
            // call stores a new one.
            ReachPlacement.Clear();

            var camera = GameCamera.instance;
            // Without a camera, or when MightBend reports that no portal can bend a ray of
            // RayLength from the camera, the game's own test runs unchanged.
            if (camera == null ||
                !PortalPhysicsQuery.MightBend(camera.transform.position, RayLength, true, true))
            {
                return true;
            }

            // From here on the original is always skipped; the result stays false unless a hit
            // passes every check below.
            __result = false;
            var mask = water
                ? ___m_placeWaterRayMask
                : ___m_placeRayMask;
            var transform = camera.transform;
            // Casts from the camera along its forward direction; map is what carries the hit point
            // and normal back into world space.
            var found = PortalPhysicsQuery.Cast(
                transform.position,
                transform.forward,
                0f,
                out var hit,
                RayLength, mask, QueryTriggerInteraction.UseGlobal,
                true, out var map, true);

            if (!found)
            {
                return false;
            }

            // For example, a 5 m place distance plus a ghost piece's 2 m extra allows hits up to 7
            // m from the eye. The distance is measured to the raw hit point, before mapping.
            var distance = __instance.m_maxPlaceDistance;
            var ghost = ___m_placementGhost;
            var ghostPiece = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (ghostPiece != null)
            {
                distance += ghostPiece.m_extraPlacementDistance;
            }

            var collider = hit.collider;
            // A missing collider, a collider on a rigidbody, or a hit out of range all end the
            // same way as a miss.
            if (collider == null ||
                collider.attachedRigidbody != null ||
                Vector3.Distance(__instance.m_eye.position, hit.point) >= distance)
            {
                return false;
            }

            // The point and normal go through the portal mapping; the piece, heightmap and water
            // surface are read from the collider that was actually hit.
            point = map.WorldPoint(hit.point);
            normal = map.WorldDirection(hit.normal);
            piece = collider.GetComponentInParent<Piece>();
            heightmap = collider.GetComponent<Heightmap>();
            waterSurface = collider.gameObject.layer == WaterLayer
                ? collider
                : null;
            // The map is stored only on this successful path; every other path leaves
            // ReachPlacement cleared.
            ReachPlacement.Set(map);
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// The ghost placed through a portal pair follows the pair's rotation,
    /// and its ground height is measured through the portal.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlayerUpdatePlacementGhostPatch
    {
        private static void Prefix(GameObject ___m_placementGhost)
        {
            // BeginGhostUpdate and EndGhostUpdate bracket the original method for the same
            // placement ghost.
            CyronorPlacementTilt.BeginGhostUpdate(___m_placementGhost);
        }

        private static void Postfix(GameObject ___m_placementGhost)
        {
            CyronorPlacementTilt.EndGhostUpdate(___m_placementGhost);
        }

        /// <summary>
        /// Every GetGroundHeight(Vector3) call is swapped for ReachPlacement.GetGroundHeight, then
        /// a MapRotation call is inserted directly after the first three-float Quaternion.Euler
        /// call, so it receives the rotation Euler just produced and its return value takes that
        /// rotation's place.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var euler = AccessTools.Method(
                typeof(Quaternion),
                nameof(Quaternion.Euler),
                new[] { typeof(float), typeof(float), typeof(float) });
            var groundHeight = AccessTools.Method(
                typeof(ZoneSystem),
                nameof(ZoneSystem.GetGroundHeight),
                new[] { typeof(Vector3) });
            var mapRotation = AccessTools.Method(
                typeof(ReachPlacement),
                nameof(ReachPlacement.MapRotation));
            var instructionList = new List<CodeInstruction>(
                ReachTranspiler.Replace(
                    instructions,
                    "Player.UpdatePlacementGhost",
                    (groundHeight, AccessTools.Method(
                        typeof(ReachPlacement),
                        nameof(ReachPlacement.GetGroundHeight)))));

            // Only the first Euler call is followed by MapRotation; any later Euler calls are left
            // as they are.
            for (var i = 0; i < instructionList.Count; i++)
            {
                if (instructionList[i].opcode != OpCodes.Call ||
                    instructionList[i].operand as MethodInfo != euler)
                {
                    continue;
                }

                // The build rotation is mapped through the active portal.
                instructionList.Insert(
                    i + 1,
                    new CodeInstruction(OpCodes.Call, mapRotation));
                return instructionList;
            }

            // The ground-height swap above still applies when the rotation call is missing.
            SolvaliaPlugin.LogWarning(
                "Player.UpdatePlacementGhost: build rotation not found; " +
                "pieces placed through Solvalia keep this side's rotation.");
            return instructionList;
        }
    }

    /// <summary>
    /// A melee swing reaches through a portal: its sphere and ray casts,
    /// its hit points and hit colliders, and a scythe's harvest sphere.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class AttackDoMeleeAttackPatch
    {
        private static void Prefix()
        {
            // Prepares ReachCalls before the swing runs its replaced casts.
            ReachCalls.BeginMelee();
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // If AddHitPoint cannot be replaced, the whole method is left unchanged, including its
            // sphere and ray casts.
            if (!ReachCalls.CanReplaceAddHitPoint)
            {
                SolvaliaPlugin.LogWarning(
                    "Attack.DoMeleeAttack: AddHitPoint not found; melee does " +
                    "not reach through Solvalia.");
                return instructions;
            }

            // Swaps the trigger-variant non-allocating sphere cast and raycast, as well as
            // AddHitPoint, for their ReachCalls counterparts.
            var instructionList = new List<CodeInstruction>(ReachTranspiler.Replace(
                instructions,
                "Attack.DoMeleeAttack",
                (ReachTranspiler.SphereCastNonAllocTriggers,
                    ReachTranspiler.Method(nameof(ReachCalls.MeleeSphereCast))),
                (ReachTranspiler.RaycastNonAllocTriggers,
                    ReachTranspiler.Method(nameof(ReachCalls.MeleeRaycast))),
                (AccessTools.Method(
                    typeof(Attack),
                    "AddHitPoint"),
                    ReachTranspiler.Method(nameof(ReachCalls.AddHitPoint)))));

            // Every store to the hit's collider goes through the reach call,
            // so hits through a portal push in the far side's direction.
            var hitColliderField = AccessTools.Field(
                typeof(HitData),
                nameof(HitData.m_hitCollider));
            var setHitCollider = ReachTranspiler.Method(
                nameof(ReachCalls.SetHitCollider));
            var rewrote = false;
            // An stfld takes the HitData and the collider from the stack, so a call taking those
            // same two values in that order replaces it without changing the stack. Unlike the
            // area handler below, this loop rewrites every matching store.
            foreach (var instruction in instructionList)
            {
                if (instruction.opcode != OpCodes.Stfld ||
                    instruction.operand as FieldInfo != hitColliderField)
                {
                    continue;
                }

                instruction.opcode = OpCodes.Call;
                instruction.operand = setHitCollider;
                rewrote = true;
            }

            if (!rewrote)
            {
                SolvaliaPlugin.LogWarning(
                    "Attack.DoMeleeAttack: hit collider not found; melee " +
                    "hits through Solvalia push in this side's direction.");
            }

            // Only the four-argument overload is matched, so a five-argument OverlapSphereNonAlloc
            // call in the same method is not taken. Find replaces only the first match.
            var overlap = AccessTools.Method(
                typeof(Physics),
                nameof(Physics.OverlapSphereNonAlloc),
                new[]
                {
                    typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int)
                });
            var overlapInstruction = instructionList.Find(
                instruction => instruction.opcode == OpCodes.Call &&
                    instruction.operand is MethodInfo method &&
                    method == overlap);

            if (overlapInstruction != null)
            {
                overlapInstruction.operand = ReachTranspiler.Method(
                    nameof(ReachCalls.HarvestOverlap));
            }
            else
            {
                SolvaliaPlugin.LogWarning(
                    "Attack.DoMeleeAttack: harvest sphere not found; " +
                    "scythes do not reach through Solvalia.");
            }

            return instructionList;
        }
    }

    /// <summary>
    /// Area attacks reach the same way as swings.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class AttackDoAreaAttackPatch
    {
        private static void Prefix(Humanoid ___m_character)
        {
            // The attacker's center point is passed, or Vector3.zero when there is no character.
            ReachCalls.BeginArea(___m_character != null
                ? ___m_character.GetCenterPoint()
                : Vector3.zero);
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Only the five-argument overload, the one that takes a QueryTriggerInteraction, is
            // swapped for AreaOverlap.
            return ReachTranspiler.Replace(
                instructions,
                "Attack.DoAreaAttack",
                (AccessTools.Method(
                    typeof(Physics),
                    nameof(Physics.OverlapSphereNonAlloc),
                    new[]
                    {
                        typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int),
                        typeof(QueryTriggerInteraction)
                    }),
                    ReachTranspiler.Method(nameof(ReachCalls.AreaOverlap))));
        }
    }

    /// <summary>
    /// The area attack's per object checks, which sit in a nested local
    /// function rather than the main method. The function is found by the
    /// start of its compiler-generated name rather than one exact spelling.
    /// </summary>
    [HarmonyPatch]
    internal static class AttackAreaCheckHitsPatch
    {
        private static MethodBase Target()
        {
            // Scans public and non-public methods of Attack and returns the first whose name
            // begins with this prefix, or null. Prepare and TargetMethod both use it.
            return System.Array.Find(
                typeof(Attack).GetMethods(AccessTools.all),
                method => method.Name.StartsWith(
                    "<DoAreaAttack>g__checkHits",
                    System.StringComparison.Ordinal));
        }

        private static bool Prepare()
        {
            // Harmony calls Prepare before patching; returning false skips this whole patch class
            // after the warning.
            if (Target() != null)
            {
                return true;
            }

            SolvaliaPlugin.LogWarning(
                "Attack.DoAreaAttack: hit handler not found; area hits " +
                "through Solvalia are measured on this side.");
            return false;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // ClosestPoint and ClosestPointOnBounds calls in the hit handler are swapped for their
            // area-reach versions.
            var instructionList = new List<CodeInstruction>(ReachTranspiler.Replace(
                instructions,
                "Attack.DoAreaAttack hits",
                (AccessTools.Method(
                    typeof(Collider),
                    nameof(Collider.ClosestPoint),
                    new[] { typeof(Vector3) }),
                    ReachTranspiler.Method(nameof(ReachCalls.AreaClosestPoint))),
                (AccessTools.Method(
                    typeof(Collider),
                    nameof(Collider.ClosestPointOnBounds),
                    new[] { typeof(Vector3) }),
                    ReachTranspiler.Method(
                        nameof(ReachCalls.AreaClosestPointOnBounds)))));

            var hitColliderField = AccessTools.Field(
                typeof(HitData),
                nameof(HitData.m_hitCollider));
            // Only the first store to m_hitCollider is rewritten here; the melee patch rewrites
            // them all.
            foreach (var instruction in instructionList)
            {
                if (instruction.opcode != OpCodes.Stfld ||
                    instruction.operand as FieldInfo != hitColliderField)
                {
                    continue;
                }

                instruction.opcode = OpCodes.Call;
                instruction.operand = ReachTranspiler.Method(
                    nameof(ReachCalls.SetAreaHitCollider));
                return instructionList;
            }

            SolvaliaPlugin.LogWarning(
                "Attack.DoAreaAttack: hit collider not found; area hits " +
                "through Solvalia push in this side's direction.");
            return instructionList;
        }
    }

    /// <summary>
    /// The container window's range check is measured through portals.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class InventoryGuiUpdateContainerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Every Vector3.Distance call in the method becomes ReachDistance with the same two
            // arguments.
            return ReachTranspiler.Replace(
                instructions,
                "InventoryGui.UpdateContainer",
                (AccessTools.Method(
                    typeof(Vector3),
                    nameof(Vector3.Distance)),
                    AccessTools.Method(
                        typeof(PortalPhysicsQuery),
                        nameof(PortalPhysicsQuery.ReachDistance))));
        }
    }

    /// <summary>
    /// Stations in use: the same check the container window gets, so a
    /// station stays usable through its portal.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "InUseDistance")]
    internal static class CraftingStationInUseDistancePatch
    {
        private static void Postfix(
            CraftingStation __instance,
            Humanoid human,
            ref bool __result)
        {
            // Only a false result is reconsidered, so this never turns an in-range station out of
            // range. It also returns early when the human is null or portal physics is disabled.
            if (__result || human == null || !PortalPhysicsQuery.Enabled)
            {
                return;
            }

            // For example, with a use distance of 5, a reach distance of 4.2 through a portal
            // makes the station usable.
            __result = PortalPhysicsQuery.ReachDistance(
                    human.transform.position,
                    __instance.transform.position) <
                __instance.m_useDistance;
        }
    }

    /// <summary>
    /// Creatures see and hear through a portal pair. The portal a target
    /// was last sensed through is remembered for a short while.
    /// </summary>
    internal static class PortalSense
    {
        /// <summary>
        /// A sensed portal is remembered for one second of game time.
        /// </summary>
        private const float ViewSeconds = 1f;
        /// <summary>
        /// Read through reflection with a null instance, so the field is used as a static value.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ViewBlockMaskField =
            AccessTools.Field(typeof(BaseAI), "m_viewBlockMask");
        /// <summary>
        /// -1 means the fallback mask has not been built yet.
        /// </summary>
        private static int _fallbackViewBlockMask = -1;
        /// <summary>
        /// Sight and hearing are remembered separately, keyed by observer and target.
        /// </summary>
        private static readonly Dictionary<long, (Portal, float)> SeenThrough =
            new Dictionary<long, (Portal, float)>();
        private static readonly Dictionary<long, (Portal, float)> HeardThrough =
            new Dictionary<long, (Portal, float)>();

        internal static bool Enabled =>
            SolvaliaPlugin.IsEnabled &&
            PortalManagerConfig.CreaturesSenseThroughPortals != null &&
            PortalManagerConfig.CreaturesSenseThroughPortals.Value;

        /// <summary>
        /// The portal through which this target was last seen or heard,
        /// if that was recent and the portal can still be passed.
        /// </summary>
        internal static bool TryGetView(Transform me, Character target, out Portal portal)
        {
            // Sight is checked first; hearing is consulted only when there is no sight record
            // within the window. For example, a record from 10.0 s still counts at 10.8 s but not
            // at 11.2 s.
            portal = null;
            var key = Key(me, target);
            var now = Time.time;
            if (SeenThrough.TryGetValue(key, out var seen) &&
                now - seen.Item2 <= ViewSeconds)
            {
                portal = seen.Item1;
            }
            else if (HeardThrough.TryGetValue(key, out var heard) &&
                now - heard.Item2 <= ViewSeconds)
            {
                portal = heard.Item1;
            }
            else
            {
                return false;
            }

            // The portal out value stays set even when this returns false because the portal can
            // no longer be passed or its destination is not ready.
            var manager = SolvaliaPlugin.Manager;
            return manager != null &&
                portal.IsTraversable &&
                manager.IsDestinationReady(portal);
        }

        internal static void Record(
            bool sight,
            Transform me,
            Character target,
            Portal portal)
        {
            if (target == null)
            {
                return;
            }

            var dictionary = sight ? SeenThrough : HeardThrough;
            var key = Key(me, target);
            // A null portal removes the remembered entry, so a failed or native-success check
            // forgets the old portal.
            if (portal == null)
            {
                dictionary.Remove(key);
                return;
            }

            // Past 4096 entries the whole table is emptied rather than trimmed one at a time.
            if (dictionary.Count > 4096)
            {
                dictionary.Clear();
            }

            dictionary[key] = (portal, Time.time);
        }

        private static long Key(Transform me, Character target)
        {
            // The observer's ID fills the upper 32 bits and the target's the lower 32. The cast to
            // uint stops a negative target ID from being sign-extended, so -3 becomes 0xFFFFFFFD
            // rather than flipping the upper bits.
            return ((long)me.GetInstanceID() << 32) ^
                unchecked((uint)target.GetInstanceID());
        }

        internal static bool CanSee(
            Transform me,
            Vector3 eyePoint,
            float viewRange,
            float viewAngle,
            bool alerted,
            bool mistVision,
            Character target)
        {
            // The outcome is always recorded; a miss removes the remembered portal for this pair.
            var portal = Seen(me, eyePoint, viewRange, viewAngle,
                alerted, mistVision, target);
            Record(true, me, target, portal);
            return portal != null;
        }

        internal static bool CanHear(
            Transform me,
            float hearRange,
            Character target)
        {
            var portal = Heard(me, hearRange, target);
            Record(false, me, target, portal);
            return portal != null;
        }

        private static Portal Seen(
            Transform me,
            Vector3 eyePoint,
            float viewRange,
            float viewAngle,
            bool alerted,
            bool mistVision,
            Character target)
        {
            // Returns no portal when there is no manager, when the target is hidden, or when no
            // reachable portal lies within view range.
            var manager = SolvaliaPlugin.Manager;
            if (manager == null ||
                IsHidden(target) ||
                !manager.HasReachablePortalNear(me.position, viewRange))
            {
                return null;
            }

            // Stealth shrinks the effective range; the distance test below uses the smaller of
            // this and the view range.
            var range = viewRange * target.GetStealthFactor();
            // A crouching target is checked at its center point, and a standing target at its eye.
            var targetPoint = target.IsCrouching()
                ? target.GetCenterPoint()
                : target.m_eye.position;
            foreach (var portal in manager.LivePortals)
            {
                // Squared distances avoid a square root; portals farther than the view range from
                // the observer are skipped.
                if ((ValheimPortalMath.ToUnity(portal.Pose.Position) -
                        me.position).sqrMagnitude >
                    viewRange * viewRange)
                {
                    continue;
                }

                if (!manager.IsDestinationReady(portal))
                {
                    continue;
                }

                // The inverse of the portal's transform to its pair brings the target's far-side
                // position into the observer's space.
                var toSelf = ValheimPortalMath.ToMatrix(
                    portal.GetTransformToPair()).inverse;
                var local = toSelf.MultiplyPoint3x4(target.transform.position);
                // Unalerted creatures must also have the mapped target within their view angle;
                // alerted ones skip the angle test.
                if (Vector3.Distance(local, me.position) >
                        Mathf.Min(viewRange, range) ||
                    (!alerted && Vector3.Angle(local - me.position, me.forward) > viewAngle))
                {
                    continue;
                }

                // The line from the eye to the mapped probe must cross this same portal, or the
                // portal is not the one the target is seen through.
                var probe = toSelf.MultiplyPoint3x4(targetPoint);
                if (!manager.TryFindReachCrossing(
                        eyePoint,
                        probe,
                        null,
                        out var crossing) ||
                    crossing.Portal != portal)
                {
                    continue;
                }

                var direction = probe - eyePoint;
                var distance = direction.magnitude;
                // Any hit on the view-block mask along the mapped line means something blocks the
                // view, and the next portal is tried.
                if (PortalPhysicsQuery.Cast(
                        eyePoint, direction / distance,
                        0f,
                        out var _,
                        distance, ViewBlockMask(),
                        QueryTriggerInteraction.UseGlobal,
                        false, out var _, false))
                {
                    continue;
                }

                // Mist is tested on the far side, from the eye mapped through the portal to the
                // target's actual point; creatures with mist vision skip the test.
                if (mistVision || !ParticleMist.IsMistBlocked(
                    toSelf.inverse.MultiplyPoint3x4(eyePoint), targetPoint))
                {
                    return portal;
                }
            }

            // The first portal that passes every test is returned; null means the target is not
            // seen through any portal.
            return null;
        }

        private static Portal Heard(Transform me, float hearRange, Character target)
        {
            var manager = SolvaliaPlugin.Manager;
            if (manager == null ||
                IsHidden(target) ||
                !manager.HasReachablePortalNear(me.position, hearRange))
            {
                return null;
            }

            // Indoors, hearing through portals is capped at 12 m, so a 30 m hearing range becomes
            // 12.
            if (Character.InInterior(me))
            {
                hearRange = Mathf.Min(12f, hearRange);
            }

            return CyronorHearing.HeardThrough(
                me.position,
                hearRange,
                target.transform.position,
                target.GetNoiseRange());
        }

        private static bool IsHidden(Character target)
        {
            // A null target, or a player in debug fly or ghost mode, is never sensed through a
            // portal.
            return target == null ||
                (target is Player player &&
                    (player.InDebugFlyMode() || player.InGhostMode()));
        }

        private static int ViewBlockMask()
        {
            // The game's mask is used when it can be read and is nonzero; otherwise a fallback is
            // built once from named layers and cached.
            var value = ViewBlockMaskField?.GetValue(null);
            if (value is int mask && mask != 0)
            {
                return mask;
            }

            if (_fallbackViewBlockMask == -1)
            {
                _fallbackViewBlockMask = LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "terrain",
                    "viewblock",
                    "vehicle");
            }

            return _fallbackViewBlockMask;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget),
        new[]
        {
            typeof(Transform), typeof(Vector3), typeof(float), typeof(float),
            typeof(bool), typeof(bool), typeof(Character)
        })]
    internal static class BaseAICanSeeTargetPatch
    {
        private static void Postfix(
            Transform me,
            Vector3 eyePoint,
            float viewRange,
            float viewAngle,
            bool alerted,
            bool mistVision,
            Character target,
            ref bool __result)
        {
            // Without an observer, nothing is recorded and the game's result stands.
            if (me == null)
            {
                return;
            }

            // When the game already sees the target, or the feature is off, the portal memory for
            // this pair is cleared and the result is kept.
            if (__result || !PortalSense.Enabled)
            {
                PortalSense.Record(true, me, target, null);
                return;
            }

            __result = PortalSense.CanSee(
                me,
                eyePoint,
                viewRange,
                viewAngle,
                alerted,
                mistVision,
                target);
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget),
        new[] { typeof(Transform), typeof(float), typeof(Character) })]
    internal static class BaseAICanHearTargetPatch
    {
        private static void Postfix(
            Transform me,
            float hearRange,
            Character target,
            ref bool __result)
        {
            if (me == null)
            {
                return;
            }

            // Same rule as sight: a native success or a disabled feature clears the hearing memory
            // and keeps the game's result.
            if (__result || !PortalSense.Enabled)
            {
                PortalSense.Record(false, me, target, null);
                return;
            }

            __result = PortalSense.CanHear(me, hearRange, target);
        }
    }
}
