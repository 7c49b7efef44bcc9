/*
 * Works out which weather environment a world position would have, and swaps its lighting into the
 * scene for a portal render. Apply snapshots the directional light, RenderSettings, sun and fog
 * shader globals and the cloud material, then writes values blended from the remote environment.
 * Restore writes the snapshot back, so the two calls must bracket the render. The day, night,
 * morning and evening blend weights come from the Harmony prefix on EnvMan.SetEnv, which copies
 * them each time the game sets its own environment. GetLighting and GetFogDensity return the same
 * blends as values without touching global state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim;

/// <summary>Applies the environment selected for a remote point to the render globals while a portal view renders.</summary>
/// <remarks>
/// Environment selection is seeded by the current environment day. The remote
/// point's biome is sampled directly and combined with the day-part weights
/// captured from the local client; <see cref="Restore"/> puts the saved
/// lighting, fog and cloud values back afterwards.
/// </remarks>
internal static class ValheimRemoteEnvironment
{
    /// <summary>
    /// Private EnvMan members are reached by reflection; any of them may resolve to null, which
    /// GetEnvironmentAt checks before use.
    /// </summary>
    private static readonly FieldInfo TotalSecondsField = AccessTools.Field(typeof(EnvMan), "m_totalSeconds");
    private static readonly FieldInfo SmoothDayField = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
    private static readonly FieldInfo ForceEnvField = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
    private static readonly MethodInfo OverrideMethod = AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride");
    private static readonly MethodInfo SelectMethod = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
    private static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");
    private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");
    private static readonly int SkyboxSunDirId = Shader.PropertyToID("_SkyboxSunDir");
    private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    private static readonly int RainId = Shader.PropertyToID("_Rain");
    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    /// <summary>
    /// Maps a packed 32-unit cell key to the environment period it was computed for and the
    /// environment chosen. A null choice is cached too.
    /// </summary>
    private static readonly Dictionary<long, (long Day, EnvSetup Env)> Cache = new();
    /// <summary>
    /// Starts at full day, so blends before the first SetEnv capture use day values only.
    /// </summary>
    internal static float DayWeight = 1f;
    internal static float NightWeight;
    internal static float MorningWeight;
    internal static float EveningWeight;

    /// <summary>
    /// True only after every value below has been captured; Restore writes nothing unless it is
    /// set.
    /// </summary>
    private static bool _applied;
    private static Quaternion _lightRotation;
    private static float _lightIntensity;
    private static Color _lightColor;
    private static Color _fogColor;
    private static Color _ambient;
    private static Color _sunFogColor;
    private static Color _sunColor;
    private static Color _ambientColor;
    private static float _fogDensity;
    private static float _rain;
    private static float _opacity;
    private static Vector4 _skyboxSunDir;
    private static Vector4 _sunDir;
    private static bool _hadClouds;

    public static void Apply(Vector3 position)
    {
        if (!SolvaliaPlugin.IsPortalRenderingEnabled) return;
        // Cleared first, so an Apply that returns early makes the next Restore a no-op instead of
        // replaying an old snapshot.
        _applied = false;
        var env = GetEnvironmentAt(position);
        var manager = EnvMan.instance;
        if (env == null || manager == null || manager.m_dirLight == null) return;

        var current = manager.GetCurrentEnvironment();
        // Same environment name as the local one: nothing is saved or changed.
        if (current != null && current.m_name == env.m_name) return;

        var light = manager.m_dirLight;
        _lightRotation = light.transform.rotation;
        _lightIntensity = light.intensity;
        _lightColor = light.color;
        _fogColor = RenderSettings.fogColor;
        _fogDensity = RenderSettings.fogDensity;
        _ambient = RenderSettings.ambientLight;
        _sunFogColor = Shader.GetGlobalColor(SunFogColorId);
        _sunColor = Shader.GetGlobalColor(SunColorId);
        _ambientColor = Shader.GetGlobalColor(AmbientColorId);
        _skyboxSunDir = Shader.GetGlobalVector(SkyboxSunDirId);
        _sunDir = Shader.GetGlobalVector(SunDirId);
        // The shared material is changed, which affects every renderer using it; that is why its
        // two floats are saved and restored.
        var clouds = manager.m_clouds == null ? null : manager.m_clouds.sharedMaterial;
        _hadClouds = clouds != null;
        if (clouds != null)
        {
            _rain = clouds.GetFloat(RainId);
            _opacity = clouds.GetFloat(OpacityId);
        }
        _applied = true;

        var day = DayWeight;
        var night = NightWeight;
        var morning = MorningWeight;
        var evening = EveningWeight;

        float fraction;
        // Falls back to 0.5 when the private smooth day fraction cannot be read.
        if (SmoothDayField?.GetValue(manager) is float smoothDay) fraction = smoothDay;
        else fraction = 0.5f;
        // The last factor turns the sun 360 degrees per day; for example, fraction 0.5 gives -90 +
        // 180 = 90 degrees and 0.25 gives 0.
        light.transform.rotation = Quaternion.Euler(-90.0f + env.m_sunAngle, 0.0f, 0.0f) *
                                   Quaternion.Euler(0.0f, -90.0f, 0.0f) *
                                   Quaternion.Euler(-90.0f + 360.0f * fraction, 0.0f, 0.0f);
        // Any night weight flips the light 180 degrees, so it shines from the opposite side.
        if (night > 0.0f) light.transform.rotation *= Quaternion.Euler(180.0f, 0.0f, 0.0f);
        light.intensity = env.m_lightIntensityDay * day + env.m_lightIntensityNight * night;

        var sunColor = env.m_sunColorNight * night;
        // Day, morning and evening sun colours are added only when the day weight is positive;
        // pure night weights (0, 1, 0, 0) leave just the night colour.
        if (day > 0.0f) sunColor += env.m_sunColorDay * day + env.m_sunColorMorning * morning + env.m_sunColorEvening * evening;
        light.color = sunColor;

        var fog = env.m_fogColorNight * night + env.m_fogColorDay * day + env.m_fogColorMorning * morning + env.m_fogColorEvening * evening;
        RenderSettings.fogColor = fog;

        var sunFog = env.m_fogColorSunNight * night;
        if (day > 0.0f) sunFog += env.m_fogColorSunDay * day + env.m_fogColorSunMorning * morning + env.m_fogColorSunEvening * evening;
        // The blend factor is 3 × max(night, day) clamped to 1. For example, day 0.2 gives 60%
        // sun-fog colour, and from about 0.34 the sun-fog colour is used fully.
        sunFog = Color.Lerp(fog, sunFog, Mathf.Clamp01(Mathf.Max(night, day) * 3.0f));

        RenderSettings.fogDensity = env.m_fogDensityNight * night + env.m_fogDensityDay * day + env.m_fogDensityMorning * morning + env.m_fogDensityEvening * evening;
        // Ambient colour depends on the day weight alone.
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);
        // Negated forward points from the scene toward the light.
        Shader.SetGlobalVector(SkyboxSunDirId, -light.transform.forward);
        Shader.SetGlobalVector(SunDirId, -light.transform.forward);
        Shader.SetGlobalColor(SunFogColorId, sunFog);
        // The shader sun colour is premultiplied by intensity.
        Shader.SetGlobalColor(SunColorId, light.color * light.intensity);
        Shader.SetGlobalColor(AmbientColorId, RenderSettings.ambientLight);

        if (clouds != null)
        {
            clouds.SetFloat(RainId, env.m_rainCloudAlpha);
            clouds.SetFloat(OpacityId, env.m_cloudOpacityDay * day + env.m_cloudOpacityEvening * evening + env.m_cloudOpacityMorning * morning + env.m_cloudOpacityNight * night);
        }
    }

    public static void Restore()
    {
        // Clearing the flag makes a second Restore after one Apply do nothing.
        if (!_applied) return;
        _applied = false;
        var manager = EnvMan.instance;
        if (manager == null || manager.m_dirLight == null) return;
        var light = manager.m_dirLight;
        light.transform.rotation = _lightRotation;
        light.intensity = _lightIntensity;
        light.color = _lightColor;
        RenderSettings.fogColor = _fogColor;
        RenderSettings.fogDensity = _fogDensity;
        RenderSettings.ambientLight = _ambient;
        Shader.SetGlobalColor(SunFogColorId, _sunFogColor);
        Shader.SetGlobalColor(SunColorId, _sunColor);
        Shader.SetGlobalColor(AmbientColorId, _ambientColor);
        Shader.SetGlobalVector(SkyboxSunDirId, _skyboxSunDir);
        Shader.SetGlobalVector(SunDirId, _sunDir);
        var clouds = manager.m_clouds == null ? null : manager.m_clouds.sharedMaterial;
        // Cloud floats are written back only when Apply read them from a material.
        if (_hadClouds && clouds != null)
        {
            clouds.SetFloat(RainId, _rain);
            clouds.SetFloat(OpacityId, _opacity);
        }
    }

    internal static void GetLighting(Vector3 position, out Color fog, out Color ambient, out Color sun)
    {
        var day = DayWeight;
        var night = NightWeight;
        var morning = MorningWeight;
        var evening = EveningWeight;
        var manager = EnvMan.instance;
        // Falls back to the local environment when the position yields none, and to current render
        // settings with a half-white sun when neither exists. The sun output already includes
        // light intensity.
        var env = GetEnvironmentAt(position) ?? (manager == null ? null : manager.GetCurrentEnvironment());
        if (env == null) { fog = RenderSettings.fogColor; ambient = RenderSettings.ambientLight; sun = Color.white * .5f; return; }
        fog = env.m_fogColorNight * night + env.m_fogColorDay * day + env.m_fogColorMorning * morning + env.m_fogColorEvening * evening;
        ambient = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);
        var sunColor = env.m_sunColorNight * night;
        if (day > 0)
            sunColor += env.m_sunColorDay * day + env.m_sunColorMorning * morning + env.m_sunColorEvening * evening;
        sun = sunColor * (env.m_lightIntensityDay * day + env.m_lightIntensityNight * night);
    }



    internal static float GetFogDensity(Vector3 position)
    {
        var manager = EnvMan.instance;
        // Same fallback order as GetLighting, weighted like Apply's fog density.
        var env = GetEnvironmentAt(position) ?? (manager == null ? null : manager.GetCurrentEnvironment());
        if (env == null) return RenderSettings.fogDensity;
        return env.m_fogDensityNight * NightWeight +
            env.m_fogDensityDay * DayWeight +
            env.m_fogDensityMorning * MorningWeight +
            env.m_fogDensityEvening * EveningWeight;
    }

    /// <summary>
    /// Returns null while a forced or override environment is active, so portal views then follow
    /// the local environment.
    /// </summary>
    internal static EnvSetup GetEnvironmentAt(Vector3 position)
    {
        var manager = EnvMan.instance;
        if (manager == null || WorldGenerator.instance == null ||
            TotalSecondsField == null || SelectMethod == null) return null;
        try
        {
            if (ForceEnvField?.GetValue(manager) is string forced && !string.IsNullOrEmpty(forced)) return null;
            if (OverrideMethod?.Invoke(manager, null) is string overrideName && !string.IsNullOrEmpty(overrideName)) return null;
            // Period number = total seconds ÷ environment duration with integer division; the
            // divisor is at least 1. For example, 2500 s with duration 1000 gives period 2.
            var day = (long)(double)TotalSecondsField.GetValue(manager) / Math.Max(1L, manager.m_environmentDuration);
            // x and z are rounded to 32-unit cells. The x cell fills the upper 32 bits, and the z
            // cell is cast to uint so a negative value does not sign-extend over them. For
            // example, position (100, -50) gives cells 3 and -2.
            var key = ((long)Mathf.RoundToInt(position.x / 32f) << 32) ^ (uint)Mathf.RoundToInt(position.z / 32f);
            // A cached cell is reused only within the same period, so selections change as periods
            // pass.
            if (Cache.TryGetValue(key, out var cached) && cached.Day == day) return cached.Env;
            var sector = WorldGenerator.instance.GetBiomeSector(position, false);
            var available = manager.GetAvailableEnvironments(sector);
            EnvSetup selected = null;
            if (available != null && available.Count > 0)
            {
                // Seed the weighted selection with the day and restore the RNG state afterwards.
                var entries = new List<EnvEntry>(available);
                // Seeding with the period makes every cell in the same biome sector pick the same
                // environment for that period. The saved Random state is restored afterwards, so
                // the game's own random sequence is not shifted.
                var state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)day);
                selected = SelectMethod.Invoke(manager, new object[] { entries }) as EnvSetup;
                UnityEngine.Random.state = state;
                // Apply the Ashlands and Deep North overrides; the last match wins.
                bool ashlands = WorldGenerator.IsAshlands(position.x, position.z), deepNorth = WorldGenerator.IsDeepnorth(position.x, position.z);
                foreach (var entry in entries)
                {
                    if (entry.m_ashlandsOverride && ashlands) selected = entry.m_env;
                    if (entry.m_deepnorthOverride && deepNorth) selected = entry.m_env;
                }
            }
            // The whole cache is cleared once it exceeds 64 entries, then the current cell is
            // added.
            if (Cache.Count > 64) Cache.Clear();
            Cache[key] = (day, selected);
            return selected;
        }
        catch
        {
            // Any reflection or game exception is reported as no environment.
            return null;
        }
    }
}

/// <summary>
/// Harmony binds the prefix arguments to SetEnv's parameters by name. Because the prefix returns
/// void, the original method always runs afterwards.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "SetEnv")]
internal static class EnvManSetEnvCapturePatch
{
    // Capture the day-part weights that vanilla passes to SetEnv.
    private static void Prefix(float dayInt, float nightInt, float morningInt, float eveningInt)
    {
        ValheimRemoteEnvironment.DayWeight = dayInt;
        ValheimRemoteEnvironment.NightWeight = nightInt;
        ValheimRemoteEnvironment.MorningWeight = morningInt;
        ValheimRemoteEnvironment.EveningWeight = eveningInt;
    }
}
