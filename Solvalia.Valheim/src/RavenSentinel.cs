using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Solvalia.Valheim;

internal sealed class RavenSentinel
{
    internal const float EyeHeight = 0.42f;
    private const float WatchRange = 24f;
    private const float MuninWatchRange = 14f;
    private const float HuginSpeed = 0.7f;
    private const float SeeMargin = 4f;
    private const float LoseMargin = 10f;
    private const float LostHold = 9f;
    private const float NeckShare = 0.42f;
    private const float BlinkLength = 0.17f;

    private static readonly HashSet<string> LoggedRigs = new(StringComparer.Ordinal);

    // How a raven takes up a new heading: the deadband before it moves, how long it dwells on
    // a heading, how softly the lead and the follow ease towards it, and the top slew speed.
    private readonly struct Pace
    {
        internal Pace(float threshold, float holdMin, float holdMax,
            float lead, float follow, float maxSpeed)
        {
            Threshold = threshold;
            HoldMin = holdMin;
            HoldMax = holdMax;
            Lead = lead;
            Follow = follow;
            MaxSpeed = maxSpeed;
        }

        internal float Threshold { get; }
        internal float HoldMin { get; }
        internal float HoldMax { get; }
        internal float Lead { get; }
        internal float Follow { get; }
        internal float MaxSpeed { get; }
    }

    private static readonly Pace Following = new(3.2f, 0.12f, 0.34f, 0.06f, 0.10f, 320f);
    private static readonly Pace Turning = new(2.0f, 0.45f, 0.80f, 0.20f, 0.24f, 140f);
    private static readonly Pace Surveying = new(2.5f, 0.60f, 1.20f, 0.22f, 0.26f, 110f);
    private static readonly Pace Startled = new(2.0f, 0.10f, 0.20f, 0.08f, 0.12f, 300f);
    private static readonly Pace Stirring = new(3.0f, 2.00f, 4.00f, 0.45f, 0.50f, 30f);
    private static readonly Pace Watching = new(4.0f, 0.35f, 0.80f, 0.25f, 0.30f, 90f);
    private struct Attention
    {
        internal Vector2 Want;
        internal Pace Pace;
        internal float Intensity;
        internal float Drift;
    }

    // Munin's resting heading, and how far its glances stray from it.
    private static readonly Vector2 MuninRest = new(0f, -18f);
    private static readonly Vector2 MuninGlance = new(9f, 5f);

    private enum Watch
    {
        None,
        Approach,
        Traveller,
        Lost
    }

    private readonly Transform _pivot;
    private readonly RavenRole _role;
    private readonly float _restYaw;
    private readonly float _restLean;
    private readonly float _seed;
    private readonly Vector3 _eye;
    private readonly Quaternion _toRest;
    private readonly float _tempo;
    private readonly float _yawMin;
    private readonly float _yawMax;
    private readonly float _pitchDown;
    private readonly float _pitchUp;

    // The head and neck this raven's poll turns. Resolved from the mount by FindBones.
    private Transform? _neck;
    private Transform? _head;
    private Quaternion _neckRest;
    private Quaternion _headRest;

    // Where this raven is looking.
    internal Transform? Head => _head;
    internal bool SeesTraveller { get; private set; }
    internal Vector3 GazePoint { get; private set; }

    // What this raven is watching, since when, and where its idle focus lies.
    private Watch _watch;
    private float _watchSince;
    private Vector3 _focus;
    private float _focusUntil;

    // A vertical offset on the traveller where the gaze rests, re-rolled now and then: mostly
    // near level, occasionally well below.
    private float _lookDown;
    private float _lookDownUntil;

    // How long the traveller has stood still. Speed is smoothed over time rather than taken
    // between two ticks, so small sway does not count as movement.
    private Vector3? _lastTraveller;
    private float _travellerSpeed;
    private float _still;

    // Whether a tilt from stillness is standing, to release once the traveller moves.
    private bool _cocked;

    // The heading the head aims, and the one it is being eased towards. Heading is yaw/pitch in
    // the rest frame; the neck carries a share of it, the head the rest.
    private bool _started;
    private Vector2 _fix;
    private float _fixUntil;
    private int _heldSide;   // 0 free, +1 held at the upper yaw edge, -1 at the lower
    private Vector2 _lead;
    private Vector2 _leadVelocity;
    private float _yaw;
    private float _yawVelocity;
    private float _pitch;
    private float _pitchVelocity;
    private float _neckYaw;
    private float _neckYawVelocity;
    private float _neckPitch;
    private float _neckPitchVelocity;
    private float _roll;
    private float _rollVelocity;
    private float _rollTarget;
    private float _rollUntil;
    private float _intensity;
    private float _intensityVelocity;
    private float _nextBlink;

