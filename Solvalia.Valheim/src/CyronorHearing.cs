using System.Collections.Generic;
using HarmonyLib;
using Solvalia.Core;
using Solvalia.Physics;
using UnityEngine;

namespace Solvalia.Valheim;

// Hearing through a portal. A listener asks our space only when the world's own test found nothing, and a closed door is an exit that
// offers no path. One guard covers the recursion: a pair whose two ends face each other would otherwise answer one another's questions
// forever.
internal static class CyronorHearing
{
    // One step.
    private const int MaxHops = 1;

    // Whether a sound reaching through follows the passage's own direction once the exit re-emits it, the noise below which the question
    // is not asked at all, and the cell of the exit index.
    private const bool FollowsDirection = true;
    private const float MinimumRange = 0.5f;
    private const float CellSize = 32f;
    private static readonly Dictionary<long, List<Portal>> Cells = new();
    private static readonly List<List<Portal>> SpareCells = new();
    private static readonly List<Portal> Nearby = new();
    private static readonly List<Portal> Entrances = new();
    private static int _indexedVersion = -1;
    private static CyronorManager _indexedManager;
    /// <summary>
    /// Raised only while an impact is re-emitted at an exit. The re-emitted call runs the patched
    /// method again, sees the count at MaxHops and stops, so a pair of facing gates cannot bounce a
    /// noise back and forth.
    /// </summary>
    private static int _hops;

    /// <summary>
    /// The config entry is null until it has been bound, so hearing stays off until then.
    /// </summary>
    internal static bool Enabled =>
        SolvaliaPlugin.IsEnabled && PortalManagerConfig.PortalHearing != null && PortalManagerConfig.PortalHearing.Value;

    /// <summary>
    /// Built fresh on each access, so config changes take effect on the next question.
    /// </summary>
    private static PortalHearingSettings Settings => new(
        PortalManagerConfig.PortalHearingMultiplier.Value,
        PortalManagerConfig.PortalHearingMaxRange.Value,
        PortalManagerConfig.PortalHearingDistanceFactor.Value,
        MinimumRange,
        FollowsDirection);

    // The range that survives the passage through one exit. Traversability gates it first, so a closed door is silence whatever the
    // physics says.
    private static float RangeThrough(Portal entrance, Vector3 origin, float range, in PortalHearingSettings settings)
    {
        if (!entrance.IsTraversable) return 0f;
        return PortalAcoustics.RangeThrough(entrance, ValheimPortalMath.ToCore(origin), range, in settings);
    }

    // The portal through which the listener hears the origin, or null when none. The hop limit lives inside.
    internal static Portal HeardThrough(Vector3 listener, float hearRange, Vector3 origin, float noise)
    {
        var manager = SolvaliaPlugin.Manager;
        if (!Enabled || _hops >= MaxHops || manager == null || noise <= 0f) return null;

        var settings = Settings;
        foreach (var gate in PortalsNear(manager, listener, Mathf.Min(hearRange, settings.MaxRange)))
        {
            var there = gate.Pair;
            // Only a pair whose far end points back at this gate, and whose destination is ready,
            // carries sound.
            if (there == null || there.Pair != gate || !manager.IsDestinationReady(gate)) continue;

            // The origin's noise enters at the far end, where the origin is, and leaves at this
            // gate. So the listener's distance is measured to this gate.
            var range = RangeThrough(there, origin, noise, in settings);
            var distance = Vector3.Distance(listener, ValheimPortalMath.ToUnity(gate.Pose.Position));
            if (PortalAcoustics.Hears(distance, hearRange, range, in settings)) return gate;
        }

        return null;
    }

    // An impact's noise is re-emitted at the far end of every nearby ready portal it reaches through, at the range that survives the
    // passage.
    internal static void OnProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        var manager = SolvaliaPlugin.Manager;
        // A noise no louder than MinimumRange is never passed through, so a small impact costs no
        // search.
        if (!Enabled || _hops >= MaxHops || manager == null || range <= MinimumRange) return;

