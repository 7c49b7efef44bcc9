using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim;

// Light from the other end, spilled onto the walls around the opening: a point light at the entrance, coloured and scaled by the light
// measured at the exit against the light around this gate.
internal sealed class CyronorLightLeak : MonoBehaviour
{
    /// <summary>
    /// Each gate is measured again once a second; Awake staggers the first measurement so gates
    /// spread over different frames.
    /// </summary>
    private const float RefreshSeconds = 1f;
    private const float RankSeconds = 0.5f;
    private const float ActiveDistance = 32f;
    private const int MaxLights = 4;

    private const float EaseSeconds = 1.5f;

    // The spill before the weighting.
    private const float BaseIntensity = 0.9f;

    // What the spill alone may contribute.
    private const float MaxIntensity = 1.2f;

    // How much of the exit's sunlight and sky count towards its radiance, on top of its ambient light.
    private const float SunShare = 0.35f;
    private const float FogShare = 0.15f;

    // What is left of the spill when the mouth renders no view.
    private const float NoViewShare = 0.35f;

    /// <summary>
    /// The weight when the space around this gate is exactly as bright as the exit (a lift of 0). A
    /// lift of 1 adds 0.65 and reaches full weight.
    /// </summary>
    private const float SameLightShare = 0.35f;

    private Cyronor _gate;
    /// <summary>
    /// Shared by every instance, like Ranked and _rankedFrame, because one ranking serves all
    /// gates.
    /// </summary>
    private static float _nextRank;
    private Light _light;
    private bool _leaking;
    private bool _allowed;
    /// <summary>
    /// MaxValue marks a gate that is not leaking, or one ranked without a camera; such a gate never
    /// enters Ranked.
    /// </summary>
    private float _distance = float.MaxValue;
    private float _nextRefresh;

    private Vector3 _opening;
    private Color _color = Color.white;
    private Color _targetColor = Color.white;
    private float _intensity;
    private float _targetIntensity;

    private static readonly List<CyronorLightLeak> All = new();
    private static bool Enabled => PortalManagerConfig.EnableLightLeakage != null && PortalManagerConfig.EnableLightLeakage.Value;
    private static readonly List<CyronorLightLeak> Ranked = new();
    private static int _rankedFrame = -1;
    private static readonly System.Comparison<CyronorLightLeak> ByDistance = (left, right) => left._distance.CompareTo(right._distance);

    private void Awake()
    {
        _gate = GetComponent<Cyronor>();
        All.Add(this);
        // A random offset within the first second keeps gates from refreshing on the same frame.
        _nextRefresh = Time.time + Random.value * RefreshSeconds;
    }

    private void OnDestroy()
    {
        All.Remove(this);
        // The light has its own child object, so the whole object is destroyed, not just the
        // component.
        if (_light != null) Destroy(_light.gameObject);
        _light = null;
    }

    private void Update()
    {
        // Whichever gate updates first after the interval ranks for all of them. The frame check
        // keeps the others from ranking again in that frame.
        if (Time.frameCount != _rankedFrame && Time.unscaledTime >= _nextRank) Rank();
        if (Time.time >= _nextRefresh)
        {
            _nextRefresh = Time.time + RefreshSeconds;
            Refresh();
        }

        // Intensity and colour ease toward their targets on one time constant, so a light arriving or leaving never switches abruptly.
        var target = _allowed ? _targetIntensity : 0f;
        // There is nothing to show and nothing to fade, so the light is switched off and no easing
        // is done.
        if (_intensity <= 0f && target <= 0f)
        {
            if (_light != null && _light.enabled) _light.enabled = false;
            return;
        }

        // This easing does not depend on frame rate. At 60 fps, t ≈ 1 - e^(-0.0167/1.5) ≈ 0.011,
        // and after 1.5 s about 63% of the gap is closed.
        var t = 1f - Mathf.Exp(-Time.deltaTime / EaseSeconds);
        _intensity = Mathf.Lerp(_intensity, target, t);
        // The exponential never reaches zero by itself. Snapping below 0.005 lets the early return
        // above switch the light off.
        if (target <= 0f && _intensity < 0.005f) _intensity = 0f;
        _color = Color.Lerp(_color, _targetColor, t);

        var leak = EnsureLight();
        leak.transform.localPosition = _opening;
        leak.color = _color;
        leak.intensity = _intensity;
        leak.range = PortalManagerConfig.LightLeakageRange.Value;
        leak.enabled = _intensity > 0f;
    }

