using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Optional tilt of the Cyronor build ghost in 90-degree steps on a key press.
    /// <see cref="EndGhostUpdate"/> only moves the tilted ghost onto the cursor surface.
    /// </summary>
    internal static class CyronorPlacementTilt
    {
        private static int _steps;
        private static int _stepFrame = -1;
        private static bool _active;
        private static Vector3 _surfaceNormal = Vector3.up;

        internal static void SetSurface(bool hit, Vector3 normal)
        {
            // Without a hit the surface counts as a floor, so EndGhostUpdate still lifts the ghost
            // onto its bottom edge.
            _surfaceNormal = hit ? normal : Vector3.up;
        }

        internal static Quaternion Rotation =>
            !_active || _steps == 0 ? Quaternion.identity : Quaternion.Euler(90f * _steps, 0f, 0f);

        private static bool Allowed =>
            PortalManagerConfig.AllowTiltedPlacement != null
            && PortalManagerConfig.AllowTiltedPlacement.Value;

        internal static void BeginGhostUpdate(GameObject ghost)
        {
            // Cleared before any check, so a ghost of another prefab leaves Rotation at identity.
            _active = false;
            if (ghost == null || Utils.GetPrefabName(ghost) != "SeamlessPortal_Wood") return;
            ApplySurfaceRules(ghost);
            _active = Allowed;
            if (!_active) return;

            // Step at most once per frame, and only while no UI has focus.
            if (_stepFrame != Time.frameCount && TakesInput())
            {
                var key = PortalManagerConfig.TiltKey.Value;
                if (key.IsDown())
                {
                    // Cycles 0..3, i.e. 0, 90, 180 and 270 degrees about X; a fourth press wraps
                    // back to 0.
                    _steps = (_steps + 1) % 4;
                    // Recording the frame keeps a second call within the same frame from stepping
                    // twice on one key press.
                    _stepFrame = Time.frameCount;
                }
            }
        }

        /// <summary>
        /// While tilting is allowed the ghost drops the prefab's surface restrictions; otherwise
        /// it takes them from the prefab.
        /// </summary>
        private static void ApplySurfaceRules(GameObject ghost)
        {
            Piece piece = ghost.GetComponent<Piece>();
            GameObject prefabObject = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("SeamlessPortal_Wood") : null;
            Piece authored = prefabObject != null ? prefabObject.GetComponent<Piece>() : null;
            if (piece == null || authored == null) return;
            bool free = Allowed;
            // Each flag is cleared while tilting is allowed and otherwise copied from the prefab,
            // so turning the setting off restores the prefab's rules on the next update.
            piece.m_notOnTiltingSurface = !free && authored.m_notOnTiltingSurface;
            piece.m_notOnFloor = !free && authored.m_notOnFloor;
            piece.m_groundOnly = !free && authored.m_groundOnly;
            piece.m_inCeilingOnly = !free && authored.m_inCeilingOnly;
        }

        /// <summary>
        /// True for a tilted Cyronor, which then counts as supported where vanilla's
        /// support check (<see cref="WearNTearHaveSupportPatch"/>) says otherwise.
        /// </summary>
        internal static bool StandsFree(WearNTear wear)
        {
            // A dot below 0.9 means the up axis leans more than about 26 degrees from vertical;
            // every 90-degree step gives 0 or -1.
            return Vector3.Dot(wear.transform.up, Vector3.up) < 0.9f
                && wear.GetComponent<Cyronor>() != null;
        }

        /// <summary>
        /// Keeps the ghost resting on the cursor surface while it is tilted: on a floor the
        /// bottom of its mesh bounds is moved to the placement point, on a ceiling the top.
        /// Steep surfaces are left alone.
        /// </summary>
        internal static void EndGhostUpdate(GameObject ghost)
        {
            bool tilt = _active && _steps != 0;
            // Cleared so Rotation reads identity outside a Begin/End pair.
            _active = false;
            if (!tilt || ghost == null || !ghost.activeSelf) return;
            // An absolute y below 0.5 means the surface is steeper than 60 degrees from
            // horizontal.
            if (Mathf.Abs(_surfaceNormal.y) < 0.5f
                || !TryGetBounds(ghost, out Bounds bounds)) return;

            Vector3 position = ghost.transform.position;
            // Example: position y 10 and bounds min y 9.2 give a drop of 0.8, which puts the
            // bottom at 10. On a ceiling, a max y of 11 gives -1, which puts the top at 10.
            float drop = _surfaceNormal.y < 0f
                ? position.y - bounds.max.y
                : position.y - bounds.min.y;
            ghost.transform.position = position + Vector3.up * drop;
        }

        private static bool TryGetBounds(GameObject ghost, out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            foreach (MeshRenderer renderer in ghost.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.enabled) continue;
                // The first enabled renderer seeds the bounds; encapsulating into the default
                // bounds would pull in the world origin.
                if (!found) bounds = renderer.bounds;
                else bounds.Encapsulate(renderer.bounds);
                found = true;
            }
            return found;
        }

        private static bool TakesInput()
        {
            return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
                && !InventoryGui.IsVisible()
                && (Chat.instance == null || !Chat.instance.HasFocus());
        }
    }

    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    internal static class WearNTearHaveSupportPatch
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            if (!__result && CyronorPlacementTilt.StandsFree(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class PlayerPieceRayTestTiltPatch
    {
        private static void Postfix(bool __result, ref Vector3 normal)
        {
            CyronorPlacementTilt.SetSurface(__result, normal);
        }
    }
}