        // PortalsNear hands back one shared list that any nested call clears. The loop therefore
        // walks its own copy.
        Entrances.Clear();
        Entrances.AddRange(PortalsNear(manager, center, range));
        var settings = Settings;
        foreach (var gate in Entrances)
        {
            if (!manager.IsDestinationReady(gate)) continue;

            var heard = RangeThrough(gate, center, range, in settings);
            if (heard <= 0f) continue;
            // The finally puts the count back even if the game's noise call throws. A count left
            // raised would silence every portal for good.
            _hops++;
            try
            {
                BaseAI.DoProjectileHitNoise(ValheimPortalMath.ToUnity(gate.Pair.Pose.Position), heard, attacker);
            }
            finally
            {
                _hops--;
            }
        }
    }

    // A player whose noise reaches the point through a portal, or null. Only asked when a gate lies near the point.
    internal static Player PlayerHeardThrough(Vector3 point, float maxRange)
    {
        var manager = SolvaliaPlugin.Manager;
        // A portal within range of the point is looked for first, so the scan over all players
        // runs only when some portal could carry sound.
        if (!Enabled || _hops >= MaxHops || manager == null || manager.LivePortals.Count == 0) return null;
        if (PortalsNear(manager, point, Mathf.Min(maxRange, PortalManagerConfig.PortalHearingMaxRange.Value)).Count == 0) return null;

        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.InGhostMode() || player.IsDebugFlying()) continue;
            // The point is the listener here, and each player is an origin with their own noise
            // range.
            if (HeardThrough(point, maxRange, player.transform.position, player.GetNoiseRange()) != null) return player;
        }

        return null;
    }

    // The gates within a radius of a point. The version keeps the index current even when a portal was linked moments before.
    private static List<Portal> PortalsNear(CyronorManager manager, Vector3 point, float radius)
    {
        Nearby.Clear();
        // The returned list is shared and overwritten by the next call, so callers must not hold
        // it across one.
        if (manager.LivePortals.Count == 0 || radius <= 0f) return Nearby;

        // The index is rebuilt when another manager is in use or its portal list has changed.
        if (_indexedManager != manager || _indexedVersion != manager.LivePortalsVersion) Index(manager);

        // These cells cover the square around the circle, and the exact distance test follows. For
        // example, x=40 with radius 10 covers cells 0 to 1.
        var minX = Cell(point.x - radius);
        var maxX = Cell(point.x + radius);
        var minZ = Cell(point.z - radius);
        var maxZ = Cell(point.z + radius);
        for (var x = minX; x <= maxX; x++)
        for (var z = minZ; z <= maxZ; z++)
        {
            if (!Cells.TryGetValue(Key(x, z), out var bucket)) continue;
            foreach (var gate in bucket)
                if ((ValheimPortalMath.ToUnity(gate.Pose.Position) - point).sqrMagnitude <= radius * radius) Nearby.Add(gate);
        }

        return Nearby;
    }

    private static void Index(CyronorManager manager)
    {
        _indexedManager = manager;
        _indexedVersion = manager.LivePortalsVersion;
        // Old buckets are cleared and kept for reuse, so rebuilding the index allocates no new
        // lists once it has warmed up.
        foreach (var bucket in Cells.Values)
        {
            bucket.Clear();
            SpareCells.Add(bucket);
        }

        Cells.Clear();
        foreach (var gate in manager.LivePortals)
        {
            var position = ValheimPortalMath.ToUnity(gate.Pose.Position);
            var key = Key(Cell(position.x), Cell(position.z));
            if (!Cells.TryGetValue(key, out var bucket))
            {
                bucket = SpareCells.Count > 0
                    ? SpareCells[^1]
                    : new List<Portal>();
                if (SpareCells.Count > 0) SpareCells.RemoveAt(SpareCells.Count - 1);
                Cells[key] = bucket;
            }

            bucket.Add(gate);
        }
    }

    /// <summary>
    /// Floor rather than truncation, so -0.5 falls in cell -1 and not in cell 0 with the positives.
    /// </summary>
    private static int Cell(float coordinate) => Mathf.FloorToInt(coordinate / CellSize);

    /// <summary>
    /// x fills the high 32 bits and z the low. The uint cast keeps a negative z from sign-extending
    /// over x: x=1, z=-1 gives 0x1FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
}

// Every damaging impact's noise also reaches through nearby portals.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.DoProjectileHitNoise))]
internal static class BaseAIProjectileHitNoisePatch
{
    /// <summary>
    /// Runs after the game's own noise, including the one re-emitted at an exit. The hop count
    /// stops that one from going any further.
    /// </summary>
    private static void Postfix(Vector3 center, float range, Character attacker)
        => CyronorHearing.OnProjectileHitNoise(center, range, attacker);
}

// The answer the game already returned is never overridden: a player heard through a portal is only the fallback when it found none.
[HarmonyPatch(typeof(Player), nameof(Player.GetPlayerNoiseRange))]
internal static class PlayerGetPlayerNoiseRangePatch
{
    private static void Postfix(Vector3 point, float maxNoiseRange, ref Player __result)
    {
        if (__result == null) __result = CyronorHearing.PlayerHeardThrough(point, maxNoiseRange);
    }
}
