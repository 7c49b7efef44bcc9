// Stand-in for Valheim's world (the game is not available here): 64 m zones loaded around the player and where poked,
// flat ground, biomes by distance rings, environments per biome with day parts, terrain LOD, grass and small world objects.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Audio;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public enum GlobalKeys { defeated_bonemass, defeated_gdking, defeated_goblinking, defeated_dragon, defeated_eikthyr, defeated_queen, KilledTroll, killed_surtling, KilledBat, activeBosses, NoPortals, NoBossPortals, TeleportAll, NoMap, PlayerEvents }

public partial class ZoneData
{
    public float m_ttl;
    public float m_pokedAt;
}

public partial class ZoneSystem : MonoBehaviour
{
    public partial struct SectorIndex : IEquatable<SectorIndex>
    {
        public Vector2s m_zone;
        public SectorIndex(Vector2s zone) => m_zone = zone;
        public bool Equals(SectorIndex other) => m_zone == other.m_zone;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => m_zone.GetHashCode();
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public int m_activeArea = 1;
    public float m_pokeSeconds = 3f;
    public float m_waterLevel = -10f;
    public float m_groundHeight;
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();
    public int m_zonesFrame = -1;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() => UpdateLoadedZones();

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));


    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    // The loaded zones: the active area around the local player, plus those poked within the last m_pokeSeconds.
    public void UpdateLoadedZones()
    {
        if (m_zonesFrame == Time.frameCount) return;
        m_zonesFrame = Time.frameCount;
        var center = GetZone(GetReferencePosition());
        var drop = new List<Vector2s>();
        foreach (var pair in m_zones)
            if (!InActiveArea(pair.Key, center) && Time.time - pair.Value.m_pokedAt > m_pokeSeconds) drop.Add(pair.Key);
        foreach (var zone in drop) m_zones.Remove(zone);
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var zone = new Vector2s(x, y);
                if (!m_zones.ContainsKey(zone)) m_zones[zone] = new ZoneData { m_pokedAt = float.NegativeInfinity };
            }
    }

    public bool InActiveArea(Vector2s zone, Vector2s center) =>
        Math.Abs(zone.x - center.x) <= m_activeArea && Math.Abs(zone.y - center.y) <= m_activeArea;

    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out var data))
        {
            data.m_pokedAt = Time.time;
            return false;
        }
        m_zones[zoneID] = new ZoneData { m_pokedAt = Time.time };
        return true;
    }

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    /// <summary>
    /// Every point gets the same height, m_groundHeight, so the ground is flat; in Valheim the
    /// height is sampled from the terrain and varies from place to place.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
    /// <summary>
    /// This always returns true, even over zones that are not loaded; the game's version returns
    /// false where no terrain is found under the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public bool GetSolidHeight(Vector3 p, out float height) => GetGroundHeight(p, out height);
    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);
    public void SetGlobalKey(GlobalKeys key, float value = 0f) => m_globalKeys[key] = value;
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_ringWidth = 1500f;
    public static readonly Heightmap.Biome[] s_rings =
        { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

    public WorldGenerator() => instance = this;

    /// <summary>
    /// Ashlands and the Deep North begin at a straight line here, y below -8000 or above 8000; in
    /// the game these regions have curved edges.
    /// </summary>
    public static bool IsAshlands(float x, float y) => y < -8000f;
    public static bool IsDeepnorth(float x, float y) => y > 8000f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        return GetBiomeSector(new Vector3(wx, 0f, wy), false);
    }

    public Heightmap.Biome GetBiomeSector(Vector3 point, bool ashlandsDeepnorthOverride)
    {
        if (ashlandsDeepnorthOverride && IsAshlands(point.x, point.z)) return Heightmap.Biome.AshLands;
        if (ashlandsDeepnorthOverride && IsDeepnorth(point.x, point.z)) return Heightmap.Biome.DeepNorth;
        // The biome comes only from the distance ring around the origin, so the borders are
        // perfect circles 1500 m apart; Valheim's world generator also mixes in noise, which makes
        // the borders irregular. For example, a point 3200 m from the origin gives ring 2, which
        // is Swamp.
        int ring = (int)(new Vector2(point.x, point.z).magnitude / m_ringWidth);
        return ring < s_rings.Length ? s_rings[ring] : Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// This is the same flat height for every point; the game computes its height from the world
    /// seed.
    /// </summary>
    public float GetHeight(float wx, float wy) => ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public Mesh m_renderMesh;
    public Material m_materialInstance;
    public Texture2D m_paintMask;
    public bool IsDistantLod => m_isDistantLod;

    public void Awake() => s_heightmaps.Add(this);
    public void OnDestroy() => s_heightmaps.Remove(this);

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        var zones = ZoneSystem.instance;
        height = 0f;
        if (zones == null || !zones.IsZoneLoaded(worldPos)) return false;
        height = zones.GetGroundHeight(worldPos);
        return true;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point, radius)) heightmaps.Add(heightmap);
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h != null && h.IsPointInside(point));

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        var c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;

    public static Color GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Swamp => new Color(0f, 1f, 0f, 0f),
        Biome.Mountain => new Color(0f, 0f, 1f, 0f),
        Biome.BlackForest => new Color(0f, 0f, 0f, 1f),
        Biome.Plains => new Color(1f, 0f, 0f, 0f),
        _ => new Color(0f, 0f, 0f, 0f),
    };

    public Texture2D GetPaintMask()
    {
        if (m_paintMask == null) m_paintMask = new Texture2D(m_width, m_width, TextureFormat.RGBA32, false);
        return m_paintMask;
    }

    public Vector3 VertexMaskToWorld(int x, int y)
    {
        float half = m_width * m_scale * 0.5f;
        var c = transform.position;
        return new Vector3(c.x - half + x * m_scale, c.y, c.z - half + y * m_scale);
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        float half = m_width * m_scale * 0.5f;
        var c = transform.position;
        x = Mathf.FloorToInt((worldPos.x - c.x + half) / m_scale);
        y = Mathf.FloorToInt((worldPos.z - c.z + half) / m_scale);
    }

    public void Regenerate()
    {
        if (m_renderMesh == null) m_renderMesh = new Mesh();
        // The mesh is one flat quad with four corners; the game builds a grid of vertices whose
        // heights follow the terrain.
        m_renderMesh.vertices = new[] { VertexMaskToWorld(0, 0) - transform.position, VertexMaskToWorld(m_width, 0) - transform.position, VertexMaskToWorld(0, m_width) - transform.position, VertexMaskToWorld(m_width, m_width) - transform.position };
        m_renderMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        m_renderMesh.RecalculateBounds();
    }
}

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight, m_alwaysDark, m_psystemsOutsideOnly;
    public Color m_ambColorNight = new Color(0.2f, 0.2f, 0.25f), m_ambColorDay = new Color(0.5f, 0.5f, 0.5f);
    public Color m_fogColorNight = new Color(0.1f, 0.1f, 0.15f), m_fogColorSunNight = new Color(0.1f, 0.1f, 0.15f);
    public Color m_fogColorMorning = new Color(0.7f, 0.6f, 0.5f), m_fogColorSunMorning = new Color(0.9f, 0.7f, 0.5f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f), m_fogColorSunDay = new Color(0.9f, 0.9f, 0.8f);
    public Color m_fogColorEvening = new Color(0.7f, 0.5f, 0.4f), m_fogColorSunEvening = new Color(0.9f, 0.6f, 0.4f);
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = new Color(0.3f, 0.3f, 0.4f), m_sunColorMorning = new Color(1f, 0.8f, 0.6f), m_sunColorDay = Color.white, m_sunColorEvening = new Color(1f, 0.7f, 0.5f);
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_sunAngle = 60f;
    public float m_windMin, m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public float m_rainCloudAlpha;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
    public float m_cloudOpacityDay = 1f, m_cloudOpacityNight = 1f, m_cloudOpacityMorning = 1f, m_cloudOpacityEvening = 1f;
    public float m_snowBuildup;
    public Gradient m_auroraColors;
    public float m_auroraIntensityDay, m_auroraIntensityNight, m_auroraIntensityMorning, m_auroraIntensityEvening;
}

