/*
 * Drives a screen warp and a field-of-view pull around the moment the camera passes through a
 * linked gate, plus an environment blend afterwards. Each frame Tick smooths the camera's
 * velocity, predicts how soon it will reach a gate plane, and turns that and the time since the
 * last crossing into refraction, stretch and pull strengths through Envelope. OnCameraCrossed
 * carries the velocity through the link and stamps the crossing time, which is what starts the
 * fall-off half of each envelope. The warp is a 25 by 15 grid mesh whose sample UVs UpdateGrid
 * bends, drawn by a command buffer that Record fills. That buffer either hangs on a camera event
 * or runs from a Harmony prefix placed before an upscaler's scene capture, with the hook state
 * shared statically across instances. Textures are created lazily, released after a quiet spell,
 * and everything is torn down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Solvalia.Valheim
{
    /// <summary>
    /// The run-up and the ride across. The cue leads with refraction and keeps the depth stretch as the
    /// supporting shape: across the window around a crossing the screen curves around its centre.
    ///
    /// It watches the camera move, works out from the velocity and the gate poses whether and when it will
    /// cross, ramps a warp in, and lets it fall off after the crossing. The magnitudes live in
    /// <see cref="PortalManagerConfig"/> with ranges that keep the field sane.
    ///
    /// The displacement is authored from where the warped pixel was, so the samples always come from
    /// inside the frame.
    ///
    /// Under an upscaler the displacement goes into the scene texture just before the upscaler captures it,
    /// so nothing after it reprojects against the camera's current rotation.
    /// </summary>
    internal sealed class CyronorTransition
    {
        internal enum State
        {
            /// <summary>
            /// Nothing is building, falling off or blending; Tick moves here on the quiet frame
            /// after Finished.
            /// </summary>
            Idle,
            /// <summary>The effect is building up ahead of a crossing.</summary>
            Approaching,
            /// <summary>The player is just through a gate and the effect is falling off.</summary>
            Crossing,
            /// <summary>The player is through and the destination room is settling on its look.</summary>
            EnvironmentBlend,
            /// <summary>The effects have ended; the next quiet frame goes back to idle.</summary>
            Finished,
        }

        /// <summary>Where the ride across sits now.</summary>
        internal State Current { get; private set; } = State.Idle;

        /// <summary>
        /// Called when the camera passes through a gate: carries the velocity across to the linked gate,
        /// starts the environment blend and lets the warp fall off from the strength it had built up.
        /// </summary>
        internal void OnCameraCrossed(Solvalia.Core.Portal source, bool effects = true, bool environment = true)
        {
            // While the feature is off a crossing changes nothing: no velocity carry, no blend and
            // no fall-off start.
            if (!IsEnabled)
            {
                return;
            }

            float now = UnityEngine.Time.unscaledTime;

            if (environment && source.IsTraversable)
            {
                // Rotating the smoothed velocity into the destination gate's frame lets prediction
                // go on with the heading the camera now has, instead of pointing back at the gate
                // just left.
                _velocity = ValheimPortalMath.ToUnity(source.GetTransformToPair().Rotation) * _velocity;
            }

            if (environment)
            {
                // The camera position jumps across the link, so the next Tick must not derive a
                // velocity from the old position; it reseeds the history instead.
                _hasLast = false;
            }

            bool environmentBlend = environment && PortalManagerConfig.TransitionEnvironmentBlend.Value;

            if (environmentBlend)
            {
                // Held to 0.1 to 2 seconds whatever the config says.
                float environmentDuration = Mathf.Clamp(PortalManagerConfig.EnvironmentBlendDuration.Value, .1f, 2f);
                _environment.Begin(now, environmentDuration);
            }

            if (!effects)
            {
                // With effects off the build-up is dropped but _crossedAt and the crossing
                // strengths stay as they were, so no new fall-off starts.
                _preRefraction = 0f;
                _preStretch = 0f;
                _prePull = 0f;
                return;
            }

            // The fall-off starts from whichever is larger, the pure build-up or what was last
            // shown, so a crossing mid fall-off of an earlier one does not drop the effect.
            _crossRefraction = Mathf.Max(_preRefraction, _shownRefraction);
            _crossStretch = Mathf.Max(_preStretch, _shownStretch);
            _crossPull = Mathf.Max(_prePull, _shownPull);

            SolvaliaPlugin.LogInfo(
                $"Cyronor transition: camera crossed gate {source.Id} "
                + $"(build-up refraction {_preRefraction:0.00}, stretch {_preStretch:0.00}, pull {_prePull:0.00}).");
            // Lets Tick log the first warped frame after this crossing, once.
            _logWarp = true;

            _preRefraction = 0f;
            _preStretch = 0f;
            _prePull = 0f;
            // Setting the crossing time makes elapsed in Tick start at zero, which opens the post
            // window of each envelope; the random phase shifts the ripple pattern on every
            // crossing.
            _crossedAt = now;
            _phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        }

        /// <summary>Attaches the warp to the camera for this frame when the player is on a run-up.</summary>
        internal void Tick(
            Camera camera,
            Camera skyCamera,
            bool freeFly,
            IReadOnlyList<Solvalia.Core.Portal> livePortals,
            bool cameraFollowing = false,
            (Vector3 Position, Vector3 Velocity)? body = null)
        {
            // With no camera or the feature off, anything still running is torn down once, and
            // later frames return early.
            if (camera == null || !IsEnabled)
            {
                if (Current != State.Idle || _attached || _environment.Active)
                {
                    Stop();
                }

                return;
            }

            // A new camera gets the buffer taken off the old one and a fresh position history, so
            // no velocity is computed across two cameras.
            if (camera != _camera)
            {
                Detach();
                _camera = camera;
                _cameraTransform = camera.transform;
                _hasLast = false;
            }

            float now = UnityEngine.Time.unscaledTime;
            // The floor keeps the division below finite on a frame that reports zero time.
            float dt = Mathf.Max(UnityEngine.Time.unscaledDeltaTime, .0001f);
            Vector3 position = _cameraTransform!.position;

            if (_hasLast)
            {
                Vector3 instant = (position - _lastPosition) / dt;
                // Exponential smoothing independent of frame rate: at dt 0.016 and smoothing 0.05
                // the factor is 1 minus e to the -0.32, about 0.27, so each frame moves about a
                // quarter of the way to the instantaneous velocity.
                _velocity = (Vector3.Lerp(_velocity, instant, 1f - Mathf.Exp(-dt / VelocitySmoothing)));
            }

            _lastPosition = position;
            _hasLast = true;

            // An effect counts as on only when its toggle is set and its strength is above zero;
            // the durations are clamped so the envelopes keep usable windows.
            bool refract = PortalManagerConfig.TransitionRefraction.Value && PortalManagerConfig.RefractionStrength.Value > 0f;
            bool stretch = PortalManagerConfig.TransitionDepthStretch.Value && PortalManagerConfig.DepthStretchStrength.Value > 0f;
            float refractionDuration = Mathf.Clamp(PortalManagerConfig.RefractionDuration.Value, .1f, 1.2f);
            float stretchDuration = Mathf.Clamp(PortalManagerConfig.DepthStretchDuration.Value, .05f, .8f);
            bool pullOn = !freeFly && PortalManagerConfig.TransitionPull.Value && PortalManagerConfig.PullStrength.Value > 0f;
            // The pull window is capped at BodyLeadSeconds, and the pull is off entirely in free
            // fly.
            float pullWindow = Mathf.Clamp(PortalManagerConfig.PullDuration.Value, .1f, BodyLeadSeconds);
            // Infinity when no gate is being approached, which makes every build-up target zero.
            float timeToCross = PredictCrossing(position, _velocity, livePortals, out bool nearGate);

            // A look around in first person speeds the camera past the true third-person position. Judge
            // the arrival from where the body is walking as well, so a fast look cannot trigger the warp
            // from nowhere.
            if (!cameraFollowing && body.HasValue
                && PredictCrossing(body.Value.Position, body.Value.Velocity, livePortals, out _) > BodyLeadSeconds)
            {
                timeToCross = float.PositiveInfinity;
            }

            // Time since the last crossing; negative infinity before any crossing, or after Stop,
            // gives positive infinity here, keeping the post window shut.
            float elapsed = now - _crossedAt;
            float targetRefraction = 0f;
            float targetStretch = 0f;

            if (refract)
            {
                // Each effect keeps its own decaying build-up value through the ref argument; a
                // disabled effect has its build-up zeroed so it cannot resume from a stale level.
                targetRefraction = Envelope(ref _preRefraction, timeToCross, elapsed, _crossRefraction, refractionDuration, dt);
            }
            else
            {
                _preRefraction = 0f;
            }

            if (stretch)
            {
                targetStretch = Envelope(ref _preStretch, timeToCross, elapsed, _crossStretch, stretchDuration, dt);
            }
            else
            {
                _preStretch = 0f;
            }

            float targetPull = 0f;

            if (pullOn)
            {
                targetPull = Envelope(ref _prePull, timeToCross, elapsed, _crossPull, pullWindow, dt);
            }
            else
            {
                _prePull = 0f;
            }

            // OnCameraCrossed reads these to pick the level the fall-off starts from.
            _shownRefraction = targetRefraction;
            _shownStretch = targetStretch;
            _shownPull = targetPull;

            // The pull is added to whatever field of view the camera holds this frame, then
            // clamped to 1 to 170: for example 65 plus 0.5 times a strength of 20 gives 75.
            if (targetPull > .0001f)
            {
                // Widening the field of view stretches the view out around where the camera is heading; the
                // sky camera follows so the two stay in step.
                float fieldOfView = Mathf.Clamp(camera.fieldOfView + targetPull * Mathf.Clamp(PortalManagerConfig.PullStrength.Value, 0f, 30f), 1f, 170f);
                camera.fieldOfView = fieldOfView;

                if (skyCamera != null)
                {
                    skyCamera.fieldOfView = fieldOfView;
                }
            }

            // The environment blend advances whether or not any warp is shown.
            _environment.Tick(now);

            // Strengths at or below 0.0001 count as none, so a tail of the smoothstep does not
            // keep the buffer running.
            bool warping = targetRefraction > .0001f || targetStretch > .0001f;
            bool hooked = false;

            // When the camera has an active upscaler component and the capture method could be
            // patched, the warp is applied to the captured scene rather than through any camera.
            if (HasUpscaler(camera) && EnsureUpscalerHook())
            {
                // The surface look draws the surface onto a render texture and the upscaler finishes its
                // own one, so a warp on this camera either misses or comes back under the reprojection.
                // The displacement goes in at the scene capture instead.
                Detach();

                if (_presenter != null && _presenter.enabled)
                {
                    _presenter.enabled = false;
                }

                if (warping)
                {
                    // Only an active warp keeps the textures alive in this path, measured against
                    // the shorter hooked release time below.
                    _lastNearGate = now;
                }

                hooked = true;
                // The static prefix forwards to whichever instance ticked through this path last.
                _sceneWarpOwner = this;
                // Read by WarpScene when the upscaler captures; false when no warp is due or the
                // shader could not be set up.
                _sceneWarpPending = warping && EnsureResources();

                if (_sceneWarpPending)
                {
                    float amplitude = targetRefraction * RefractionAmplitude * Mathf.Clamp(PortalManagerConfig.RefractionStrength.Value, 0f, 3f);
                    float stretchAmount = targetStretch * Mathf.Clamp(PortalManagerConfig.DepthStretchStrength.Value, 0f, .15f);
                    // The grid is bent with the main camera's aspect, since the scene texture is
                    // only known when the capture runs.
                    UpdateGrid(camera.aspect, amplitude, stretchAmount, elapsed);

                    if (_logWarp && elapsed >= 0f)
                    {
                        _logWarp = false;
                        // Hands the one-time log over to WarpScene, which knows the scene texture.
                        _logSceneWarp = true;
                        SolvaliaPlugin.LogInfo(
                            "Cyronor transition: warp in the upscaler's scene before CaptureHudlessScene, "
                            + $"refraction {targetRefraction:0.00}, stretch {targetStretch:0.00}, pull {targetPull:0.00}.");
                    }
                }
                else
                {
                    // Without resources nothing is drawn, so the state below must not report a
                    // warp.
                    warping = false;
                }
            }
            else
            {
                _sceneWarpPending = false;
                // Picks the camera and event that see the finished frame: the camera itself, the
                // upscaler's presentation camera, or a presenter camera.
                Camera composite = WarpCamera(camera, out CameraEvent cameraEvent);

                // Being within prewarm range creates the textures ahead of time and refreshes the
                // release timer, so the first warped frame does not pay for allocation.
                if (nearGate && (refract || stretch))
                {
                    _lastNearGate = now;
                    EnsureCopy(composite);
                }

                // The buffer is refilled and attached only while a warp shows; a failed copy falls
                // to the else branch and detaches.
                if (warping && EnsureCopy(composite))
                {
                    float amplitude = targetRefraction * RefractionAmplitude * Mathf.Clamp(PortalManagerConfig.RefractionStrength.Value, 0f, 3f);
                    float stretchAmount = targetStretch * Mathf.Clamp(PortalManagerConfig.DepthStretchStrength.Value, 0f, .15f);
                    UpdateGrid(composite.aspect, amplitude, stretchAmount, elapsed);
                    Record(composite);
                    Attach(composite, cameraEvent);

                    if (_logWarp && elapsed >= 0f)
                    {
                        _logWarp = false;
                        // A null target texture means the camera draws to the screen.
                        RenderTexture composited = composite.targetTexture;

                        SolvaliaPlugin.LogInfo(
                            $"Cyronor transition: warp on {composite.name} at {_attachedEvent}, "
                            + $"{_copy!.width}x{_copy.height} {_copy.format}, target "
                            + (composited == null ? "screen" : $"{composited.width}x{composited.height}")
                            + $", refraction {targetRefraction:0.00}, stretch {targetStretch:0.00}, pull {targetPull:0.00}.");
                    }
                }
                else
                {
                    warping = false;
                    // Takes the buffer off so a faded warp stops costing a full-frame copy.
                    Detach();
                }

                // A presenter left enabled from an earlier frame is switched off unless it is the
                // camera holding the buffer now.
                if (_presenter != null && _presenter.enabled && _attachedCamera != _presenter)
                {
                    _presenter.enabled = false;
                }
            }

            // The first half of the longest window counts as the ride across: with durations 0.6,
            // 0.3 and 0.5 that is the first 0.3 seconds after crossing.
            bool postCrossing = elapsed < Mathf.Max(Mathf.Max(refractionDuration, stretchDuration), pullWindow) * .5f;

            // Any active effect picks Approaching or Crossing; with effects done, a running blend
            // wins; otherwise a non-idle state passes through Finished for one frame before Idle.
            if (warping || targetPull > .0001f)
            {
                Current = postCrossing ? State.Crossing : State.Approaching;
            }
            else if (_environment.Active)
            {
                Current = State.EnvironmentBlend;
            }
            else if (Current != State.Idle && Current != State.Finished)
            {
                Current = State.Finished;
            }
            else
            {
                Current = State.Idle;
            }

            // The effect output goes once no gate is within reach, for long enough that two gates on
            // adjacent frusta cannot make it pop.
            if (!warping && _copy != null)
            {
                // The hooked path lets go after 2 seconds, the camera path after 20, counted from
                // the last frame near a gate or warping.
                float releaseAfter = hooked ? HookedReleaseAfterSeconds : ReleaseAfterSeconds;

                // Releasing also detaches the buffer, which is why this runs only when no warp is
                // drawn.
                if (now - _lastNearGate > releaseAfter)
                {
                    ReleaseCopy();
                }
            }
        }

        /// <summary>Takes both back off. Called when the feature comes off or a run ends.</summary>
        internal void Stop()
        {
            // Detaches before anything else so no camera keeps a buffer whose state is being
            // reset.
            Detach();
            _sceneWarpPending = false;
            _environment.Stop();
            _preRefraction = 0f;
            _preStretch = 0f;
            _shownRefraction = 0f;
            _shownStretch = 0f;
            _prePull = 0f;
            _shownPull = 0f;
            // Negative infinity keeps the post window of every envelope shut until the next
            // crossing.
            _crossedAt = float.NegativeInfinity;
            _hasLast = false;
            _velocity = Vector3.zero;
            Current = State.Idle;
        }

        internal void Dispose()
        {
            // Stop runs first so the buffer is off its camera before textures and materials are
            // destroyed.
            Stop();
            ReleaseCopy();

            if (ReferenceEquals(_sceneWarpOwner, this))
            {
                _sceneWarpOwner = null;
            }

            // The patch and both hook flags are static; resetting the flags lets a later instance
            // try the hook again.
            _upscalerHarmony?.UnpatchSelf();
            _upscalerHarmony = null;
            _upscalerHookTried = false;
            _upscalerHooked = false;

            if (_presenter != null)
            {
                // Destroying the holder object also removes the presenter camera on it.
                UnityEngine.Object.Destroy(_presenter.gameObject);
            }

            _presenter = null;
            _buffer?.Release();
            _buffer = null;

            if (_warpMaterial != null)
            {
                UnityEngine.Object.Destroy(_warpMaterial);
            }

            if (_alphaMaterial != null)
            {
                UnityEngine.Object.Destroy(_alphaMaterial);
            }

            if (_unflipMaterial != null)
            {
                UnityEngine.Object.Destroy(_unflipMaterial);
            }

            if (_grid != null)
            {
                UnityEngine.Object.Destroy(_grid);
            }

            if (_flatGrid != null)
            {
                UnityEngine.Object.Destroy(_flatGrid);
            }

            _warpMaterial = null;
            _alphaMaterial = null;
            _unflipMaterial = null;
            _grid = null;
            _flatGrid = null;
            _camera = null;
            _cameraTransform = null;
        }

        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        private static bool IsEnabled => PortalManagerConfig.EnablePortalTransition?.Value == true;

        /// <summary>
        /// Seconds until the position reaches the plane of the soonest gate it is closing on through the
        /// aperture, or infinity when there is none within the approach range. The test reads the component
        /// across the plane rather than a distance, so sliding along a gate does not start it.
        /// <paramref name="nearGate"/> says whether any gate is within the prewarm range.
        /// </summary>
        private static float PredictCrossing(
            Vector3 position,
            Vector3 velocity,
            IReadOnlyList<Solvalia.Core.Portal> portals,
            out bool nearGate)
        {
            // Starts with no gate near and no crossing due; only gates passing every test below
            // can lower soonest.
            nearGate = false;
            float soonest = float.PositiveInfinity;

            var position3 = ValheimPortalMath.ToCore(position);
            var velocity3 = ValheimPortalMath.ToCore(velocity);

            for (int i = 0; i < portals.Count; i++)
            {
                Solvalia.Core.Portal source = portals[i];

                if (source == null || !source.IsTraversable)
                {
                    continue;
                }

                // In gate-local space Z is the signed distance across the plane, and X and Y lie
                // in the plane.
                var local = source.Pose.ToLocalPoint(position3);

                // Cheap reject first: only gates within the prewarm range go on to the finer tests.
                if (Mathf.Abs(local.Z) > PrewarmRange || (local.X * local.X + local.Y * local.Y) > PrewarmRange * PrewarmRange)
                {
                    continue;
                }

                // Set before the tighter checks, so a gate counts as near for prewarming even when
                // it is not being approached.
                nearGate = true;

                if (Mathf.Abs(local.Z) > ApproachRange)
                {
                    continue;
                }

                // Only one that the camera is heading toward, into the aperture. Sliding across the plane
                // and standing still near a gate do not start it.
                if (!source.Aperture.ContainsLocalPoint(new Solvalia.Mathematics.Vector3(local.X, local.Y, 0f), ApertureMargin))
                {
                    continue;
                }

                var closing = source.Pose.ToLocalDirection(velocity3).Z;

                // The product of distance and closing speed is negative only when moving toward
                // the plane: Z 2 with closing -4 continues, Z 2 with closing 1 is moving away and
                // is skipped, as is anything closing slower than 0.25.
                if (local.Z * closing >= 0f || Mathf.Abs(closing) < MinClosingSpeed)
                {
                    continue;
                }

                // For Z 2 and closing -4 this is 0.5 seconds; the sign test above makes it
                // positive.
                float time = -local.Z / closing;

                if (time < soonest)
                {
                    soonest = time;
                }
            }

            // The smallest time over all passing gates, so with two gates ahead the nearer arrival
            // drives the warp.
            return soonest;
        }

        /// <summary>
        /// The strength for this frame: a build-up over the first share of the window before the crossing,
        /// then a fall over the rest of it after the crossing, rising briefly from where the build-up stood.
        /// </summary>
        private static float Envelope(ref float pre, float timeToCross, float sinceCrossing, float atCrossing, float duration, float dt)
        {
            // With duration 0.6 and a share of 0.5 both windows are 0.3 seconds; at 0.15 seconds
            // to crossing the target is Smooth(0.5), which is 0.5.
            float preWindow = duration * PreShare;
            float postWindow = duration - preWindow;
            float target = timeToCross < preWindow ? Smooth(1f - (timeToCross / preWindow)) : 0f;
            // Build-up rises at once to a higher target but falls by at most dt over the pre
            // window each frame, about 0.053 at dt 0.016 and 0.3, so a prediction that flickers
            // off does not cut the warp.
            pre = target >= pre ? target : Mathf.Max(target, pre - (dt / preWindow));

            float post = 0f;

            // Fall-off runs only for the post window after a crossing; at 0.1 of 0.3 seconds fall
            // is about 0.74, and rise has already reached 1 after 0.035 seconds, so the start at
            // atCrossing lasts only that long.
            if (sinceCrossing >= 0f && sinceCrossing < postWindow)
            {
                float fall = 1f - Smooth(sinceCrossing / postWindow);
                float rise = Mathf.Lerp(atCrossing, 1f, Smooth(Mathf.Clamp01(sinceCrossing / RiseSeconds)));
                post = fall * rise;
            }

            // The larger of build-up and fall-off, so a fresh approach during a fall-off is not
            // masked.
            return Mathf.Max(pre, post);
        }

        private static float Smooth(float t)
        {
            // Smoothstep on an input clamped to 0 to 1, flat at both ends: 0.5 maps to 0.5 and
            // 0.25 to about 0.16.
            t = Mathf.Clamp01(t);
            return t * t * (3f - (2f * t));
        }

        /// <summary>
        /// Moves the grid's sample points: a stretch toward the centre that eases off at the edges, and a
        /// rippling lens that stays clear at the centre and grows outward.
        /// </summary>
        private void UpdateGrid(float aspect, float amplitude, float stretch, float time)
        {
            // The distance from the screen centre to a corner with height as unit; for aspect 16:9
            // it is about 1.02, so edge runs from 0 at the centre to 1 at the corners.
            float corner = .5f * Mathf.Sqrt((aspect * aspect) + 1f);
            float t = Mathf.Max(0f, time);

            for (int i = 0; i < _base.Length; i++)
            {
                // Centred coordinates with x scaled by the aspect so distances are round on
                // screen.
                float x = (_base[i].x - .5f) * aspect;
                float y = _base[i].y - .5f;
                float radius = Mathf.Sqrt((x * x) + (y * y));
                float edge = radius / corner;
                // Dividing by scale pulls the sample toward the centre, which magnifies: stretch
                // 0.1 gives scale 1.1 at the centre and 1.065 at the corners.
                float scale = 1f + stretch * (1f - StretchFalloff * edge * edge);
                float u = x / scale;
                float v = y / scale;

                if (amplitude > 0f)
                {
                    // The ripple is zero out to edge 0.05 and at full strength from edge 0.5.
                    float strength = amplitude * Smooth(Mathf.InverseLerp(CenterClear, CenterFull, edge));
                    // Each sum of a full and a half-weight sine lies within -1.5 to 1.5, so
                    // dividing by 1.5 keeps both offsets within -1 to 1 before scaling.
                    float dx = (Mathf.Sin(y * 9.1f + t * 6.3f + _phase) + .5f * Mathf.Sin((x + y) * 17.3f - t * 10.1f + _phase * 1.7f)) / 1.5f;
                    float dy = (Mathf.Sin(x * 8.3f - t * 5.7f + _phase * .6f) + .5f * Mathf.Sin((x - y) * 15.7f + t * 8.9f - _phase)) / 1.5f;
                    // A radial push that is zero at the centre and at the corners and largest
                    // halfway out.
                    float lens = LensShare * Mathf.Sin(edge * Mathf.PI);

                    if (radius > .0001f)
                    {
                        dx += lens * x / radius;
                        dy += lens * y / radius;
                    }

                    u += strength * dx;
                    v += strength * dy;
                }

                // Clamping back to 0 to 1 keeps every sample inside the source frame, however
                // large amplitude grows.
                _uv[i] = new Vector2(Mathf.Clamp01((u / aspect) + .5f), Mathf.Clamp01(v + .5f));
            }

            // The whole UV array is written back each frame; the grid is marked dynamic for that.
            _grid!.uv = _uv;
        }

        private void Record(Camera camera)
        {
            // The camera overload targets what the camera is rendering into and restores its
            // matrices afterwards.
            Record(BuiltinRenderTextureType.CameraTarget, camera);
        }

        /// <summary>
        /// Copies the target, clears its alpha, draws it through the warped grid and copies the result back,
        /// then puts the camera's matrices back when there is a camera.
        /// </summary>
        private void Record(RenderTargetIdentifier target, Camera? camera)
        {
            CommandBuffer buffer = _buffer!;
            // Clearing first makes the buffer hold exactly one pass even though it is refilled
            // every warped frame.
            buffer.Clear();
            buffer.Blit(target, _copy);
            buffer.SetRenderTarget(_copy);
            // Identity matrices make the grid's vertices, laid out from -1 to 1, span the whole
            // render target.
            buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            buffer.DrawMesh(_flatGrid, Matrix4x4.identity, _alphaMaterial, 0, 0);
            buffer.SetRenderTarget(_warped);
            buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            // The warp material samples the copy, so this reads the frame through the bent UVs
            // into the second texture.
            buffer.DrawMesh(_grid, Matrix4x4.identity, _warpMaterial, 0, 0);
            buffer.SetRenderTarget(_copy);
            buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            buffer.DrawMesh(_flatGrid, Matrix4x4.identity, _unflipMaterial, 0, 0);
            // Both drawing passes run on textures the code owns; only the first and last blits
            // touch the target.
            buffer.Blit(_copy, target);

            if (camera != null)
            {
                // Later commands on this camera event expect the camera's own matrices, not the
                // identity set above.
                buffer.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
            }
        }

        private static bool EnsureUpscalerHook()
        {
            // The lookup and patch are tried once per process; later calls return the cached
            // result until Dispose resets it.
            if (_upscalerHookTried)
            {
                return _upscalerHooked;
            }

            _upscalerHookTried = true;

            try
            {
                // Looked up by type name and by a single RenderTexture parameter, so when the
                // upscaler is not loaded the result is null and the camera path is used.
                MethodInfo capture = AccessTools.Method(
                    AccessTools.TypeByName(UpscalerRunnerType), UpscalerCaptureMethod, new[] { typeof(RenderTexture) });

                if (capture == null)
                {
                    SolvaliaPlugin.LogWarning(
                        "Cyronor transition: ValheimUpscaler.Inject.UpscalerRunner.CaptureHudlessScene not found; "
                        + "the crossing warp goes on a camera and may flash with frame generation.");
                    return false;
                }

                if (_upscalerHarmony == null)
                {
                    _upscalerHarmony = new Harmony("jalledex.valheim.solvalia.upscaler");
                }

                // Harmony runs BeforeSceneCapture as a prefix, so the scene is warped before the
                // capture reads it.
                _upscalerHarmony.Patch(capture, new HarmonyMethod(typeof(CyronorTransition), nameof(BeforeSceneCapture)));
                _upscalerHooked = true;
                SolvaliaPlugin.LogInfo("Cyronor transition: warping the upscaler's scene before CaptureHudlessScene.");
            }
            catch (Exception exception)
            {
                // A failed patch still counts as tried, so it is not retried every frame.
                SolvaliaPlugin.LogWarning(
                    "Cyronor transition: could not hook the upscaler (" + exception.Message + "); the crossing warp goes on a camera.");
            }

            return _upscalerHooked;
        }

        private static void BeforeSceneCapture(RenderTexture scene)
        {
            // Does nothing until some instance has taken the hooked path.
            _sceneWarpOwner?.WarpScene(scene);
        }

        private void WarpScene(RenderTexture scene)
        {
            // Skips when no warp is due, the texture is not ready, or this frame's scene was
            // already warped, so a second capture call cannot warp twice.
            if (!_sceneWarpPending || scene == null || !scene.IsCreated() || _sceneWarpedFrame == UnityEngine.Time.frameCount)
            {
                return;
            }

            // The copies match the scene's size, format and colour space and are recreated when
            // they change.
            if (!EnsureCopy(scene.width, scene.height, scene.format, scene.sRGB))
            {
                return;
            }

            _sceneWarpedFrame = UnityEngine.Time.frameCount;
            // The buffer switches render targets, so the caller's active texture is put back even
            // when execution throws.
            RenderTexture active = RenderTexture.active;

            try
            {
                Record(scene, null);
                Graphics.ExecuteCommandBuffer(_buffer);
            }
            finally
            {
                RenderTexture.active = active;
            }

            if (_logSceneWarp)
            {
                _logSceneWarp = false;
                SolvaliaPlugin.LogInfo(
                    $"Cyronor transition: warped '{scene.name}' {scene.width}x{scene.height} {scene.format}.");
            }
        }

        private void Attach(Camera camera, CameraEvent cameraEvent)
        {
            // Re-adding the same buffer to the same camera and event is skipped, so Tick can call
            // this every frame.
            if (_attached && _attachedCamera == camera && _attachedEvent == cameraEvent)
            {
                return;
            }

            Detach();
            // Detach removes any earlier placement first, so the buffer sits on at most one
            // camera.
            camera.AddCommandBuffer(cameraEvent, _buffer);
            _attachedCamera = camera;
            _attachedEvent = cameraEvent;
            _attached = true;
        }

        private void Detach()
        {
            if (!_attached)
            {
                return;
            }

            if (_attachedCamera != null && _buffer != null)
            {
                // Removal needs the event the buffer was added under, which is why it is stored.
                _attachedCamera.RemoveCommandBuffer(_attachedEvent, _buffer);
            }

            // The presenter exists only to host the buffer, so it stops rendering once the buffer
            // leaves it.
            if (_attachedCamera != null && _attachedCamera == _presenter)
            {
                _presenter.enabled = false;
            }

            _attachedCamera = null;
            _attached = false;
        }

        /// <summary>
        /// The camera whose output the warp goes on: the camera itself, the upscaler's presentation camera,
        /// or a presenter drawing into the viewport texture when the upscaler shows the frame through one.
        /// </summary>
        private Camera WarpCamera(Camera camera, out CameraEvent cameraEvent)
        {
            // The default event for the camera itself and for the presentation camera.
            cameraEvent = WarpEvent;

            if (!HasUpscaler(camera))
            {
                return camera;
            }

            // Found by child name under the main camera, and used only when active and rendering
            // into a texture.
            Transform presentation = camera.transform.Find(UpscalerPresentationCamera);
            Camera? presentationCamera = presentation != null ? presentation.GetComponent<Camera>() : null;

            if (presentationCamera != null && presentationCamera.isActiveAndEnabled && presentationCamera.targetTexture != null)
            {
                return presentationCamera;
            }

            RenderTexture? viewport = ViewportTexture();

            // With no viewport texture, or one the camera already renders into, the warp stays on
            // the camera.
            if (viewport == null || viewport == camera.targetTexture)
            {
                return camera;
            }

            // The presenter draws into the viewport texture and takes the later event.
            cameraEvent = PresenterWarpEvent;
            return Presenter(camera, viewport);
        }

        /// <summary>
        /// Shared by all instances: when the next scaler search may run and the scaler found.
        /// </summary>
        private static float _nextScalerSearch;
        private static FrameBufferScaler? _scaler;

        /// <summary>
        /// Frame count of the last scene warp; -1 so the first frame is never mistaken for an
        /// earlier one.
        /// </summary>
        private int _sceneWarpedFrame = -1;
        private readonly CyronorTransitionEnvironment _environment = new();
        /// <summary>
        /// Undistorted grid UVs from 0 to 1, and the bent copy UpdateGrid writes; both stay zero
        /// until EnsureResources fills them.
        /// </summary>
        private readonly Vector2[] _base = new Vector2[Cols * Rows];
        private readonly Vector2[] _uv = new Vector2[Cols * Rows];
        private CameraEvent _attachedEvent = WarpEvent;
        private float _crossedAt = float.NegativeInfinity;
        private float _lastNearGate = float.NegativeInfinity;
        /// <summary>
        /// 25 columns by 15 rows of vertices, so 24 by 14 cells.
        /// </summary>
        private const int Cols = 25;
        private const int Rows = 15;

        private const CameraEvent WarpEvent = CameraEvent.AfterImageEffects;
        private const CameraEvent PresenterWarpEvent = CameraEvent.AfterEverything;
        private const string UpscalerPresentationCamera = "Upscaler_HDR_PostFX_Camera";
        private const string UpscalerRunnerType = "ValheimUpscaler.Inject.UpscalerRunner";
        private const string UpscalerCaptureMethod = "CaptureHudlessScene";

        /// <summary>
        /// Distances are in world units in gate-local space; ApproachRange limits prediction,
        /// PrewarmRange the wider prewarm box.
        /// </summary>
        private const float ApproachRange = 3f;
        private const float ApertureMargin = .35f;
        private const float MinClosingSpeed = .25f;
        private const float VelocitySmoothing = .05f;
        private const float CrossingTolerance = 6f;
        /// <summary>
        /// A body that will not reach a gate within this many seconds cancels a camera-driven warp;
        /// it also caps the pull window.
        /// </summary>
        private const float BodyLeadSeconds = 1.5f;
        private const float PrewarmRange = 8f;
        private const float ReleaseAfterSeconds = 20f;
        private const float HookedReleaseAfterSeconds = 2f;
        /// <summary>
        /// The share of each duration used for build-up; the rest is fall-off.
        /// </summary>
        private const float PreShare = .5f;
        /// <summary>
        /// How fast the fall-off climbs from its crossing level to full.
        /// </summary>
        private const float RiseSeconds = .035f;
        private const float RefractionAmplitude = .035f;
        /// <summary>
        /// Edge values between which the ripple fades in.
        /// </summary>
        private const float CenterClear = .05f;
        private const float CenterFull = .5f;
        private const float LensShare = .6f;
        private const float StretchFalloff = .35f;

        private static Harmony? _upscalerHarmony;
        private static bool _upscalerHookTried;
        private static bool _upscalerHooked;
        /// <summary>
        /// The instance the static prefix forwards to; Dispose clears it only when it is this one.
        /// </summary>
        private static CyronorTransition? _sceneWarpOwner;
        private static Shader? _shader;
        /// <summary>
        /// Set once the shader lookup fails, so the warning is logged once and later calls return
        /// at once.
        /// </summary>
        private static bool _shaderMissing;

        /// <summary>
        /// Created on first need, parented under the main camera; kept disabled except while
        /// hosting the buffer.
        /// </summary>
        private Camera? _presenter;
        private bool _sceneWarpPending;
        private bool _logSceneWarp;
        private CommandBuffer? _buffer;
        private Material? _warpMaterial;
        private Material? _alphaMaterial;
        private Material? _unflipMaterial;
        private Mesh? _grid;
        private Mesh? _flatGrid;
        private RenderTexture? _copy;
        private RenderTexture? _warped;
        private Camera? _camera;
        private Transform? _cameraTransform;
        private bool _attached;
        private Camera? _attachedCamera;
        private Vector3 _lastPosition;
        private bool _hasLast;
        private Vector3 _velocity;
        /// <summary>
        /// Build-up levels per effect, decaying between frames inside Envelope.
        /// </summary>
        private float _preRefraction;
        private float _preStretch;
        /// <summary>
        /// Levels the fall-off starts from, fixed at the last crossing.
        /// </summary>
        private float _crossRefraction;
        private float _crossStretch;
        /// <summary>
        /// Strength shown last frame, read at the next crossing.
        /// </summary>
        private float _shownRefraction;
        private float _shownStretch;
        /// <summary>
        /// Random offset for the ripple sines, redrawn each crossing.
        /// </summary>
        private float _phase;
        private float _prePull;
        private float _crossPull;
        private float _shownPull;
        private bool _logWarp;

        /// <summary>
        /// Component type names that mark a camera as upscaled, compared by exact short name.
        /// </summary>
        private static readonly string[] UpscalerComponents =
        {
            "UpscaleDispatch"
        };

        /// <summary>
        /// Field accessor for the scaler's raw image; null when it could not be made, which turns
        /// the viewport lookup off.
        /// </summary>
        private static readonly AccessTools.FieldRef<FrameBufferScaler, RawImage?> ViewportImageRef =
            CyronorManager.TryRef<FrameBufferScaler, RawImage?>("m_rawImage");

        private static RenderTexture? ViewportTexture()
        {
            // The scaler is memoised and, while missing, looked for again at intervals rather than every frame.
            if (ViewportImageRef == null)
            {
                return null;
            }

            // At most one scene-wide search every 2 seconds while no scaler is found.
            if (_scaler == null && Time.unscaledTime >= _nextScalerSearch)
            {
                _nextScalerSearch = Time.unscaledTime + 2f;
                _scaler = UnityEngine.Object.FindObjectOfType<FrameBufferScaler>();
            }

            if (_scaler == null)
            {
                return null;
            }

            RawImage? image = ViewportImageRef(_scaler);
            // Null when the image shows something other than a render texture.
            return image != null ? image.texture as RenderTexture : null;
        }

        private Camera Presenter(Camera camera, RenderTexture target)
        {
            // Culling mask 0 and no clearing mean the presenter renders no scene content; only the
            // buffer at its event writes to the target.
            if (_presenter == null)
            {
                var holder = new GameObject("CyronorTransitionPresenter");
                holder.transform.SetParent(camera.transform, false);
                _presenter = holder.AddComponent<Camera>();
                _presenter.enabled = false;
                _presenter.cullingMask = 0;
                _presenter.clearFlags = CameraClearFlags.Nothing;
                _presenter.allowMSAA = false;
                _presenter.useOcclusionCulling = false;
                _presenter.renderingPath = RenderingPath.Forward;
                _presenter.depthTextureMode = DepthTextureMode.None;
            }

            if (_presenter.transform.parent != camera.transform)
            {
                _presenter.transform.SetParent(camera.transform, false);
            }

            // The depth offset makes it render after the main camera.
            _presenter.depth = camera.depth + 10f;
            _presenter.allowHDR = camera.allowHDR;
            _presenter.fieldOfView = camera.fieldOfView;
            _presenter.nearClipPlane = camera.nearClipPlane;
            _presenter.farClipPlane = camera.farClipPlane;
            // Retargeted and enabled every call, since the viewport texture can change.
            _presenter.targetTexture = target;
            _presenter.enabled = true;
            return _presenter;
        }

        private static bool HasUpscaler(Camera camera)
        {
            // Needs an active, enabled behaviour; a disabled upscaler component leaves the warp on
            // the camera.
            var behaviours = camera.GetComponents<MonoBehaviour>();

            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];

                if (behaviour != null && behaviour.isActiveAndEnabled && Array.IndexOf(UpscalerComponents, behaviour.GetType().Name) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private bool EnsureResources()
        {
            // The warp material acts as the marker that everything below already exists.
            if (_warpMaterial != null)
            {
                return true;
            }

            if (_shaderMissing)
            {
                return false;
            }

            if (_shader == null)
            {
                _shader = Shader.Find("UI/Default");
            }

            if (_shader == null || !_shader.isSupported)
            {
                _shaderMissing = true;
                SolvaliaPlugin.LogWarning("Cyronor transition: the UI/Default shader is not available; the crossing warp is off.");
                return false;
            }

            // Every material ignores depth and leaves the stencil alone; the alpha material gets a
            // narrower colour mask than the other two.
            _warpMaterial = CyronorRenderManager.CreateStencilMaterial(
                _shader, "CyronorTransitionWarp",
                CompareFunction.Always, 0, StencilOp.Keep,
                colorMask: 15, zTest: CompareFunction.Always);
            _alphaMaterial = CyronorRenderManager.CreateStencilMaterial(
                _shader, "CyronorTransitionAlpha",
                CompareFunction.Always, 0, StencilOp.Keep,
                colorMask: 1, zTest: CompareFunction.Always);
            // The alpha pass draws white, which the pass's mask limits to its channels.
            _alphaMaterial.mainTexture = Texture2D.whiteTexture;
            _unflipMaterial = CyronorRenderManager.CreateStencilMaterial(
                _shader, "CyronorTransitionUnflip",
                CompareFunction.Always, 0, StencilOp.Keep,
                colorMask: 15, zTest: CompareFunction.Always);

            // Kept over a failed earlier setup so a buffer already attached is not replaced.
            if (_buffer == null)
            {
                _buffer = new CommandBuffer { name = "Solvalia Transition" };
            }

            var vertices = new Vector3[Cols * Rows];
            var colors = new Color32[Cols * Rows];

            // Index i is row times 25 plus column; for column 24 and row 14 the UV is (1, 1) and
            // the vertex (1, 1) in the -1 to 1 square.
            for (int y = 0; y < Rows; y++)
            {
                for (int x = 0; x < Cols; x++)
                {
                    int i = (y * Cols) + x;
                    float u = x / (Cols - 1f);
                    float v = y / (Rows - 1f);
                    _base[i] = new Vector2(u, v);
                    _uv[i] = _base[i];
                    vertices[i] = new Vector3((u * 2f) - 1f, (v * 2f) - 1f, 0f);
                    colors[i] = new Color32(255, 255, 255, 255);
                }
            }

            // Two triangles per cell, 24 times 14 times 6 indices; cell 0 uses 0, 25, 1 and 1, 25,
            // 26.
            var triangles = new int[(Cols - 1) * (Rows - 1) * 6];
            int t = 0;

            for (int y = 0; y < Rows - 1; y++)
            {
                for (int x = 0; x < Cols - 1; x++)
                {
                    int i = (y * Cols) + x;
                    triangles[t++] = i;
                    triangles[t++] = i + Cols;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + Cols;
                    triangles[t++] = i + Cols + 1;
                }
            }

            _grid = new Mesh
            {
                name = "CyronorTransitionGrid",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The grid's UVs are rewritten each warped frame.
            _grid.MarkDynamic();
            _grid.vertices = vertices;
            _grid.uv = _uv;
            _grid.colors32 = colors;
            _grid.triangles = triangles;
            // Bounds large enough that the mesh is never culled, whatever the matrices.
            _grid.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);

            _flatGrid = new Mesh
            {
                name = "CyronorTransitionFlatGrid",
                hideFlags = HideFlags.HideAndDontSave
            };
            _flatGrid.vertices = vertices;
            // The flat grid keeps the undistorted UVs for the passes that copy without warping.
            _flatGrid.uv = (Vector2[])_base.Clone();
            _flatGrid.colors32 = colors;
            _flatGrid.triangles = triangles;
            _flatGrid.bounds = _grid.bounds;
            return true;
        }

        private bool EnsureCopy(Camera camera)
        {
            if (!EnsureResources())
            {
                return false;
            }

            // Pixel size comes from the camera; a zero size, such as a minimised window, skips the
            // warp.
            int width = camera.pixelWidth;
            int height = camera.pixelHeight;

            if (width <= 0 || height <= 0)
            {
                return false;
            }

            // Half-float when the camera allows HDR and the format is supported, otherwise 8 bits
            // per channel.
            RenderTextureFormat format = camera.allowHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf
                : RenderTextureFormat.ARGB32;

            return EnsureCopy(width, height, format, QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        private bool EnsureCopy(int width, int height, RenderTextureFormat format, bool sRGB)
        {
            if (!EnsureResources() || width <= 0 || height <= 0)
            {
                return false;
            }

            // Both textures are reused while size, format and colour flag match; any change
            // recreates them.
            if (_copy != null && _copy.width == width && _copy.height == height && _copy.format == format && _copy.sRGB == sRGB)
            {
                return true;
            }

            // Recreating also detaches the buffer, since its commands name the old textures.
            ReleaseCopy();
            _copy = CreateFrame("CyronorTransitionFrame", width, height, format, sRGB);
            _warped = CreateFrame("CyronorTransitionWarped", width, height, format, sRGB);
            // Rebinds the two materials that sample these textures.
            _warpMaterial!.mainTexture = _copy;
            _unflipMaterial!.mainTexture = _warped;
            return true;
        }

        private static RenderTexture CreateFrame(string name, int width, int height, RenderTextureFormat format, bool sRGB)
        {
            // No depth buffer; bilinear clamped sampling for the bent UVs.
            var frame = new RenderTexture(width, height, 0, format, sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            frame.Create();
            return frame;
        }

        private void ReleaseCopy()
        {
            if (_copy == null)
            {
                return;
            }

            // The buffer is detached before the textures it names are destroyed.
            Detach();

            if (_warpMaterial != null)
            {
                _warpMaterial.mainTexture = null;
            }

            if (_unflipMaterial != null)
            {
                _unflipMaterial.mainTexture = null;
            }

            // The second texture is released only when present; both are created together in
            // EnsureCopy.
            _copy.Release();
            UnityEngine.Object.Destroy(_copy);
            _copy = null;

            if (_warped == null)
            {
                return;
            }

            _warped.Release();
            UnityEngine.Object.Destroy(_warped);
            _warped = null;
        }
    }
}
