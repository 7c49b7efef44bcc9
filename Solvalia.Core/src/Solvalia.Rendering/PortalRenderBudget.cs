/*
 * Plans and schedules portal view rendering. PortalRenderBudget counts passes per frame and clamps
 * recursion depth. PortalRenderManager sorts candidates by descending priority, resets that shared
 * budget, grants passes until the size threshold or pass limit rejects them and lowers resolution
 * with depth. PortalViewHistory remembers each view's path signature to report when it changed.
 * PortalViewScheduler picks a tier, scale and frame interval from screen coverage, raises slower
 * views to every frame while the total render rate fits, decides when a view is due and rounds
 * texture sizes.
 */
using System;
using System.Collections.Generic;
using Solvalia.Core;

namespace Solvalia.Rendering
{
    public sealed class PortalRenderBudget
    {
        public PortalRenderBudget(int maxPassesPerFrame = 6, int maxRecursionDepth = 2, float minPortalScreenPixels = 64f)
        {
            if (maxPassesPerFrame < 0) throw new ArgumentOutOfRangeException(nameof(maxPassesPerFrame));
            if (maxRecursionDepth < 0) throw new ArgumentOutOfRangeException(nameof(maxRecursionDepth));
            if (minPortalScreenPixels < 0f) throw new ArgumentOutOfRangeException(nameof(minPortalScreenPixels));
            MaxPassesPerFrame = maxPassesPerFrame; MaxRecursionDepth = maxRecursionDepth; MinPortalScreenPixels = minPortalScreenPixels;
        }
        public int MaxPassesPerFrame { get; } public int MaxRecursionDepth { get; } public float MinPortalScreenPixels { get; }
        public int PassesUsed { get; private set; }
        public void BeginFrame() => PassesUsed = 0;
        /// <summary>
        /// Rejected requests do not use up a pass. Depth is clamped to [0, MaxRecursionDepth], so a
        /// request of 5 against a maximum of 2 gets 2, and a negative request gets 0.
        /// </summary>
        public bool TryAcquire(float projectedPixels, int requestedDepth, out int depth)
        {
            depth = 0;
            if (projectedPixels < MinPortalScreenPixels || PassesUsed >= MaxPassesPerFrame) return false;
            depth = Math.Max(0, Math.Min(MaxRecursionDepth, requestedDepth));
            PassesUsed++;
            return true;
        }
    }
    public readonly struct PortalRenderCandidate
    {
        public PortalRenderCandidate(Portal portal, float projectedPixels, int requestedDepth, float priority) { Portal = portal; ProjectedPixels = projectedPixels; RequestedDepth = requestedDepth; Priority = priority; }
        public Portal Portal { get; } public float ProjectedPixels { get; } public int RequestedDepth { get; } public float Priority { get; }
    }
    public readonly struct PortalRenderPass
    {
        public PortalRenderPass(Portal portal, int recursionDepth, float resolutionScale) { Portal = portal; RecursionDepth = recursionDepth; ResolutionScale = resolutionScale; }
        public Portal Portal { get; } public int RecursionDepth { get; } public float ResolutionScale { get; }
    }
    public sealed class PortalRenderManager
    {
        private readonly PortalRenderBudget _budget;
        public PortalRenderManager(PortalRenderBudget budget) { _budget = budget ?? throw new ArgumentNullException(nameof(budget)); }
        public IReadOnlyList<PortalRenderPass> BuildPlan(IEnumerable<PortalRenderCandidate> candidates)
        {
            List<PortalRenderCandidate> sorted = new List<PortalRenderCandidate>(candidates);
            // List.Sort is not stable, so candidates with equal priority can come out in any
            // order.
            sorted.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            List<PortalRenderPass> passes = new List<PortalRenderPass>();
            // The budget is reset for every plan, so PassesUsed afterwards reflects only the
            // passes granted by this call.
            _budget.BeginFrame();
            foreach (PortalRenderCandidate candidate in sorted)
                if (_budget.TryAcquire(candidate.ProjectedPixels, candidate.RequestedDepth, out int depth))
                {
                    // Depth 1 gives .8 and depth 2 gives .6; deeper levels bottom out at .35, so
                    // depth 4 would get .35 rather than .2.
                    float scale = depth == 0 ? 1f : Math.Max(.35f, 1f - depth * .2f);
                    passes.Add(new PortalRenderPass(candidate.Portal, depth, scale));
                }
            return passes;
        }
    }
    public sealed class PortalViewHistory
    {
        private readonly Dictionary<string, string> _signatures = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool BeginView(string viewKey, Core.PortalPath path)
        {
            // Returns true and stores the new signature the first time a key is seen or whenever
            // the path signature differs; an unchanged path returns false.
            if (!_signatures.TryGetValue(viewKey, out string existing) || existing != path.Signature)
            {
                _signatures[viewKey] = path.Signature;
                return true;
            }

            return false;
        }
        public void Invalidate(string viewKey) => _signatures.Remove(viewKey);
        public void Clear() => _signatures.Clear();
    }
    public readonly struct PortalViewSchedule
    {
        public PortalViewSchedule(PortalViewTier tier, float resolutionScale, int frameInterval)
        { Tier = tier; ResolutionScale = resolutionScale; FrameInterval = Math.Max(1, frameInterval); }
        public PortalViewTier Tier { get; } public float ResolutionScale { get; } public int FrameInterval { get; }
    }
    public static class PortalViewScheduler
    {
        public const float HighCoverage = .35f;
        public const float MediumCoverage = .12f;
        public const float EveryFrameMediumCoverage = .2f;
        public const int LowTierInterval = 4;
        public const int MinimalTierInterval = 8;
        public static PortalViewSchedule Select(float screenCoverage, bool nearCamera, bool adaptive, float baseScale, bool belowMinimumSize = false)
        {
            // NaN or infinite scales become 1, and other scales are clamped to [.05, 1].
            baseScale = float.IsNaN(baseScale) || float.IsInfinity(baseScale) ? 1f : Math.Max(.05f, Math.Min(1f, baseScale));
            // The checks are ordered. Small distant views get Minimal every 8 frames;
            // non-adaptive, near or at least .35-coverage views get High every frame; at least .12
            // gives Medium, every frame from .2 and otherwise every 2; the rest get Low every 4.
            // Example: coverage .15, adaptive and not near gives Medium at interval 2.
            if (belowMinimumSize && !nearCamera) return new PortalViewSchedule(PortalViewTier.Minimal, baseScale, MinimalTierInterval);
            if (!adaptive || nearCamera || screenCoverage >= HighCoverage) return new PortalViewSchedule(PortalViewTier.High, baseScale, 1);
            if (screenCoverage >= MediumCoverage) return new PortalViewSchedule(PortalViewTier.Medium, baseScale, screenCoverage >= EveryFrameMediumCoverage ? 1 : 2);
            return new PortalViewSchedule(PortalViewTier.Low, baseScale, LowTierInterval);
        }
        public static void RaiseRatesWithinBudget(PortalViewSchedule[] schedules, int count, int rendersPerFrame)
        {
            if (schedules == null) throw new ArgumentNullException(nameof(schedules));
            count = Math.Min(count, schedules.Length);
            // The requested rate is the sum of 1/interval, so intervals 1, 2 and 4 ask for 1.75
            // renders per frame.
            float requested = 0f; for (int i = 0; i < count; i++) requested += 1f / schedules[i].FrameInterval;
            float budget = Math.Max(1, rendersPerFrame) + .0001f;
            for (int i = 0; i < count; i++)
            {
                PortalViewSchedule schedule = schedules[i];
                if (schedule.FrameInterval == 1) continue;
                // Promoting a view swaps its share for a full render. Example with 3 renders per
                // frame: from 1.75, promoting the interval-2 view gives 2.25, then the interval-4
                // view gives 3.0, which still fits under 3.0001.
                float rate = requested - 1f / schedule.FrameInterval + 1f;
                if (rate > budget) continue;
                schedules[i] = new PortalViewSchedule(schedule.Tier, schedule.ResolutionScale, 1);
                requested = rate;
            }
        }
        public static bool IsDue(int frame, int lastRenderedFrame, int frameInterval)
            => lastRenderedFrame < 0 || frame - lastRenderedFrame >= Math.Max(1, frameInterval) || frame < lastRenderedFrame;
        public static int QuantizeTextureSize(float pixels, int quantum = 32, int minimum = 32, int maximum = 4096)
        {
            if (quantum <= 0) throw new ArgumentOutOfRangeException(nameof(quantum));
            if (float.IsNaN(pixels) || pixels <= 0f) return minimum;
            // Pixels are capped at maximum and then rounded up to the quantum, so 100 becomes 128;
            // NaN or non-positive sizes give minimum.
            int rounded = (int)Math.Ceiling(Math.Min(pixels, maximum) / quantum) * quantum;
            return Math.Max(minimum, Math.Min(maximum, rounded));
        }
    }
}