    // Munin's current glance, and when the watching raven corrects the rest of a long jump.
    private Vector2 _glance = MuninRest;
    /// <summary>
    /// float.MaxValue means no correction is pending.
    /// </summary>
    private float _correctAt = float.MaxValue;

    private float _blinkStart = -10f;
    private float _lastEye = -1f;
    internal List<Material>? Eyes;
    internal Color EyeColor;
    internal float EyeLevel { get; private set; } = 1f;

    // A light at the eyes that follows their glow.
    internal Light? EyeLight;
    internal const float EyeLightIntensity = 0.55f;

    internal RavenSentinel(Transform pivot, RavenRole role, float restYaw, float restLean,
        Vector2 reach, float seed)
    {
        _pivot = pivot;
        _role = role;
        _restYaw = restYaw;
        _restLean = restLean;
        _seed = seed;
        _eye = pivot.localPosition + Vector3.up * EyeHeight;
        // This undoes the rest yaw, so bearing 0 is the rest heading.
        _toRest = Quaternion.Euler(0f, -restYaw, 0f);
        _tempo = role == RavenRole.WatchesTraveller ? HuginSpeed : 1f;
        _yawMin = reach.x;
        _yawMax = reach.y;
        _pitchDown = role == RavenRole.WatchesTraveller ? -62f : -72f;
        _pitchUp = role == RavenRole.WatchesTraveller ? 28f : 22f;
        // The seed staggers each raven's first blink to somewhere around 1–5 s.
        _nextBlink = 1f + seed % 4f;
        GazePoint = Forward(0f);
    }

    // Head and neck are found by name among all descendants of the mount, skipping ends, jaws
    // and beaks.
    internal void FindBones(Transform mount)
    {
        foreach (Transform child in mount.GetComponentsInChildren<Transform>(true))
        {
            var name = child.name.ToLowerInvariant();
            // Lowered names containing these words are skipped, even when they also start with
            // head or neck.
            if (name.Contains("end") || name.Contains("jaw") || name.Contains("beak")) continue;
            if (_head == null && name.StartsWith("head", StringComparison.Ordinal)) _head = child;
            else if (_neck == null && name.StartsWith("neck", StringComparison.Ordinal)) _neck = child;
        }

        // A neck that does not carry the head found is not turned.
        if (_neck != null && _head != null && !_head.IsChildOf(_neck)) _neck = null;

        // With a neck but no head, the first child of the neck that has children of its own
        // serves as the head; failing that, the neck itself does.
        if (_head == null && _neck != null)
        {
            // The fallback searches only the neck's direct children.
            foreach (Transform candidate in _neck)
            {
                var name = candidate.name.ToLowerInvariant();
                if (candidate.childCount == 0 || name.Contains("light") || name.Contains("end")
                    || name.Contains("jaw") || name.Contains("beak")) continue;
                _head = candidate;
                break;
            }

            if (_head == null)
            {
                // With the neck serving as head, no neck share is applied, so the whole turn goes
                // to that one bone.
                _head = _neck;
                _neck = null;
            }
        }

        if (_head != null) _headRest = _head.localRotation;
        if (_neck != null) _neckRest = _neck.localRotation;

        // Every raven carries its own lean, about the horizontal axis across its rest heading.
        if (_head != null)
        {
            _pivot.localRotation = Quaternion.AngleAxis(_restLean,
                Quaternion.Euler(0f, _restYaw, 0f) * Vector3.right);
        }

        // The set is static and keyed by pivot name, so each name is logged once across all
        // ravens.
        if (LoggedRigs.Add(_pivot.name))
        {
            SolvaliaPlugin.LogInfo($"Cyronor {_pivot.name}: head bone '{_head?.name ?? "none"}'"
                + $", neck bone '{_neck?.name ?? "none"}'"
                + (_head == null ? "; the bird stays still."
                    : $" (parent '{_head.parent?.name}', children: {string.Join(", ", ChildNames(_head))}).")
            );
        }
    }

    private static IEnumerable<string> ChildNames(Transform bone)
    {
        foreach (Transform child in bone) yield return child.name;
    }

