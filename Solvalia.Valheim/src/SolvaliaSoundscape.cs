/*
 * Near a linked portal, plays the weather of the environment at the far end when it differs from
 * the environment here. Every two seconds Refresh resolves both environments and sets target clips
 * and volumes for an ambient loop and wind; it also picks up thunder data that is cached per
 * environment name. Each frame, Fade moves the looping sources toward those targets and
 * UpdateStorm runs flashes and rumbles. Sources and the flash light sit on a child anchor that is
 * created lazily at the portal opening and destroyed with the component.
 */
extern alias Unity;
using System;
using System.Collections.Generic;
using Solvalia.Core;
using Unity::UnityEngine;

namespace Solvalia.Valheim;

internal sealed class SolvaliaSoundscape : MonoBehaviour
{
    /// <summary>
    /// Interval between Refresh calls; fades and storm timing still run every frame.
    /// </summary>
    private const float CheckSeconds = 2f;
    // Past this distance from the camera nothing is heard.
    private const float ActiveDistance = 45f;
    /// <summary>
    /// Audible range of the loop and wind sources, far shorter than the thunder's.
    /// </summary>
    private const float LoopRange = 16f;
    private const float ThunderRange = ActiveDistance;
    private const float FadeSeconds = 1.5f;
    // Only wind beyond what this world feels is theirs to blow in.
    private const float WindExcess = 0.2f;
    /// <summary>
    /// Scales applied on top of the wind and thunder volumes derived from the game's own settings.
    /// </summary>
    private const float WindShare = 0.7f;
    private const float ThunderShare = 0.75f;
    private const float FlashRange = 16f;
    private const float FlashIntensity = 2.6f;
    private const float FlashSeconds = 0.6f;

    // Thunder the game gives a storm, read from its own prefabs.
    private sealed class Storm
    {
        internal float StrikeMin;
        internal float StrikeMax;
        internal float DelayMin;
        internal float DelayMax;
        internal float VolumeMin = 1f;
        internal float VolumeMax = 1f;
        internal readonly List<AudioClip> Clips = new();
    }

    /// <summary>
    /// Static caches keyed by environment name and shared by all portals. Storms keeps FindStorm's
    /// result, null included, so prefabs are searched once per environment. Logged limits each
    /// far/here pair to one log line.
    /// </summary>
    private static readonly Dictionary<string, Storm> Storms = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Logged = new(StringComparer.Ordinal);

    private Cyronor _portal;
    private Transform _anchor;
    private AudioSource _loop;
    private AudioSource _wind;
    private AudioSource _thunder;
    private Light _flash;
    private AudioClip _loopClip;
    private AudioClip _windClip;
    private float _loopTarget;
    private float _windTarget;
    private Storm _storm;
    /// <summary>
    /// -1 marks no pending strike, thunder or flash, and the timing checks test &gt; 0 or &lt; 0
    /// against it.
    /// </summary>
    private float _strikeAt = -1f;
    private float _thunderAt = -1f;
    private float _thunderVolume;
    private AudioClip _thunderClip;
    private float _flashStart = -1f;
    private float _flashPeak;
    private float _nextCheck;

    private void Awake()
    {
        _portal = GetComponent<Cyronor>();
    }

    private void OnDestroy()
    {
        if (_anchor != null) { Destroy(_anchor.gameObject); }
    }

