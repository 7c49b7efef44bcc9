using System;
using System.Collections.Generic;
using Jotunn.Utils;
using Solvalia.Core;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Solvalia.Valheim;

/// <summary>
/// Weather and place-coded effects around an activated Cyronor momentarily take on the character
/// of the land far away: cold, heat, rain, snow, wind, fog, mist and aurora.
/// Cosmetic only; cheap and self-culling.
/// </summary>
internal sealed class CyronorAtmosphere : MonoBehaviour
{
    private const float CheckSeconds = 2f;
    private const float ActiveDistance = 45f;
    private const float FogThreshold = 0.008f;
    private const float FogFull = 0.03f;
    private const float AuroraThreshold = 0.15f;
    private const float AuroraDrift = 0.02f;

    private Cyronor _portal;
    private readonly List<ParticleSystem> _systems = new();
    // Instantiated copies of vanilla effects, destroyed on every clear.
    private readonly List<GameObject> _extras = new();
    // Our own renderers get a remote-weather colour every refresh, so the effect stays decoupled
    // from whichever sky rules vanilla happens to have applied this frame.
    private readonly List<Tinted> _tinted = new();
    private Transform _root;
    private Light _heatLight;
    private Light _auroraLight;
    private Gradient _auroraColors;
    private string _key = "?";
    private bool _running;
    private float _nextCheck;

    /// <summary>One emission mesh per emitter shape, shared by every layer that uses it.</summary>
    private static readonly Dictionary<Emitter, Mesh> EmitterMeshes = new();

    /// <summary>Successful rebuilds reported by name - changes only, so a day/night flip stays quiet.</summary>
    private static readonly HashSet<string> Logged = new(StringComparer.Ordinal);

    private void Awake()
    {
        _portal = GetComponent<Cyronor>();
    }

    private void OnDestroy()
    {
        Clear();
    }