[Serializable]
public partial class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

[Serializable]
public partial class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool s_isCold, s_isWet, s_isDay = true, s_isNight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public MeshRenderer m_clouds;
    public Light m_dirLight;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    public double m_totalSeconds;
    public float m_smoothDayFraction;
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public long m_environmentPeriod = -1L;
    public Heightmap.Biome m_currentBiome;
    public Vector3 m_windDir = new Vector3(0f, 0f, 1f);
    public float m_windIntensity = 0.5f;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        m_totalSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        m_smoothDayFraction = GetDayFraction();
        var position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        m_currentBiome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.Meadows;
        long period = (long)m_totalSeconds / Math.Max(1L, m_environmentDuration);
        var env = GetEnv(GetEnvironmentOverride());
        if (env == null && (period != m_environmentPeriod || m_currentEnv == null))
        {
            m_environmentPeriod = period;
            var state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            env = SelectWeightedEnvironment(GetAvailableEnvironments(m_currentBiome));
            UnityEngine.Random.state = state;
        }
        env ??= m_currentEnv ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env == null) return;
        // Each part of the day is either fully on or fully off here, so the light and flags switch
        // at a hard edge; the game blends neighbouring parts near dawn and dusk.
        DayParts(m_smoothDayFraction, out float day, out float night, out float morning, out float evening);
        SetEnv(env, day, night, morning, evening, Time.deltaTime);
    }

    public static void DayParts(float fraction, out float day, out float night, out float morning, out float evening)
    {
        day = night = morning = evening = 0f;
        if (fraction < 0.2f || fraction >= 0.8f) night = 1f;
        else if (fraction < 0.3f) morning = 1f;
        else if (fraction < 0.7f) day = 1f;
        else evening = 1f;
    }

    /// <summary>
    /// Only the current environment, the day, wet and cold flags and a fixed wind strength are set.
    /// The arguments dt and the part weights go no further, and no fog, light, cloud or particle
    /// change is applied. The game fades all of these toward the new environment over time, and its
    /// wind varies.
    /// </summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        s_isDay = dayInt + morningInt + eveningInt > nightInt;
        s_isNight = !s_isDay;
        s_isWet = env.m_isWet;
        s_isCold = env.m_isCold || (env.m_isColdAtNight && s_isNight);
        // Wind strength stays at the middle of the environment's range; in the game it changes
        // over time within that range.
        m_windIntensity = Mathf.Lerp(env.m_windMin, env.m_windMax, 0.5f);
    }

    public string GetEnvironmentOverride() => !string.IsNullOrEmpty(m_forceEnv) ? m_forceEnv : null;

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        if (environments == null || environments.Count == 0) return null;
        float total = 0f;
        foreach (var entry in environments) total += entry.m_weight;
        float pick = UnityEngine.Random.Range(0f, total);
        float sum = 0f;
        foreach (var entry in environments)
        {
            sum += entry.m_weight;
            if (sum >= pick) return entry.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) => m_biomes.Find(b => b.m_biome == biome)?.m_environments;
    public EnvSetup GetEnv(string name) => string.IsNullOrEmpty(name) ? null : m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public void ForceInstantEnvironmentSwitch() => m_environmentPeriod = -1L;
    public static bool IsCold() => s_isCold;
    public static bool IsWet() => s_isWet;
    public static bool IsDay() => s_isDay;
}

