/*
 * Collects streaming and portal-view counters in static fields and writes them to the log on two
 * independent timers. Other code adds to the public counters directly, or through AddSceneTime and
 * AddViewRender, which convert Stopwatch ticks to milliseconds and track maxima. TickPerformance
 * counts each call as one frame and logs view-render cost every ten seconds of unscaled time,
 * clearing only its own private totals. Flush runs at most once per second, logs the streaming
 * counters only when the option is on and something happened, and then clears them.
 */
namespace Solvalia.Valheim
{
    using BepInEx.Logging;
    using System;
    using System.Diagnostics;
    using UnityEngine;

    /// <summary>
    /// Streaming and view-rendering counters: how many zones are loaded,
    /// how much time goes into the portal view cameras, and how much into
    /// patching the exit scene.
    /// </summary>
    internal static class PortalStreamingStats
    {
        /// <summary>
        /// Written directly by other code; Flush zeroes all of these except the two retained counts
        /// below at the end of every one-second window.
        /// </summary>
        internal static int ZonesSpawned;
        internal static int TerrainRequests;
        internal static double ZoneLoadMs;
        internal static int ExitObjectsCreated;
        internal static double SceneMs;
        internal static double SceneMaxMs;
        internal static int ObjectsDestroyed;
        internal static int DestroysDeferred;
        internal static int MaxDestroysPerTick;
        /// <summary>
        /// RetainedAreas and RetainedZones are reported by Flush but never cleared by it, so each
        /// log shows whatever value was last stored.
        /// </summary>
        internal static int RetainedAreas;
        internal static int RetainedZones;

        private const float PerfSeconds = 10f;
        private static int _viewRenders;
        private static double _viewRenderMs;
        private static double _viewRenderMaxMs;
        private static int _largestViewWidth;
        private static int _largestViewHeight;
        private static int _perfFrames;
        /// <summary>
        /// A negative start means no performance window is open yet; the first TickPerformance call
        /// opens one at the current time.
        /// </summary>
        private static float _perfStart = -1f;
        /// <summary>
        /// Starts at zero, so the first Flush call always gets past the throttle.
        /// </summary>
        private static float _nextLogAt;

        internal static bool Enabled =>
            PortalManagerConfig.LogStreamingStats != null &&
            PortalManagerConfig.LogStreamingStats.Value;

        internal static double Milliseconds(long ticks)
        {
            // For example, with a Stopwatch frequency of 10,000,000 ticks per second, 25,000 ticks
            // give 2.5 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        internal static void AddSceneTime(long ticks)
        {
            var ms = Milliseconds(ticks);
            SceneMs += ms;
            if (ms > SceneMaxMs)
            {
                SceneMaxMs = ms;
            }
        }

        internal static void AddViewRender(Camera camera, long ticks)
        {
            var ms = Milliseconds(ticks);
            _viewRenders++;
            _viewRenderMs += ms;
            if (ms > _viewRenderMaxMs)
            {
                _viewRenderMaxMs = ms;
            }

            // The largest view is chosen by pixel area, so 1024x512 (524,288) replaces 640x640
            // (409,600). Cameras without a target texture are timed but never counted here.
            var target = camera.targetTexture;
            if (target != null &&
                target.width * target.height >
                    _largestViewWidth * _largestViewHeight)
            {
                _largestViewWidth = target.width;
                _largestViewHeight = target.height;
            }
        }

        internal static void TickPerformance(
            ManualLogSource logger,
            Func<string> state)
        {
            var now = Time.unscaledTime;
            if (_perfStart < 0f)
            {
                _perfStart = now;
            }

            // Each call counts as one frame, so fps below is calls divided by elapsed seconds.
            _perfFrames++;
            var elapsed = now - _perfStart;
            if (elapsed < PerfSeconds)
            {
                return;
            }

            // Keeps the per-frame divisions from dividing by zero.
            var frames = Mathf.Max(1, _perfFrames);
            // For example, 600 calls over 10 s with 1200 view renders taking 300 ms log 60 fps,
            // 2.0 cameras per frame and 0.5 ms per frame. The state callback runs only when a line
            // is logged.
            logger?.LogInfo(
                $"Cyronor performance ({elapsed:0} s): " +
                $"{_perfFrames / elapsed:0} fps; " +
                $"portal cameras {(float)_viewRenders / frames:0.0}/frame, " +
                $"{_viewRenderMs / frames:0.0} ms/frame CPU " +
                $"(max {_viewRenderMaxMs:0.0} ms)" +
                (_largestViewWidth > 0
                    ? $", largest {_largestViewWidth}x{_largestViewHeight}"
                    : "") +
                $"; {state()}.");

            // The next window is measured from this log, not from the old start plus ten seconds.
            _perfStart = now;
            _perfFrames = 0;
            _viewRenders = 0;
            _viewRenderMs = 0;
            _viewRenderMaxMs = 0;
            _largestViewWidth = 0;
            _largestViewHeight = 0;
        }

        internal static void Flush(ManualLogSource logger)
        {
            var now = Time.unscaledTime;
            if (now < _nextLogAt)
            {
                return;
            }

            // The next slot is set before the check, so counters are cleared once per second even
            // when logging is off or nothing was counted.
            _nextLogAt = now + 1f;
            if (Enabled &&
                (ZonesSpawned > 0 || TerrainRequests > 0 ||
                 ExitObjectsCreated > 0 || ObjectsDestroyed > 0 ||
                 DestroysDeferred > 0))
            {
                logger?.LogInfo(
                    $"Portal streaming/s: zones {ZonesSpawned} spawned, " +
                    $"{TerrainRequests} terrain requests, {ZoneLoadMs:0.0} ms; " +
                    $"exit objects {ExitObjectsCreated} created, " +
                    $"scene patch {SceneMs:0.0} ms (max tick {SceneMaxMs:0.00} ms); " +
                    $"destroyed {ObjectsDestroyed} (max {MaxDestroysPerTick}/tick), " +
                    $"{DestroysDeferred} deferred; " +
                    $"retained {RetainedAreas} area(s), {RetainedZones} zone(s).");
            }

            ZonesSpawned = 0;
            TerrainRequests = 0;
            ZoneLoadMs = 0;
            ExitObjectsCreated = 0;
            SceneMs = 0;
            SceneMaxMs = 0;
            ObjectsDestroyed = 0;
            DestroysDeferred = 0;
            MaxDestroysPerTick = 0;
        }
    }
}