    private void Update()
    {
        // The heat shimmers on its own rhythm without any rebuild.
        if (_heatLight != null)
            _heatLight.intensity = 0.55f + 0.3f * Mathf.PerlinNoise(Time.time * 1.9f,
                transform.position.x * 0.1f);
        if (_auroraLight != null && _auroraColors is not null)
        {
            // The glow rides the colour wash so its light stays the veil's colour,
            // and its intensity breathes slowly.
            _auroraLight.color = AuroraColor(0f);
            // The glow scales with its range, which is 3 + 3 × aurora. At aurora 1 this gives 6 ×
            // 0.06 = 0.36, breathing down to 70% of that.
            _auroraLight.intensity = _auroraLight.range * 0.06f
                * (0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 0.3f,
                    transform.position.z * 0.1f));
        }
        if (Time.time < _nextCheck)
            return;
        // _nextCheck starts at zero, so the first Update refreshes immediately.
        _nextCheck = Time.time + CheckSeconds;
        Refresh();
    }

    private void Refresh()
    {
        Camera camera = Utils.GetMainCamera();
        bool nearby = camera != null
            && (camera.transform.position - transform.position).sqrMagnitude < ActiveDistance * ActiveDistance;
        // The atmosphere hangs off the portal's visual, so without one there is nothing to build
        // on.
        bool config = PortalManagerConfig.EnableAtmosphere.Value && _portal != null && _portal.m_odinVisual != null;
        if (!config || !nearby)
        {
            SetRunning(false);
            // Turning the feature off tears the tree down once and parks the key at "?". Merely
            // walking away only deactivates the tree, so coming back with an unchanged key resumes
            // without a rebuild.
            if (!config && _key != "?")
                Rebuild("?", Aspect.None, linked: false, Heightmap.Biome.None, 0f, default);
            return;
        }

        bool linked = Destination(out Vector3 exit);
        Aspect aspects = Aspect.None;
        Heightmap.Biome biome = Heightmap.Biome.None;
        float fog = 0f;
        float aurora = 0f;
        if (linked)
        {
            // With no world generator the biome stays None, but the environment can still add
            // aspects.
            biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(exit) : Heightmap.Biome.None;
            EnvSetup env = ValheimRemoteEnvironment.GetEnvironmentAt(exit);
            aspects = Classify(biome, env);
            fog = FogLevel(exit, aspects);
            // Fog is added after classification because it compares here with the exit rather than
            // reading the exit alone.
            if (fog > 0f)
                aspects |= Aspect.Fog;
            aurora = AuroraLevel(env);
            if (aurora > 0f)
            {
                aspects |= Aspect.Aurora;
                _auroraColors = env.m_auroraColors;  // the colour wash gives the glow its hue
            }
        }

        // Rounding to tenths keeps the breathing and the fog level from toggling the presentation
        // every two seconds; only aspect or gradual-level changes rebuild.
        float density = PortalManagerConfig.AtmosphereDensity.Value;
        // Example key: "True/Mountain/Cold, Snow/0.0/0.0/1.00". Because the aspects print as their
        // flag names, any change in aspects, biome, link state, rounded level or density forces a
        // rebuild. Anything else only retints.
        string key = $"{linked}/{biome}/{aspects}/{fog:0.0}/{aurora:0.0}/{density:0.00}";
        if (key != _key)
            Rebuild(key, aspects, linked, biome, fog, exit, aurora);
        else
            UpdateTints(exit);
        SetRunning(true);
    }

    /// <summary>
    /// Fog strength at the exit relative to here: none where this place is about as foggy already,
    /// rising with how much foggier the exit is.
    /// </summary>
    private float FogLevel(Vector3 exit, Aspect aspects)
    {
        // Mistlands destinations get their own mist layers and never the fog bank.
        if ((aspects & Aspect.Mist) != 0)
            return 0f;  // The mist arc already speaks for a mistlands destination; no second layer.
        float remote = ValheimRemoteEnvironment.GetFogDensity(exit);
        float here = ValheimRemoteEnvironment.GetFogDensity(transform.position);
        float surplus = remote - Mathf.Max(here * 1.5f, FogThreshold);
        if (surplus <= 0f)
            return 0f;
        // Example: here 0.01 and remote 0.03 give a floor of max(0.015, 0.008) = 0.015 and a
        // surplus of 0.015. That is half of FogFull, so the lerp gives 0.7. The result is always a
        // tenth between 0.4 and 1, which keeps the key stable.
        return Mathf.Round(Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(surplus / FogFull)) * 10f) / 10f;
    }

    /// <summary>Aurora strength at the exit; zero unless it clearly exceeds the aurora here.</summary>
    private float AuroraLevel(EnvSetup env)
    {
        if (env?.m_auroraColors is null)
            return 0f;
        float remote = AuroraIntensity(env);
        EnvSetup currentEnv = ValheimRemoteEnvironment.GetEnvironmentAt(transform.position)
            ?? (EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null);
        float here = currentEnv?.m_auroraColors != null ? AuroraIntensity(currentEnv) : 0f;
        // Both tests must pass. The remote aurora has to reach the threshold on its own and also
        // beat the local one by the threshold, so a sky already showing aurora here suppresses the
        // layer.
        if (remote < AuroraThreshold || remote - here < AuroraThreshold)
            return 0f;
        return Mathf.Round(Mathf.Clamp01(remote) * 10f) / 10f;
    }

    /// <summary>The committed aurora strength of a remote setup blended through the time of day.</summary>
    private static float AuroraIntensity(EnvSetup env) =>
        env.m_auroraIntensityNight * ValheimRemoteEnvironment.NightWeight
        + env.m_auroraIntensityDay * ValheimRemoteEnvironment.DayWeight
        + env.m_auroraIntensityMorning * ValheimRemoteEnvironment.MorningWeight
        + env.m_auroraIntensityEvening * ValheimRemoteEnvironment.EveningWeight;

    /// <summary>
    /// The remote aurora hue at a moment of its cycle - the same wash the world uses -
    /// boosted to full brightness.
    /// </summary>
    private Color AuroraColor(float offset)
    {
        if (_auroraColors == null)
            return new Color(0.4f, 1f, 0.6f);
        Color hue = _auroraColors.Evaluate(
            Mathf.Repeat(Time.time * AuroraDrift + offset, 1f));
        // Boosting back to pure colour is what reads as the aurora's own hue on the glow.
        float vivid = Mathf.Max(hue.r, Mathf.Max(hue.g, hue.b));
        if (vivid <= 0.01f)
            return new Color(0.4f, 1f, 0.6f);
        // Dividing by the brightest channel restores full brightness while keeping the hue. For
        // example, (0.2, 0.5, 0.1) becomes (0.4, 1, 0.2). Near-black samples fall back to the
        // default green, which also avoids dividing by about zero.
        return new Color(hue.r / vivid, hue.g / vivid, hue.b / vivid, 1f);
    }

    private static Aspect Classify(Heightmap.Biome biome, EnvSetup env)
    {
        Aspect aspects = Aspect.None;
        string name = env?.m_name ?? string.Empty;

        // Matching on the environment name catches ashlands weather where the biome lookup returns
        // something else. All name tests ignore case.
        if (biome == Heightmap.Biome.AshLands || name.IndexOf("ashlands", StringComparison.OrdinalIgnoreCase) >= 0)
            aspects |= Aspect.Heat;
        if (biome is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth
            || (env is not null && (env.m_isCold || env.m_isFreezing)))
            aspects |= Aspect.Cold;

        bool storm = Has(name, "storm") || Has(name, "thunder");
        // Snow takes precedence over wetness, so a snowy setup never also counts as rain. Storm
        // words turn into a blizzard here and into a storm under rain.
        if (Has(name, "snow"))
        {
            aspects |= Aspect.Snow;
            if (storm)
                aspects |= Aspect.Blizzard;
        }
        else if (env != null && env.m_isWet)
        {
            aspects |= Aspect.Wet;
            if (storm)
                aspects |= Aspect.Storm;
            else if (Has(name, "light") || Has(name, "drizzle"))
                aspects |= Aspect.Drizzle;
        }

        if (biome == Heightmap.Biome.Mistlands)
            aspects |= Aspect.Mist;
        else if (biome == Heightmap.Biome.Swamp)
            aspects |= Aspect.Damp;

        // Mistlands destinations get no wind layers, even in strong wind.
        if (env != null && env.m_windMax >= 0.65f && (aspects & Aspect.Mist) == 0)
            aspects |= Aspect.Wind;

        // Heat melts away any cold, snow or blizzard.
        if ((aspects & Aspect.Heat) != 0)
            aspects &= ~(Aspect.Cold | Aspect.Snow | Aspect.Blizzard);
        return aspects;
    }

    private static bool Has(string name, string part) =>
        name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The unity position of the link's other end; false when the link is not yet complete.</summary>
    private bool Destination(out Vector3 exit)
    {
        exit = default;
        var manager = SolvaliaPlugin.Manager;
        if (_portal == null || manager == null || !manager.TryGetLinkedPair(_portal.Id, out _, out Portal other))
            return false;
        exit = ValheimPortalMath.ToUnity(other.Pose.Position);
        return true;
    }

    private void SetRunning(bool running)
    {
        // The whole tree is switched: dormant layers process nothing, while their looping systems
        // stay primed (the hold start reveals a layer mid-flight, not from empty).
        if (_running == running || _root == null)
            return;
        _running = running;
        _root.gameObject.SetActive(running);
        if (running)
            foreach (ParticleSystem system in _systems)
                if (system != null)
                    system.Play(true);
    }

    private void Rebuild(string key, Aspect aspects, bool linked, Heightmap.Biome biome, float fog = 0f,
        Vector3 exit = default, float aurora = 0f)
    {
        Clear();
        _key = key;
        // Rebuild clears first in every case. An unlinked portal, a disabled feature or no aspects
        // therefore leave nothing built, with the key still recorded.
        if (!PortalManagerConfig.EnableAtmosphere.Value || _portal?.m_odinVisual == null || !linked || aspects == Aspect.None)
            return;

        Transform parent = _portal.m_odinVisual.transform;
        _root = new GameObject("CyronorAtmosphere").transform;
        // Parenting with worldPositionStays false places the root at the opening centre in the
        // visual's local space.
        _root.SetParent(parent, false);
        _root.localPosition = OdinPortalAsset.OpeningCenter;
        // Rates and volume caps scale with the configured density; lives, sizes, reach and rows stay put.
        float density = PortalManagerConfig.AtmosphereDensity.Value;

        try
        {
            if ((aspects & Aspect.Heat) != 0)
            {
                // Embers rise from the scorched earth and drift out, with a dark smoke above.
                Layer("Embers", CyronorFx.Sprite.Spark, additive: true,
                    new Color(1f, 0.5f, 0.14f, 0.95f), new Color(1f, 0.28f, 0.06f, 0.8f),
                    1.6f, 3.2f, 0.022f, 0.045f, 6f * density, 28, new Vector3(-0.12f, 0.45f, -0.45f), new Vector3(0.12f, 1f, 0.45f),
                    Emitter.Lower, noise: 0.45f, grow: 0.4f);
                Layer("Smoke", CyronorFx.Sprite.Puff, additive: false,
                    new Color(0.14f, 0.11f, 0.09f, 0.16f), new Color(0.2f, 0.16f, 0.13f, 0.12f),
                    5f, 7.5f, 0.8f, 1.3f, 0.9f * density, 8, new Vector3(-0.06f, 0.22f, -0.2f), new Vector3(0.06f, 0.42f, 0.2f),
                    Emitter.Upper, noise: 0.1f, grow: 2.2f);
                AddHeat();
            }

            if ((aspects & Aspect.Cold) != 0)
            {
                // Slow cold mist hugs the floor; a pale sparkle drifts where the snow is not already driving.
                Layer("ColdMist", CyronorFx.Sprite.Puff, additive: false,
                    new Color(0.8f, 0.88f, 0.95f, 0.12f), new Color(0.72f, 0.82f, 0.92f, 0.08f),
                    4f, 6.5f, 0.6f, 1.1f, 1.5f * density, 11, new Vector3(-0.05f, -0.14f, -0.35f), new Vector3(0.05f, -0.04f, 0.35f),
                    Emitter.Lower, noise: 0.06f, grow: 1.9f);
                Layer("Frost", CyronorFx.Sprite.Mote, additive: true,
                    new Color(0.8f, 0.93f, 1f, 0.6f), new Color(0.9f, 0.97f, 1f, 0.4f),
                    2f, 4f, 0.012f, 0.026f, 4f * density, 16, new Vector3(-0.08f, -0.1f, -0.6f), new Vector3(0.08f, 0.05f, 0.6f),
                    Emitter.Disc, noise: 0.3f);
                // The lighter flurry appears only when no snowfall layer is coming, so cold with
                // snow never shows two snow layers.
                if ((aspects & Aspect.Snow) == 0)
                    Tint(Layer("Snow", CyronorFx.Sprite.Mote, additive: false,
                        new Color(0.95f, 0.97f, 1f, 0.85f), new Color(0.88f, 0.92f, 1f, 0.7f),
                        3f, 5f, 0.03f, 0.055f, 4f * density, 18, new Vector3(-0.1f, -0.28f, -0.8f), new Vector3(0.1f, -0.12f, 0.8f),
                        Emitter.Disc, noise: 0.4f, grow: 1.0f, gravity: 0.02f));
            }

            if ((aspects & Aspect.Snow) != 0)
            {
                bool blizzard = (aspects & Aspect.Blizzard) != 0;
                float scale = blizzard ? 2.5f : 1f;
                Vector3 wind = blizzard ? (WindLocal() * 0.9f) : Vector3.zero;
                Tint(Layer("Snowfall", CyronorFx.Sprite.Mote, additive: false,
                    new Color(0.96f, 0.97f, 1f, 0.9f), new Color(0.88f, 0.92f, 1f, 0.75f),
                    4.5f, 7f, 0.03f, 0.06f, 9f * scale * density, Mathf.RoundToInt(55f * scale),
                    wind + new Vector3(-0.15f, -0.45f, -1.1f), wind + new Vector3(0.15f, -0.2f, 1.1f),
                    Emitter.Disc, noise: 0.45f, gravity: 0.01f));
                if (blizzard)
                {
                    Vector3 gust = WindLocal() * 2.6f;
                    Vector3 drive = new(0.25f, 0.15f, 0.9f);
                    Tint(Layer("SnowDrive", CyronorFx.Sprite.Streak, additive: false,
                        new Color(0.92f, 0.95f, 1f, 0.32f), new Color(0.86f, 0.9f, 1f, 0.22f),
                        0.5f, 0.9f, 0.02f, 0.035f, 12f * density, 16,
                        gust - drive + Vector3.down * 0.4f, gust + drive + Vector3.down * 0.2f,
                        Emitter.Disc, stretch: 4f));
                }
            }

            if ((aspects & Aspect.Wind) != 0)
            {
                Vector3 gust = WindLocal() * 1.4f;
                Vector3 drive = new(0.3f, 0.12f, 1.2f);
                Layer("Streaks", CyronorFx.Sprite.Streak, additive: false,
                    new Color(0.86f, 0.9f, 0.92f, 0.12f), new Color(0.8f, 0.85f, 0.9f, 0.08f),
                    0.6f, 1f, 0.025f, 0.04f, 2.5f * density, 7, gust - drive, gust + drive, Emitter.Disc,
                    stretch: 5f);
                Layer("Debris", CyronorFx.Sprite.Leaf, additive: false,
                    DebrisColor(biome, 0), DebrisColor(biome, 1),
                    2f, 3.5f, 0.05f, 0.085f, 1.3f * density, 7, gust * 0.6f - drive, gust * 0.6f + drive, Emitter.Disc,
                    noise: 0.6f, gravity: 0.12f, spin: 200f);
            }

            if ((aspects & Aspect.Wet) != 0)
            {
                float amount = (aspects & Aspect.Storm) != 0 ? 1.8f
                    : (aspects & Aspect.Drizzle) != 0 ? 0.5f : 1f;
                Tint(Layer("Rain", CyronorFx.Sprite.Streak, additive: false,
                    new Color(0.7f, 0.78f, 0.86f, 0.42f), new Color(0.62f, 0.7f, 0.8f, 0.3f),
                    0.5f, 0.8f, 0.009f, 0.016f, 30f * amount * density, Mathf.RoundToInt(70f * amount),
                    new Vector3(-0.08f, -5.5f, -1.3f), new Vector3(0.08f, -4.2f, 1.3f),
                    Emitter.Upper, stretch: 6f));
                Tint(Layer("Splash", CyronorFx.Sprite.Mote, additive: false,
                    new Color(0.8f, 0.86f, 0.92f, 0.45f), new Color(0.72f, 0.8f, 0.88f, 0.3f),
                    0.2f, 0.35f, 0.02f, 0.04f, 12f * amount * density, Mathf.RoundToInt(20f * amount),
                    new Vector3(-0.2f, 0.3f, -1.2f), new Vector3(0.2f, 1f, 1.2f), Emitter.Lower,
                    gravity: 0.6f));
                Layer("Damp", CyronorFx.Sprite.Puff, additive: false,
                    new Color(0.55f, 0.62f, 0.66f, 0.09f), new Color(0.5f, 0.57f, 0.62f, 0.06f),
                    5f, 7f, 0.7f, 1.2f, 0.9f * density, 7, new Vector3(-0.04f, -0.03f, -0.25f), new Vector3(0.04f, 0.02f, 0.25f),
                    Emitter.Lower, grow: 1.8f);
            }

            if ((aspects & Aspect.Fog) != 0)
            {
                // The remote mire rolls in: a near-white bank at the entrance plus a lower one,
                // both scaled by the fog level.
                Tint(Layer("Fog", CyronorFx.Sprite.Puff, additive: false,
                    new Color(1f, 1f, 1f, 0.17f * fog), new Color(1f, 1f, 1f, 0.12f * fog),
                    8f, 12f, 1.2f, 2.2f, 1.4f * fog * density, 18, new Vector3(-0.06f, -0.05f, -0.5f), new Vector3(0.06f, 0.02f, 0.5f),
                    Emitter.Disc, noise: 0.05f, grow: 2.2f), Tone.Fog);
                Tint(Layer("FogFloor", CyronorFx.Sprite.Puff, additive: false,
                    new Color(1f, 1f, 1f, 0.15f * fog), new Color(1f, 1f, 1f, 0.1f * fog),
                    10f, 14f, 1.6f, 2.8f, 0.9f * fog * density, 12, new Vector3(-0.1f, -0.03f, -0.7f), new Vector3(0.1f, 0f, 0.7f),
                    Emitter.Lower, grow: 1.8f), Tone.Fog);
            }

            if ((aspects & Aspect.Aurora) != 0)
            {
                // The veil itself: long additive streaks and a soft glow, hanging above the opening
                // in the remote aurora hues.
                Tint(Layer("AuroraVeil", CyronorFx.Sprite.Streak, additive: true,
                    new Color(1f, 1f, 1f, 0.22f * aurora), new Color(1f, 1f, 1f, 0.14f * aurora),
                    3.5f, 5.5f, 0.05f, 0.09f, 3f * aurora * density, 14, new Vector3(-0.03f, 0.25f, -0.25f), new Vector3(0.03f, 0.45f, 0.25f),
                    Emitter.Upper, noise: 0.1f, stretch: 8f), Tone.Aurora);
                Tint(Layer("AuroraGlow", CyronorFx.Sprite.Puff, additive: true,
                    new Color(1f, 1f, 1f, 0.12f * aurora), new Color(1f, 1f, 1f, 0.08f * aurora),
                    5f, 8f, 0.9f, 1.6f, 1.2f * aurora * density, 10, new Vector3(-0.03f, 0.06f, -0.3f), new Vector3(0.03f, 0.16f, 0.3f),
                    Emitter.Upper, noise: 0.08f, grow: 1.7f), Tone.Aurora);
                // Plus a faint cast of its own on nearby terrain - the arrival reads even in daylight.
                var lightObject = new GameObject("CyronorAuroraGlow");
                lightObject.transform.SetParent(_root, false);
                _auroraLight = lightObject.AddComponent<Light>();
                _auroraLight.type = LightType.Point;
                _auroraLight.range = 3f + 3f * aurora;
                _auroraLight.shadows = LightShadows.None;
                _auroraLight.color = AuroraColor(0f);  // the wash recolours it each frame (Update)
            }

            if ((aspects & (Aspect.Mist | Aspect.Damp)) != 0)
            {
                bool mistlands = (aspects & Aspect.Mist) != 0;
                Color mistA = mistlands ? new Color(0.58f, 0.55f, 0.65f, 0.2f) : new Color(0.46f, 0.52f, 0.44f, 0.14f);
                Color mistB = mistlands ? new Color(0.5f, 0.48f, 0.58f, 0.15f) : new Color(0.4f, 0.46f, 0.38f, 0.1f);
                Layer("DeepMist", CyronorFx.Sprite.Puff, additive: false, mistA, mistB,
                    7f, 10f, 1.1f, 2f, (mistlands ? 1.6f : 1f) * density, mistlands ? 16 : 9, new Vector3(-0.05f, -0.01f, -0.18f),
                    new Vector3(0.05f, 0.03f, 0.18f), Emitter.Disc, noise: 0.06f, grow: 1.5f);
                Layer("MistFloor", CyronorFx.Sprite.Puff, additive: false, mistA * 0.9f, mistB * 0.9f,
                    8f, 11f, 1.4f, 2.4f, 0.8f * density, 8, new Vector3(-0.12f, -0.02f, -0.3f), new Vector3(0.12f, 0.01f, 0.3f),
                    Emitter.Lower, grow: 1.4f);
            }

            // Each key is logged the first time it appears, across all portals.
            if (Logged.Add(key))
                SolvaliaPlugin.LogInfo($"Cyronor atmosphere: {biome} ({aspects}"
                    + (fog > 0f ? $", fog {fog:0.0}" : "")
                    + (aurora > 0f ? $", aurora {aurora:0.0}" : "") + $"); {_systems.Count} layer(s).");
            // Fresh layers hold their authored colours until this first retint.
            UpdateTints(exit);
            _running = false;  // force the start-up prime on the new set
            SetRunning(true);
        }
        catch (Exception error)
        {
            // On any failure during the build, everything built so far is discarded and the key is
            // kept, so the same state is not retried until the key changes.
            SolvaliaPlugin.LogWarning($"Cyronor atmosphere could not be built: {error.Message}");
            Clear();
        }
    }

    /// <summary>The wind's horizontal direction in the portal's local space, slightly capped.</summary>
    private Vector3 WindLocal()
    {
        Vector3 world = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        Vector3 local = _root != null ? _root.InverseTransformDirection(world) : world;
        // The sideways part is capped at 0.25 and the depth part snaps to ±1, so gusts always run
        // through the opening. For example, a local direction of (0.8, 0, 0.3) becomes (0.25, 0,
        // 1) normalised, about (0.24, 0, 0.97). The result never has a vertical part.
        return new Vector3(Mathf.Clamp(local.x, -0.25f, 0.25f), 0f, local.z >= 0f ? 1f : -1f).normalized;
    }

    /// <summary>Records a renderer for colour tinting; its authored endpoints are the full-strength targets.</summary>
    private void Tint(ParticleSystem system, Tone tone = Tone.Lit)
    {
        if (system != null)
            _tinted.Add(new Tinted(system, tone));
    }

    /// <summary>
    /// Lit layers are dimmed by the light level here; fog layers take the remote light colour,
    /// aurora layers the remote aurora hue. The authored alphas stay.
    /// </summary>
    private void UpdateTints(Vector3 exit)
    {
        if (_tinted.Count == 0)
            return;
        ValheimRemoteEnvironment.GetLighting(transform.position, out _, out Color hereAmbient, out Color hereSun);
        Color herePale = hereAmbient + hereSun * 0.6f;
        // The brightness here is the brightest channel of ambient plus 0.6 times sun, kept between
        // 0.22 and 1 so lit layers never go fully dark. For example, ambient (0.1, 0.1, 0.15) and
        // sun 0.2 grey give 0.27.
        float level = Mathf.Clamp(Mathf.Max(herePale.r, Mathf.Max(herePale.g, herePale.b)), 0.22f, 1f);
        ValheimRemoteEnvironment.GetLighting(exit, out Color remote, out _, out _);
        remote = new Color(Mathf.Clamp01(remote.r * 1.1f), Mathf.Clamp01(remote.g * 1.1f),
            Mathf.Clamp01(remote.b * 1.1f), 1f);

        foreach (Tinted entry in _tinted)
        {
            if (entry.System == null)
                continue;
            ParticleSystem.MinMaxGradient colors;
            switch (entry.Tone)
            {
                case Tone.Fog:
                    // Fog takes the remote light colour, boosted by 10% and clamped, while keeping
                    // its authored alpha scaled by the fog level.
                    colors = new ParticleSystem.MinMaxGradient(WithAlpha(remote, entry.A.a), WithAlpha(remote, entry.B.a));
                    break;
                case Tone.Aurora:
                    // The two ends sit 0.3 apart on the wash. At AuroraDrift 0.02 per second that
                    // is 15 seconds of the 50-second cycle, so the veil always shows two
                    // neighbouring hues.
                    colors = new ParticleSystem.MinMaxGradient(WithAlpha(AuroraColor(0f), entry.A.a), WithAlpha(AuroraColor(0.3f), entry.B.a));
                    break;
                default:
                    // Lit layers are scaled in colour but not in alpha.
                    colors = new ParticleSystem.MinMaxGradient(Dim(entry.A, level), Dim(entry.B, level));
                    break;
            }
            var main = entry.System.main;
            main.startColor = colors;
        }
    }

    private static Color WithAlpha(Color color, float alpha) =>
        new(color.r, color.g, color.b, alpha);

    private static Color Dim(Color color, float level) =>
        new(color.r * level, color.g * level, color.b * level, color.a);

    /// <summary>The per-biome leaf/ash colours (variant 0 then 1).</summary>
    private static Color DebrisColor(Heightmap.Biome biome, int variant) =>
        biome switch
        {
            Heightmap.Biome.Meadows => variant == 0
                ? new Color(0.42f, 0.48f, 0.18f, 0.9f) : new Color(0.55f, 0.45f, 0.16f, 0.9f),
            Heightmap.Biome.BlackForest => variant == 0
                ? new Color(0.16f, 0.22f, 0.1f, 0.9f) : new Color(0.3f, 0.22f, 0.12f, 0.9f),
            Heightmap.Biome.Plains => variant == 0
                ? new Color(0.72f, 0.6f, 0.3f, 0.7f) : new Color(0.62f, 0.5f, 0.26f, 0.7f),
            Heightmap.Biome.AshLands => variant == 0
                ? new Color(0.14f, 0.12f, 0.11f, 0.85f) : new Color(0.25f, 0.2f, 0.18f, 0.85f),
            _ => variant == 0
                ? new Color(0.5f, 0.46f, 0.4f, 0.6f) : new Color(0.42f, 0.38f, 0.34f, 0.6f),
        };

    /// <summary>One looping particle layer emitted from a shaped mesh in world space.</summary>
    private ParticleSystem Layer(string name, CyronorFx.Sprite sprite, bool additive, Color colorA, Color colorB,
        float lifeMin, float lifeMax, float sizeMin, float sizeMax, float rate, int max, Vector3 velocityMin, Vector3 velocityMax,
        Emitter emitter, float noise = 0f, float grow = 1f, float gravity = 0f, float stretch = 0f, float spin = 0f)
    {
        // A density of zero or less makes every rate zero, so no layer is built and Tint receives
        // null. The lights and heat copy are still added.
        if (_root == null || rate <= 0f)
            return null;

        var layer = new GameObject("Cyronor_" + name);
        layer.transform.SetParent(_root, false);
        var system = layer.AddComponent<ParticleSystem>();
        // AddComponent can leave the new system playing, and Unity refuses to change main.duration
        // on a playing system, so it is stopped and emptied before any module is set.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.prewarm = true;
        main.duration = 5f;
        // World simulation leaves emitted particles where they are if the portal moves. Local
        // velocity means the velocity axes follow the portal, with z running through the opening's
        // XY plane.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Shape scaling applies the transform scale to the emitter shape only, not to particle
        // sizes.
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        // Start speed is zero, so all motion comes from the velocity-over-lifetime ranges.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
        main.gravityModifier = gravity;
        // The volume cap scales with density but never drops below a quarter of the authored count
        // or below one. For example, 28 at density 0.5 gives 14, and at density 0.1 gives 7.
        main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(
            max * Mathf.Max(0.25f, PortalManagerConfig.AtmosphereDensity.Value)));

        var emission = system.emission;
        emission.rateOverTime = rate;

        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        shape.mesh = EmitterMesh(emitter);

        var velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(velocityMin.x, velocityMax.x);
        velocity.y = new ParticleSystem.MinMaxCurve(velocityMin.y, velocityMax.y);
        velocity.z = new ParticleSystem.MinMaxCurve(velocityMin.z, velocityMax.z);

        // The colour gradient only fades the sprite: white throughout, gentle in and out.
        var color = system.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // This gradient multiplies the start colour, so tinting keeps working. Alpha rises to full
        // by 18% of the lifetime and fades out after 65%.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f),
                    new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;

        if (!Mathf.Approximately(grow, 1f))
        {
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, grow));
        }

        if (noise > 0f)
        {
            var wave = system.noise;
            wave.enabled = true;
            wave.strength = noise;
            wave.frequency = 0.45f;
            wave.scrollSpeed = 0.15f;
            wave.quality = ParticleSystemNoiseQuality.Low;
        }

        var turning = system.rotationOverLifetime;
        turning.enabled = true;
        // An explicit spin wins. Otherwise puffs turn at up to ±14 degrees per second and other
        // sprites not at all.
        float spinAmount = (spin > 0f ? spin : sprite == CyronorFx.Sprite.Puff ? 14f : 0f) * Mathf.Deg2Rad;
        turning.z = new ParticleSystem.MinMaxCurve(-spinAmount, spinAmount);

        var renderer = layer.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = CyronorFx.ParticleMaterial(sprite, additive);
        renderer.renderMode = stretch > 0f ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
        if (stretch > 0f)
        {
            renderer.lengthScale = 1f;
            // For example, a stretch of 6 gives a velocity scale of 0.3, so streak length follows
            // particle speed.
            renderer.velocityScale = stretch * 0.05f;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.maxParticleSize = 2f;  // Keep near particles bounded on screen.
        // A positive fudge makes puffs likelier to sort behind the other layers.
        renderer.sortingFudge = sprite == CyronorFx.Sprite.Puff ? 20f : 0f;

        _systems.Add(system);
        return system;
    }

    /// <summary>
    /// An emission mesh for each emitter shape: a flat disc of sectors in the XY plane,
    /// limited to the lower rim, the upper part or the whole disc. Built once per shape.
    /// </summary>
    private static Mesh EmitterMesh(Emitter emitter)
    {
        // The extra null check catches a cached mesh that Unity has destroyed, in which case a
        // fresh one is built and re-cached.
        if (EmitterMeshes.TryGetValue(emitter, out Mesh shared) && shared != null)
            return shared;  // Shared: one mesh per shape, never destroyed

        // The disc is slightly narrower than tall, and outer radii below 1 keep particles inside
        // the opening.
        const float hw = 0.93f, hh = 1.01f;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        (float inner, float outer, float sinMin, float sinMax) = emitter switch
        {
            Emitter.Lower => (0f, 0.98f, -1f, -0.35f),  // the lower part of the disc
            Emitter.Upper => (0f, 0.95f, 0.25f, 1f),    // the upper part of the disc
            _ => (0f, 0.92f, -1f, 1f),                  // the full disc
        };
        const int segments = 32;
        for (int i = 0; i < segments; i++)
        {
            float a0 = Mathf.PI * 2f * i / segments;
            float a1 = Mathf.PI * 2f * (i + 1) / segments;
            var d0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
            var d1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
            float midSine = Mathf.Sin((a0 + a1) * 0.5f);
            // Sectors are kept by the sine of their middle angle. Lower keeps those below about
            // -20 degrees, and Upper keeps those above about 14 degrees.
            if (midSine < sinMin || midSine > sinMax)
                continue;  // Sectors outside the selected elevations are left out.
            int v = vertices.Count;
            vertices.Add(Scale(d0 * inner, hw, hh));
            vertices.Add(Scale(d0 * outer, hw, hh));
            vertices.Add(Scale(d1 * outer, hw, hh));
            vertices.Add(Scale(d1 * inner, hw, hh));
            triangles.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
        }

        var mesh = new Mesh
        {
            name = $"CyronorEmitter_{emitter}",
            hideFlags = HideFlags.HideAndDontSave,
        };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        EmitterMeshes[emitter] = mesh;
        return mesh;
    }

    private static Vector3 Scale(Vector3 v, float hw, float hh) => new(v.x * hw, v.y * hh, 0f);

    /// <summary>
    /// Heat over the scorched land: a warm light plus a copy of the ashlands heat-distortion effect,
    /// stripped to its particle systems and fitted to the portal opening.
    /// </summary>
    private void AddHeat()
    {
        if (_root == null)
            return;

        // The warm glow keeps the feature working whatever the effect asset holds.
        var lightObject = new GameObject("CyronorHeatGlow");
        lightObject.transform.SetParent(_root, false);
        _heatLight = lightObject.AddComponent<Light>();
        _heatLight.type = LightType.Point;
        _heatLight.color = new Color(1f, 0.45f, 0.15f);
        _heatLight.range = 5f;
        _heatLight.intensity = 0.7f;
        _heatLight.shadows = LightShadows.None;

        GameObject heat = LoadHeatPrefab();
        if (heat == null)
            return;

        // The original object stays vanilla-owned; only the copy is changed.
        GameObject copy = UnityEngine.Object.Instantiate(heat, _root.position, _root.rotation, _root);
        copy.name = "CyronorHeat_" + heat.name;
        // Everything but transforms and particle systems is removed from the copy so no behaviour
        // from the vanilla effect runs around the portal. Destroy is deferred until the end of the
        // frame.
        foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            if (component is not Transform and not ParticleSystem and not ParticleSystemRenderer)
                UnityEngine.Object.Destroy(component);
        foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            FitHeat(system);
        // The asset may be stored inactive, so the copy is switched on explicitly; it still only
        // plays while the root is active.
        copy.SetActive(true);
        // The copy's systems join the list so SetRunning restarts them together with the own
        // layers.
        _systems.AddRange(copy.GetComponentsInChildren<ParticleSystem>(true));
        _extras.Add(copy);
    }

    private static void FitHeat(ParticleSystem system)
    {
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        system.transform.localPosition = Vector3.zero;
        system.transform.localRotation = Quaternion.identity;
        system.transform.localScale = Vector3.one;
        float density = PortalManagerConfig.AtmosphereDensity.Value;

        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.prewarm = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.4f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
        main.gravityModifier = 0f;
        // The copied heat follows the same density rules as own layers: 6 per second per unit
        // density, with a cap of 18 scaled by at least a quarter and never below 4.
        main.maxParticles = Mathf.Max(4, Mathf.RoundToInt(18f * Mathf.Max(0.25f, density)));

        var emission = system.emission;
        emission.rateOverTime = 6f * density;
        // Distance-based emission is zeroed so a moving portal does not add bursts.
        emission.rateOverDistance = 0f;

        // The spawn volume moves onto the opening's disc.
        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        // The copy's spawn volume is replaced with the shared full disc, reset to the opening's
        // origin and unit scale.
        shape.mesh = EmitterMesh(Emitter.Disc);
        shape.position = Vector3.zero;
        shape.rotation = Vector3.zero;
        shape.scale = Vector3.one;

        var velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

        var renderer = system.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 2f;
        }
    }

    /// <summary>
    /// The loaded ashlands heat distortion (a reference only - the vanilla asset stays with its owner).
    /// The asset is looked up by its path first; the fixed asset ID is the fallback.
    /// </summary>
    private const string HeatAssetPath =
        "Assets/Effects/weather/ashlands/vfx_Ashlands_HeatDistortion.prefab";
    private const string HeatAssetId = "c1ad7671e9a0a054db4a78c71209e98b";
    private static GameObject _heatPrefab;
    private static bool _heatSearched;

    internal static GameObject LoadHeatPrefab()
    {
        if (_heatSearched)
            return _heatPrefab;
        // The flag is set before the attempt, so a failed lookup is tried and logged only once per
        // session. From then on it keeps returning null, and AddHeat falls back to the light
        // alone.
        _heatSearched = true;
        try
        {
            // The bundle manifest is consulted by path first. The fixed ID is parsed only when the
            // path is absent, and if neither yields an ID the lookup fails into the catch.
            if (!SoftReferenceableAssets.Runtime.GetAllAssetPathsInBundleMappedToAssetID()
                       .TryGetValue(HeatAssetPath, out SoftReferenceableAssets.AssetID id)
                && !SoftReferenceableAssets.AssetID.TryParse(HeatAssetId, out id))
                throw new InvalidOperationException("asset not in the manifest");
            var reference = new SoftReferenceableAssets.SoftReference<GameObject>(id);
            if (reference.Load() != SoftReferenceableAssets.LoadResult.Success || reference.Asset == null)
                throw new InvalidOperationException("load failed");
            _heatPrefab = reference.Asset;
            SolvaliaPlugin.LogInfo($"Cyronor heat: using '{_heatPrefab.name}'.");
        }
        catch (Exception error)
        {
            SolvaliaPlugin.LogWarning($"Cyronor heat: no heat distortion ({error.Message}); "
                + "using embers, haze and a warm glow.");
        }
        return _heatPrefab;
    }

    private void Clear()
    {
        // The extras go first; destroying the root takes every own layer with it.
        foreach (GameObject extra in _extras)
            if (extra != null)
                UnityEngine.Object.Destroy(extra);
        _extras.Clear();
        _systems.Clear();
        _tinted.Clear();
        // Destroy is deferred, so the references are dropped at once to keep Update from touching
        // lights that are about to go.
        _heatLight = null;
        _auroraLight = null;
        if (_root != null)
            UnityEngine.Object.Destroy(_root.gameObject);
        _root = null;
        // Clearing always leaves the component stopped, so the next SetRunning(true) plays the new
        // set.
        _running = false;
    }

    /// <summary>Tint kinds: Lit layers dim with the local light, fog takes the remote light colour,
    /// the aurora layers the remote aurora hue.</summary>
    private enum Tone { Lit, Fog, Aurora }

    /// <summary>A tinted layer with its authored start colours.</summary>
    private readonly struct Tinted
    {
        public Tinted(ParticleSystem system, Tone tone)
        {
            System = system;
            Tone = tone;
            // The start colours are captured at registration, so Tint must run straight after
            // Layer and before any UpdateTints. A later capture would take an already dimmed
            // colour as the base, and each refresh would then dim it again.
            ParticleSystem.MinMaxGradient authored = system.main.startColor;
            A = authored.colorMin;
            B = authored.colorMax;
        }
        public ParticleSystem System { get; }
        public Tone Tone { get; }
        public Color A { get; }
        public Color B { get; }
    }

    /// <summary>
    /// Each aspect is one bit. Their flag names make up part of the rebuild key, so renaming a
    /// member changes the key.
    /// </summary>
    [Flags]
    private enum Aspect
    {
        None = 0,
        Heat = 1 << 0,
        Cold = 1 << 1,
        Wind = 1 << 2,
        Wet = 1 << 3,
        Mist = 1 << 4,
        Damp = 1 << 5,
        Snow = 1 << 6,
        Blizzard = 1 << 7,
        Storm = 1 << 8,
        Drizzle = 1 << 9,
        Fog = 1 << 10,
        Aurora = 1 << 11,
    }

    /// <summary>Where a layer's particles appear.</summary>
    private enum Emitter { Disc, Lower, Upper }
}
