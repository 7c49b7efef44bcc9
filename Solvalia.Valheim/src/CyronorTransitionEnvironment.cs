/*
 * Smoothly blends rendering environment values toward whatever another source writes, tracks
 * objects that can pass through portals, and briefly turns off Rigidbody interpolation around a
 * teleport. The transition snapshots fog, ambient, sun and light values plus two cloud shader
 * floats. On each Tick it rereads them, takes any value that differs from its own last write as
 * the new target, and writes a smoothstep blend from the snapshot. Travellers join a shared static
 * list while enabled and, unless they are projectiles, pass every FixedUpdate to
 * SolvaliaPlugin.Manager. Interpolation suspensions record the frame they began in, and only
 * RestoreDue in a later frame or RestoreAll undoes them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Smooths an abrupt change of fog color, density and distances, ambient and sun colors, directional light color and intensity and cloud rain
    /// and opacity: the values captured at Begin blend toward whatever the environment settles on over the given duration.
    /// </summary>
    internal sealed class CyronorTransitionEnvironment
    {
        /// <summary>
        /// These indices serve both as array positions and as switch cases in ReadColor and
        /// WriteColor, so ColorCount must match the number of cases; AmbientGlobal is handled by
        /// the default branch.
        /// </summary>
        private const int FogColor = 0, Ambient = 1, LightColor = 2, SunFog = 3, Sun = 4, AmbientGlobal = 5, ColorCount = 6;
        /// <summary>
        /// CloudOpacity has no explicit case and is handled by the default branch of ReadFloat and
        /// WriteFloat; FloatCount sizes the float arrays.
        /// </summary>
        private const int FogDensity = 0, FogStart = 1, FogEnd = 2, LightIntensity = 3, CloudRain = 4, CloudOpacity = 5, FloatCount = 6;
        /// <summary>
        /// Colors compare each component against this absolute tolerance. Floats scale it by max(1,
        /// |value|), so a fog end distance of 500 counts as changed only when it moves by more than
        /// 0.05.
        /// </summary>
        private const float ChangeTolerance = 0.0001f;
        private static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");
        private static readonly int RainId = Shader.PropertyToID("_Rain");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        /// <summary>
        /// Source is where the blend starts, Target is the value the environment settled on, and
        /// Written is the last value this class wrote. Comparing a fresh read with Written tells an
        /// outside change apart from this class's own output.
        /// </summary>
        private readonly Color[] _colorSource = new Color[ColorCount];
        private readonly Color[] _colorTarget = new Color[ColorCount];
        private readonly Color[] _colorWritten = new Color[ColorCount];
        private readonly float[] _floatSource = new float[FloatCount];
        private readonly float[] _floatTarget = new float[FloatCount];
        private readonly float[] _floatWritten = new float[FloatCount];
        /// <summary>
        /// These are the light and cloud material captured at a fresh Begin; References compares
        /// them with EnvMan's current objects to detect a replacement.
        /// </summary>
        private Light _light;
        private Material _clouds;
        /// <summary>
        /// These flags record whether the cloud material has each property. When a flag is false,
        /// reads return 0 and writes are skipped, so a null material is never touched.
        /// </summary>
        private bool _cloudRain;
        private bool _cloudOpacity;
        private float _start;
        /// <summary>
        /// Begin clamps the duration to at least 0.01, so Weight never divides by zero.
        /// </summary>
        private float _duration = 1f;

        internal bool Active { get; private set; }

        /// <summary>
        /// Needs EnvMan.instance; without it the transition stops. A repeated Begin on the same
        /// light and clouds restarts from the currently blended value instead of the old snapshot,
        /// so nothing jumps.
        /// </summary>
        internal void Begin(float now, float duration)
        {
            EnvMan envMan = EnvMan.instance;
            if (envMan == null)
            {
                Stop();
                return;
            }
            // The new source is the blend at the current weight. For example, a fog density source
            // of 0.01, a target of 0.03 and a weight of 0.5 give a new source of 0.02.
            if (Active && References(envMan))
            {
                RefreshTargets();
                float weight = Weight(now);
                for (int i = 0; i < ColorCount; i++)
                    _colorSource[i] = Color.Lerp(_colorSource[i], _colorTarget[i], weight);
                for (int i = 0; i < FloatCount; i++)
                    _floatSource[i] = Mathf.Lerp(_floatSource[i], _floatTarget[i], weight);
            }
            else
            {
                // On a fresh capture, source, target and written are all set to the current
                // values, so nothing visibly changes until another writer moves a value that
                // RefreshTargets then adopts.
                _light = envMan.m_dirLight;
                _clouds = envMan.m_clouds == null ? null : envMan.m_clouds.sharedMaterial;
                _cloudRain = _clouds != null && _clouds.HasProperty(RainId);
                _cloudOpacity = _clouds != null && _clouds.HasProperty(OpacityId);
                for (int i = 0; i < ColorCount; i++)
                {
                    _colorSource[i] = _colorTarget[i] = _colorWritten[i] = ReadColor(i);
                }
                for (int i = 0; i < FloatCount; i++)
                {
                    _floatSource[i] = _floatTarget[i] = _floatWritten[i] = ReadFloat(i);
                }
            }
            _start = now;
            _duration = Mathf.Max(0.01f, duration);
            Active = true;
        }

        /// <summary>
        /// Targets are refreshed before writing, so an outside change made since the previous Tick
        /// redirects the blend instead of being overwritten.
        /// </summary>
        internal void Tick(float now)
        {
            if (!Active)
                return;
            EnvMan envMan = EnvMan.instance;
            if (envMan == null || !References(envMan))
            {
                // The EnvMan or its clouds were replaced without notice: nothing can be restored reliably.
                Active = false;
                return;
            }
            RefreshTargets();
            // Once the duration has elapsed, the exact targets are written rather than a final
            // lerp, so the environment ends on precisely what the other source set.
            if (now - _start >= _duration)
            {
                WriteTargets();
                Active = false;
                return;
            }
            float weight = Weight(now);
            for (int i = 0; i < ColorCount; i++)
            {
                Color value = Color.Lerp(_colorSource[i], _colorTarget[i], weight);
                WriteColor(i, value);
                // Recording the written blend lets the next RefreshTargets recognise this value as
                // the transition's own write rather than as drift.
                _colorWritten[i] = value;
            }
            for (int i = 0; i < FloatCount; i++)
            {
                float value = Mathf.Lerp(_floatSource[i], _floatTarget[i], weight);
                WriteFloat(i, value);
                _floatWritten[i] = value;
            }
        }

        /// <summary>
        /// If the transition is still active and the same objects are in place, it snaps to the
        /// latest targets before releasing the references; otherwise it only deactivates.
        /// </summary>
        internal void Stop()
        {
            if (Active && EnvMan.instance != null && References(EnvMan.instance))
            {
                RefreshTargets();
                WriteTargets();
            }
            Active = false;
            _light = null;
            _clouds = null;
        }

        /// <summary>
        /// Smoothstep on normalised elapsed time, clamped to 0..1. For example, t = 0.25 gives
        /// 0.0625 × 2.5 = 0.15625, so the blend starts and ends slowly.
        /// </summary>
        private float Weight(float now)
        {
            float t = Mathf.Clamp01((now - _start) / _duration);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Both sides resolve a missing cloud renderer to null, so two null materials count as the
        /// same reference.
        /// </summary>
        private bool References(EnvMan envMan)
        {
            Material clouds = envMan.m_clouds == null ? null : envMan.m_clouds.sharedMaterial;
            return envMan.m_dirLight == _light && clouds == _clouds;
        }

        /// <summary>
        /// A read that equals the last write within tolerance leaves the target unchanged. For
        /// example, written 0.02 and read 0.0200001 differ by less than 0.0001, so the target is
        /// kept.
        /// </summary>
        private void RefreshTargets()
        {
            // Adopt drift from another source since the last write.
            for (int i = 0; i < ColorCount; i++)
            {
                Color value = ReadColor(i);
                if (Differs(value, _colorWritten[i]))
                    _colorTarget[i] = value;
            }
            for (int i = 0; i < FloatCount; i++)
            {
                float value = ReadFloat(i);
                if (Mathf.Abs(value - _floatWritten[i]) > ChangeTolerance * Mathf.Max(1f, Mathf.Abs(value)))
                    _floatTarget[i] = value;
            }
        }

        private void WriteTargets()
        {
            for (int i = 0; i < ColorCount; i++)
                WriteColor(i, _colorTarget[i]);
            for (int i = 0; i < FloatCount; i++)
                WriteFloat(i, _floatTarget[i]);
        }

        private static bool Differs(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) > ChangeTolerance || Mathf.Abs(a.g - b.g) > ChangeTolerance
                || Mathf.Abs(a.b - b.b) > ChangeTolerance || Mathf.Abs(a.a - b.a) > ChangeTolerance;
        }

        private Color ReadColor(int channel)
        {
            switch (channel)
            {
                case FogColor: return RenderSettings.fogColor;
                case Ambient: return RenderSettings.ambientLight;
                // Without a light, this reads as black and the matching write is skipped, so that
                // channel's blend has no effect.
                case LightColor: return _light == null ? Color.black : _light.color;
                case SunFog: return Shader.GetGlobalColor(SunFogColorId);
                case Sun: return Shader.GetGlobalColor(SunColorId);
                default: return Shader.GetGlobalColor(AmbientColorId);
            }
        }

        private void WriteColor(int channel, Color value)
        {
            switch (channel)
            {
                case FogColor: RenderSettings.fogColor = value; break;
                case Ambient: RenderSettings.ambientLight = value; break;
                case LightColor: if (_light != null) _light.color = value; break;
                case SunFog: Shader.SetGlobalColor(SunFogColorId, value); break;
                case Sun: Shader.SetGlobalColor(SunColorId, value); break;
                default: Shader.SetGlobalColor(AmbientColorId, value); break;
            }
        }

        private float ReadFloat(int channel)
        {
            switch (channel)
            {
                case FogDensity: return RenderSettings.fogDensity;
                case FogStart: return RenderSettings.fogStartDistance;
                case FogEnd: return RenderSettings.fogEndDistance;
                case LightIntensity: return _light == null ? 0f : _light.intensity;
                // _cloudRain is false whenever _clouds is null, so this GetFloat call never runs
                // on a missing material.
                case CloudRain: return _cloudRain ? _clouds.GetFloat(RainId) : 0f;
                default: return _cloudOpacity ? _clouds.GetFloat(OpacityId) : 0f;
            }
        }

        private void WriteFloat(int channel, float value)
        {
            switch (channel)
            {
                case FogDensity: RenderSettings.fogDensity = value; break;
                case FogStart: RenderSettings.fogStartDistance = value; break;
                case FogEnd: RenderSettings.fogEndDistance = value; break;
                case LightIntensity: if (_light != null) _light.intensity = value; break;
                case CloudRain: if (_cloudRain) _clouds.SetFloat(RainId, value); break;
                default: if (_cloudOpacity) _clouds.SetFloat(OpacityId, value); break;
            }
        }
    }

    /// <summary>
    /// Tracks an object that can pass through portals: its physics components, bounds, handlers and last transit.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CyronorTraveller : MonoBehaviour
    {
        /// <summary>
        /// OnEnable and OnDisable keep this list current; Active exposes it read-only, so only
        /// enabled travellers appear in it.
        /// </summary>
        private static readonly List<CyronorTraveller> ActiveList = new List<CyronorTraveller>();
        /// <summary>
        /// Sharing one empty array means Handlers is never null and needs no allocation when a
        /// GameObject has no handlers.
        /// </summary>
        private static readonly ICyronorTravellerHandler[] NoHandlers = System.Array.Empty<ICyronorTravellerHandler>();
        private Collider[] _colliders = System.Array.Empty<Collider>();
        private Renderer[] _renderers = System.Array.Empty<Renderer>();

        internal Rigidbody Body;
        internal ZNetView NetworkView;
        internal Character Character;
        internal ItemDrop Item;
        internal Projectile Projectile;
        internal Solvalia.Physics.PortalTraversalGuard Guard;
        internal ICyronorTravellerHandler[] Handlers = NoHandlers;
        internal Vector3 PreviousReference;
        internal bool HasPrevious;
        internal bool Backfill;
        internal bool Registered;
        internal bool ScriptedMotion;
        internal float FarSince = -1f;
        internal string CooldownPortalId;
        internal float CooldownUntil;
        internal string RejectedPortalId;

        internal static IReadOnlyList<CyronorTraveller> Active => ActiveList;

        /// <summary>Identifier of the portal this object entered on its last transit.</summary>
        public string LastSourcePortalId { get; private set; }

        /// <summary>Identifier of the portal this object exited on its last transit.</summary>
        public string LastDestinationPortalId { get; private set; }

        /// <summary>
        /// Returns the existing component if there is one, and only a newly added component gets
        /// the backfill flag; an existing component keeps its own value.
        /// </summary>
        internal static CyronorTraveller Attach(GameObject gameObject, bool backfill)
        {
            CyronorTraveller traveller = gameObject.GetComponent<CyronorTraveller>();
            if (traveller == null)
            {
                traveller = gameObject.AddComponent<CyronorTraveller>();
                traveller.Backfill = backfill;
            }
            return traveller;
        }

        /// <summary>
        /// Only a traveller newly added here is marked Registered; an existing component is
        /// returned unchanged.
        /// </summary>
        internal static CyronorTraveller ForProjectile(Projectile projectile)
        {
            CyronorTraveller traveller = projectile.GetComponent<CyronorTraveller>();
            if (traveller != null)
                return traveller;
            traveller = projectile.gameObject.AddComponent<CyronorTraveller>();
            traveller.Registered = true;
            return traveller;
        }

        /// <summary>
        /// Caches components once. Renderers are collected only for non-Character objects, so the
        /// renderer fallback in TryGetBounds applies only to those.
        /// </summary>
        private void Awake()
        {
            Body = GetComponent<Rigidbody>();
            NetworkView = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            Item = GetComponent<ItemDrop>();
            Projectile = GetComponent<Projectile>();
            ScriptedMotion = MjolnirPortalCompat.IsActor(gameObject);

            Handlers = GetComponents<ICyronorTravellerHandler>();
            if (Handlers.Length == 0)
                Handlers = NoHandlers;

            _colliders = GetComponentsInChildren<Collider>();
            if (Character == null)
                _renderers = GetComponentsInChildren<Renderer>();
        }

        internal static CyronorTraveller Find(Character character)
        {
            return character.GetComponent<CyronorTraveller>();
        }

        private void OnEnable()
        {
            ActiveList.Add(this);
        }

        /// <summary>
        /// Clearing HasPrevious stops a stale PreviousReference from being reused after the
        /// component is enabled again.
        /// </summary>
        private void OnDisable()
        {
            ActiveList.Remove(this);
            HasPrevious = false;
        }

        /// <summary>
        /// Projectiles are not stepped from here. When SolvaliaPlugin.Manager is null, the step is
        /// skipped.
        /// </summary>
        private void FixedUpdate()
        {
            if (Projectile != null)
                return;
            SolvaliaPlugin.Manager?.StepTraveller(this);
        }

        internal bool IsLocallySimulated
        {
            // True when there is no network view, or when the view is valid and owned by this
            // peer.
            get { return NetworkView == null || (NetworkView.IsValid() && NetworkView.IsOwner()); }
        }

        /// <summary>
        /// Checks in order: a Character uses the manager's center, a non-projectile body uses its
        /// world center of mass, and anything else uses the transform position.
        /// </summary>
        internal Vector3 ReferencePoint
        {
            get
            {
                if (Character != null)
                    return CyronorManager.GetTravellerCenter(Character);
                if (Body != null && Projectile == null)
                    return Body.worldCenterOfMass;
                return transform.position;
            }
        }

        /// <summary>
        /// Projectiles take their velocity from the manager. Other objects use the Rigidbody
        /// velocity, or zero when there is no body.
        /// </summary>
        internal Vector3 Velocity
        {
            get
            {
                if (Projectile != null)
                    return CyronorManager.ProjectileVelocity(Projectile);
                return Body == null ? Vector3.zero : Body.velocity;
            }
        }

        internal void MarkTraversed(string sourcePortalId, string destinationPortalId)
        {
            LastSourcePortalId = sourcePortalId;
            LastDestinationPortalId = destinationPortalId;
        }

        /// <summary>
        /// Returns the union of enabled, non-trigger colliders. Only when there are none does it
        /// fall back to the union of enabled renderers, and it returns false with default bounds
        /// when neither exists.
        /// </summary>
        internal bool TryGetBounds(out Bounds bounds)
        {
            bounds = new Bounds();
            bool found = false;
            foreach (Collider collider in _colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                    continue;
                // The first hit assigns the bounds instead of encapsulating, because the default
                // Bounds sits at the origin and would stretch the union toward it.
                if (!found)
                    bounds = collider.bounds;
                else
                    bounds.Encapsulate(collider.bounds);
                found = true;
            }
            if (found)
                return true;

            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                if (!found)
                    bounds = renderer.bounds;
                else
                    bounds.Encapsulate(renderer.bounds);
                found = true;
            }
            return found;
        }
    }

    /// <summary>
    /// Suspends Rigidbody interpolation around an instantaneous remap and restores it once a later
    /// frame calls RestoreDue, so the jump shows as a hard cut.
    /// </summary>
    internal static class CyronorInterpolation
    {
        /// <summary>
        /// Each entry keeps the body, its original interpolation mode and the frame in which it was
        /// suspended.
        /// </summary>
        private static readonly List<(Rigidbody body, RigidbodyInterpolation mode, int frame)> Suspended =
            new List<(Rigidbody, RigidbodyInterpolation, int)>();

        internal static void Suspend(Rigidbody body)
        {
            // A body already set to None is not recorded, so a second Suspend in the same window
            // cannot overwrite the saved original mode with None.
            if (body.interpolation == RigidbodyInterpolation.None)
                return;
            Suspended.Add((body, body.interpolation, UnityEngine.Time.frameCount));
            body.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// Entries from the current frame are skipped, so interpolation stays off at least until
        /// the following frame. Iterating backwards keeps RemoveAt from shifting entries that have
        /// not been visited yet.
        /// </summary>
        internal static void RestoreDue()
        {
            for (int index = Suspended.Count - 1; index >= 0; index--)
            {
                var entry = Suspended[index];
                if (entry.frame >= UnityEngine.Time.frameCount)
                    continue;
                // Entries for destroyed bodies are still removed, just without restoring anything.
                if (entry.body != null)
                    entry.body.interpolation = entry.mode;
                Suspended.RemoveAt(index);
            }
        }

        /// <summary>
        /// Restores every entry regardless of frame, then empties the list.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (var entry in Suspended)
            {
                if (entry.body != null)
                    entry.body.interpolation = entry.mode;
            }
            Suspended.Clear();
        }
    }
}