public partial class TerrainLod : MonoBehaviour
{
    public enum HeightmapState { NeedRebuild = 0, ReadyToRebuild = 1, Done = 2 }

    [Serializable]
    public partial class HeightmapWithOffset
    {
        public Heightmap m_heightmap;
        public Vector3 m_offset;
        public HeightmapState m_state;
    }

    public float m_updateStepDistance = 256f;
    public float m_terrainSize = 2400f;
    public int m_regionsPerAxis = 3;
    public float m_vertexDistance = 10f;
    public Material m_material;
    public HeightmapState m_heightmapState;
    public Vector3 m_lastPoint = new Vector3(99999f, 0f, 99999f);
    public List<HeightmapWithOffset> m_heightmaps = new List<HeightmapWithOffset>();

    public void Update()
    {
        if (NeedsRebuild()) Rebuild();
    }

    public bool NeedsRebuild()
    {
        if (m_heightmapState == HeightmapState.NeedRebuild) return true;
        var camera = Utils.GetMainCamera();
        var point = camera != null ? camera.transform.position : Vector3.zero;
        if (m_heightmapState != HeightmapState.Done || Utils.DistanceXZ(point, m_lastPoint) <= m_updateStepDistance) return false;
        m_lastPoint = new Vector3(Mathf.Round(point.x / m_vertexDistance) * m_vertexDistance, 0f, Mathf.Round(point.z / m_vertexDistance) * m_vertexDistance);
        foreach (var entry in m_heightmaps) entry.m_state = HeightmapState.NeedRebuild;
        m_heightmapState = HeightmapState.NeedRebuild;
        return true;
    }

    public void Rebuild()
    {
        if (m_heightmaps.Count == 0) SetupHeightmaps();
        foreach (var entry in m_heightmaps)
        {
            if (entry.m_state == HeightmapState.Done) continue;
            entry.m_heightmap.transform.position = m_lastPoint + entry.m_offset;
            entry.m_heightmap.Regenerate();
            entry.m_state = HeightmapState.Done;
        }
        m_heightmapState = HeightmapState.Done;
    }

