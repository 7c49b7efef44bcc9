using UnityEngine;

namespace Solvalia.Valheim
{
    /// Hand-off state for a teleport: a point map and a rotation.
    internal readonly struct PortalHandoff
    {
        /// <summary>
        /// A default PortalHandoff has Active false, so only one built through this constructor
        /// counts as a live hand-off.
        /// </summary>
        public PortalHandoff(Matrix4x4 pointMap, Quaternion rotation)
        {
            Active = true;
            PointMap = pointMap;
            Rotation = rotation;
        }

        public bool Active { get; }
        public Matrix4x4 PointMap { get; }
        public Quaternion Rotation { get; }

        /// <summary>
        /// MultiplyPoint3x4 drops the projective row, so PointMap has to be an affine transform.
        /// </summary>
        public Vector3 MapPoint(Vector3 point) => PointMap.MultiplyPoint3x4(point);
    }

    // The player crosses after its own fixed step has moved the body.
    [HarmonyLib.HarmonyPatch(typeof(Player), "FixedUpdate")]
    internal static class PlayerFixedUpdateCrossingPatch
    {
        private static void Postfix(Player __instance) =>
            SolvaliaPlugin.Manager?.ProcessLocalPlayerFixedStep(__instance);
    }

    // The camera is handed through a gate once the game has placed it.
    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCameraHandoffPatch
    {
        private static void Postfix(GameCamera __instance) =>
            SolvaliaPlugin.Manager?.ApplyCameraHandoff(__instance);
    }

    // A projectile's step is checked for a crossing from where it started to where it ends.
    [HarmonyLib.HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class ProjectileCrossingPatch
    {
        /// <summary>
        /// The Prefix runs before the projectile moves and the Postfix after it, so the pair
        /// brackets exactly one step's travel.
        /// </summary>
        private static void Prefix(Projectile __instance) =>
            SolvaliaPlugin.Manager?.ProjectilePreStep(__instance);

        private static void Postfix(Projectile __instance) =>
            SolvaliaPlugin.Manager?.ProjectilePostStep(__instance);
    }
}
