/*
 * Makes a portal take on the climate at the linked portal's location. Every two seconds it
 * describes both ends by biome and temperature. Each frame it eases a stain registered with
 * CyronorGround toward full or zero strength. Refresh decides whether the sides differ, and Apply
 * creates or removes the stain, a heat trigger, steam, a precipitation shelter and an ice disc to
 * match. Spread fades the stain and the ice tint, and pushes changes to CyronorGround only in
 * steps. The ice gains a collider once the stain is strong enough, and the local player and nearby
 * ships are exempted from it.
 */
using System;
using System.Collections.Generic;
using Solvalia.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim
{
    // Lets a Cyronor bring the climate on the other side of a portal with
    // it: the ground around it takes on the far side's colour, with frost
    // or ash, a hot far side adds warmth and steam, a cold one freezes
    // nearby water into walkable ice, and either keeps the local rain or
    // snow from falling over the portal.
    internal sealed class CyronorClimate : MonoBehaviour
    {
        /// <summary>
        /// Seconds between climate checks; Update runs Refresh no more often than this.
        /// </summary>
        private const float CheckSeconds = 2f;
        /// <summary>
        /// Camera range, in metres, from either end of the pair within which the effect runs; Near
        /// compares it squared.
        /// </summary>
        private const float ActiveDistance = 90f;

        /// <summary>
        /// Seconds for the stain to go the whole way from 0 to 1 or back, since Spread moves it by
        /// deltaTime / SpreadSeconds each frame.
        /// </summary>
        private const float SpreadSeconds = 14f;

        /// <summary>
        /// Smallest strength change pushed to CyronorGround; with the 14-second spread that is
        /// about one push every 0.56 seconds while fading.
        /// </summary>
        private const float RestainStep = 0.04f;

        /// <summary>
        /// Stain radius when the two ends differ in temperature; when only the ground colour
        /// differs, the smaller BiomeRadius is used.
        /// </summary>
        private const float ContrastRadius = 7f;

        /// <summary>
        /// Base radius of the ice disc and the outermost ring sampled by FindWater; noise in
        /// MakeIce lets the rim reach 0.8 to 1.25 times this, 9.6 to 15 metres.
        /// </summary>
        private const float IceRadius = 12f;

        // Drawn after the rest of the transparent queue.
        private const int IceRenderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;

        /// <summary>
        /// Height of the ice above the water level.
        /// </summary>
        private const float IceLift = 0.1f;

        // Strength at which the ice becomes walkable.
        private const float IceSolidStrength = 0.85f;

        /// <summary>
        /// Minimum alpha every corner of a triangle needs for that triangle to go into the ice
        /// collider.
        /// </summary>
        private const float IceSolidAlpha = 0.35f;

        /// <summary>
        /// Radius around the portal within which ships are set to pass through the ice.
        /// </summary>
        private const float ShipCheckRadius = 60f;

        /// <summary>
        /// How far below the ice surface the player's position must be to count as in the water and
        /// pass through.
        /// </summary>
        private const float IceWadeDepth = 0.6f;

        /// <summary>
        /// Stain radius when the temperatures match but the ground colours differ.
        /// </summary>
        private const float BiomeRadius = 3.2f;

        /// <summary>
        /// Radius of the heat trigger made by MakeWarmth.
        /// </summary>
        private const float WarmRadius = 4f;

        /// <summary>
        /// Radius of the shelter sphere that kills precipitation particles.
        /// </summary>
        private const float PrecipitationRadius = 6.5f;

        /// <summary>
        /// Cyronor on the same GameObject, found in Awake.
        /// </summary>
        private Cyronor _portal;
        /// <summary>
        /// Stain registered with CyronorGround; null while there is none.
        /// </summary>
        private CyronorGround.Stain _stain;
        /// <summary>
        /// 1 while the sides differ and 0 otherwise; Spread moves the stain's strength toward it.
        /// </summary>
        private float _target;
        /// <summary>
        /// Time.time at which the next Refresh is due.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Strength last pushed by Spread; -1 forces the next push, because any strength from 0 to
        /// 1 differs from it by at least 1.
        /// </summary>
        private float _written = -1f;
        /// <summary>
        /// Description key from the last active check; "?" never equals a built key, so the next
        /// active check counts as a change and reruns FindWater.
        /// </summary>
        private string _key = "?";

        // Whether the camera was near on the last check, so the moment it
        // arrives can be told apart.
        private bool _wasNear;
        /// <summary>
        /// Result of FindWater, recomputed only when the key changes.
        /// </summary>
        private bool _nearWater;
        /// <summary>
        /// Water level read from ZoneSystem by FindWater and used for the ice height and wading
        /// depth.
        /// </summary>
        private float _waterLevel;

        /// <summary>
        /// Brightness factor for the ice tint, kept between 0.22 and 1 by Apply.
        /// </summary>
        private float _iceLight = 1f;

        private GameObject _warmth;
        private GameObject _ice;
        private Material _iceMaterial;
        private Mesh _iceSolidMesh;

        /// <summary>
        /// Collider on a separate object, existing only while the stain is at least
        /// IceSolidStrength and a solid mesh was built.
        /// </summary>
        private MeshCollider _iceSolid;
        /// <summary>
        /// Player last processed by UpdateIceSolid, with _playerIgnored holding whether its
        /// colliders currently ignore the ice; together they let UpdateIceSolid skip repeat
        /// IgnoreCollision calls.
        /// </summary>
        private Player _ignoredPlayer;
        private bool _playerIgnored;
        /// <summary>
        /// Instance IDs of ships already set to pass through the current ice collider; cleared
        /// whenever a new collider is built.
        /// </summary>
        private readonly HashSet<int> _shipsIgnored = new HashSet<int>();

        private ParticleSystem _steam;

        /// <summary>
        /// Trigger sphere added to precipitation particle systems; _sheltered lists the systems
        /// that hold it.
        /// </summary>
        private SphereCollider _shelter;
        private readonly List<ParticleSystem> _sheltered = new List<ParticleSystem>();
        private bool _stopsPrecipitation;

        /// <summary>
        /// What Refresh needs to know about one end: biome, temperature class, whether the ground
        /// is snow, and whether the environment is wet.
        /// </summary>
        private struct Side
        {
            internal Heightmap.Biome Biome;
            internal Temperature Temperature;
            internal bool SnowOnGround;
            internal bool Wet;
        }

        private enum Temperature
        {
            Mild,
            Hot,
            Cold,
        }

        // Environment particle systems counted as precipitation, matched by
        // name.
        private static readonly string[] PrecipitationHints =
        {
            "rain", "snow", "sleet", "hail", "ash", "ember", "drizzle", "storm",
        };

        /// <summary>
        /// Keys already logged, shared by all instances, so each combination is logged once across
        /// every portal.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        private void Awake()
        {
            // Every other method checks _portal for null, so a missing Cyronor only leaves the
            // effect off.
            _portal = GetComponent<Cyronor>();
        }

        private void OnDestroy()
        {
            // Unshelter runs before the shelter object is destroyed, so RemoveTrigger can still
            // match the collider in each system's trigger list.
            Unshelter();
            CyronorGround.Remove(_stain);
            _stain = null;
            // Flush after Remove pushes the removal at once, because Update will no longer run for
            // this portal.
            CyronorGround.Flush();

            if (_warmth != null)
            {
                Destroy(_warmth);
            }

            DestroyIce();
            if (_iceMaterial != null)
            {
                Destroy(_iceMaterial);
            }

            if (_steam != null)
            {
                Destroy(_steam.gameObject);
            }

            if (_shelter != null)
            {
                Destroy(_shelter.gameObject);
            }
        }

        private void Update()
        {
            // Refresh runs at most once every CheckSeconds; Spread and Flush run every frame, so
            // fading stays smooth between checks.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckSeconds;
                Refresh();
            }

            Spread();
            CyronorGround.Flush();
        }

        private void Refresh()
        {
            // Effect requires a linked destination, a Cyronor whose Zdo allows spreading, and an
            // existing m_odinVisual.
            bool enabled = Destination(out Vector3 destination)
                           && _portal != null
                           && CyronorClimateSpread.Spreads(_portal.Zdo)
                           && _portal.m_odinVisual != null;

            // Near counts when the camera is within ActiveDistance of either this portal or the
            // far end.
            Camera camera = Utils.GetMainCamera();
            bool near = camera != null &&
                        (Near(camera.transform.position, transform.position) ||
                         Near(camera.transform.position, destination));

            // True only on the first check that finds the camera near after a check that did not.
            bool arrived = near && !_wasNear;
            _wasNear = near;

            // With target 0 and default sides, Apply removes warmth, shelter, ice and steam while
            // keeping any stain so Spread can fade it. When the camera is near but the effect is
            // off, the fade takes up to 14 seconds. When the camera is away, strength is zeroed,
            // so Spread drops the stain on the next frame. Resetting _key after a stain existed
            // makes the next active check rerun FindWater.
            if (!enabled || !near || WorldGenerator.instance == null)
            {
                bool hadStain = _stain != null;
                _target = 0f;
                if (!near && _stain != null)
                {
                    // A portal you are nowhere near yet has to be back to
                    // its own world when you arrive.
                    _stain.Strength = 0f;
                }

                Apply(default, default, 0f);
                if (hadStain)
                {
                    _key = "?";
                }

                return;
            }

            // Both ends are described from raw positions on every check, so weather changes on
            // either side are picked up within CheckSeconds.
            Side far = Describe(destination);
            Side here = Describe(transform.position);
            // Joins both descriptions into one string, for example
            // "Mountain/Cold/False|Meadows/Mild/False/False"; it decides when water is sought
            // again and what is logged.
            string key = $"{far.Biome}/{far.Temperature}/{far.Wet}|{here.Biome}/{here.Temperature}/{here.SnowOnGround}/{here.Wet}";

            // Snapped only at the moment the camera arrives; a change seen
            // on screen fades in instead.
            bool snap = arrived;
            // FindWater only runs when the key changes, since it samples up to 65 heights.
            if (key != _key)
            {
                _key = key;
                FindWater();
            }

            // Example: a cold far side and a mild near side give a 7 m stain; two mild biomes with
            // different colours give 3.2 m.
            float radius = far.Temperature != here.Temperature ? ContrastRadius : BiomeRadius;

            // The sides differ when their temperature or their ground
            // colour does; oceans and unknown biomes bring nothing.
            bool dissimilar = far.Temperature != here.Temperature ||
                              !Same(GroundColor(far.Biome), GroundColor(here.Biome));
            // Example: far Mountain (Cold) and here Meadows (Mild) differ in temperature, so the
            // target is 1. A far Ocean gives 0 even when the temperatures differ.
            bool differs = dissimilar &&
                           far.Biome != Heightmap.Biome.Ocean && far.Biome != Heightmap.Biome.None;
            _target = differs ? 1f : 0f;

            Apply(far, here, radius, snap);

            // The key is recorded even when nothing is logged, so a combination first seen with
            // target 0 is not logged later.
            if (Logged.Add(key) && _target > 0f)
            {
                SolvaliaPlugin.LogInfo(
                    $"Cyronor climate: {here.Biome} ({here.Temperature}) takes on {far.Biome} ({far.Temperature})" +
                    (_warmth != null ? ", warmth" : "") +
                    (_stopsPrecipitation ? ", shelters precipitation" : "") +
                    (_nearWater ? ", water" : "") + ".");
            }
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            const float distance = ActiveDistance;
            // Squared distances avoid a square root; 90 m becomes 8100.
            return (a - b).sqrMagnitude < distance * distance;
        }

        // Biome and temperature from a raw position, so the other end does
        // not need a player there.
        private static Side Describe(Vector3 position)
        {
            // Relies on WorldGenerator.instance being set; Refresh and Freezes check it before
            // calling.
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position);
            EnvSetup environment = ValheimRemoteEnvironment.GetEnvironmentAt(position);
            string name = environment?.m_name ?? string.Empty;

            // Hot wins over cold: the Ashlands biome or an environment name containing "ashlands"
            // is Hot. Otherwise Mountain, DeepNorth, a freezing or cold environment, or a name
            // containing "snow" is Cold. Anything else is Mild. A null environment gives an empty
            // name, so then only the biome decides.
            Temperature temperature = Temperature.Mild;
            if (biome == Heightmap.Biome.AshLands || name.IndexOf("ashlands", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                temperature = Temperature.Hot;
            }
            else if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth
                     || (environment != null && (environment.m_isFreezing || environment.m_isCold))
                     || name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                temperature = Temperature.Cold;
            }

            // SnowOnGround comes from the biome alone, while Wet comes from the environment and is
            // false when there is none.
            return new Side
            {
                Biome = biome,
                Temperature = temperature,
                SnowOnGround = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth,
                Wet = environment != null && environment.m_isWet,
            };
        }

        // Whether the far side is cold and this side is not hot.
        internal static bool Freezes(Vector3 far, Vector3 here)
        {
            // Looser than the cold case in Apply: here a cold far side also freezes when this side
            // is already cold, and only a hot side stops it.
            return WorldGenerator.instance != null
                   && Describe(far).Temperature == Temperature.Cold
                   && Describe(here).Temperature != Temperature.Hot;
        }

        // DeepNorth reads as the same snow as Mountain.
        private static Color32 GroundColor(Heightmap.Biome biome)
        {
            // Because of this, Same in Refresh treats a Mountain and DeepNorth pair as the same
            // ground, so they differ only through temperature.
            if (biome == Heightmap.Biome.DeepNorth)
            {
                biome = Heightmap.Biome.Mountain;
            }

            return Heightmap.GetBiomeColor(biome);
        }

        private static bool Same(Color32 a, Color32 b)
        {
            // Exact comparison of all four channels.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        private void Apply(Side far, Side here, float radius, bool snap = false)
        {
            // Hot and cold are set only when the far end has that temperature and this end does
            // not. Two hot or two cold ends therefore bring only the ground colour, with no
            // warmth, shelter, ice or steam.
            bool active = _target > 0f;
            bool hot = active && far.Temperature == Temperature.Hot
                       && here.Temperature != Temperature.Hot;
            bool cold = active && far.Temperature == Temperature.Cold
                        && here.Temperature != Temperature.Cold;

            if (active)
            {
                // Created once and reused; all of its fields are overwritten on every active
                // check.
                if (_stain == null)
                {
                    _stain = CyronorGround.Add(new CyronorGround.Stain
                    {
                        Center = transform.position,
                    });
                }

                _stain.Center = transform.position;
                _stain.Radius = radius;

                // Brown is used when heat meets snow ground, for example an Ashlands far side
                // against a Mountain portal.
                _stain.Kind = hot && here.SnowOnGround
                    ? CyronorGround.Kind.Brown
                    : CyronorGround.Kind.Natural;
                _stain.Target = GroundColor(far.Biome);
                _stain.Frost = far.Temperature == Temperature.Cold;

                _stain.Ash = far.Biome == Heightmap.Biome.AshLands;

                // Jumps to full strength, so the arriving camera sees the finished state instead
                // of a fade.
                if (snap)
                {
                    _stain.Strength = 1f;
                }

                CyronorGround.Changed(_stain);
                // Forces Spread to push the stain again on the next frame.
                _written = -1f;
            }

            if (hot && _warmth == null)
            {
                _warmth = MakeWarmth();
            }
            else if (!hot && _warmth != null)
            {
                Destroy(_warmth);
                _warmth = null;
            }

            // Depends on EnvMan.instance, because Shelter reads the current environment from it.
            _stopsPrecipitation = (hot || cold) && EnvMan.instance != null;
            if (_stopsPrecipitation)
            {
                Shelter();
            }
            else
            {
                Unshelter();
            }

            bool icy = cold && _nearWater;
            if (icy && _ice == null)
            {
                // MakeIce returns null when there is no alpha shader; _ice then stays null and is
                // tried again on the next check.
                _ice = MakeIce(IceRadius);
            }

            if (icy)
            {
                // The ice is lit by the light at the portal, floored so it
                // never goes fully dark.
                ValheimRemoteEnvironment.GetLighting(transform.position, out _, out Color ambient, out Color sun);
                // Example: ambient (0.1, 0.1, 0.15) and sun (0.2, 0.2, 0.2) give radiant (0.22,
                // 0.22, 0.27), so the light is 0.27. Black ambient and sun give the 0.22 floor.
                Color radiant = ambient + sun * 0.6f;
                _iceLight = Mathf.Clamp(Mathf.Max(radiant.r, Mathf.Max(radiant.g, radiant.b)), 0.22f, 1f);
                // Runs on every icy check to catch ships that have come near; it does nothing
                // until the collider exists.
                IgnoreShips();
            }
            else if (!icy && _ice != null)
            {
                DestroyIce();
            }

            // Steam appears where heat meets water, a wet environment, snow ground or a cold side.
            bool steaming = hot && (_nearWater || here.Wet || here.SnowOnGround
                                    || here.Temperature == Temperature.Cold);
            if (steaming && _steam == null)
            {
                // Because hot means the temperatures differ, radius is always ContrastRadius here.
                // The emitter is not rebuilt later if the radius changes.
                _steam = MakeSteam(radius);
            }
            else if (!steaming && _steam != null)
            {
                Destroy(_steam.gameObject);
                _steam = null;
            }
        }

        private void Spread()
        {
            // Runs before the null check, so the collider is also removed once the stain is gone.
            UpdateIceSolid();
            if (_stain == null)
            {
                return;
            }

            // Example: at 60 frames a second each step is about 0.0012, and a full fade takes 14
            // seconds.
            _stain.Strength = Mathf.MoveTowards(
                _stain.Strength, _target, Time.deltaTime / SpreadSeconds);

            // Alpha stays 0 until strength 0.3 and reaches 0.85 at strength 1. At strength 0.65
            // the ratio is 0.5, SmoothStep gives 0.5, and the alpha is 0.425.
            if (_iceMaterial != null)
            {
                // Tinted by the light every frame, fading in with the
                // stain's strength.
                CyronorFx.Tint(_iceMaterial, new Color(
                    0.86f * _iceLight,
                    0.93f * _iceLight,
                    1f * _iceLight,
                    IceSolidStrength * Mathf.SmoothStep(0f, 1f, (_stain.Strength - 0.3f) / 0.7f)));
            }

            // Dropped only when both the strength and the target are zero, so a stain that is
            // rising again is kept.
            if (_stain.Strength <= 0f && _target <= 0f)
            {
                CyronorGround.Remove(_stain);
                _stain = null;
                _written = -1f;
                return;
            }

            // Rewritten only in steps, and once more on reaching full
            // strength.
            if (Mathf.Abs(_stain.Strength - _written) < RestainStep
                && !(_stain.Strength >= 1f && _written < 1f))
            {
                return;
            }

            // Example: last pushed 0.97 and now 1.0 is a change of only 0.03, but reaching full
            // strength still pushes it.
            _written = _stain.Strength;
            CyronorGround.Changed(_stain);
        }

        // Where the linked portal on the far side stands.
        private bool Destination(out Vector3 exit)
        {
            // Returns false when there is no portal, no manager or no linked pair, leaving exit at
            // the zero vector. Otherwise exit is the far portal's pose position converted to Unity
            // space.
            exit = default;
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (_portal == null || manager == null ||
                !manager.TryGetLinkedPair(_portal.Id, out _, out Portal far))
            {
                return false;
            }

            exit = ValheimPortalMath.ToUnity(far.Pose.Position);
            return true;
        }

        // A heat area around the portal.
        private GameObject MakeWarmth()
        {
            GameObject child = new GameObject("CyronorWarmth");
            // Kept inactive until the collider and EffectArea are set up, so the area is first
            // enabled already configured as a heat trigger.
            child.SetActive(false);

            child.transform.SetParent(transform, false);
            child.transform.localPosition = Vector3.up;
            // Placed on the character_trigger layer and lifted 1 m above the portal origin.
            child.layer = LayerMask.NameToLayer("character_trigger");

            SphereCollider collider = child.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = WarmRadius;

            EffectArea area = child.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.Heat;

            child.SetActive(true);
            return child;
        }

        // Whether the ground under the portal, or on rings around it out
        // to the ice radius, lies below the water level.
        private void FindWater()
        {
            // Cleared first, so with no ZoneSystem the result is no water.
            _nearWater = false;
            if (ZoneSystem.instance == null)
            {
                return;
            }

            _waterLevel = ZoneSystem.instance.m_waterLevel;
            Vector3 center = transform.position;
            // Ground must lie more than 0.15 m below the water level, so ground right at the
            // waterline does not count.
            if (Heightmap.GetHeight(center, out float centerHeight) &&
                centerHeight < _waterLevel - 0.15f)
            {
                _nearWater = true;
                return;
            }

            // Four rings at 3, 6, 9 and 12 m, with 16 samples each 22.5 degrees apart. The search
            // stops at the first hit, and points whose height cannot be read are skipped.
            for (int ring = 1; ring <= 4 && !_nearWater; ring++)
            {
                const int samples = 16;
                for (int i = 0; !_nearWater && i < samples; i++)
                {
                    float angle = i * Mathf.PI / (samples / 2f);
                    Vector3 point = center + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (IceRadius * ring / 4f);
                    if (Heightmap.GetHeight(point, out float height) &&
                        height < _waterLevel - 0.15f)
                    {
                        _nearWater = true;
                    }
                }
            }
        }

        // A disc of ice just above the water around the portal, shown
        // where the floor lies below the water level.
        private GameObject MakeIce(float radius)
        {
            // No shader means no ice at all; Apply tries again on the next check.
            Shader shader = CyronorFx.AlphaShader;
            if (shader == null)
            {
                return null;
            }

            // 21 rings of 56 vertices give 1176 vertices; all of ring 0 sits on the centre.
            const int rings = 20;
            const int segments = 56;

            var vertices = new List<Vector3>();
            var colours = new List<Color>();
            var indices = new List<int>();

            Vector3 center = transform.position;
            // Every vertex sits at the same flat height, IceLift above the water level, whatever
            // the ground below it.
            float lift = _waterLevel + IceLift;

            for (int ring = 0; ring <= rings; ring++)
            {
                float t = ring / (float)rings;
                for (int i = 0; i < segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / segments;

                    // Deterministic, so the rim looks the same from every
                    // camera.
                    float reach = radius * (0.8f + 0.45f * Mathf.PerlinNoise(
                        Mathf.Cos(angle) * 2f + 11f, Mathf.Sin(angle) * 2f + 3f));
                    // Reach depends only on the angle, so each spoke keeps one noisy length and
                    // the rings scale it from the centre to the rim.
                    var vertex = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (t * reach);
                    vertex.y = lift;

                    bool over = Heightmap.GetHeight(vertex, out float floor) && floor < _waterLevel - 0.02f;

                    // Faded towards the rim.
                    float grow = 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, t));

                    // Broken up by noise, and whiter over shallow water.
                    float whiteness = 0.75f + 0.25f * Mathf.PerlinNoise(vertex.x * 0.7f, vertex.z * 0.7f);
                    // Deep is highest over the shallowest water: depth 0 gives 1 and 1.5 m or more
                    // gives 0. Example: at 0.75 m, deep is 0.5, whiteness moves 30% toward white,
                    // and alpha is 0.85 times grow. Vertices over land get alpha 0.
                    float deep = over ? 1f - Mathf.Clamp01((_waterLevel - floor) / 1.5f) : 0f;
                    whiteness = Mathf.Lerp(whiteness, 1f, deep * 0.6f);
                    colours.Add(new Color(whiteness, whiteness, 1f, over ? grow * (0.7f + 0.3f * deep) : 0f));

                    // Stored relative to the centre, because the ice object is placed at the
                    // centre.
                    vertices.Add(vertex - center);
                }
            }

            for (int ring = 0; ring < rings; ring++)
            {
                for (int i = 0; i < segments; i++)
                {
                    // Vertex a is on the current ring and c on the next ring outward. The modulo
                    // wraps the last segment back to the first, and each quad becomes two
                    // triangles.
                    int a = ring * segments + i;
                    int b = ring * segments + (i + 1) % segments;
                    int c = a + segments;
                    int d = b + segments;
                    indices.AddRange(new[] { a, d, c, a, b, d });
                }
            }

            var mesh = new Mesh { name = "CyronorIce", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // The walkable surface: only triangles whose corners are all
            // solid enough.
            const float solidAlpha = IceSolidAlpha;
            // Example: a vertex over deep water away from the rim has alpha 0.7, which passes
            // 0.35. Fading toward the rim and any vertex over land (alpha 0) drop triangles out.
            var solid = new List<int>();
            for (int i = 0; i < indices.Count; i += 3)
            {
                if (colours[indices[i]].a >= solidAlpha &&
                    colours[indices[i + 1]].a >= solidAlpha &&
                    colours[indices[i + 2]].a >= solidAlpha)
                {
                    solid.Add(indices[i]);
                    solid.Add(indices[i + 1]);
                    solid.Add(indices[i + 2]);
                }
            }

            // When no triangle qualifies, _iceSolidMesh stays null, and UpdateIceSolid never
            // builds a collider for this ice.
            if (solid.Count > 0)
            {
                _iceSolidMesh = new Mesh { name = "CyronorIceSolid", hideFlags = HideFlags.HideAndDontSave };
                _iceSolidMesh.SetVertices(vertices);
                _iceSolidMesh.SetTriangles(solid, 0);
                _iceSolidMesh.RecalculateBounds();
            }

            // Positioned in world space at the centre, then parented while keeping that position,
            // so the relative vertices line up.
            GameObject child = new GameObject("CyronorIce") { transform = { position = center } };
            child.transform.SetParent(transform, true);

            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var renderer = child.AddComponent<MeshRenderer>();
            // Made once and reused when the ice is rebuilt; only OnDestroy destroys it.
            if (_iceMaterial == null)
            {
                _iceMaterial = new Material(shader)
                {
                    name = "CyronorIce",
                    mainTexture = Texture2D.whiteTexture,
                    renderQueue = IceRenderQueue,
                };
                CyronorFx.PrepareDepthTest(_iceMaterial);
            }

            // Starts fully transparent; Spread sets the tint every frame from then on.
            CyronorFx.Tint(_iceMaterial, new Color(0.82f, 0.9f, 0.97f, 0f));

            renderer.sharedMaterial = _iceMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;

            return child;
        }

        private void DestroyIce()
        {
            if (_ice == null)
            {
                return;
            }

            // The mesh is destroyed explicitly because the meshes are created in code.
            var filter = _ice.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                Destroy(filter.sharedMesh);
            }

            Destroy(_ice);
            _ice = null;

            if (_iceSolid != null)
            {
                Destroy(_iceSolid.gameObject);
            }

            _iceSolid = null;
            if (_iceSolidMesh != null)
            {
                Destroy(_iceSolidMesh);
            }

            _iceSolidMesh = null;
        }

        // Makes the ice walkable once it is strong enough, and lets the
        // local player through while swimming or below wading depth.
        private void UpdateIceSolid()
        {
            // The collider is wanted only while visible ice, a solid mesh and a stain at 0.85 or
            // more all exist.
            bool wanted = _ice != null && _iceSolidMesh != null && _stain != null
                          && _stain.Strength >= IceSolidStrength;
            if (wanted && _iceSolid == null)
            {
                var child = new GameObject("CyronorIceSolid");
                // Put on the static_solid layer so it can be walked on; it stays unparented and
                // copies the ice's pose.
                child.layer = LayerMask.NameToLayer("static_solid");
                child.transform.SetPositionAndRotation(_ice.transform.position, _ice.transform.rotation);
                _iceSolid = child.AddComponent<MeshCollider>();
                _iceSolid.sharedMesh = _iceSolidMesh;

                // Logged once per portal id.
                if (Logged.Add("ice/" + _portal?.Id))
                {
                    SolvaliaPlugin.LogInfo(
                        $"Cyronor ice: walkable, {_iceSolidMesh.triangles.Length / 3} triangle(s) at {_waterLevel + IceLift:0.00} m.");
                }

                // The previous ignore pairs belonged to the old collider, so player and ship state
                // is reset and ships are set up again against the new one.
                _ignoredPlayer = null;
                _shipsIgnored.Clear();
                IgnoreShips();
            }
            else if (!wanted && _iceSolid != null)
            {
                Destroy(_iceSolid.gameObject);
                _iceSolid = null;
            }

            if (_iceSolid == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Example: with the water level at 30, the ice is at 30.1, and a player below 29.5
            // counts as swimming and passes through.
            bool swimming = player.IsSwimming() || player.transform.position.y < _waterLevel + IceLift - IceWadeDepth;
            // Nothing has changed for this player, so the collision pairs are left as they are.
            if (player == _ignoredPlayer && swimming == _playerIgnored)
            {
                return;
            }

            _ignoredPlayer = player;
            _playerIgnored = swimming;
            foreach (Collider body in player.GetComponentsInChildren<Collider>())
            {
                if (!body.isTrigger)
                {
                    // True makes the player's solid colliders ignore the ice, and false restores
                    // contact.
                    UnityEngine.Physics.IgnoreCollision(body, _iceSolid, swimming);
                }
            }
        }

        // Ships nearby pass through the ice.
        private void IgnoreShips()
        {
            // Without a collider there is nothing to exempt; UpdateIceSolid calls this again right
            // after building one.
            if (_iceSolid == null)
            {
                return;
            }

            // Only colliders on the vehicle layer are considered.
            var mask = LayerMask.GetMask("vehicle");
            foreach (Collider found in UnityEngine.Physics.OverlapSphere(transform.position, ShipCheckRadius, mask))
            {
                Ship ship = found.GetComponentInParent<Ship>();
                // A ship with several colliders is found several times, but the instance ID set
                // processes it once per collider build.
                if (ship == null || !_shipsIgnored.Add(ship.GetInstanceID()))
                {
                    continue;
                }

                // Also covers inactive child colliders, so parts enabled later still pass through.
                foreach (Collider part in ship.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Physics.IgnoreCollision(part, _iceSolid);
                }
            }
        }

        // Steam rising around the portal, no lower than the water's
        // surface when over water.
        private ParticleSystem MakeSteam(float radius)
        {
            // Over water the emitter sits no lower than the ice height; elsewhere it sits 0.15 m
            // above the portal origin.
            GameObject child = new GameObject("SolvaliaSteam");
            child.transform.SetParent(transform, false);
            Vector3 center = transform.position;
            child.transform.position = new Vector3(
                center.x, _nearWater ? Mathf.Max(center.y + 0.15f, _waterLevel + IceLift) : center.y + 0.15f, center.z);

            // Turned -90 degrees about X, so the emitter's circle lies flat.
            child.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var system = child.AddComponent<ParticleSystem>();
            // Stopped and cleared so the settings below are in place before any particle is
            // emitted; Play at the end starts it prewarmed.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            float density = PortalManagerConfig.AtmosphereDensity.Value;

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.9f, 0.9f, 0.9f, 0.13f), new Color(0.8f, 0.82f, 0.85f, 0.09f));
            // Example: density 1 gives up to 30 particles at 4 per second, and density 0.5 gives
            // 15 at 2 per second. For the cap, a density below 0.25 counts as 0.25, and the cap
            // never drops under 4.
            main.maxParticles = Mathf.Max(4, Mathf.RoundToInt(30f * Mathf.Max(0.25f, density)));

            var emission = system.emission;
            emission.rateOverTime = 4f * density;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Emits from the outer 60% of a circle three quarters the stain's radius.
            shape.radius = radius * 0.75f;
            shape.radiusThickness = 0.6f;

            var colour = system.colorOverLifetime;
            colour.enabled = true;
            var fade = new Gradient();
            // Each particle fades in over its first fifth, thins to 0.7, and is gone at the end of
            // its life.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(0.7f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            colour.color = fade;

            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Particles grow to 2.4 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 2.4f));

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.4f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var renderer = child.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = CyronorFx.ParticleMaterial(CyronorFx.Sprite.Puff, false);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Sorting fudge shifts the steam's draw order against other transparent objects.
            renderer.sortingFudge = 20f;

            system.Play(true);
            return system;
        }

        // Kills the current environment's precipitation particles inside a
        // sphere above the portal, one trigger added to each system.
        private void Shelter()
        {
            // The sphere is made once and kept, even across Unshelter; it sits 1.5 m above the
            // portal.
            if (_shelter == null)
            {
                GameObject child = new GameObject("SolvaliaShelter");
                child.transform.SetParent(transform, false);

                child.transform.localPosition = Vector3.up * 1.5f;

                child.layer = LayerMask.NameToLayer("UI");

                _shelter = child.AddComponent<SphereCollider>();
                _shelter.isTrigger = true;
                _shelter.radius = PrecipitationRadius;
            }

            // Read on every check, so a weather change is followed within CheckSeconds.
            EnvSetup environment = EnvMan.instance.GetCurrentEnvironment();
            var wanted = new List<ParticleSystem>();
            if (environment?.m_psystems != null)
            {
                foreach (GameObject part in environment.m_psystems)
                {
                    if (part == null || !IsPrecipitation(part.name))
                    {
                        continue;
                    }

                    foreach (ParticleSystem system in part.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        wanted.Add(system);
                    }
                }
            }

            // Loops over a copy because entries are removed. Destroyed systems and systems no
            // longer in the current environment lose the trigger.
            foreach (ParticleSystem system in _sheltered.ToArray())
            {
                if (system == null || !wanted.Contains(system))
                {
                    RemoveTrigger(system, _shelter);
                    _sheltered.Remove(system);
                }
            }

            // Contains keeps each system from being added twice; AddTrigger also checks the
            // trigger's own list.
            foreach (ParticleSystem system in wanted)
            {
                if (!_sheltered.Contains(system))
                {
                    AddTrigger(system, _shelter);
                    _sheltered.Add(system);
                }
            }
        }

        private void Unshelter()
        {
            // Leaves the sphere in place and empties the list, so a later Shelter adds the
            // triggers again.
            foreach (ParticleSystem system in _sheltered)
            {
                RemoveTrigger(system, _shelter);
            }

            _sheltered.Clear();
        }

        internal static bool IsPrecipitation(string name)
        {
            // Case-insensitive substring match, for example "Rain_heavy" matches "rain".
            foreach (string hint in PrecipitationHints)
            {
                if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void AddTrigger(ParticleSystem system, Collider collider)
        {
            if (system == null || collider == null)
            {
                return;
            }

            var trigger = system.trigger;
            // Returns if the collider is already attached, so one system never holds it twice.
            for (int i = 0; i < trigger.colliderCount; i++)
            {
                if (trigger.GetCollider(i) == collider)
                {
                    return;
                }
            }

            trigger.enabled = true;
            // Particles entering or inside the sphere are killed, and those outside are left
            // alone.
            trigger.inside = ParticleSystemOverlapAction.Kill;
            trigger.enter = ParticleSystemOverlapAction.Kill;
            trigger.outside = ParticleSystemOverlapAction.Ignore;
            trigger.exit = ParticleSystemOverlapAction.Ignore;
            trigger.radiusScale = 1f;
            trigger.AddCollider(collider);
        }

        private static void RemoveTrigger(ParticleSystem system, Collider collider)
        {
            if (system == null)
            {
                return;
            }

            var trigger = system.trigger;
            // Walks backwards because RemoveCollider shifts later indices. It also drops slots
            // whose collider has been destroyed.
            for (int i = trigger.colliderCount - 1; i >= 0; i--)
            {
                Component held = trigger.GetCollider(i);
                if (held == null || held == collider)
                {
                    trigger.RemoveCollider(i);
                }
            }

            // The module is disabled only when no collider remains, so triggers added by other
            // portals keep working.
            if (trigger.colliderCount == 0)
            {
                trigger.enabled = false;
            }
        }
    }
}