    internal void Tick(in RavenContext context)
    {
        float now = context.Now;
        // The floor keeps dt above zero, because TrackStillness divides by it and SmoothDamp steps
        // by it.
        float dt = Mathf.Max(context.DeltaTime, 0.0001f);
        // A roll whose time has run out eases back to level.
        if (now >= _rollUntil) _rollTarget = 0f;

        var localTraveller = context.Traveller.HasValue
            ? (Vector3?)context.Gate.InverseTransformPoint(context.Traveller.Value)
            : null;

        var step = _role == RavenRole.WatchesTraveller
            ? WatchTraveller(context, localTraveller, dt)
            : KeepGate(context, localTraveller);

        Move(step, now, dt);
        Pose(step, now, dt);
        UpdateEyes(step.Intensity, now, dt);
    }

    private Attention WatchTraveller(in RavenContext context, Vector3? traveller, float dt)
    {
        float now = context.Now;
        var step = new Attention { Pace = Surveying, Drift = 1.1f };
        float range = float.PositiveInfinity;
        Vector2 angles = default;
        bool seen = false;
        if (traveller != null)
        {
            // Distance is counted 10% long. A traveller 22 units away reads as 24.2, already
            // outside WatchRange.
            range = Vector3.Distance(traveller.Value, _eye) * 1.1f;
            angles = Angles(traveller.Value);
            // Hysteresis: once the traveller is seen, the yaw margin widens from 4 to 10 degrees
            // and the range by 2. A traveller on the boundary then does not flicker in and out of
            // sight.
            float margin = SeesTraveller ? LoseMargin : SeeMargin;
            seen = range < WatchRange + (SeesTraveller ? 2f : 0f)
                && angles.x >= _yawMin - margin && angles.x <= _yawMax + margin;
        }

        SeesTraveller = seen;

        if (seen)
        {
            var point = traveller!.Value;
            TrackStillness(point, dt);
            if (_watch != Watch.Traveller)
            {
                Begin(Watch.Traveller, now);
                if (Random.value < 0.5f) Blink(now);
                if (Random.value < 0.4f) Tilt(Random.Range(4f, 7f), now + Random.Range(0.6f, 1.1f));
            }

            if (now >= _lookDownUntil)
            {
                // Mostly the gaze rests close to the traveller's own height; now and then a
                // shorter look comes down well below it.
                bool longStare = Random.value < 0.22f;
                // 22% of rolls are long stares, 0.35–0.95 below the traveller, lasting 1.1–2.2 s.
                // The rest stay within 0.08 below to 0.04 above for 4–9 s.
                _lookDown = longStare ? -Random.Range(0.35f, 0.95f) : Random.Range(-0.08f, 0.04f);
                _lookDownUntil = now + (longStare ? Random.Range(1.1f, 2.2f) : Random.Range(4f, 9f));
            }

            ChooseTilt(now);
            GazePoint = point + Vector3.up * _lookDown;
            step.Want = Angles(GazePoint);

            // Alarmed, the head answers at Startled; while still turning onto a new watch, at
            // Turning; otherwise it follows.
            step.Pace = context.Alarmed ? Startled : StillTurning(now) ? Turning : Following;
            step.Drift = 0.6f;
            // Intensity by scaled range: under 3.5 gives 1, under 14 gives 0.45, otherwise 0.15.
            step.Intensity = range < 3.5f ? 1f : range < MuninWatchRange ? 0.45f : 0.15f;
            return step;
        }

        _lastTraveller = null;
        _still = 0f;

        // A traveller just lost from sight but still near is looked after for a while, with
        // the head held at the edge of its reach.
        if (traveller != null && range < 26f && (_watch == Watch.Traveller
            || _watch == Watch.Lost && now - _watchSince < LostHold))
        {
            if (_watch == Watch.Traveller)
            {
                Begin(Watch.Lost, now);
                if (Random.value < 0.5f) Tilt(Random.Range(5f, 9f), now + LostHold);
            }

            step.Want = angles;
            step.Pace = Turning;
            step.Drift = 0.8f;
            step.Intensity = 0.3f;
            GazePoint = Forward(Hold(angles.x));
            return step;
        }

        if (_watch != Watch.Approach)
        {
            Begin(Watch.Approach, now);
            // Entering Approach expires the focus, so a fresh one is rolled in the same tick.
            _focusUntil = now;
        }

        if (now >= _focusUntil)
        {
            // The idle focus is six units ahead, within 48 degrees of the rest heading, and from
            // 1.2 below to 0.3 above eye height.
            _focus = _eye + Quaternion.Euler(0f, _restYaw + Random.Range(-48f, 48f), 0f)
                * new Vector3(0f, Random.Range(-1.2f, 0.3f), 6f);
            _focusUntil = now + Random.Range(3f, 6.5f);
        }

        GazePoint = _focus;
        step.Want = Angles(_focus);
        return step;
    }