    // Which leaking gates may spill: the nearest few to the camera, re-ranked every half second.
    private static void Rank()
    {
        _rankedFrame = Time.frameCount;
        _nextRank = Time.unscaledTime + RankSeconds;
        var camera = Utils.GetMainCamera();
        Ranked.Clear();
        foreach (var gate in All)
        {
            gate._distance = float.MaxValue;
            // A gate that is not leaking gets no distance and is not ranked. With no camera or
            // with the feature off, no gate is ranked.
            if (camera == null || !Enabled || !gate._leaking) continue;
            gate._distance = Vector3.Distance(camera.transform.position, gate.transform.position);
            if (gate._distance < ActiveDistance) Ranked.Add(gate);
        }

        Ranked.Sort(ByDistance);
        foreach (var gate in All)
        {
            var allowed = false;
            // Only the first MaxLights entries of the sorted list count. Gates at 32 m or more
            // were never added.
            for (var i = 0; i < Ranked.Count && i < MaxLights; i++)
                if (ReferenceEquals(Ranked[i], gate)) allowed = true;
            // A gate that has just been allowed is measured at once.
            if (allowed && !gate._allowed) gate._nextRefresh = 0;
            gate._allowed = allowed;
        }
    }

    private void Refresh()
    {
        _targetIntensity = 0f;
        var manager = SolvaliaPlugin.Manager;
        // _leaking is refreshed even for gates that are not allowed. Rank only considers leaking
        // gates, so without this a gate could never become allowed.
        _leaking = Enabled && _gate != null && manager != null && manager.TryGetLinkedPair(_gate.Id, out _, out _);
        // The second lookup supplies the pair; the first only decides _leaking.
        if (!_leaking || !_allowed || !manager.TryGetLinkedPair(_gate.Id, out var entrance, out var exit)) return;

        // The light sits at the entrance, in this gate's own space.
        _opening = transform.InverseTransformPoint(ValheimPortalMath.ToUnity(entrance.Pose.Position));
        var illumination = Radiance(ValheimPortalMath.ToUnity(exit.Pose.Position));
        var perimeter = Radiance(transform.position);
        var lit = Luma(illumination);
        // An exit this dark spills nothing: the target stays at zero and the light fades out.
        if (lit < 0.001f) return;

        // The brighter this space is against the exit, the less spills.
        var lift = (lit - Luma(perimeter)) / Mathf.Max(lit, 0.05f);
        // lift = (exit - here) / max(exit, 0.05). With exit luma 0.8 and here 0.2, lift is 0.75
        // and weight 0.35 + 0.49 = 0.84. A space brighter than the exit gives a negative lift, and
        // at a lift of -0.54 or below the weight is 0.
        var weight = Mathf.Clamp01(SameLightShare + 0.65f * lift);

        // The strength follows the exit's brightness under that weight; a mouth that renders no view spills only a share of it, and the
        // sum is capped.
        _targetIntensity = BaseIntensity * PortalManagerConfig.LightLeakageIntensity.Value * lit * weight;
        if (!manager.RendersView(_gate.Id)) _targetIntensity *= NoViewShare;
        // With the intensity setting at 1, the target never exceeds 1.2, whatever the exit's
        // brightness.
        _targetIntensity = Mathf.Min(_targetIntensity, MaxIntensity * PortalManagerConfig.LightLeakageIntensity.Value);

        // The colour is the exit's light normalized to its brightest channel.
        var peak = illumination.maxColorComponent;
        // This is reached only with a luma of at least 0.001, so with non-negative channels the
        // peak is above zero. (0.8, 0.4, 0.2) becomes (1, 0.5, 0.25).
        _targetColor = new Color(illumination.r / peak, illumination.g / peak, illumination.b / peak, 1);
        // A light that is fully off takes the new colour at once instead of fading in from the old
        // one.
        if (_intensity <= 0f) _color = _targetColor;
    }

    // The light at a position: its ambient, plus shares of the sun and the sky.
    private static Color Radiance(Vector3 position)
    {
        ValheimRemoteEnvironment.GetLighting(position, out var sky, out var ambient, out var sunlight);
        // Ambient 0.2, sun 1.0 and sky 0.5 in a channel give 0.2 + 0.35 + 0.075 = 0.625.
        var color = ambient + sunlight * SunShare + sky * FogShare;
        color.a = 1f;
        return color;
    }

    // Rec. 709 luma.
    private static float Luma(Color color) => 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;

    /// <summary>
    /// Created on first use as a child at the opening, off and at zero intensity. Update sets every
    /// value after this returns.
    /// </summary>
    private Light EnsureLight()
    {
        if (_light != null) return _light;

        var go = new GameObject("CyronorLightLeak");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = _opening;
        _light = go.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.shadows = LightShadows.None;
        _light.renderMode = LightRenderMode.Auto;
        _light.intensity = 0;
        _light.enabled = false;
        return _light;
    }
}
