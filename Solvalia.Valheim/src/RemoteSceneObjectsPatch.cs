/*
 * A Harmony prefix on ZNetScene.CreateObjects appends the objects of the manager's remote zones to
 * the game's near-object list before the original method reads it. On each call it also counts,
 * for every active destination, the found objects not yet instantiated near that exit's floor, and
 * hands the counts to the manager. Objects added on the previous call that are no longer found are
 * released at most 16 per call; the rest are re-added and retried on the next call. All working
 * collections are static and reused; Clear resets them, including the switch that an exception
 * sets to stop the prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Solvalia.Configuration;
using Solvalia.Streaming;
using UnityEngine;

namespace Solvalia.Valheim;

/// <summary>
/// TierFor checks the thresholds from the highest down. With radii 1, 2 and 3, a radius of 3 or
/// more gives CrossingReady, 2 gives Interactive, and anything lower, including negative radii,
/// gives Render.
/// </summary>
internal static class RemoteSceneStreamingPolicy
{
    // The tier a request asks for follows the radius it asks at.
    internal static RemoteInterestTier TierFor(int radius, PortalConfiguration configuration) =>
        radius >= configuration.CrossingReadyZoneRadius ? RemoteInterestTier.CrossingReady
        : radius >= configuration.InteractiveZoneRadius ? RemoteInterestTier.Interactive
        : RemoteInterestTier.Render;
}

/// <summary>
/// Keeps the objects of a distant exit's zones instantiated. The game only
/// creates the objects around the player; the exit zones' objects join that
/// list, so the game creates them and keeps them. Objects that leave the exit
/// zones go a few per tick.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
internal static class RemoteSceneObjectsPatch
{
    /// <summary>
    /// Caps how many previously kept objects are left out of the list on one call; the surplus
    /// stays listed until a later call has room.
    /// </summary>
    private const int MaxDestroysPerTick = 16;
    /// <summary>
    /// Used only by LogStatus, as the distance within which an object counts as near a remote
    /// centre.
    /// </summary>
    private const float NearbyDistance = 64f;
    /// <summary>
    /// The unscaled-time interval between status log lines.
    /// </summary>
    private const float StatusSeconds = 10f;

    private static readonly List<Vector2s> Zones = new();
    private static readonly List<Vector3> Centers = new();
    private static readonly List<ZDO> Found = new();
    /// <summary>
    /// The objects this prefix listed on the previous call (found plus deferred); comparing them
    /// with this call's objects shows which ones left.
    /// </summary>
    private static readonly HashSet<ZDO> Kept = new();
    /// <summary>
    /// This call's full near-object set. Its Add result drops duplicates between the game's list
    /// and the found objects.
    /// </summary>
    private static readonly HashSet<ZDO> Current = new();
    /// <summary>
    /// Objects over the release cap on this call, carried into Kept so they are checked again on
    /// the next call.
    /// </summary>
    private static readonly List<ZDO> Deferred = new();
    private static readonly Dictionary<string, int> Pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by the first exception; it keeps the prefix inert until Clear resets it.
    /// </summary>
    private static bool _failed;
    private static float _nextStatus;

    internal static void Clear()
    {
        Zones.Clear();
        Centers.Clear();
        Found.Clear();
        Kept.Clear();
        Current.Clear();
        Pending.Clear();
        _failed = false;
        _nextStatus = 0f;
    }

    /// <summary>
    /// Harmony binds the original method's instance and its currentNearObjects argument by name,
    /// and the list is edited in place before CreateObjects runs.
    /// </summary>
    private static void Prefix(ZNetScene __instance, List<ZDO> currentNearObjects)
    {
        CyronorManager manager = SolvaliaPlugin.Manager;
        // An early return here skips the timing in the finally block.
        if (_failed || manager == null || ZDOMan.instance == null) return;
        long started = Stopwatch.GetTimestamp();
        try
        {
            Zones.Clear();
            Centers.Clear();
            Found.Clear();
            // The manager fills the reused lists, which were cleared just above.
            manager.CopyRemoteObjectZones(Zones);
            manager.CopyRemoteObjectCenters(Centers);
            foreach (Vector2s zone in Zones)
                ZDOMan.instance.FindSectorObjects(zone, 0, 0, Found, null);
            manager.LogRemoteObjectScan(Zones.Count, Found.Count);

            Pending.Clear();
            // Every active destination gets an entry, even if its count is 0. The counted objects
            // are the found objects not yet instantiated and within ExitClearDistance of that
            // destination's floor.
            foreach ((string destination, Vector3 floor) in manager.ActiveDestinations())
            {
                int pending = 0;
                foreach (ZDO zdo in Found)
                    if (__instance.FindInstance(zdo) == null &&
                        Vector3.Distance(zdo.GetPosition(), floor) <= CyronorManager.ExitClearDistance)
                        pending++;
                Pending[destination] = pending;
            }
            manager.SetPendingNearExits(Pending);

            Current.Clear();
            // Seeding the set with the game's own objects keeps any found object already listed
            // from being appended a second time.
            foreach (ZDO zdo in currentNearObjects) Current.Add(zdo);
            foreach (ZDO zdo in Found)
            {
                if (!Current.Add(zdo)) continue;
                // Only objects without an instance count as created, so objects already
                // instantiated and re-listed each call are not counted again.
                if (__instance.FindInstance(zdo) == null) PortalStreamingStats.ExitObjectsCreated++;
                currentNearObjects.Add(zdo);
            }

            // Objects that left the exit zones are let go a few at a time.
            int destroyed = 0;
            Deferred.Clear();
            foreach (ZDO zdo in Kept)
            {
                // Objects still wanted, and objects with no instance, need no release.
                if (Current.Contains(zdo) || __instance.FindInstance(zdo) == null) continue;
                // The first 16 leaving objects are simply not re-added. For example, if 20 leave,
                // 16 are released and 4 are re-added and deferred; next call those 4 are again in
                // Kept and compete for the cap.
                if (destroyed < MaxDestroysPerTick)
                {
                    destroyed++;
                    continue;
                }
                PortalStreamingStats.DestroysDeferred++;
                currentNearObjects.Add(zdo);
                Current.Add(zdo);
                Deferred.Add(zdo);
            }
            PortalStreamingStats.ObjectsDestroyed += destroyed;
            PortalStreamingStats.MaxDestroysPerTick = Math.Max(PortalStreamingStats.MaxDestroysPerTick, destroyed);
            // Kept is rebuilt after the loop, because the loop enumerates it.
            Kept.Clear();
            foreach (ZDO zdo in Found) Kept.Add(zdo);
            Kept.UnionWith(Deferred);

            // _nextStatus starts at 0, so the first call with any found objects logs, and after
            // that at most once every 10 unscaled seconds.
            if (PortalStreamingStats.Enabled && Time.unscaledTime >= _nextStatus && Found.Count > 0)
            {
                _nextStatus = Time.unscaledTime + StatusSeconds;
                LogStatus(__instance, manager);
            }
        }
        catch (Exception exception)
        {
            // The prefix returns normally, so CreateObjects still runs with the list as far as it
            // was edited. Every later call returns at the first check until Clear.
            _failed = true;
            manager.LogRemoteSceneFailure(exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Records elapsed Stopwatch ticks on both success and failure.
            PortalStreamingStats.AddSceneTime(Stopwatch.GetTimestamp() - started);
        }
    }

    /// <summary>
    /// Counts found objects that are instantiated, and those within 64 units of any remote centre.
    /// The break counts an object once even when several centres are near it.
    /// </summary>
    private static void LogStatus(ZNetScene scene, CyronorManager manager)
    {
        int instantiated = 0, nearby = 0, nearbyInstantiated = 0;
        foreach (ZDO zdo in Found)
        {
            bool exists = scene.FindInstance(zdo) != null;
            if (exists) instantiated++;
            foreach (Vector3 center in Centers)
            {
                if (Vector3.Distance(zdo.GetPosition(), center) > NearbyDistance) continue;
                nearby++;
                if (exists) nearbyInstantiated++;
                break;
            }
        }
        manager.LogRemoteInstanceStatus(Found.Count, instantiated, nearby, nearbyInstantiated);
    }
}
