/*
 * Reference-counts remote world zones that portal owners need loaded. Each owner's request becomes
 * a square of zones around its destination position. TryAcquire admits the request only if the
 * zones it would newly activate keep the referenced count within MaxRemoteZones. It then releases
 * the owner's previous set, adds references and merges tier and simulation flags. Release drops
 * references and starts a grace timer on zones that reach zero, and Tick removes zones whose grace
 * has ended. Owner sets are recycled through a free stack, and a scratch set and list are reused
 * across calls.
 */
using System;
using System.Collections.Generic;
using Solvalia.Mathematics;

namespace Solvalia.Streaming
{
    public readonly struct RemoteInterestRequest
    {
        public RemoteInterestRequest(string ownerKey, string sourcePortalId, string destinationPortalId,
            Vector3 destinationPosition, int radius, RemoteInterestTier tier, PortalRemoteSimulation simulation)
        { OwnerKey = ownerKey ?? throw new ArgumentNullException(nameof(ownerKey)); SourcePortalId = sourcePortalId ?? throw new ArgumentNullException(nameof(sourcePortalId)); DestinationPortalId = destinationPortalId ?? throw new ArgumentNullException(nameof(destinationPortalId)); DestinationPosition = destinationPosition; Radius = Math.Max(0, radius); Tier = tier; Simulation = simulation; }
        public string OwnerKey { get; } public string SourcePortalId { get; } public string DestinationPortalId { get; }
        public Vector3 DestinationPosition { get; } public int Radius { get; } public RemoteInterestTier Tier { get; } public PortalRemoteSimulation Simulation { get; }
    }
    public sealed class RemoteZoneInterest
    {
        internal RemoteZoneInterest(ZoneCoordinate zone) { Zone = zone; UnloadAt = double.PositiveInfinity; }
        public ZoneCoordinate Zone { get; } public int ReferenceCount { get; internal set; }
        public RemoteInterestTier Tier { get; internal set; } public PortalRemoteSimulation Simulation { get; internal set; }
        /// <summary>
        /// Zones start with an infinite unload time, so only a release that drops them to zero
        /// references puts them into grace.
        /// </summary>
        public double UnloadAt { get; internal set; } public bool IsGraceUnloading => ReferenceCount == 0 && !double.IsPositiveInfinity(UnloadAt);
    }
    public sealed class PortalInterestManager
    {
        private readonly Dictionary<ZoneCoordinate, RemoteZoneInterest> _zones = new Dictionary<ZoneCoordinate, RemoteZoneInterest>();
        private readonly Dictionary<string, HashSet<ZoneCoordinate>> _owners = new Dictionary<string, HashSet<ZoneCoordinate>>(StringComparer.Ordinal);
        private readonly Stack<HashSet<ZoneCoordinate>> _freeSets = new Stack<HashSet<ZoneCoordinate>>();
        private readonly HashSet<ZoneCoordinate> _requested = new HashSet<ZoneCoordinate>();
        private readonly List<ZoneCoordinate> _expired = new List<ZoneCoordinate>();
        public PortalInterestManager(int maxRemoteZones = 49, double unloadGraceSeconds = 10.0, float zoneSize = 64f)
        {
            if (maxRemoteZones < 1) throw new ArgumentOutOfRangeException(nameof(maxRemoteZones));
            if (unloadGraceSeconds < 0.0) throw new ArgumentOutOfRangeException(nameof(unloadGraceSeconds));
            if (zoneSize <= 0f) throw new ArgumentOutOfRangeException(nameof(zoneSize));
            MaxRemoteZones = maxRemoteZones; UnloadGraceSeconds = unloadGraceSeconds; ZoneSize = zoneSize;
        }
        public int MaxRemoteZones { get; private set; } public double UnloadGraceSeconds { get; private set; } public float ZoneSize { get; }
        public IEnumerable<RemoteZoneInterest> ActiveZones => _zones.Values;
        public void Configure(int maxRemoteZones, double unloadGraceSeconds)
        {
            if (maxRemoteZones < 1) throw new ArgumentOutOfRangeException(nameof(maxRemoteZones));
            if (double.IsNaN(unloadGraceSeconds) || double.IsInfinity(unloadGraceSeconds) || unloadGraceSeconds < 0d) throw new ArgumentOutOfRangeException(nameof(unloadGraceSeconds));
            MaxRemoteZones = maxRemoteZones; UnloadGraceSeconds = unloadGraceSeconds;
        }
        /// <summary>
        /// Clears owners and zones but keeps the recycled sets in the free stack.
        /// </summary>
        public void Clear() { _owners.Clear(); _zones.Clear(); }
        public bool TryAcquire(RemoteInterestRequest request, double now)
        {
            HashSet<ZoneCoordinate> requested = CalculateZones(request, _requested);
            int delta = requested.Count;
            // Requested zones already holding a live reference do not count, including the owner's
            // own current zones, so re-requesting the same area needs no room. Zones in grace
            // count as new. Example: a radius-1 request of 9 zones with 4 live gives delta 5; with
            // 40 referenced and a limit of 49, 45 fits.
            foreach (ZoneCoordinate zone in requested) if (_zones.TryGetValue(zone, out RemoteZoneInterest active) && active.ReferenceCount > 0) delta--;
            if (CountNonGraceZones() + Math.Max(0, delta) > MaxRemoteZones) return false;
            // The release comes after the capacity check, so a refused request leaves the owner's
            // previous zones held. Zones kept across the move drop to zero and then return to one
            // reference.
            Release(request.OwnerKey, now);
            HashSet<ZoneCoordinate> owned = _freeSets.Count > 0 ? _freeSets.Pop() : new HashSet<ZoneCoordinate>();
            foreach (ZoneCoordinate zone in requested)
            {
                if (!_zones.TryGetValue(zone, out RemoteZoneInterest interest)) { interest = new RemoteZoneInterest(zone); _zones.Add(zone, interest); }
                bool first = interest.ReferenceCount == 0;
                interest.ReferenceCount++;
                // A first reference replaces any tier and flags left over from a grace period.
                // Otherwise the numerically higher tier wins and simulation flags are OR-ed
                // together.
                interest.Tier = first ? request.Tier : (RemoteInterestTier)Math.Max((int)interest.Tier, (int)request.Tier);
                interest.Simulation = first ? request.Simulation : interest.Simulation | request.Simulation;
                // Any pending grace unload is cancelled because the zone is referenced again.
                interest.UnloadAt = double.PositiveInfinity;
                owned.Add(zone);
            }
            _owners[request.OwnerKey] = owned;
            return true;
        }
        public void Release(string ownerKey, double now)
        {
            if (!_owners.TryGetValue(ownerKey, out HashSet<ZoneCoordinate> owned)) return;
            foreach (ZoneCoordinate zone in owned)
                if (_zones.TryGetValue(zone, out RemoteZoneInterest interest))
                {
                    // The count never goes below zero.
                    interest.ReferenceCount = Math.Max(0, interest.ReferenceCount - 1);
                    // With a grace of 0, a Tick at the same time unloads the zone.
                    if (interest.ReferenceCount == 0) interest.UnloadAt = now + UnloadGraceSeconds;
                }
            _owners.Remove(ownerKey); owned.Clear(); _freeSets.Push(owned);
        }
        public int Tick(double now)
        {
            // Expired keys are collected first because the dictionary cannot be changed while it
            // is being enumerated.
            int unloaded = 0; _expired.Clear();
            foreach (KeyValuePair<ZoneCoordinate, RemoteZoneInterest> pair in _zones)
                if (pair.Value.ReferenceCount == 0 && pair.Value.UnloadAt <= now) _expired.Add(pair.Key);
            foreach (ZoneCoordinate zone in _expired) { _zones.Remove(zone); unloaded++; }
            return unloaded;
        }
        public bool TryGet(ZoneCoordinate zone, out RemoteZoneInterest interest) => _zones.TryGetValue(zone, out interest);
        private HashSet<ZoneCoordinate> CalculateZones(RemoteInterestRequest request, HashSet<ZoneCoordinate> zones)
        {
            // This fills and returns the shared scratch set, so its contents are only valid until
            // the next call. The square is 2r+1 zones per side, giving 25 for radius 2, and zone Y
            // comes from world Z.
            ZoneCoordinate center = ZoneCoordinate.FromWorld(request.DestinationPosition, ZoneSize); zones.Clear();
            for (int x = center.X - request.Radius; x <= center.X + request.Radius; x++)
                for (int y = center.Y - request.Radius; y <= center.Y + request.Radius; y++) zones.Add(new ZoneCoordinate(x, y));
            return zones;
        }
        /// <summary>
        /// Zones in grace have no references and so do not count against MaxRemoteZones.
        /// </summary>
        private int CountNonGraceZones() { int count = 0; foreach (RemoteZoneInterest interest in _zones.Values) if (interest.ReferenceCount > 0) count++; return count; }
    }
}