    private void Update()
    {
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + CheckSeconds;
            Refresh();
        }
        // The anchor exists only after a Refresh has found a differing far environment.
        if (_anchor == null) { return; }
        Fade(_loop, _loopClip, _loopTarget);
        Fade(_wind, _windClip, _windTarget);
        UpdateStorm();
    }

    // Picks up the weather at the other end of the link.
    private void Refresh()
    {
        var far = FarEnvironment(out var here);
        if (far == null || here == null)
        {
            // Zeroed targets make playing sources fade out rather than stop abruptly; a rumble
            // already scheduled can still play.
            _loopTarget = _windTarget = 0f;
            _storm = null;
            _strikeAt = -1f;
            return;
        }

        Anchor();

        var clip = far.m_ambientLoop;
        if (clip != null && (clip == here.m_ambientLoop || Carried(far, clip)))
        {
            // The same loop is already heard here, or the environment's own objects play it.
            clip = null;
        }
        _loopClip = clip;
        _loopTarget = clip != null ? far.m_ambientVol : 0f;

        var audio = AudioMan.instance;
        // Midpoint of the far wind range, set against the wind felt here: with a range of 0.4 to
        // 1.0, farWind is 0.7, and a local wind of 0.3 leaves an excess of 0.4.
        var farWind = Mathf.Lerp(far.m_windMin, far.m_windMax, 0.5f);
        var excess = farWind - EnvMan.instance.GetWindIntensity();

        _windClip = audio != null ? audio.m_windAudio : null;
        // The last factor starts at 0.35 just past WindExcess and reaches 1 at 0.5 excess: an
        // excess of 0.25 gives 0.35 + 0.05 / 0.3 ≈ 0.52, and an excess of 0.4 clamps to 1.
        _windTarget = _windClip != null && excess > WindExcess
            ? Mathf.Lerp(audio.m_windMinVol, audio.m_windMaxVol, Mathf.Pow(farWind, audio.m_windIntensityPower))
                * WindShare * Mathf.Clamp01(0.35f + (excess - WindExcess) / 0.3f)
            : 0f;
        if (_wind != null && audio != null)
        {
            _wind.pitch = Mathf.Lerp(audio.m_windMinPitch, audio.m_windMaxPitch, farWind);
        }

        // A new storm restarts the strike timer.
        var storm = FindStorm(far);
        // Storms are cached objects, so a reference comparison detects a change, and an unchanged
        // storm keeps its running strike timer.
        if (storm != _storm)
        {
            _storm = storm;
            _strikeAt = storm != null ? Time.time + Unity::UnityEngine.Random.Range(storm.StrikeMin, storm.StrikeMax) : -1f;
        }

        if (Logged.Add($"{far.m_name}|{here.m_name}"))
        {
            SolvaliaPlugin.LogInfo($"Cyronor soundscape: '{far.m_name}' heard at '{here.m_name}'"
                + (clip != null ? $", loop '{clip.name}'" : "")
                + (_windTarget > 0f ? ", wind" : "")
                + (storm != null ? $", thunder ({storm.Clips.Count} sound(s))" : "") + ".");
        }
    }

    private EnvSetup FarEnvironment(out EnvSetup here)
    {
        here = null;
        // Nothing is heard with weather sounds off or with the camera far away.
        if (!PortalManagerConfig.EnableWeatherSounds.Value || _portal == null || EnvMan.instance == null) { return null; }
        var camera = Utils.GetMainCamera();
        // Compares squared distances, which avoids a square root.
        if (camera == null || (camera.transform.position - transform.position).sqrMagnitude > ActiveDistance * ActiveDistance)
        {
            return null;
        }
        var manager = SolvaliaPlugin.Manager;
        if (manager == null || !manager.TryGetLinkedPair(_portal.Id, out var source, out var target)) { return null; }
        var far = ValheimRemoteEnvironment.GetEnvironmentAt(ValheimPortalMath.ToUnity(target.Pose.Position));
        here = ValheimRemoteEnvironment.GetEnvironmentAt(transform.position) ?? EnvMan.instance.GetCurrentEnvironment();
        // Environments with the same name count as the same weather, so nothing extra plays.
        return far != null && here != null && far.m_name != here.m_name ? far : null;
    }

    // Whether a particle system of the environment already plays the clip.
    private static bool Carried(EnvSetup env, AudioClip clip)
    {
        if (env.m_psystems == null) { return false; }
        foreach (var system in env.m_psystems)
        {
            if (system == null) { continue; }
            foreach (var source in system.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.clip == clip) { return true; }
            }
        }
        return false;
    }

    private static Storm FindStorm(EnvSetup env)
    {
        // A cached null is returned too, so environments without thunder are not searched again.
        if (Storms.TryGetValue(env.m_name, out var known)) { return known; }

        Thunder thunder = null;
        if (env.m_psystems != null)
        {
            foreach (var system in env.m_psystems)
            {
                // The first Thunder found among the particle systems wins, and the environment
                // object is searched only when none is found.
                if (thunder == null && system != null) { thunder = system.GetComponentInChildren<Thunder>(true); }
            }
        }
        if (thunder == null && env.m_envObject != null)
        {
            thunder = env.m_envObject.GetComponentInChildren<Thunder>(true);
        }

        Storm storm = null;
        if (thunder != null)
        {
            storm = new Storm
            {
                StrikeMin = Mathf.Max(1f, thunder.m_strikeIntervalMin),
                StrikeMax = Mathf.Max(1f, thunder.m_strikeIntervalMax),
                // Never zero.
                DelayMin = Mathf.Max(0.2f, thunder.m_thunderDelayMin),
                DelayMax = Mathf.Max(0.2f, thunder.m_thunderDelayMax)
            };
            var effect = thunder.m_thunderEffect?.m_effectPrefabs;
            if (effect != null)
            {
                foreach (var data in effect)
                {
                    if (data == null || !data.m_enabled || data.m_prefab == null) { continue; }
                    foreach (var sfx in data.m_prefab.GetComponentsInChildren<ZSFX>(true))
                    {
                        foreach (var clip in sfx.m_audioClips)
                        {
                            if (clip != null) { storm.Clips.Add(clip); }
                        }
                        // The volume range comes from the last ZSFX visited rather than being
                        // combined across all of them.
                        storm.VolumeMin = sfx.m_minVol;
                        storm.VolumeMax = sfx.m_maxVol;
                    }
                    foreach (var source in data.m_prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        // Clips from plain AudioSources are added only if not already listed.
                        if (source.clip != null && !storm.Clips.Contains(source.clip)) { storm.Clips.Add(source.clip); }
                    }
                }
            }
        }
        Storms[env.m_name] = storm;
        return storm;
    }

    // A strike flashes first and rumbles after its delay.
    private void UpdateStorm()
    {
        var now = Time.time;
        if (_storm != null && _strikeAt > 0f && now >= _strikeAt)
        {
            // One random value stands for distance and drives brightness, delay and loudness
            // together. At 0.5, the peak is 2.6 × 0.675 × 0.8–1, about 1.40–1.76, and the volume
            // factor is 0.75.
            var distance = Unity::UnityEngine.Random.value;
            _flashStart = now;
            _flashPeak = FlashIntensity * Mathf.Lerp(1f, 0.35f, distance) * Unity::UnityEngine.Random.Range(0.8f, 1f);
            // Farther strikes are dimmer, later and quieter.
            _thunderAt = now + Mathf.Lerp(_storm.DelayMin, _storm.DelayMax, distance);
            _thunderVolume = Unity::UnityEngine.Random.Range(_storm.VolumeMin, _storm.VolumeMax) * Mathf.Lerp(1f, 0.5f, distance);
            _thunderClip = _storm.Clips.Count > 0 ? _storm.Clips[Unity::UnityEngine.Random.Range(0, _storm.Clips.Count)] : null;
            // The next strike is counted from this rumble, and StrikeMin's clamp puts it at least
            // one second later.
            _strikeAt = _thunderAt + Unity::UnityEngine.Random.Range(_storm.StrikeMin, _storm.StrikeMax);
        }

        if (_thunderAt > 0f && now >= _thunderAt)
        {
            _thunderAt = -1f;
            Rumble();
        }

        UpdateFlash(now);
    }

    private void Rumble()
    {
        if (_thunderClip == null || !PortalManagerConfig.EnableWeatherSounds.Value) { return; }
        // Created on first use as a non-looping source that reaches the full active distance.
        var source = Source(ref _thunder, ThunderRange, false);
        source.pitch = Unity::UnityEngine.Random.Range(0.9f, 1.05f);
        source.PlayOneShot(_thunderClip, _thunderVolume * ThunderShare);
    }

    private void UpdateFlash(float now)
    {
        if (_flashStart < 0f)
        {
            // Keeps the light off whenever no flash is running.
            if (_flash != null && _flash.enabled) { _flash.enabled = false; }
            return;
        }
        var age = now - _flashStart;
        if (age > FlashSeconds)
        {
            _flashStart = -1f;
            if (_flash != null) { _flash.enabled = false; }
            return;
        }
        if (_flash == null)
        {
            _flash = Anchor().gameObject.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.color = new Color(0.78f, 0.85f, 1f);
            _flash.range = FlashRange;
            _flash.shadows = LightShadows.None;
        }
        // Two quick strokes and a longer afterglow.
        var shape = age < 0.06f ? 1f
            : age < 0.12f ? 0.15f
            : age < 0.2f ? 0.8f
            : 0.8f * Mathf.Exp(-(age - 0.2f) * 9f);
        _flash.intensity = _flashPeak * shape;
        _flash.enabled = true;
    }

    /// <summary>
    /// Changes clips by way of silence: a source holding a different clip first fades to zero,
    /// swaps clips once near silence, and fades up on later frames.
    /// </summary>
    private static void Fade(AudioSource source, AudioClip wanted, float target)
    {
        if (source == null) { return; }
        var hasWanted = source.clip == wanted;
        var goal = hasWanted && wanted != null ? target : 0f;
        if (goal > 0f && !source.isPlaying) { source.Play(); }
        // Volume moves by at most 1 per FadeSeconds, so a fade from 0 to 1 takes 1.5 seconds.
        source.volume = Mathf.MoveTowards(source.volume, goal, Time.deltaTime / FadeSeconds);
        if (source.volume <= 0.001f)
        {
            // Swapping only when the clip differs avoids restarting a clip that is already wanted.
            if (!hasWanted)
            {
                source.clip = wanted;
                if (wanted != null && target > 0f) { source.Play(); } else { source.Stop(); }
            }
            else if (goal <= 0f && source.isPlaying)
            {
                source.Stop();
            }
        }
    }

    private Transform Anchor()
    {
        if (_anchor != null) { return _anchor; }
        var gameObject = new GameObject("SolvaliaSoundscape");
        gameObject.transform.SetParent(transform, false);
        var visual = _portal?.m_odinVisual;
        // Puts the sounds and flash at the opening of the portal's visual, or 2 units above the
        // portal when it has none.
        gameObject.transform.position = visual != null
            ? visual.transform.TransformPoint(OdinPortalAsset.OpeningCenter)
            : transform.position + Vector3.up * 2f;
        _anchor = gameObject.transform;

        // _anchor is assigned before these calls, so Source's own call to Anchor returns it
        // instead of recursing.
        Source(ref _loop, LoopRange, true);
        Source(ref _wind, LoopRange, true);
        return _anchor;
    }

    private AudioSource Source(ref AudioSource source, float range, bool loop)
    {
        if (source != null) { return source; }
        source = Anchor().gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        // Looping sources start silent so Fade can raise them, while the one-shot source stays at
        // 1 and PlayOneShot's scale sets its loudness.
        source.volume = loop ? 0f : 1f;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = range;
        // Not a moving source, so nothing should go sharp as it passes.
        source.dopplerLevel = 0f;
        source.spread = 60f;
        if (AudioMan.instance != null) { source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer; }
        return source;
    }
}
