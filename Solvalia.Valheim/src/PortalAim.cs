using HarmonyLib;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// While a MonsterAI updates against its selected target, the positions it reads are that
    /// target as the creature sees it - through a connected portal, the far side of the pair.
    /// Only the no-monster-area check keeps reading the real position.
    /// </summary>
    internal static class PortalAim
    {
        /// <summary>
        /// Holds the creature whose UpdateAI is running. The rewritten calls pass only the target,
        /// so the Apparent* helpers read the viewer from here.
        /// </summary>
        private static BaseAI _current;

        /// <summary>
        /// Set by the UpdateAI prefix. No viewer is set outside that call, so the helpers return
        /// the real values there.
        /// </summary>
        internal static void Begin(BaseAI ai) => _current = ai;
        /// <summary>
        /// Runs from the Harmony finalizer, so the slot is cleared even when UpdateAI throws.
        /// </summary>
        internal static void End() => _current = null;

        /// <summary>
        /// Takes the Character that the ldfld left on the stack and returns a Vector3, like the
        /// transform.position pair it replaces. Changing this signature breaks the rewritten IL.
        /// </summary>
        internal static Vector3 ApparentPosition(Character target)
            => Apparent(_current, target, target.transform.position);

        internal static Vector3 ApparentTopPoint(Character target)
            => Apparent(_current, target, target.GetTopPoint());

        internal static Vector3 ApparentCenterPoint(Character target)
            => Apparent(_current, target, target.GetCenterPoint());

        /// <summary>
        /// A velocity is a direction, so it gets only the rotation part of the map. The matrix
        /// would also add the translation.
        /// </summary>
        internal static Vector3 ApparentVelocity(Character target)
        {
            Vector3 velocity = target.GetVelocity();
            if (!TryGetMap(_current, target, out _, out Quaternion turn)) return velocity;
            return turn * velocity;
        }

        internal static Vector3 Apparent(BaseAI ai, Character target, Vector3 world)
        {
            // With no portal view the mapping stays identity and the same world value is returned
            // unchanged. AttackProjectileAimPatch relies on that exact equality.
            if (!TryGetMap(ai, target, out Matrix4x4 toApparent, out _)) return world;
            return toApparent.MultiplyPoint3x4(world);
        }

        /// <summary>The apparent (view) mapping for a creature: the transform that turns the
        /// target's world position into the point the creature sees through a connected
        /// portal, and the pure turn rotation for its velocity. Returns false when the
        /// creature does not see the target through a portal.</summary>
        private static bool TryGetMap(BaseAI ai, Character target, out Matrix4x4 toApparent, out Quaternion turn)
        {
            toApparent = Matrix4x4.identity;
            turn = Quaternion.identity;
            if (ai == null || target == null || !PortalSense.Enabled
                || !PortalSense.TryGetView(ai.transform, target, out Portal portal)) return false;
            PortalTransform map = portal.GetTransformToPair();
            // Inverse of GetTransformToPair. The velocity turn below is the inverse of the same
            // rotation, so position and velocity stay consistent.
            toApparent = ValheimPortalMath.ToMatrix(map).inverse;
            turn = Quaternion.Inverse(ValheimPortalMath.ToUnity(map.Rotation));
            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAIApparentTargetPatch
    {
        /// <summary>
        /// Every UpdateAI call is bracketed by Begin and End, so the rewritten reads always have
        /// their viewer.
        /// </summary>
        private static void Prefix(MonsterAI __instance) => PortalAim.Begin(__instance);
        private static void Finalizer() => PortalAim.End();

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            var transformGetter = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            var positionGetter = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            var redirect = new System.Collections.Generic.Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo>
            {
                [AccessTools.Method(typeof(Character), nameof(Character.GetTopPoint))] = AccessTools.Method(typeof(PortalAim), nameof(PortalAim.ApparentTopPoint)),
                [AccessTools.Method(typeof(Character), nameof(Character.GetCenterPoint))] = AccessTools.Method(typeof(PortalAim), nameof(PortalAim.ApparentCenterPoint)),
                [AccessTools.Method(typeof(Character), nameof(Character.GetVelocity))] = AccessTools.Method(typeof(PortalAim), nameof(PortalAim.ApparentVelocity)),
            };
            var position = AccessTools.Method(typeof(PortalAim), nameof(PortalAim.ApparentPosition));
            var noMonsterArea = AccessTools.Method(typeof(EffectArea), nameof(EffectArea.IsPointInsideNoMonsterArea));
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            int changed = 0;
            // If the field is not found the loop never runs, changed stays 0, and the warning
            // below is logged.
            for (int i = 0; field != null && i + 1 < code.Count; i++)
            {
                // Only a read made directly after loading m_targetCreature is matched. A target
                // first copied into a local keeps its real position.
                if (code[i].opcode != System.Reflection.Emit.OpCodes.Ldfld || !Equals(code[i].operand, field)) continue;
                if (code[i + 1].operand is not System.Reflection.MethodInfo method) continue;
                // Matches ldfld m_targetCreature; .transform; .position. The match is skipped when
                // the next call is IsPointInsideNoMonsterArea.
                if (method == transformGetter && i + 2 < code.Count
                    && code[i + 2].operand is System.Reflection.MethodInfo getter && getter == positionGetter
                    // The no-monster-area check keeps reading the target's real position.
                    && !(i + 3 < code.Count && code[i + 3].operand is System.Reflection.MethodInfo exempt && exempt == noMonsterArea))
                {
                    // The instructions are edited in place rather than removed, so any labels on
                    // them stay valid. The getter pair collapses into one static call plus a nop.
                    code[i + 1].opcode = System.Reflection.Emit.OpCodes.Call;
                    code[i + 1].operand = position;
                    code[i + 2].opcode = System.Reflection.Emit.OpCodes.Nop;
                    code[i + 2].operand = null;
                    changed++;
                }
                else if (redirect.TryGetValue(method, out System.Reflection.MethodInfo replacement))
                {
                    // The instance getter's receiver becomes the static replacement's argument.
                    // The stack is left with one Vector3, as before.
                    code[i + 1].opcode = System.Reflection.Emit.OpCodes.Call;
                    code[i + 1].operand = replacement;
                    changed++;
                }
            }
            // Zero matches means UpdateAI no longer has the expected shape. The patch still loads,
            // but the aim falls back to real positions.
            if (changed == 0)
                SolvaliaPlugin.LogWarning("MonsterAI.UpdateAI: target reads not found; creatures that sense a target through a Cyronor aim at its real position.");
            return code;
        }
    }

    /// <summary>
    /// The spawn point and the fire direction stay consistent: the missile leaves where
    /// spawnPoint says, and follows the view from there (never the straight line to the body).
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class AttackProjectileAimPatch
    {
        // The aim turns at most 90 degrees away from the creature's facing.
        private const float MaxTurn = 1.5707964f;

        private static void Postfix(ref Vector3 spawnPoint, ref Vector3 aimDir, BaseAI ___m_baseAI, Humanoid ___m_character, bool ___m_useCharacterFacing)
        {
            // Attacks that fire along the character's own facing are left unchanged.
            if (___m_baseAI == null || ___m_character == null || ___m_useCharacterFacing) return;
            Character target = ___m_baseAI.GetTargetCreature();
            if (target == null) return;
            Vector3 truth = target.GetCenterPoint();
            Vector3 apparent = PortalAim.Apparent(___m_baseAI, target, truth);
            // Exact equality holds only because Apparent returns its input untouched when there is
            // no portal view.
            if (apparent == truth) return;
            Vector3 seen = (apparent - spawnPoint).normalized;
            // Rotates at most MaxTurn (pi/2) from the facing; forward and seen are unit length. A
            // view 120 degrees off the facing gives an aim 90 degrees off it.
            aimDir = Vector3.RotateTowards(___m_character.transform.forward, seen, MaxTurn, 1f);
        }
    }
}