    private Attention KeepGate(in RavenContext context, Vector3? traveller)
    {
        float now = context.Now;
        var step = new Attention
        {
            Pace = Stirring,
            Drift = 0.35f,
            Intensity = context.Alarmed ? 1f : 0.3f
        };

        bool seen = false;
        Vector2 angles = default;
        if (traveller != null)
        {
            float range = Vector3.Distance(traveller.Value, _eye) * 1.1f;
            angles = Angles(traveller.Value);
            float margin = SeesTraveller ? LoseMargin : SeeMargin;
            seen = range < MuninWatchRange + (SeesTraveller ? 2f : 0f)
                && angles.x >= _yawMin - margin && angles.x <= _yawMax + margin;
        }

        if (seen != SeesTraveller)
        {
            // Losing the traveller expires the glance, so Munin picks a new one at once.
            if (!seen) _focusUntil = now;
            if (seen && Random.value < 0.5f) Blink(now);
        }

        SeesTraveller = seen;

        if (seen)
        {
            // Meeting the traveller, aimed a little below.
            step.Want = new Vector2(angles.x, angles.y - 0.5f);
            step.Pace = Watching;
            step.Drift = 0.5f;
            step.Intensity = context.Alarmed ? 1f : 0.6f;
            GazePoint = traveller!.Value;
            return step;
        }

        if (now >= _focusUntil)
        {
            // Just under half the glances go back to the rest heading; the others land within
            // a few degrees of it.
            _glance = Random.value < 0.45f ? MuninRest
                : MuninRest + new Vector2(Random.Range(-MuninGlance.x, MuninGlance.x),
                    Random.Range(-MuninGlance.y, MuninGlance.y));
            _focusUntil = now + Random.Range(4f, 9f);
        }

        step.Want = _glance;
        GazePoint = _eye + Quaternion.Euler(0f, _restYaw + _glance.x, 0f)
            * Quaternion.Euler(-_glance.y, 0f, 0f) * Vector3.forward * 3f;
        return step;
    }

    // Shortly after a new watch begins, or while the yaw is still far from its target, the
    // raven counts as still turning.
    private bool StillTurning(float now) =>
        now - _watchSince < 0.9f || Mathf.Abs(_yaw - _fix.x) > 15f;

    private void Begin(Watch watch, float now)
    {
        _watch = watch;
        _watchSince = now;
        _fixUntil = now;
        _rollUntil = now;
        _cocked = false;
    }

    private void Move(in Attention attention, float now, float dt)
    {
        var pace = attention.Pace;
        var want = new Vector2(Hold(attention.Want.x),
            Mathf.Clamp(attention.Want.y, _pitchDown - _restLean, _pitchUp - _restLean));
        if (!_started)
        {
            _started = true;
            // The first tick snaps every stage to the target, so the head does not swing in from
            // zero.
            _lead = _fix = want;
            _yaw = want.x;
            _pitch = want.y;
        }

        var offset = want - _fix;
        float reach = offset.magnitude;
        // The dwell is cut short when the target moves more than 3.5 thresholds away. For
        // Following that is 3.2 × 3.5 = 11.2 degrees.
        if (now >= _fixUntil || reach > pace.Threshold * 3.5f)
        {
            // After a strong jump, _correctAt lets a leftover gap above 0.5 degrees close even
            // though it is under the threshold.
            if (reach > pace.Threshold
                || now >= _correctAt && reach > 0.5f)
            {
                // A long jump of the watching raven covers most of the gap at once and corrects
                // the rest shortly after; anything else lands on the target and dwells there.
                bool strong = reach > 14f && _role == RavenRole.WatchesTraveller;
                // A strong jump covers 84–94% of the gap. A 20 degree gap lands 16.8–18.8 degrees
                // over, leaving 1.2–3.2 for the correction.
                _fix += offset * (strong ? Random.Range(0.84f, 0.94f) : 1f);
                if (strong)
                {
                    // The dwell and the correction fall due together, so the correction is the
                    // next re-aim.
                    _fixUntil = _correctAt = now + Random.Range(0.24f, 0.44f);
                    if (reach > 30f && Random.value < 0.45f) Blink(now);
                }
                else
                {
                    _fixUntil = now + Random.Range(pace.HoldMin, pace.HoldMax);
                    _correctAt = float.MaxValue;
                }
            }
        }

        // The whole pace stretches with the raven's tempo.
        float lead = pace.Lead / _tempo;
        float follow = pace.Follow / _tempo;
        float cap = pace.MaxSpeed * _tempo;

        // Two stages: the lead chases the fix with no speed limit, and the shown yaw and pitch
        // chase the lead under the speed cap.
        _lead.x = Mathf.SmoothDamp(_lead.x, _fix.x, ref _leadVelocity.x, lead, float.PositiveInfinity, dt);
        _lead.y = Mathf.SmoothDamp(_lead.y, _fix.y, ref _leadVelocity.y, lead, float.PositiveInfinity, dt);
        _yaw = Mathf.SmoothDamp(_yaw, _lead.x, ref _yawVelocity, follow, cap, dt);
        _pitch = Mathf.SmoothDamp(_pitch, _lead.y, ref _pitchVelocity, follow, cap, dt);
    }

