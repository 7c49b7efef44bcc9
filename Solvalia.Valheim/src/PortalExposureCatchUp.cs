/*
 * Temporarily speeds up post-processing eye adaptation so exposure catches up quickly, then puts
 * each profile's speeds back. Begin raises every enabled profile to at least the catch-up speed,
 * records first-seen originals, and starts a 1.5 s unscaled timer. Tick calls Restore once the
 * timer runs out. Restore writes back the recorded speeds and also resets profiles that showed up
 * later at exactly 8/8, using the first recorded pair.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Valheim's tonemapper uses the auto-exposure histogram. During a flash-journey this
    /// temporarily allows the engine to adapt fast enough toward the target level; the
    /// profile's own settings return after a short catch-up period.
    /// </summary>
    internal static class PortalExposureCatchUp
    {
        private const float CatchUpSpeed = 8f;
        /// <summary>
        /// Unscaled time, so a changed time scale does not stretch the window.
        /// </summary>
        private const float CatchUpSeconds = 1.5f;
        /// <summary>
        /// Only first-seen values are kept, so a repeat Begin inside the window does not record the
        /// raised 8/8 as original.
        /// </summary>
        private static readonly Dictionary<UnityEngine.PostProcessing.PostProcessingProfile, (float Up, float Down)> Original = new Dictionary<UnityEngine.PostProcessing.PostProcessingProfile, (float Up, float Down)>();
        /// <summary>
        /// Profiles already at exactly 8/8 before Begin; Restore's second pass skips them so their
        /// own values survive.
        /// </summary>
        private static readonly HashSet<UnityEngine.PostProcessing.PostProcessingProfile> Untouched = new HashSet<UnityEngine.PostProcessing.PostProcessingProfile>();
        private static float _until;

        internal static void Begin()
        {
            if (!PortalManagerConfig.ExposureCatchUp.Value) return;
            foreach (UnityEngine.PostProcessing.PostProcessingBehaviour behaviour in Object.FindObjectsOfType<UnityEngine.PostProcessing.PostProcessingBehaviour>())
            {
                UnityEngine.PostProcessing.PostProcessingProfile profile = behaviour.profile;
                if (profile == null || !profile.eyeAdaptation.enabled) continue;
                UnityEngine.PostProcessing.EyeAdaptationModel.Settings settings = profile.eyeAdaptation.settings;
                if (!Original.ContainsKey(profile))
                {
                    if (settings.speedUp == CatchUpSpeed && settings.speedDown == CatchUpSpeed) { Untouched.Add(profile); continue; }
                    Original[profile] = (settings.speedUp, settings.speedDown);
                }
                // A faster speed is kept: speedUp 12 stays 12, while speedDown 1 becomes 8.
                settings.speedUp = Mathf.Max(settings.speedUp, CatchUpSpeed);
                settings.speedDown = Mathf.Max(settings.speedDown, CatchUpSpeed);
                // The settings are read as a copy and must be written back to take effect.
                profile.eyeAdaptation.settings = settings;
            }
            // Starts or extends the timer only if some profile was recorded.
            if (Original.Count > 0) _until = Time.unscaledTime + CatchUpSeconds;
        }

        internal static void Tick()
        {
            if (Original.Count > 0 && Time.unscaledTime >= _until) Restore();
        }

        internal static void Restore()
        {
            if (Original.Count == 0) return;
            (float Up, float Down)? first = null;
            foreach (KeyValuePair<UnityEngine.PostProcessing.PostProcessingProfile, (float Up, float Down)> entry in Original)
            {
                first ??= entry.Value;
                // A destroyed profile is skipped, but its values can still become the fallback.
                if (entry.Key == null) continue;
                UnityEngine.PostProcessing.EyeAdaptationModel.Settings settings = entry.Key.eyeAdaptation.settings;
                settings.speedUp = entry.Value.Up;
                settings.speedDown = entry.Value.Down;
                entry.Key.eyeAdaptation.settings = settings;
            }
            // Active camera behaviours can swap profiles during the journey; do not leave
            // those late profiles permanently at CatchUpSpeed.
            foreach (UnityEngine.PostProcessing.PostProcessingBehaviour behaviour in Object.FindObjectsOfType<UnityEngine.PostProcessing.PostProcessingBehaviour>())
            {
                UnityEngine.PostProcessing.PostProcessingProfile profile = behaviour.profile;
                if (profile == null || Original.ContainsKey(profile) || Untouched.Contains(profile)) continue;
                UnityEngine.PostProcessing.EyeAdaptationModel.Settings settings = profile.eyeAdaptation.settings;
                // Only an exact 8/8 pair counts as raised; a late profile at other speeds is left
                // alone.
                if (settings.speedUp == CatchUpSpeed && settings.speedDown == CatchUpSpeed)
                {
                    // Never null here, because Original was non-empty when the loop above ran.
                    settings.speedUp = first.Value.Up;
                    settings.speedDown = first.Value.Down;
                    profile.eyeAdaptation.settings = settings;
                }
            }
            Original.Clear();
            Untouched.Clear();
        }
    }
}
