/*
 * Decides for each Cyronor whether solid geometry lies within about 0.6 units of its front and
 * back faces, and shares the result through the gate's ZDO. Update is the entry point: at most
 * once every two seconds per gate it calls Measure, which tests each face with a 3x3 grid of short
 * rays through IsBlocked and HitsSolid. A result is accepted only when two measurements in a row
 * agree. It is then kept in the per-gate State and written to the ZDO by the owning peer. Callers
 * receive the ZDO value merged with the local result, while Get reads the ZDO value alone.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    // Detects which sides of a Cyronor have a wall close in front of them.
    internal static class CyronorWallCheck
    {
        private const float Clearance = 0.6F;
        /// <summary>
        /// Rays start 0.05 out from the centre plane on the tested side. With the 0.55 ray length
        /// used in HitsSolid, they reach 0.6 out from it.
        /// </summary>
        private const float StartOffset = 0.05F;
        private const float CheckSeconds = 2F;
        /// <summary>
        /// Five of the nine grid rays, a majority, must hit something for a face to count as
        /// blocked.
        /// </summary>
        private const int BlockedHits = 5;

        /// <summary>
        /// Fractions of the opening. An x value scales half the width, a negative y value scales
        /// the downward radius, and any other y value scales the upward radius.
        /// </summary>
        private static readonly float[] GridX = { -0.5F, 0F, 0.5F };
        private static readonly float[] GridY = { -0.4F, 0.1F, 0.6F };

        /// <summary>
        /// Per-gate debounce state. Pending holds the previous raw measurement, and Measured holds
        /// the last one that was confirmed.
        /// </summary>
        private sealed class State
        {
            public float NextCheck;
            /// <summary>
            /// Minus one equals no value Measure can return, so the very first measurement is never
            /// accepted immediately and has to repeat two seconds later.
            /// </summary>
            public PortalFaces Pending = (PortalFaces)(-1);
            public PortalFaces Measured;
            public bool HasMeasured;
        }

        /// <summary>
        /// Entries for destroyed gates are removed only by Prune, which runs when a new gate is
        /// added.
        /// </summary>
        private static readonly Dictionary<Cyronor, State> States = new Dictionary<Cyronor, State>();
        /// <summary>
        /// Shared hit buffer for every ray cast. A cast reports at most 16 colliders.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly List<Cyronor> Stale = new List<Cyronor>();
        /// <summary>
        /// Minus one means the layer mask has not been built yet. IsBlocked builds it on first use.
        /// </summary>
        private static int _mask = -1;

        internal static bool Enabled
        {
            get
            {
                return PortalManagerConfig.CloseWalledSides != null &&
                       PortalManagerConfig.CloseWalledSides.Value;
            }
        }

        /// <summary>
        /// Keeps only the two lowest bits of the stored value. A missing key reads as 0, the same
        /// as no blocked faces.
        /// </summary>
        internal static PortalFaces Get(ZDO zdo)
        {
            if (!Enabled || zdo == null)
                return PortalFaces.None;

            return (PortalFaces)(zdo.GetInt("SeamlessPortal_BlockedFaces", 0) & 3);
        }

        // Refreshes the measurement and returns it merged with the stored state.
        internal static PortalFaces Update(
            Cyronor gate, ZDO zdo, UnityEngine.Vector3 localCenter, float[] radii)
        {
            if (!Enabled)
                return PortalFaces.None;

            State state;

            // New gates trigger a sweep of entries whose Cyronor has been destroyed, so the
            // dictionary does not grow with dead keys.
            if (!States.TryGetValue(gate, out state))
            {
                Prune();
                state = new State();
                States.Add(gate, state);
            }

            // Unscaled time, so the two-second cadence continues even when the game's time scale
            // changes.
            float now = UnityEngine.Time.unscaledTime;

            if (now >= state.NextCheck)
            {
                state.NextCheck = now + CheckSeconds;

                PortalFaces measured = Measure(gate, localCenter, radii);

                // Confirmation step: a value is accepted only when it equals the previous raw
                // result. For example, readings of Front then Front are accepted, while Front then
                // None leave the earlier value in place.
                if (measured == state.Pending)
                {
                    if (!state.HasMeasured || state.Measured != measured)
                    {
                        SolvaliaPlugin.LogInfo(string.Format(
                            "Cyronor {0}: blocked faces {1}.", zdo.m_uid, measured));
                    }

                    state.Measured = measured;
                    state.HasMeasured = true;

                    ZNetView netView = gate.GetComponent<ZNetView>();

                    // Only the owner of a valid network view writes, and only when the stored
                    // value differs, so peers that agree generate no ZDO updates.
                    if (netView != null && netView.IsValid() && netView.IsOwner() &&
                        zdo.GetInt("SeamlessPortal_BlockedFaces", 0) != (int)measured)
                    {
                        zdo.Set("SeamlessPortal_BlockedFaces", (int)measured);
                    }
                }

                // Set on every check, whether or not the value was accepted, so the next check
                // compares against this reading.
                state.Pending = measured;
            }

            // The faces reported by the ZDO and the faces measured locally are combined, so a face
            // blocked in either source counts as blocked.
            return Get(zdo) | (state.HasMeasured ? state.Measured : PortalFaces.None);
        }

        private static PortalFaces Measure(
            Cyronor gate, UnityEngine.Vector3 localCenter, float[] radii)
        {
            // Fewer than four radii cannot supply one entry per quarter, so both faces are treated
            // as open.
            if (radii.Length < 4)
                return PortalFaces.None;

            // The radii are split into four equal quarters, and the first entry of each quarter is
            // used. With eight radii, count is 2 and indices 0, 2, 4 and 6 are read. The narrower
            // of the quarter-0 and quarter-2 entries gives the half-width.
            int count = radii.Length / 4;
            float halfWidth = Mathf.Min(radii[0], radii[2 * count]);
            float up = radii[count];
            float down = radii[3 * count];

            PortalFaces blocked = PortalFaces.None;

            if (IsBlocked(gate, localCenter, halfWidth, up, down, 1))
                blocked |= PortalFaces.Front;

            if (IsBlocked(gate, localCenter, halfWidth, up, down, -1))
                blocked |= PortalFaces.Back;

            return blocked;
        }

        private static bool IsBlocked(
            Cyronor gate, UnityEngine.Vector3 localCenter,
            float halfWidth, float up, float down, int side)
        {
            if (_mask == -1)
            {
                _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain");
            }

            Transform transform = gate.transform;
            UnityEngine.Vector3 direction = transform.forward * side;

            int hits = 0;
            int misses = 0;
            // Nine rays for a 3x3 grid.
            int total = GridX.Length * GridY.Length;

            foreach (float y in GridY)
            {
                foreach (float x in GridX)
                {
                    // Grid point in the gate's local space. For example, y = -0.4 with down = 2
                    // puts the point 0.8 below the centre, and the z offset pushes it 0.05 toward
                    // the tested side.
                    UnityEngine.Vector3 local = localCenter +
                        new UnityEngine.Vector3(
                            x * halfWidth,
                            y * (y < 0F ? down : up),
                            side * StartOffset);

                    if (HitsSolid(gate, transform.TransformPoint(local), direction))
                        ++hits;
                    else
                        ++misses;

                    // Stops early as soon as five rays have hit.
                    if (hits >= BlockedHits)
                        return true;

                    // Stops early once a majority can no longer be reached. After five misses, at
                    // most 9 - 5 = 4 rays could still hit, which is fewer than five.
                    if (total - misses < BlockedHits)
                        return false;
                }
            }

            return false;
        }

        private static bool HitsSolid(
            Cyronor gate, UnityEngine.Vector3 origin, UnityEngine.Vector3 direction)
        {
            // Triggers are ignored. Hits are not sorted by distance, so the loop below accepts any
            // qualifying collider rather than the nearest one.
            int count = UnityEngine.Physics.RaycastNonAlloc(
                origin, direction, Hits, 0.55F, _mask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; ++i)
            {
                Collider collider = Hits[i].collider;

                // Colliders belonging to the gate's own hierarchy are skipped, so the gate never
                // reports itself as a wall.
                if (collider == null || collider.transform.IsChildOf(gate.transform))
                    continue;

                // Anything moving on its own is not a wall.
                Rigidbody body = collider.attachedRigidbody;

                if (body != null && !body.isKinematic)
                    continue;

                // Characters, dropped items and Vagon objects are skipped even when kinematic. Any
                // other collider on the masked layers counts as solid.
                if (collider.GetComponentInParent<Character>() != null ||
                    collider.GetComponentInParent<ItemDrop>() != null ||
                    collider.GetComponentInParent<Vagon>() != null)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static void Prune()
        {
            // The keys are collected first and removed afterwards, because removing entries while
            // enumerating the dictionary's keys would throw. Destroyed Unity objects compare equal
            // to null.
            Stale.Clear();

            foreach (Cyronor key in States.Keys)
            {
                if (key == null)
                    Stale.Add(key);
            }

            foreach (Cyronor key in Stale)
                States.Remove(key);
        }
    }
}