    // Once the aim is past the reach, hold it at the edge it sits against, and stay there on
    // whichever side that is rather than re-deciding at a bearing whose two margins are equal.
    private float Hold(float yaw)
    {
        if (yaw >= _yawMin && yaw <= _yawMax)
        {
            _heldSide = 0;
            return yaw;
        }

        if (_heldSide == 0)
        {
            // The first time the aim leaves the reach, it is held at whichever edge is nearer by
            // wrapped angle. A tie goes to the upper edge.
            _heldSide = Mathf.Abs(Mathf.DeltaAngle(yaw, _yawMax))
                <= Mathf.Abs(Mathf.DeltaAngle(yaw, _yawMin)) ? 1 : -1;
        }

        // The hold sits 2 degrees inside the edge. A reach of (-60, 60) holds at 58 or -58.
        return _heldSide > 0 ? _yawMax - 2f : _yawMin + 2f;
    }

    // The head is posed from the eased yaw and pitch in the pole's rest frame, rolled for the
    // tilt, with a little noise drift on top; the neck takes a share of the turn first.
    private void Pose(in Attention attention, float now, float dt)
    {
        if (_head == null) return;

        // Roll eases over 0.5 / tempo seconds at up to 40 × tempo degrees per second.
        _roll = Mathf.SmoothDamp(_roll, _rollTarget, ref _rollVelocity, 0.5f / _tempo,
            40f * _tempo, dt);
        float t = now + _seed;
        float driftYaw = (Mathf.PerlinNoise(t * 0.35f, _seed) - 0.5f) * 2.2f * attention.Drift;
        float driftPitch = (Mathf.PerlinNoise(_seed, t * 0.30f) - 0.5f) * 1.5f * attention.Drift;
        // Noise is added before clamping, so drift never carries the head past its reach. Yaw
        // drift is about ±1.1 × Drift degrees.
        float shownYaw = Mathf.Clamp(_yaw + driftYaw, _yawMin, _yawMax);
        float shownPitch = Mathf.Clamp(_pitch + driftPitch,
            _pitchDown - _restLean, _pitchUp - _restLean);

        _neckYaw = Mathf.SmoothDamp(_neckYaw, shownYaw * NeckShare, ref _neckYawVelocity,
            0.3f / _tempo, float.PositiveInfinity, dt);
        _neckPitch = Mathf.SmoothDamp(_neckPitch, (shownPitch + _restLean) * NeckShare,
            ref _neckPitchVelocity, 0.3f / _tempo, float.PositiveInfinity, dt);

        // Both bones go back to rest every tick before posing. Without this, each tick's rotation
        // would compound on the last.
        _head.localRotation = _headRest;
        if (_neck != null) _neck.localRotation = _neckRest;

        // Taken in the pole's local frame and carried back up.
        var pole = _pivot.rotation * Quaternion.Euler(0f, _restYaw, 0f);
        var toLocal = Quaternion.Inverse(pole);

        // The head's rest world rotation is captured before the neck turns, and the head's world
        // rotation is then set outright from it. The neck turn therefore moves the neck but never
        // adds to the head's final aim.
        var headBefore = _head.rotation;
        if (_neck != null)
        {
            _neck.rotation = pole * Quaternion.Euler(-_neckPitch, _neckYaw, 0f)
                * toLocal * _neck.rotation;
        }

        // The aim starts from the pivot's parent, so the lean set on the pivot is not applied to
        // the head a second time. The pivot must have a parent.
        var wanted = _pivot.parent.rotation * Quaternion.Euler(0f, _restYaw, 0f)
            * Quaternion.Euler(-shownPitch, shownYaw, _roll);
        _head.rotation = wanted * toLocal * headBefore;
    }