    public void SetupHeightmaps()
    {
        float region = m_terrainSize / m_regionsPerAxis;
        for (int y = 0; y < m_regionsPerAxis; y++)
            for (int x = 0; x < m_regionsPerAxis; x++)
            {
                var child = new GameObject("Terrain");
                child.transform.SetParent(transform, false);
                var heightmap = child.AddComponent<Heightmap>();
                child.AddComponent<MeshRenderer>();
                heightmap.m_isDistantLod = true;
                heightmap.m_width = (int)(region / m_vertexDistance);
                heightmap.m_scale = m_vertexDistance;
                var offset = new Vector3((x - (m_regionsPerAxis - 1) / 2f) * region, 0f, (y - (m_regionsPerAxis - 1) / 2f) * region);
                m_heightmaps.Add(new HeightmapWithOffset { m_heightmap = heightmap, m_offset = offset, m_state = HeightmapState.NeedRebuild });
            }
    }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public bool m_forceRebuild;
    public Vector3 m_oldPlayerPos = new Vector3(99999f, 0f, 99999f);
    public GameObject m_grassRoot;
    public float m_patchTimeout = 2f;
    public Dictionary<Vector2s, float> m_patches = new Dictionary<Vector2s, float>();

    public void Awake() { instance = this; m_grassRoot = new GameObject("grassroot"); m_grassRoot.transform.SetParent(transform, false); }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate()
    {
        var center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        UpdateGrass(Time.deltaTime, m_forceRebuild, center);
        m_forceRebuild = false;
    }

    /// <summary>
    /// Grass patches are kept only as keys with a timestamp; the game creates grass instances on
    /// the ground for each patch.
    /// </summary>
    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        m_oldPlayerPos = center;
        GeneratePatches(rebuildAll, center);
        TimeoutPatches(dt);
    }

    // The grass patches within m_distance of center exist and are refreshed.
    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int cx = Mathf.FloorToInt(center.x / m_grassPatchSize), cz = Mathf.FloorToInt(center.z / m_grassPatchSize);
        for (int z = cz - reach; z <= cz + reach; z++)
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                var patchCenter = new Vector3((x + 0.5f) * m_grassPatchSize, center.y, (z + 0.5f) * m_grassPatchSize);
                if (Utils.DistanceXZ(patchCenter, center) <= m_distance) m_patches[new Vector2s(x, z)] = Time.time;
            }
    }

    public void TimeoutPatches(float dt)
    {
        var old = new List<Vector2s>();
        foreach (var patch in m_patches) if (Time.time - patch.Value > m_patchTimeout) old.Add(patch.Key);
        foreach (var key in old) m_patches.Remove(key);
    }

}

public partial class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public void Awake() => s_instances.Add(this);
    public void OnDestroy() => s_instances.Remove(this);

    public static Piece FindClosestModifierPieceInRange(Vector3 point, float range)
    {
        Piece best = null;
        float bestDistance = range;
        foreach (var modifier in s_instances)
        {
            if (modifier == null) continue;
            float distance = Vector3.Distance(point, modifier.transform.position);
            var piece = modifier.GetComponent<Piece>();
            if (piece != null && distance <= bestDistance) { best = piece; bestDistance = distance; }
        }
        return best;
    }
}

public partial class ParticleMist : MonoBehaviour
{
    /// <summary>
    /// This always returns false, so no line of sight is ever blocked by mist; in the game, mist
    /// between the two points can block it.
    /// </summary>
    public static bool IsMistBlocked(Vector3 start, Vector3 end) => false;
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The scale argument is ignored here; in the game it resizes effects that are marked to scale.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            created.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot, effect.m_attach ? baseParent : null));
        }
        return created.ToArray();
    }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 10f;

    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);

    public static bool IsPointInsideNoMonsterArea(Vector3 p)
    {
        foreach (var area in s_allAreas)
            if (area != null && (area.m_type & Type.NoMonsters) != 0 && Vector3.Distance(area.transform.position, p) < area.m_radius) return true;
        return false;
    }
}

public partial class Thunder : MonoBehaviour
{
    public float m_strikeIntervalMin = 3f;
    public float m_strikeIntervalMax = 50f;
    public float m_thunderDelayMin = 3f;
    public float m_thunderDelayMax = 5f;
    public EffectList m_thunderEffect = new EffectList();
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioClip m_windAudio;
    public AudioMixerGroup m_ambientMixer;
    public float m_windMinVol, m_windMaxVol = 1f, m_windMinPitch = 0.9f, m_windMaxPitch = 1.5f, m_windIntensityPower = 1.5f;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f;
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public string m_bossEvent;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public string GetBossEvent() => m_bossEvent;
}
