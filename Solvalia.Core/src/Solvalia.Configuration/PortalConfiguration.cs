/*
 * Holds the portal runtime's settings, whose defaults form the preset the class summary names. The
 * setters accept any value, and only Validate corrects them, in place. Validate replaces NaN or
 * infinite floats with their defaults, raises negatives to zero, holds the render scale between
 * 0.05 and 1, and forces the zone radii into non-decreasing order: render, then interactive, then
 * crossing-ready.
 */
using System;

namespace Solvalia.Configuration
{
    /// <summary>Engine-free settings of the portal runtime; the defaults are the Balanced preset.</summary>
    public sealed class PortalConfiguration
    {
        public bool PortalRenderEnabled { get; set; } = true;
        public bool EnablePlayerTraversal { get; set; } = true;
        public float PortalRenderScale { get; set; } = 1f;
        public int MaxPortalRenderPassesPerFrame { get; set; } = 4;
        public float MinPortalScreenPixels { get; set; } = 64f;
        public float MaxPortalViewDistance { get; set; } = 400f;
        public int RenderZoneRadius { get; set; } = 1;
        public int InteractiveZoneRadius { get; set; } = 2;
        public int CrossingReadyZoneRadius { get; set; } = 3;
        public int MaxRemoteZonesPerPlayer { get; set; } = 98;
        public float PortalInterestActivationDistance { get; set; } = 128f;
        public double RemoteUnloadGraceSeconds { get; set; } = 10d;
        /// <summary>How far past a portal plane a traveller is placed on exit.</summary>
        public float PortalPlaneEpsilon { get; set; } = .02f;

        /// <summary>Clamps every value into the range the portal runtime accepts.</summary>
        public void Validate()
        {
            // NaN is tested first because Math.Min and Math.Max pass NaN through. Infinities need
            // no test: +∞ becomes 1 and −∞ becomes 0.05. For example, 1.7 gives 1 and 0.01 gives
            // 0.05.
            PortalRenderScale = float.IsNaN(PortalRenderScale) ? 1f : Math.Max(.05f, Math.Min(1f, PortalRenderScale));
            MaxPortalRenderPassesPerFrame = Math.Max(0, MaxPortalRenderPassesPerFrame);
            MinPortalScreenPixels = Finite(MinPortalScreenPixels, 64f);
            MaxPortalViewDistance = Finite(MaxPortalViewDistance, 400f);
            RenderZoneRadius = Math.Max(0, RenderZoneRadius);
            // The radii are clamped in order, each against the already-clamped one before it. For
            // example, render 3, interactive 1 and crossing-ready 2 all become 3.
            InteractiveZoneRadius = Math.Max(RenderZoneRadius, InteractiveZoneRadius);
            CrossingReadyZoneRadius = Math.Max(InteractiveZoneRadius, CrossingReadyZoneRadius);
            // Zero or a negative count becomes 1, so at least one remote zone per player is always
            // allowed. There is no upper bound.
            MaxRemoteZonesPerPlayer = Math.Max(1, MaxRemoteZonesPerPlayer);
            PortalInterestActivationDistance = Finite(PortalInterestActivationDistance, 128f);
            // Only a lower bound of zero applies, so any finite grace period is kept.
            RemoteUnloadGraceSeconds = double.IsNaN(RemoteUnloadGraceSeconds) || double.IsInfinity(RemoteUnloadGraceSeconds)
                ? 10d : Math.Max(0d, RemoteUnloadGraceSeconds);
            PortalPlaneEpsilon = Finite(PortalPlaneEpsilon, .02f);
        }

        /// <summary>
        /// Non-finite values take the fallback, and finite negatives become 0. For example, −5
        /// gives 0 and +∞ gives the fallback, so a value like 1e9 passes through unchanged.
        /// </summary>
        private static float Finite(float value, float fallback) =>
            float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(0f, value);
    }
}