    private void UpdateEyes(float intensity, float now, float dt)
    {
        _intensity = Mathf.SmoothDamp(_intensity, intensity, ref _intensityVelocity, 0.5f, 4f, dt);

        if (now >= _nextBlink)
        {
            Blink(now);

            // Now and then a second blink follows at once.
            _nextBlink = now + (Random.value < 0.2f ? 0.3f
                : _role == RavenRole.WatchesTraveller ? Random.Range(2.5f, 7f) : Random.Range(3.5f, 9f));
        }

        float t = (now - _blinkStart) / BlinkLength;
        // Sin(π√t) closes fast and reopens slowly. It peaks at t = 0.25, about 0.04 s into the
        // 0.17 s blink.
        float blink = t is >= 0f and < 1f ? Mathf.Sin(Mathf.PI * Mathf.Sqrt(t)) : 0f;
        // At full intensity the eyes open at 1.5 and dip to 1.5 × 0.08 = 0.12 at the depth of a
        // blink.
        EyeLevel = (1f + 0.5f * _intensity) * (1f - 0.92f * blink);
    }

    private void Blink(float now)
    {
        // A blink asked for while one is running is ignored rather than restarted.
        if (now - _blinkStart > BlinkLength) _blinkStart = now;
    }

    // Rolls the head onto a random side until the given time.
    private void Tilt(float degrees, float until)
    {
        _rollTarget = (Random.value < 0.5f ? -1f : 1f) * degrees;
        _rollUntil = until;
        _cocked = false;
    }

    // Smooths the traveller's speed and counts how long it has stayed below a slow walk.
    private void TrackStillness(Vector3 traveller, float dt)
    {
        float speed = _lastTraveller == null
            ? 0f : (traveller - _lastTraveller.Value).magnitude / dt;
        _lastTraveller = traveller;
        // Exponential smoothing at rate 4 per second. At 60 ticks per second each tick moves about
        // 6.4% of the way to the new speed.
        _travellerSpeed = Mathf.Lerp(_travellerSpeed, speed, 1f - Mathf.Exp(-dt * 4f));
        // Any smoothed speed of 0.35 or more resets the count to zero.
        _still = _travellerSpeed < 0.35f ? _still + dt : 0f;
    }

    // Only while held still and looked at: straightening when they move again is what makes the
    // tilt read as noticed rather than habitual.
    private void ChooseTilt(float now)
    {
        // A tilt is only chosen after 2.2 s of stillness. Moving again drops a standing tilt at
        // once.
        if (_still < 2.2f)
        {
            if (_cocked)
            {
                _rollTarget = 0f;
                _rollUntil = now;
                _cocked = false;
            }
            return;
        }

        if (now < _rollUntil) return;

        // Mostly a tilt of nine to sixteen degrees to a random side, otherwise none.
        _cocked = true;
        _rollTarget = Random.value < 0.6f
            ? (Random.value < 0.5f ? -1f : 1f) * Random.Range(9f, 16f) : 0f;
        _rollUntil = now + Random.Range(1.6f, 3.8f);
    }

    // Horizontal bearing and elevation of a gate-local point in the rest frame: a point
    // straight ahead at eye height is (0, 0).
    private Vector2 Angles(Vector3 local)
    {
        var direction = _toRest * (local - _eye);
        // Atan2(x, z) makes bearings positive towards +x. Elevation is taken against the
        // horizontal length, so it stays within ±90.
        float bearing = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float elevation = Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude)
            * Mathf.Rad2Deg;
        return new Vector2(bearing, elevation);
    }

    internal void SetEyeGlow(float level)
    {
        // Changes under 0.004 skip the material writes. _lastEye starts at -1, so the first call
        // always writes.
        if (Eyes == null || Mathf.Abs(level - _lastEye) < 0.004f) return;

        _lastEye = level;
        foreach (var material in Eyes)
        {
            if (material != null && material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", EyeColor * level);
        }

        // The eye light dims and brightens with the emissive eyes.
        if (EyeLight != null) EyeLight.intensity = EyeLightIntensity * level;
    }

    // A point four units out from the eye along the given yaw off the rest heading.
    private Vector3 Forward(float yaw)
        => _eye + Quaternion.Euler(0f, _restYaw + yaw, 0f) * Vector3.forward * 4f;
}

internal enum RavenRole { WatchesTraveller, WatchesGate }

