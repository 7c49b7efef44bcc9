/*
 * Mirrors the Cyronor gates of the loaded Valheim world, plus the ZDOs of link targets outside it,
 * into the core PortalManager, and moves the local player, other bodies, projectiles and the
 * camera through linked gates. Update runs Scan on an interval. Scan registers and links gates,
 * splits the loaded traversable ones into live and classic lists, then calls UpdateRemoteInterest,
 * which requests zones around live destinations; LoadQueuedZones loads those zones under a
 * per-frame budget. The traversal paths test movement segments against the two lists and call
 * IsDestinationReady, which relies on times that UpdateDestinationReadiness records. Initialize
 * must run before interest and zone loading can work, and SetFeaturesEnabled(false) clears all
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Solvalia.Configuration;
using Solvalia.Core;
using Solvalia.Physics;
using Solvalia.Streaming;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Most queries below answer false, null or a disabled status while _featuresEnabled is false.
    /// Callers therefore see no gates until SetFeaturesEnabled(true) has run and the following Scan
    /// has registered the gates again.
    /// </summary>
    public sealed class CyronorManager : MonoBehaviour
    {
        /// <summary>
        /// Holds both loaded gates and virtual remote endpoints, keyed by their ZDOID strings. Scan
        /// registers, links and unregisters entries here, and disabling unregisters every id kept
        /// in _corePortals.
        /// </summary>
        public Solvalia.Core.PortalManager Core { get; } = new Solvalia.Core.PortalManager();
        public PortalConfiguration Configuration => _configuration;
        /// <summary>
        /// Minimum unscaled time between the Scan calls made from Update. At 0.5 s gates are
        /// rediscovered about twice a second. ConfigurationChanged and enabling both reset
        /// _nextScan, so the next frame scans at once.
        /// </summary>
        public float ScanIntervalSeconds { get; set; } = 0.5f;
        /// <summary>
        /// The values may include view components that Unity has already destroyed, which compare
        /// equal to null. The teardown code checks for that before destroying.
        /// </summary>
        internal IEnumerable<CyronorView> Views => _views.Values;
        /// <summary>
        /// Reset to default at the start of every ApplyCameraHandoff call. It is set only when at
        /// least one live gate lies between the player's body and the camera.
        /// </summary>
        internal PortalHandoff CameraHandoff { get; private set; }

        // Traveller discovery runs on every second fixed step.
        private int _fixedStep;

        /// <summary>
        /// Settle time: IsDestinationReady refuses until the destination's zones have stayed loaded
        /// for at least 0.25 s of unscaled time.
        /// </summary>
        private const float ReadySeconds = 0.25f;
        private const float ExitClearRadius = 12f;
        /// <summary>
        /// Distance band, in metres from the player. A live gate inside it gets the interactive
        /// zone radius and a 3 by 3 object search around its exit, instead of a search of the exit
        /// zone alone.
        /// </summary>
        private const float ObjectScanDistance = 64f;
        /// <summary>
        /// Chebyshev radius, in zones, of the object search around an exit. A value of 1 covers the
        /// exit zone and its eight neighbours.
        /// </summary>
        private const int MaxRemoteObjectZoneRadius = 1;
        /// <summary>
        /// IsInsideLinkedOpening accepts a hit only within 0.6 m of the gate plane and at least
        /// 0.05 m inside the opening's rim.
        /// </summary>
        private const float OpeningHitDepth = 0.6f;
        private const float OpeningRimMargin = 0.05f;
        /// <summary>
        /// Distance in front of a vanilla endpoint at which ClassicTeleport places the player,
        /// before the one-metre lift is added.
        /// </summary>
        private const float ClassicExitDistance = 1f;
        /// <summary>
        /// Budgets for LoadQueuedZones. Normally each frame allows one zone spawn, three terrain
        /// requests and 2 ms. While any exit is forced, it allows three spawns, six requests and 5
        /// ms.
        /// </summary>
        private const int ZoneSpawnsPerFrame = 1;
        private const int ForcedZoneSpawnsPerFrame = 3;
        private const int TerrainRequestsPerFrame = 3;
        private const int ForcedTerrainRequestsPerFrame = 6;
        private const double ZoneLoadBudgetMs = 2.0;
        private const double ForcedZoneLoadBudgetMs = 5.0;
        /// <summary>
        /// A forcing that is not renewed for 20 s lapses. A player held back for 8 s since the
        /// forcing began is sent through with a classic teleport instead.
        /// </summary>
        private const float ForcedLoadSeconds = 20f;
        private const float ForcedFallbackSeconds = 8f;
        /// <summary>
        /// ExitObstacle shrinks the player capsule to 80% of its radius and lifts its lower end by
        /// 0.6 m. Low steps and the ground at the exit then do not count as blocking.
        /// </summary>
        private const float ObstacleStepHeight = 0.6f;
        private const float ObstacleRadiusScale = 0.8f;
        /// <summary>
        /// Zones to load, in order. _queued holds the same zones so BuildLoadQueue can check for
        /// duplicates in constant time while it fills the list.
        /// </summary>
        private readonly List<Vector2s> _loadQueue = new List<Vector2s>();
        private readonly HashSet<Vector2s> _queued = new HashSet<Vector2s>();
        /// <summary>
        /// One entry per interest request acquired in the current pass: the destination's centre
        /// zone and the radius actually granted. After a fallback, that radius may be the render
        /// radius.
        /// </summary>
        private readonly List<(ZoneCoordinate Zone, int Radius)> _acquired = new List<(ZoneCoordinate, int)>();
        /// <summary>
        /// Bound delegate for ZoneSystem.PokeLocalZone, or null when binding failed; PokeZone then
        /// calls the MethodInfo instead.
        /// </summary>
        private Func<ZoneSystem, Vector2s, bool> _pokeLocalZone;
        /// <summary>
        /// The ZoneSystem instance that _zoneExists was bound to. IsZoneLoaded rebinds when the
        /// current instance differs, such as after a world reload.
        /// </summary>
        private ZoneSystem _zoneLookupOwner;
        private Func<Vector2s, bool> _zoneExists;
        /// <summary>
        /// Keyed by source gate id. Each entry holds when the forcing began and when the waiting
        /// player last renewed it.
        /// </summary>
        private readonly Dictionary<string, (float Forced, float LastCheck)> _forcedExits = new Dictionary<string, (float, float)>(StringComparer.Ordinal);
        private readonly List<string> _expiredForced = new List<string>();
        /// <summary>
        /// Argument array reused so the reflection fallback in PokeZone does not allocate once per
        /// zone.
        /// </summary>
        private readonly object[] _zoneArgument = new object[1];
        /// <summary>
        /// Measures the time one LoadQueuedZones call spends, for comparison with the per-frame
        /// budget.
        /// </summary>
        private readonly Stopwatch _loadWatch = new Stopwatch();

        /// <summary>
        /// Upper bound, in zones, on the radius kept loaded around the area the player just left
        /// through a live gate.
        /// </summary>
        private const int MaxRetainedZoneRadius = 2;
        /// <summary>
        /// Scratch set that AddRetainedArea fills from _remoteObjectZones, so no zone is added
        /// twice.
        /// </summary>
        private readonly HashSet<Vector2s> _remoteZoneSet = new HashSet<Vector2s>();
        private Vector2s _retainedCenter;
        /// <summary>
        /// Unscaled time until which the departed area is retained; 0 means no area is retained.
        /// </summary>
        private float _retainedUntil;
        /// <summary>
        /// Next unscaled times at which the centre message, the travel log and the blocked-player
        /// log may each be written. Each time throttles only its own output.
        /// </summary>
        private float _nextLoadingMessageAt;
        private float _nextTravelLogAt;
        private float _nextBlockedLogAt;
        /// <summary>
        /// Mirrors SolvaliaPlugin.IsEnabled as last applied by SetFeaturesEnabled; Update compares
        /// the two every frame.
        /// </summary>
        private bool _featuresEnabled;

        /// <summary>
        /// Camera position at the end of the previous ApplyCameraHandoff call. It is null before
        /// the first call and after disabling, so no crossing is measured against a stale point.
        /// </summary>
        private Vector3? _lastCameraPosition;
        /// <summary>
        /// A player crossing that no camera crossing has matched yet. The fields below hold its
        /// time, the camera-to-eye distance at that moment, and the largest camera move seen while
        /// waiting.
        /// </summary>
        private Solvalia.Core.Portal _unmatchedPlayerCrossing;
        private float _unmatchedPlayerCrossingAt;
        private float _unmatchedEyeDistance;
        private float _unmatchedLargestJump;
        /// <summary>
        /// Set during ApplyCameraHandoff when the eye lies on the far side of a gate from the body.
        /// </summary>
        private bool _eyeLeadsBody;
        /// <summary>
        /// A camera crossing that had no player crossing. It is kept so that a player crossing of
        /// the same gate shortly afterwards can be matched to it.
        /// </summary>
        private Solvalia.Core.Portal _cameraOnlyCrossing;

        /// <summary>
        /// Reused on every UpdateRemoteInterest pass to avoid allocating per scan.
        /// </summary>
        private readonly HashSet<string> _desiredOwners = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<(string OwnerKey, Solvalia.Core.Portal Source, float Distance, bool Forced)> _candidates =
            new List<(string OwnerKey, Solvalia.Core.Portal Source, float Distance, bool Forced)>();
        /// <summary>
        /// Loaded gate components, keyed by ZDOID string. A gate stays here only while Scan still
        /// finds it in Cyronor.Instances.
        /// </summary>
        private readonly Dictionary<string, Cyronor> _worldPortals = new Dictionary<string, Cyronor>(StringComparer.Ordinal);
        /// <summary>
        /// Every portal this manager registered in Core, loaded or virtual, so that teardown and
        /// removal can unregister exactly those ids.
        /// </summary>
        private readonly Dictionary<string, Solvalia.Core.Portal> _corePortals = new Dictionary<string, Solvalia.Core.Portal>(StringComparer.Ordinal);
        private readonly Dictionary<string, CyronorView> _views = new Dictionary<string, CyronorView>(StringComparer.Ordinal);
        /// <summary>
        /// Last measured opening shape for each gate, together with the transform pose it was
        /// measured at. GetLiveShape reuses it while the gate has not moved.
        /// </summary>
        private readonly Dictionary<string, (Vector3 Position, Quaternion Rotation, ValheimPortalShape Shape)> _shapes =
            new Dictionary<string, (Vector3, Quaternion, ValheimPortalShape)>(StringComparer.Ordinal);
        /// <summary>
        /// Ids in _corePortals that stand for remote link targets built from ZDOs rather than from
        /// loaded gates.
        /// </summary>
        private readonly HashSet<string> _virtualPortalIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch set of destinations whose zones are all loaded, rebuilt by
        /// UpdateDestinationReadiness.
        /// </summary>
        private readonly HashSet<string> _readyDestinations = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Link targets that are vanilla portals. Gates linked to them teleport classically and
        /// report the vanilla status.
        /// </summary>
        private readonly HashSet<string> _vanillaEndpoints = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Last unscaled time each missing endpoint ZDO was requested. Requests for the same id are
        /// limited to one per EndpointRequestSeconds.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _requestedEndpoints = new Dictionary<ZDOID, float>();
        private readonly List<string> _staleDestinations = new List<string>();
        /// <summary>
        /// Buffer reused for the carts attached to the player.
        /// </summary>
        private readonly List<Vagon> _carts = new List<Vagon>();

        /// <summary>
        /// Loaded traversable gates, split by view mode. Both lists are rebuilt at the end of every
        /// Scan, and every traversal path tests them for crossings.
        /// </summary>
        private readonly List<Solvalia.Core.Portal> _livePortals = new List<Solvalia.Core.Portal>();
        private readonly List<Solvalia.Core.Portal> _classicPortals = new List<Solvalia.Core.Portal>();

        /// <summary>
        /// View mode per gate id, stored only for modes other than the default. Every Scan clears
        /// and refills it.
        /// </summary>
        private readonly Dictionary<string, CyronorLiveMode> _liveModes = new Dictionary<string, CyronorLiveMode>(StringComparer.Ordinal);
        internal bool HasForcedLiveViews { get; private set; }
        /// <summary>
        /// On a false result destination is null. source can still hold the gate when that gate
        /// exists but is unlinked.
        /// </summary>
        public bool TryGetLinkedPair(string sourceId, out Solvalia.Core.Portal source, out Solvalia.Core.Portal destination)
        {
            source = null;
            destination = null;
            if (!_featuresEnabled || !Core.TryGet(sourceId, out source) || !source.IsLinked)
            {
                return false;
            }

            destination = source.Pair;
            return true;
        }

        /// <summary>
        /// Finds virtual remote endpoints as well as loaded gates, because both are registered in
        /// Core.
        /// </summary>
        internal bool TryGetPortal(string id, out Solvalia.Core.Portal portal)
        {
            portal = null;
            return _featuresEnabled && Core.TryGet(id, out portal);
        }

        internal IReadOnlyList<Solvalia.Core.Portal> LivePortals => _livePortals;
        /// <summary>
        /// Incremented whenever the live and classic lists are rebuilt or cleared. Callers can use
        /// it to tell when a cached copy of LivePortals is out of date.
        /// </summary>
        internal int LivePortalsVersion { get; private set; }

        /// <summary>
        /// Pads the reach by 3 m and compares squared distances to gate centres. For example, a
        /// reach of 2 m matches gates within 5 m, tested as a squared distance under 25. Only gates
        /// whose destination is ready count.
        /// </summary>
        internal bool HasReachablePortalNear(Vector3 position, float reach)
        {
            if (!_featuresEnabled)
            {
                return false;
            }

            float nearby = reach + 3f;
            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                if ((ValheimPortalMath.ToUnity(portal.Pose.Position) - position).sqrMagnitude < nearby * nearby &&
                    IsDestinationReady(portal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Skips the excluded gate. The crossing counts only when it passes through an open side
        /// into a ready destination.
        /// </summary>
        internal bool TryFindReachCrossing(Vector3 start, Vector3 end, Solvalia.Core.Portal excluded, out PortalCrossing crossing)
        {
            crossing = default;
            return _featuresEnabled && TryFindLiveCrossing(start, end, excluded, out crossing) &&
                   crossing.Portal.IsSideOpen(crossing.SourceSide) && IsDestinationReady(crossing.Portal);
        }

        /// <summary>
        /// Unknown or unlinked gates report false, so only a linked gate can have a sealed side.
        /// </summary>
        internal bool IsSideSealed(string id, Vector3 point)
        {
            if (!_featuresEnabled || !Core.TryGet(id, out Solvalia.Core.Portal portal) || !portal.IsLinked)
            {
                return false;
            }

            return !portal.IsSideOpen(SideOf(portal, point));
        }

        /// <summary>
        /// The near side is the side the point lies on. A face counts as walled only when it is
        /// also sealed. For unknown or unlinked gates the method returns false with every flag
        /// false.
        /// </summary>
        internal bool TryGetSealedFaces(string id, Vector3 point, out bool near, out bool far, out bool nearWalled, out bool farWalled)
        {
            near = far = nearWalled = farWalled = false;
            if (!_featuresEnabled || !Core.TryGet(id, out Solvalia.Core.Portal portal) || !portal.IsLinked)
            {
                return false;
            }

            int nearSide = SideOf(portal, point);
            near = !portal.IsSideOpen(nearSide);
            far = !portal.IsSideOpen(-nearSide);
            nearWalled = near && portal.IsSideBlocked(nearSide);
            farWalled = far && portal.IsSideBlocked(-nearSide);
            return true;
        }

        /// <summary>
        /// Sign of the point's local Z in the gate's frame. A point exactly on the plane counts as
        /// side +1.
        /// </summary>
        private static int SideOf(Solvalia.Core.Portal portal, Vector3 point) =>
            portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(point)).Z >= 0f ? 1 : -1;

        /// <summary>
        /// Returns localization tokens. The checks run from broadest to narrowest, so a vanilla
        /// link reports vanilla before its view mode or readiness is considered.
        /// </summary>
        internal string DescribeLink(string id)
        {
            if (!_featuresEnabled)
            {
                return "$cyronor_status_disabled";
            }

            if (!Core.TryGet(id, out Solvalia.Core.Portal portal) || !portal.IsTraversable)
            {
                return "$piece_portal_unconnected";
            }

            if (portal.Pair != null && _vanillaEndpoints.Contains(portal.Pair.Id))
            {
                return "$cyronor_status_connected_vanilla";
            }

            if (!IsLiveView(id))
            {
                return "$cyronor_status_connected_classic";
            }

            if (!IsDestinationReady(portal))
            {
                return "$cyronor_status_connected_loading";
            }

            return "$piece_portal_connected";
        }

        // The destination of the nearest linked live gate within the interest activation distance.
        internal Vector3? GetPrimaryRemoteCenter(Vector3 from)
        {
            if (!_featuresEnabled || !SolvaliaPlugin.IsPortalRenderingEnabled)
            {
                return null;
            }

            Vector3? nearest = null;
            // Starting from the activation distance means only gates strictly closer qualify. When
            // two gates are equally close, the first one in list order wins.
            float nearestDistance = _configuration.PortalInterestActivationDistance;
            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                if (!portal.IsTraversable)
                {
                    continue;
                }

                float distance = Vector3.Distance(from, ValheimPortalMath.ToUnity(portal.Pose.Position));
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearest = ValheimPortalMath.ToUnity(portal.Pair.Pose.Position);
            }

            return nearest;
        }

        /// <summary>
        /// Returns the capsule centre in world space. Without a capsule it falls back to a point
        /// 0.9 m above the transform position.
        /// </summary>
        internal static Vector3 GetTravellerCenter(Character character)
        {
            CapsuleCollider capsule = character.GetComponent<CapsuleCollider>();
            if (capsule == null)
            {
                return character.transform.position + Vector3.up * 0.9f;
            }

            return character.transform.TransformPoint(capsule.center);
        }

        /// <summary>
        /// Conservative test of whether an axis-aligned box touches the region of the gate's
        /// opening.
        /// </summary>
        internal static bool IsStraddling(Solvalia.Core.Portal portal, Bounds bounds)
        {
            Solvalia.Mathematics.Vector3 local = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(bounds.center));
            Vector3 normal = ValheimPortalMath.ToUnity(portal.Pose.ToWorldDirection(Solvalia.Mathematics.Vector3.UnitZ));
            Vector3 extents = bounds.extents;
            // Half-thickness of the box along the gate normal. For normal (0, 0, 1) and extents
            // (0.5, 1, 0.5) it is 0.5, so a box centre more than 0.5 m from the plane cannot touch
            // it.
            float reach = Mathf.Abs(normal.x) * extents.x + Mathf.Abs(normal.y) * extents.y + Mathf.Abs(normal.z) * extents.z;
            if (Mathf.Abs(local.Z) > reach)
            {
                return false;
            }

            // Radial check against half the larger aperture side plus the box's half diagonal.
            // This can accept some boxes that miss a non-circular opening.
            return Mathf.Sqrt(local.X * local.X + local.Y * local.Y) <=
                   Mathf.Max(portal.Aperture.Width, portal.Aperture.Height) * 0.5f + extents.magnitude;
        }

        /// <summary>
        /// Gives the gate object's transform position, not the opening centre used for its pose.
        /// Virtual endpoints have no loaded gate, so they return false.
        /// </summary>
        internal bool TryGetFloor(string id, out Vector3 floor)
        {
            floor = default;
            if (!_featuresEnabled || !_worldPortals.TryGetValue(id, out Cyronor worldPortal) || worldPortal == null)
            {
                return false;
            }

            floor = worldPortal.transform.position;
            return true;
        }

        /// <summary>
        /// Uses IsTraversable rather than IsLinked, so the answer follows the same test the live
        /// and classic lists use.
        /// </summary>
        internal bool IsLinked(string id) => _featuresEnabled && Core.TryGet(id, out Solvalia.Core.Portal portal) && portal.IsTraversable;

        internal bool IsLiveView(string id) => CyronorLiveView.IsLive(LiveMode(id));
        internal bool RendersView(string id) => CyronorLiveView.ShowsView(LiveMode(id));
        /// <summary>
        /// Gates without a recorded mode use the default mode.
        /// </summary>
        private CyronorLiveMode LiveMode(string id) =>
            _liveModes.TryGetValue(id, out CyronorLiveMode mode) ? mode : CyronorLiveMode.Default;

        /// <summary>
        /// Stores only non-default modes, so a missing entry means default. HasForcedLiveViews is
        /// raised when any gate, loaded or remote, asks for Live.
        /// </summary>
        private void RecordLiveMode(string id, ZDO zdo)
        {
            CyronorLiveMode mode = CyronorLiveView.GetMode(zdo);
            if (mode != CyronorLiveMode.Default)
            {
                _liveModes[id] = mode;
            }

            if (mode == CyronorLiveMode.Live)
            {
                HasForcedLiveViews = true;
            }
        }

        /// <summary>
        /// Creates the interest manager from the configured zone budget and unload grace, at the
        /// game's zone size. It also looks up the ZoneSystem methods that streaming needs; without
        /// them, UpdateRemoteInterest and LoadQueuedZones do nothing.
        /// </summary>
        public void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            _configuration.Validate();
            _interest = new PortalInterestManager(
                _configuration.MaxRemoteZonesPerPlayer,
                _configuration.RemoteUnloadGraceSeconds,
                ZoneSystem.c_ZoneSize);
            _pairing = new CyronorPairing(logger);
            // Looked up by name among public and non-public instance methods. A null result leaves
            // zone loading off.
            _pokeLocalZoneMethod = typeof(ZoneSystem).GetMethod("PokeLocalZone", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The IsZoneLoaded overload that takes a Vector2s. AreDestinationZonesLoaded and
            // UpdateRemoteInterest require it to be found, even though IsZoneLoaded may answer
            // through the zone dictionary instead.
            _isZoneLoadedMethod = typeof(ZoneSystem).GetMethod(
                "IsZoneLoaded",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { typeof(Vector2s) },
                null);
            // A bound delegate avoids a reflection call per zone; reflection remains the fallback.
            try
            {
                if (_pokeLocalZoneMethod != null)
                {
                    _pokeLocalZone = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                        _pokeLocalZoneMethod);
                }
            }
            catch (Exception exception)
            {
                _logger?.LogDebug("PokeLocalZone delegate unavailable (" + exception.GetType().Name + "); using reflection.");
            }

            // Zero makes the first Update after initialisation scan immediately.
            _nextScan = 0f;
            // The field references are resolved once, when the type loads. These checks only warn;
            // each use below tests its reference for null.
            if (LookYawRef == null || LookPitchRef == null || LookDirRef == null)
            {
                _logger?.LogWarning("Portal look transfer is limited: Valheim look fields were not found.");
            }
            if (ProjectileVelRef == null)
            {
                _logger?.LogWarning("Projectile portal traversal is limited: Projectile.m_vel was not found.");
            }
        }

        /// <summary>
        /// Applies edited settings: it revalidates them, reconfigures the interest budget in place,
        /// and syncs the enabled state again.
        /// </summary>
        internal void ConfigurationChanged()
        {
            _configuration.Validate();
            _interest?.Configure(_configuration.MaxRemoteZonesPerPlayer, _configuration.RemoteUnloadGraceSeconds);
            if (_playerTraversalWasEnabled && !_configuration.EnablePlayerTraversal)
            {
                // Disabling traversal while standing on a gate must not turn every later
                // crossing into a phantom camera transition.
                _playerStateInitialized = false;
                _playerGuard.Clear();
                CameraHandoff = default;
            }
            // Remembered so the next call can detect a change from on to off.
            _playerTraversalWasEnabled = _configuration.EnablePlayerTraversal;
            SetFeaturesEnabled(SolvaliaPlugin.IsEnabled);
            _nextScan = 0f;
        }

        /// <summary>
        /// Returns at once when the state is unchanged. Enabling only schedules a scan, because
        /// Scan rebuilds the lists. Disabling releases all streaming, traversal and camera state
        /// and destroys the views.
        /// </summary>
        internal void SetFeaturesEnabled(bool enabled)
        {
            if (_featuresEnabled == enabled)
            {
                return;
            }

            _featuresEnabled = enabled;
            if (enabled)
            {
                _nextScan = 0f;
                return;
            }

            _interest?.Clear();
            _interestOwners.Clear();
            _remoteObjectZones.Clear();
            _remoteObjectZoneUntil.Clear();
            _remoteObjectCenters.Clear();
            _remoteZoneSet.Clear();
            _retainedUntil = 0f;
            _pendingNearExit.Clear();
            _destinationLoadedSince.Clear();
            _loadQueue.Clear();
            _forcedExits.Clear();
            _playerStateInitialized = false;
            _playerGuard.Clear();
            _lastCameraPosition = null;
            CameraHandoff = default;
            RemoteSceneObjectsPatch.Clear();
            CyronorInterpolation.RestoreAll();
            PortalExposureCatchUp.Restore();
            CyronorThreshold.Stop();
            _transition.Stop();
            // Views are child objects of their gates and are destroyed as whole GameObjects. Views
            // that are already destroyed are skipped.
            foreach (CyronorView view in _views.Values)
            {
                if (view != null)
                {
                    UnityEngine.Object.Destroy(view.gameObject);
                }
            }

            _views.Clear();
            // Unregisters every id this manager registered, loaded or virtual, before the
            // dictionaries are cleared.
            foreach (KeyValuePair<string, Solvalia.Core.Portal> pair in _corePortals)
            {
                Core.Unregister(pair.Key);
            }

            _worldPortals.Clear();
            _corePortals.Clear();
            _shapes.Clear();
            _virtualPortalIds.Clear();
            _livePortals.Clear();
            _classicPortals.Clear();
            // Bumped so consumers drop any cached copy of the now empty live list.
            LivePortalsVersion++;
            _liveModes.Clear();
            HasForcedLiveViews = false;
            // Resetting to -1 makes the next Scan write its discovery log line even if the counts
            // match.
            _lastPortalCount = -1;
            _lastLinkedCount = -1;
        }

        /// <summary>
        /// Runs the registrations and ticks that must happen whether or not the gate features are
        /// on. It then brings _featuresEnabled in line with the plugin and stops if the features
        /// are off.
        /// </summary>
        private void Update()
        {
            CyronorLiveView.EnsureRegistered();
            CyronorClimateSpread.EnsureRegistered();
            CyronorRename.EnsureRegistered();
            CyronorHold.EnsureRegistered();
            CyronorRelink.EnsureRegistered();
            CyronorTemporary.EnsureRegistered();
            CyronorDirection.EnsureRegistered();
            SolvaliaSeal.EnsureRegistered();
            CyronorLock.EnsureRegistered();
            CyronorAccess.EnsureRegistered();
            SolvaliaServerCheck.Tick();
            CyronorAccess.Tick();
            _pairing?.Tick();
            CyronorInterpolation.RestoreDue();
            if (_featuresEnabled != SolvaliaPlugin.IsEnabled)
            {
                SetFeaturesEnabled(SolvaliaPlugin.IsEnabled);
            }

            if (!_featuresEnabled)
            {
                return;
            }

            // Zone loading and stats run every frame; Scan itself runs only on the interval below.
            LoadQueuedZones();
            PortalStreamingStats.Flush(_logger);
            PortalStreamingStats.TickPerformance(_logger, DescribePerformanceState);
            PortalExposureCatchUp.Tick();
            // The transition effect is prepared ahead of time while live gates exist.
            if (_livePortals.Count > 0 && PortalManagerConfig.EnableTransitionEffects.Value)
            {
                CyronorThreshold.Prewarm();
            }
            if (_forcedExits.Count > 0)
            {
                // While a player waits at a gate, readiness is refreshed at display rate
                // rather than only at the scan interval.
                UpdateDestinationReadiness(Time.unscaledTimeAsDouble);
            }

            // Unscaled time keeps scanning going while the game is paused or time is scaled.
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }

            _nextScan = Time.unscaledTime + ScanIntervalSeconds;
            Scan();
        }

        /// <summary>
        /// Skips all work when neither objects nor creatures may travel. Otherwise discovery runs
        /// on every other physics step.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_featuresEnabled ||
                !PortalManagerConfig.EnableObjectTraversal.Value && !PortalManagerConfig.IsCreatureTraversalEnabled)
            {
                return;
            }

            _fixedStep++;
            // Runs on even step counts only, which halves the cost of the overlap queries in
            // DiscoverTravellers.
            if ((_fixedStep & 1) == 0)
            {
                DiscoverTravellers();
            }
        }

        // Runs every fixed step for the local player: classic gates teleport, live gates carry
        // the player seamlessly into the destination.
        public void ProcessLocalPlayerFixedStep(Player player)
        {
            // Calls for any player other than the local one are ignored; only the local player is
            // moved here.
            if (!_featuresEnabled || player != Player.m_localPlayer)
            {
                return;
            }

            bool playerTraversal = _configuration.EnablePlayerTraversal;
            // With player traversal off, classic gates still teleport. Tracking is dropped only
            // when there are no classic gates either, so the next enabled step starts from a fresh
            // position.
            if (!playerTraversal && _classicPortals.Count == 0)
            {
                _playerStateInitialized = false;
                return;
            }

            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 center = GetTravellerCenter(player);
            Vector3 root = player.transform.position;
            // No segment can be tested on the first step, or while the player is teleporting, dead
            // or attached. In those cases the positions are only recorded and the guard is
            // cleared.
            if (!_playerStateInitialized || player.IsTeleporting() || player.IsDead() || player.IsAttached())
            {
                _previousPlayerCenter = center;
                _previousPlayerRoot = root;
                _playerStateInitialized = true;
                _playerGuard.Clear();
                return;
            }

            // The non-short-circuit & runs the live search even when traversal is off; the
            // resulting crossing is then not used.
            bool liveTraversal = playerTraversal &
                                     TryFindLiveCrossing(_previousPlayerCenter, center, out PortalCrossing liveCrossing);
            // A classic crossing wins when there is no live crossing or when it comes earlier
            // along the same segment. For example, a classic fraction of 0.3 against a live
            // fraction of 0.6 sends the player classically.
            if (FindCrossing(_classicPortals, _previousPlayerCenter, center, null, out PortalCrossing classicCrossing) &&
                (!liveTraversal || classicCrossing.Fraction < liveCrossing.Fraction))
            {
                // The guard holds off re-entry while the player is still close to the gate just
                // exited. Returning before the previous positions are updated keeps the segment
                // anchored.
                if (_playerGuard.ShouldDefer(classicCrossing, ValheimPortalMath.ToCore(center), ReentryClearance))
                {
                    return;
                }

                // Refusals are tried in order: sealed side, one-way direction, then the game's own
                // travel rules. Each one holds the player back with its own message.
                if (!classicCrossing.Portal.IsSideOpen(classicCrossing.SourceSide))
                {
                    RefuseSealed(player, body, classicCrossing.Portal, classicCrossing.SourceSide);
                    return;
                }

                if (CyronorDirection.Blocks(classicCrossing.Portal, CyronorTravellerKinds.Players))
                {
                    RefuseOneWay(player, body, classicCrossing.Portal);
                    return;
                }

                string refusal = TravelRefusal(player, classicCrossing.Portal);
                if (refusal != null)
                {
                    HoldBack(player, body, classicCrossing.Portal, refusal);
                    return;
                }

                // Clearing the state makes the next step start a fresh segment at the teleport
                // target, instead of testing a segment that spans the whole jump.
                ClassicTeleport(player, classicCrossing, root);
                _playerStateInitialized = false;
                return;
            }
            // No gate was crossed. The guard may release once the player is clear, and the segment
            // start moves to this step's position.
            if (!liveTraversal)
            {
                RefreshGuard(ref _playerGuard, center);
                _previousPlayerCenter = center;
                _previousPlayerRoot = root;
                return;
            }

            if (_playerGuard.ShouldDefer(liveCrossing, ValheimPortalMath.ToCore(center), ReentryClearance))
            {
                return;
            }

            // Live crossings use the same refusal order as classic gates, followed by the
            // readiness check that only live crossings need.
            Solvalia.Core.Portal source = liveCrossing.Portal;
            if (!source.IsSideOpen(liveCrossing.SourceSide))
            {
                RefuseSealed(player, body, source, liveCrossing.SourceSide);
                return;
            }

            if (CyronorDirection.Blocks(source, CyronorTravellerKinds.Players))
            {
                RefuseOneWay(player, body, source);
                return;
            }

            string refused = TravelRefusal(player, source);
            if (refused != null)
            {
                HoldBack(player, body, source, refused);
                return;
            }

            // Non-null only while the destination is not ready. In that case the player waits
            // rather than being refused.
            string blockReason = PlayerBlockReason(source, player);
            if (blockReason != null)
            {
                // The player waits while the exit is forced to load. If it takes too long,
                // the crossing falls back to a classic teleport.
                if (Time.unscaledTime - ForceExitLoad(source) >= ForcedFallbackSeconds)
                {
                    // Reached once the forcing is at least 8 s old; a forcing begun at 100 s falls
                    // back at 108 s. Removing the entry lets a later wait start a new forcing.
                    _forcedExits.Remove(source.Id);
                    player.Message(MessageHud.MessageType.Center, "$cyronor_msg_slow_load");
                    ClassicTeleport(player, liveCrossing, root);
                    _playerStateInitialized = false;
                    return;
                }

                // While the player is held back, the centre message appears at most once per
                // second and the log line at most once every two seconds.
                if (Time.unscaledTime >= _nextLoadingMessageAt)
                {
                    _nextLoadingMessageAt = Time.unscaledTime + 1f;
                    player.Message(MessageHud.MessageType.Center,
                        CyronorLocalization.Format("$cyronor_msg_exit_loading", DescribeReadiness(source, true)));
                }
                if (Time.unscaledTime >= _nextBlockedLogAt)
                {
                    _nextBlockedLogAt = Time.unscaledTime + 2f;
                    _logger?.LogInfo("Cyronor " + source.Id + " is closed for the player: " + blockReason + "; exit load forced.");
                }

                // No message is passed, because the loading message above has already been shown.
                HoldBack(player, body, source, null);
                return;
            }

            // The root is carried through the pair transform. The exit correction, computed at the
            // carried body centre, is then added so the player ends up on the exit side of the
            // pair plane.
            PortalTransform transform = source.GetTransformToPair();
            Quaternion turn = ValheimPortalMath.ToUnity(transform.Rotation);
            int exitSide = PortalTraversal.ExitSide(liveCrossing);
            Vector3 newPosition = ValheimPortalMath.TransformPoint(transform, root);
            newPosition += ValheimPortalMath.ToUnity(PortalTraversal.ExitCorrection(
                source.Pair,
                ValheimPortalMath.ToCore(ValheimPortalMath.TransformPoint(transform, center)),
                exitSide,
                _configuration.PortalPlaneEpsilon));
            // Only yaw is carried over, which keeps the body upright even when the pair is tilted.
            Quaternion newRotation = ValheimPortalMath.YawOnly(turn * player.transform.rotation);

            // An obstructed landing spot would drop the player into geometry, so the player is
            // held back instead.
            string obstacle = ExitObstacle(player, newPosition, newRotation);
            // The player is held back, but the destination keeps loading. The log line is limited
            // to once every two seconds.
            if (obstacle != null)
            {
                if (Time.unscaledTime >= _nextBlockedLogAt)
                {
                    _nextBlockedLogAt = Time.unscaledTime + 2f;
                    _logger?.LogInfo("Cyronor " + source.Id + " is closed for the player: the exit is blocked by " + obstacle + ".");
                }
                HoldBack(player, body, source, "Cyronor: something blocks the far side");
                return;
            }

            // Look yaw and forward direction are read from the eye when it exists, because the eye
            // carries the head direction that TransferLook needs.
            float lookYaw = player.m_eye != null ? player.m_eye.eulerAngles.y : player.transform.eulerAngles.y;
            Vector3 forward = player.m_eye != null ? player.m_eye.forward : player.transform.forward;
            // How far the move raises or lowers the feet; used below to shift the air altitude.
            float verticalShift = newPosition.y - root.y;
            // Captured before ApplyPose overwrites them.
            Vector3 priorVelocity = body == null ? Vector3.zero : body.velocity;
            Vector3 priorAngular = body == null ? Vector3.zero : body.angularVelocity;
            // Only the exit-correction part of the move. Carts get the same offset, so they keep
            // their place relative to the player.
            Vector3 travelDelta = newPosition - ValheimPortalMath.TransformPoint(transform, root);

            // Velocity and angular velocity are turned by the gate rotation, so momentum continues
            // in the new frame.
            ApplyPose(player.transform, body, newPosition, newRotation, turn * priorVelocity, turn * priorAngular);
            FindAttachedCarts(player, _carts);
            foreach (Vagon vagon in _carts)
            {
                // The cart's own rigidbody field is preferred; the component lookup is used when
                // that field was not found.
                Rigidbody cartBody = VagonBodyRef != null ? VagonBodyRef(vagon) : vagon.GetComponent<Rigidbody>();
                Vector3 cartPosition = cartBody != null ? cartBody.position : vagon.transform.position;
                Quaternion cartRotation = cartBody != null ? cartBody.rotation : vagon.transform.rotation;
                ApplyPose(
                    vagon.transform,
                    cartBody,
                    ValheimPortalMath.TransformPoint(transform, cartPosition) + travelDelta,
                    turn * cartRotation,
                    cartBody == null ? Vector3.zero : turn * cartBody.velocity,
                    cartBody == null ? Vector3.zero : turn * cartBody.angularVelocity);
                // Counts the cart's traversal on its network object when this client owns it.
                BumpTraversalCounter(vagon.GetComponent<ZNetView>());
            }

            // Turns the head look first, then the movement state, so the character neither looks
            // nor walks in the old frame.
            TransferLook(player, forward, turn);
            TransferCharacterMotion(player, turn);
            // Player.UpdateGroundTilt measures from position.y + m_maxAirAltitude, so shifting the
            // altitude by the same vertical move keeps the ground tilt from flickering after the gate.
            if (MaxAirAltitudeRef != null)
            {
                MaxAirAltitudeRef(player) += verticalShift;
            }
            // Moves the camera's smoothing inputs along with the player so the camera does not
            // interpolate across the jump.
            TransferCameraSmoothing(transform, turn);
            Vector3 exitCenter = GetTravellerCenter(player);
            // The player stands at the pair plane after the move, so its guard is armed here or
            // the next step would cross straight back.
            _playerGuard.Arm(source.Pair, ValheimPortalMath.ToCore(exitCenter));
            // The next segment starts at the exit, so the step after the move does not measure a
            // segment across the gate.
            _previousPlayerRoot = newPosition;
            _previousPlayerCenter = exitCenter;
            // Bookkeeping after the move: the network counter, the handlers and API event, the
            // gate visuals, and the notice for temporary links.
            BumpTraversalCounter(player.GetComponent<ZNetView>());
            RaiseTraversed(player.gameObject, source, transform, exitSide, Array.Empty<ICyronorTravellerHandler>());
            ReactToCrossing(source);
            CyronorTemporary.OnPlayerCrossed(source.Id, source.Pair.Id);
            // The area just left stays loaded for a while so it remains visible through the gate.
            RetainDepartedArea(root);
            // Updated at once so interest follows the player's new side without waiting for the
            // next scan.
            UpdateRemoteInterest();

            // Look yaw after the move, logged beside the old yaw so it can be compared with the
            // gate's turn.
            float newLookYaw = player.m_eye != null ? player.m_eye.eulerAngles.y : player.transform.eulerAngles.y;
            _logger?.LogInfo(string.Format("Player crossed Cyronor {0} -> {1} (exit side {2}, look yaw {3:0} -> {4:0}, portal turn {5:0}).", source.Id, source.Pair.Id, exitSide, lookYaw, newLookYaw, turn.eulerAngles.y));
            // A camera that crossed this gate shortly before the player is matched to this crossing.
            if (ReferenceEquals(_cameraOnlyCrossing, source) && Time.unscaledTime - _cameraOnlyCrossingAt < UnmatchedCrossingSeconds)
            {
                // Matched: the camera crossed first, so the transition is told now, with the
                // player's crossing as confirmation.
                _cameraOnlyCrossing = null;
                _lastCameraCrossingAt = Time.unscaledTime;
                _transition.OnCameraCrossed(source, true, false);
            }
            else if (Time.unscaledTime - _lastCameraCrossingAt > CameraLeadSeconds)
            {
                // No camera crossing happened in the 0.75 s before, so the player crossing is
                // remembered for ApplyCameraHandoff to match later. An eye distance of -1 means no
                // camera or eye was available.
                _unmatchedPlayerCrossing = source;
                _unmatchedPlayerCrossingAt = Time.unscaledTime;
                _unmatchedLargestJump = 0f;
                Transform cameraTransform = GameCamera.instance != null ? GameCamera.instance.transform : null;
                _unmatchedEyeDistance = cameraTransform != null && player.m_eye != null
                    ? Vector3.Distance(cameraTransform.position, player.m_eye.position) : -1f;
            }
        }

        /// <summary>
        /// Moves the player with the game's own teleport. The bookkeeping is applied only when
        /// TeleportTo accepts the move.
        /// </summary>
        private void ClassicTeleport(Player player, PortalCrossing crossing, Vector3 root)
        {
            Solvalia.Core.Portal source = crossing.Portal;
            Vector3 absolute;
            Quaternion absoluteRotation;
            if (TryGetVanillaEndpoint(source.Pair, out ZDO vanillaZdo))
            {
                // A vanilla endpoint is entered the way a vanilla portal places its traveller.
                absoluteRotation = vanillaZdo.GetRotation();
                // Places the player one metre in front of the endpoint along its forward axis and
                // one metre up. With an identity rotation, an endpoint at (10, 0, 20) sends the
                // player to (10, 1, 21).
                absolute = vanillaZdo.GetPosition() + absoluteRotation * Vector3.forward * ClassicExitDistance + Vector3.up;
            }
            else
            {
                // Uses the same mapping as a live crossing, except that the exit correction takes
                // 1 instead of the plane epsilon and the result is lifted by 0.25 m.
                PortalTransform transform = source.GetTransformToPair();
                Quaternion turn = ValheimPortalMath.ToUnity(transform.Rotation);
                int exitSide = PortalTraversal.ExitSide(crossing);
                Vector3 position = ValheimPortalMath.TransformPoint(transform, root);
                Vector3 centre = ValheimPortalMath.TransformPoint(transform, GetTravellerCenter(player));
                position += ValheimPortalMath.ToUnity(PortalTraversal.ExitCorrection(
                    source.Pair, ValheimPortalMath.ToCore(centre), exitSide, 1f));
                absolute = position + Vector3.up * 0.25f;
                absoluteRotation = ValheimPortalMath.YawOnly(turn * player.transform.rotation);
            }

            // A refused teleport leaves everything untouched; the caller has already reset
            // tracking.
            if (!player.TeleportTo(absolute, absoluteRotation, true))
            {
                return;
            }
            ReactToCrossing(source);
            CyronorTemporary.OnPlayerCrossed(source.Id, source.Pair.Id);
            Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            _logger?.LogInfo("Player used classic Cyronor " + source.Id + " -> " + source.Pair.Id + ".");
        }

        /// <summary>
        /// Holds the player back with the one-way message, and lets the direction feature react at
        /// the gate's position, passing the loaded gate when there is one.
        /// </summary>
        private void RefuseOneWay(Player player, Rigidbody body, Solvalia.Core.Portal portal)
        {
            HoldBack(player, body, portal, "$cyronor_msg_one_way");
            CyronorDirection.OnPlayerRefused(
                _worldPortals.TryGetValue(portal.Id, out Cyronor owner) ? owner : null,
                ValheimPortalMath.ToUnity(portal.Pose.Position));
        }

        private void RefuseSealed(Player player, Rigidbody body, Solvalia.Core.Portal portal, int side)
        {
            // A blocked side shows the walled message; any other sealed side shows the sealed
            // message.
            HoldBack(player, body, portal, portal.IsSideBlocked(side) ? "$cyronor_msg_side_walled" : "$cyronor_msg_side_sealed");
            CyronorDirection.OnPlayerRefused(
                _worldPortals.TryGetValue(portal.Id, out Cyronor owner) ? owner : null,
                ValheimPortalMath.ToUnity(portal.Pose.Position));
        }

        /// <summary>
        /// True only for ids in the vanilla set whose id parses to a ZDOID the ZDO manager
        /// currently knows. zdo is assigned inside the condition.
        /// </summary>
        private bool TryGetVanillaEndpoint(Solvalia.Core.Portal endpoint, out ZDO zdo)
        {
            zdo = null;
            return _vanillaEndpoints.Contains(endpoint.Id)
                && ZDOMan.instance != null
                && CyronorLink.TryParse(endpoint.Id, out ZDOID dataId)
                && (zdo = ZDOMan.instance.GetZDO(dataId)) != null;
        }

        // The checks Valheim's own TeleportWorld makes before teleporting a player. The item
        // rule always applies to vanilla endpoints and to Cyronor pairs when configured.
        private string TravelRefusal(Player player, Solvalia.Core.Portal portal)
        {
            // Refuses first when world keys forbid all portals, or forbid portals while a boss
            // event runs or a boss is active.
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null)
            {
                if (zones.GetGlobalKey(GlobalKeys.NoPortals))
                {
                    return "$msg_blocked";
                }

                if (zones.GetGlobalKey(GlobalKeys.NoBossPortals) &&
                    ((RandEventSystem.instance != null && !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent())) ||
                     (zones.GetGlobalKey(GlobalKeys.activeBosses, out float bossActiveUntil) && bossActiveUntil > 0f)))
                {
                    return "$msg_blockedbyboss";
                }
            }

            ZDO endpointZdo = null;
            // For non-vanilla pairs, the item checks are skipped unless the vanilla item rules are
            // configured on.
            bool vanilla = portal.Pair != null && TryGetVanillaEndpoint(portal.Pair, out endpointZdo);
            if (!vanilla && !PortalManagerConfig.ApplyVanillaItemRules.Value)
            {
                return null;
            }

            // When a vanilla endpoint's prefab allows all items, the item rule is lifted for the
            // player and the carts alike.
            bool allowAllItems = vanilla && AllowsAllItems(endpointZdo.GetPrefab());
            if (!player.IsTeleportable(allowAllItems))
            {
                return "$msg_noteleport";
            }

            // Each attached cart is checked as well; the first cart carrying forbidden items
            // refuses the crossing.
            FindAttachedCarts(player, _carts);
            foreach (Vagon cart in _carts)
            {
                if (!allowAllItems && CarriesForbiddenItems(cart.gameObject))
                {
                    return "$msg_noteleport";
                }
            }

            return null;
        }

        // Valheim's own exemption for forbidden items is the TeleportAll global key.
        private static bool CarriesForbiddenItems(GameObject owner)
        {
            // A dropped item is forbidden when its shared data marks it as not teleportable and
            // the TeleportAll world key is not set.
            ItemDrop droppedItem = owner.GetComponent<ItemDrop>();
            if (droppedItem != null && droppedItem.m_itemData?.m_shared != null &&
                !droppedItem.m_itemData.m_shared.m_teleportable &&
                !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)))
            {
                return true;
            }

            // For a cart, the inventory of its container decides. Any other object carries
            // nothing.
            Vagon vagon = owner.GetComponent<Vagon>();
            Inventory carried = vagon != null && vagon.m_container != null ? vagon.m_container.GetInventory() : null;
            return carried != null && !carried.IsTeleportable(false);
        }

        /// <summary>
        /// Answers per prefab hash from a cache. Results are cached only while a scene exists, so a
        /// lookup made before then is tried again later.
        /// </summary>
        private static bool AllowsAllItems(int prefab)
        {
            if (AllowAllItemsByPrefab.TryGetValue(prefab, out bool allows))
            {
                return allows;
            }

            TeleportWorld teleport = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<TeleportWorld>() : null;
            allows = teleport != null && teleport.m_allowAllItems;
            if (ZNetScene.instance != null)
            {
                AllowAllItemsByPrefab[prefab] = allows;
            }
            return allows;
        }

        /// <summary>
        /// Puts the player back at the previous step's root and removes the part of the velocity
        /// along the gate normal, keeping motion along the plane. For example, velocity (2, 0, 5)
        /// against normal (0, 0, 1) becomes (2, 0, 0).
        /// </summary>
        private void HoldBack(Player player, Rigidbody body, Solvalia.Core.Portal portal, string message)
        {
            // Shows the message at most once per second; a null message skips it.
            if (message != null && Time.unscaledTime >= _nextLoadingMessageAt)
            {
                _nextLoadingMessageAt = Time.unscaledTime + 1f;
                player.Message(MessageHud.MessageType.Center, message);
            }

            player.transform.position = _previousPlayerRoot;
            if (body == null)
            {
                return;
            }

            body.position = _previousPlayerRoot;
            Vector3 normal = ValheimPortalMath.ToUnity(portal.Pose.ToWorldDirection(Solvalia.Mathematics.Vector3.UnitZ));
            body.velocity -= normal * Vector3.Dot(body.velocity, normal);
        }

        // Skips the player's own colliders, dynamic bodies, characters, gates, dropped items and
        // carts, since those move or follow and do not block the exit.
        private static string ExitObstacle(Player player, Vector3 root, Quaternion rotation)
        {
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            // Without a capsule no obstacle test is possible, so the exit counts as clear.
            if (capsule == null)
            {
                return null;
            }

            // Only solid world layers are included; characters and triggers are not in the mask.
            if (_obstacleMask == -1)
            {
                _obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }

            // Capsule end points in world space at the exit pose. With height 1.8 and radius 0.4,
            // the segment half length is 0.5 m; after the 0.6 m lift, the lower end sits 0.1 m
            // above the centre.
            float radius = capsule.radius * ObstacleRadiusScale;
            Vector3 center = root + rotation * capsule.center;
            float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
            Vector3 lower = center - Vector3.up * half;
            Vector3 upper = center + Vector3.up * half;
            // Lifting the sweep bottom by the step height keeps the floor the player stands on
            // from counting as an obstacle, while anything taller still blocks.
            lower.y = Mathf.Min(lower.y + ObstacleStepHeight, upper.y);

            // At most 32 colliders are examined; the non-allocating query does not report any
            // beyond that.
            int found = UnityEngine.Physics.OverlapCapsuleNonAlloc(lower, upper, radius, ObstacleBuffer, _obstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider collider = ObstacleBuffer[i];
                if (collider == null || collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }

                // Moving dynamic bodies get pushed aside by physics rather than blocking;
                // kinematic ones still count.
                Rigidbody owner = collider.attachedRigidbody;
                if (owner != null && !owner.isKinematic)
                {
                    continue;
                }

                if (collider.GetComponentInParent<Character>() != null ||
                    collider.GetComponentInParent<Cyronor>() != null ||
                    collider.GetComponentInParent<ItemDrop>() != null ||
                    collider.GetComponentInParent<Vagon>() != null)
                {
                    continue;
                }

                // The name of the first remaining collider is returned and becomes part of the log
                // line.
                return collider.name;
            }

            return null;
        }

        /// <summary>
        /// Plays the teleport reaction on the visuals at both ends, wherever each end is loaded.
        /// </summary>
        private void ReactToCrossing(Solvalia.Core.Portal portal)
        {
            if (_worldPortals.TryGetValue(portal.Id, out Cyronor source) && source != null)
            {
                source.m_odinVisual?.ReactToTeleport();
            }

            if (portal.Pair != null && _worldPortals.TryGetValue(portal.Pair.Id, out Cyronor destination) && destination != null)
            {
                destination.m_odinVisual?.ReactToTeleport();
            }
        }

        private string PlayerBlockReason(Solvalia.Core.Portal portal, Player player)
        {
            // An exit that is not ready yet makes the player wait rather than refusing the crossing.
            if (!IsDestinationReady(portal))
            {
                // The readiness text names what the exit still lacks, for use in the log line.
                return "exit " + DescribeReadiness(portal);
            }

            return null;
        }

        // Carts the player is attached to travel with the player.
        private static void FindAttachedCarts(Player player, List<Vagon> output)
        {
            // Attached carts are found through the cart class's static instance list and its
            // IsAttached method. If either is missing, no carts are found, and any exception
            // clears a partly filled list.
            output.Clear();
            if (VagonIsAttachedMethod == null || !(VagonInstancesField?.GetValue(null) is System.Collections.IEnumerable instances))
            {
                return;
            }

            try
            {
                foreach (object instance in instances)
                {
                    if (instance is Vagon vagon && vagon != null && (bool)VagonIsAttachedMethod.Invoke(vagon, new object[] { player }))
                    {
                        output.Add(vagon);
                    }
                }
            }
            catch
            {
                output.Clear();
            }
        }

        // Vanilla splits the view: the target rotation drives the body while the look
        // fields drive the head, so transferring only the body leaves a detached head.
        private static void TransferLook(Player player, Vector3 eyeForward, Quaternion turn)
        {
            // One orientation drives all three look fields so they stay consistent.
            Vector3 look = turn * eyeForward;
            // The yaw comes from the look direction flattened onto the ground plane.
            if (LookYawRef != null)
            {
                Vector3 flat = new Vector3(look.x, 0f, look.z);
                // Looking straight up or down leaves no horizontal part, so the current yaw turned
                // by the gate is used instead.
                if (flat.sqrMagnitude < 0.000001f)
                {
                    flat = turn * (LookYawRef(player) * Vector3.forward);
                }
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.000001f)
                {
                    LookYawRef(player) = Quaternion.LookRotation(flat.normalized, Vector3.up);
                }
            }

            if (LookPitchRef != null)
            {
                // Pitch is the negative arcsine of the look's vertical part, clamped to ±89°. A
                // look with y 0.5 gives -30°, because a positive rotation about Unity's X axis
                // tilts the view downward.
                LookPitchRef(player) = Mathf.Clamp(
                    -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg,
                    -89f,
                    89f);
            }

            if (player.m_eye != null && LookYawRef != null && LookPitchRef != null)
            {
                // The eye is rebuilt from the new yaw and pitch, so it matches the fields before
                // the game next reads them.
                player.m_eye.rotation = LookYawRef(player) * Quaternion.Euler(LookPitchRef(player), 0f, 0f);
            }
            if (LookDirRef != null && player.m_eye != null)
            {
                // The look direction is then taken from that eye.
                LookDirRef(player) = player.m_eye.forward;
            }
        }

        // The character's movement state is in world space, so it is turned along with the
        // body or the character keeps walking in the old direction.
        private static void TransferCharacterMotion(Character character, Quaternion turn)
        {
            // TransferLook has already set a player's look direction, so only other characters
            // have it turned here.
            if (LookDirRef != null && !(character is Player))
            {
                LookDirRef(character) = turn * LookDirRef(character);
            }
            if (MoveDirRef != null)
            {
                MoveDirRef(character) = turn * MoveDirRef(character);
            }
            if (CurrentVelRef != null)
            {
                CurrentVelRef(character) = turn * CurrentVelRef(character);
            }
        }

        // The camera smooths around the player's previous position and velocity; both are
        // mapped through the gate so the jump is not smoothed like ordinary movement.
        private static void TransferCameraSmoothing(PortalTransform transform, Quaternion turn)
        {
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null)
            {
                return;
            }

            // The remembered player position is carried through the full gate transform; the
            // velocity is only turned.
            if (CameraPlayerPosRef != null)
            {
                CameraPlayerPosRef(gameCamera) = ValheimPortalMath.TransformPoint(transform, CameraPlayerPosRef(gameCamera));
            }
            if (CameraPlayerVelRef != null)
            {
                CameraPlayerVelRef(gameCamera) = turn * CameraPlayerVelRef(gameCamera);
            }
        }

        // Maps the eye and the camera through every live gate between them and the player's
        // body, so the camera renders from the space the player stands in, then detects camera
        // crossings and drives the crossing transition.
        internal void ApplyCameraHandoff(GameCamera gameCamera)
        {
            // Reset first, so any early return leaves no handoff and no eye-lead flag from the
            // previous frame.
            CameraHandoff = default;
            _eyeLeadsBody = false;
            if (!_featuresEnabled || !SolvaliaPlugin.IsEnabled)
            {
                return;
            }

            Transform rig = gameCamera.transform;
            Player player = Player.m_localPlayer;
            // Mapping happens only for the local player outside free flight, with traversal on and
            // an eye present. In every other case the camera stays where the game placed it.
            if (player != null && !GameCamera.InFreeFly() && _configuration.EnablePlayerTraversal && player.m_eye != null)
            {
                // Body centre, eye and camera in order; each later point is mapped through every
                // gate crossed between it and the previous one, at most three gates in all.
                Vector3[] points = new[] { GetTravellerCenter(player), player.m_eye.position, rig.position };
                Quaternion rotation = rig.rotation;
                Matrix4x4 map = Matrix4x4.identity;
                Quaternion turn = Quaternion.identity;
                int crossings = 0;
                for (int target = 0; target < 2; target++)
                {
                    Vector3 from = points[target];
                    Solvalia.Core.Portal through = null;
                    // The gate just exited is excluded, because the segment now starts on its
                    // pair's plane. A sealed side stops the view from passing through.
                    while (crossings < 3 && TryFindLiveCrossing(from, points[target + 1], through, out PortalCrossing hit) &&
                           hit.Portal.IsSideOpen(hit.SourceSide))
                    {
                        PortalTransform step = hit.Portal.GetTransformToPair();
                        Matrix4x4 hop = ValheimPortalMath.ToMatrix(step);
                        Quaternion stepTurn = ValheimPortalMath.ToUnity(step.Rotation);
                        // Points past the crossing move into the destination frame before the next
                        // search.
                        for (int remaining = target + 1; remaining < points.Length; remaining++)
                        {
                            points[remaining] = hop.MultiplyPoint3x4(points[remaining]);
                        }
                        // The handoff accumulates every gate transform crossed, with the latest
                        // applied last, and keeps the total turn alongside it.
                        map = hop * map;
                        turn = stepTurn * turn;
                        rotation = stepTurn * rotation;
                        // The next search starts from the mapped hit point on the exit side.
                        from = hop.MultiplyPoint3x4(ValheimPortalMath.ToUnity(hit.Hit.Point));
                        through = hit.Portal.Pair;
                        crossings++;
                        // A gate between body and eye means the head leads the body through it.
                        if (target == 0)
                        {
                            _eyeLeadsBody = true;
                        }
                        // The camera boom is collided only from the eye's exit point.
                        if (target == 1)
                        {
                            points[2] = CollideBoom(gameCamera, from, points[2]);
                        }
                    }
                }

                // The rig is moved and a handoff published only when at least one gate was
                // crossed. Otherwise the camera keeps the pose the game computed.
                if (crossings > 0)
                {
                    rig.SetPositionAndRotation(points[2], rotation);
                    CameraHandoff = new PortalHandoff(map, turn);
                }
            }

            Vector3 position = rig.position;
            Camera camera = rig.GetComponent<Camera>();
            // Crossing detection compares this frame's camera position with the last one, after
            // any handoff mapping above.
            if (_lastCameraPosition is Vector3 previous)
            {
                Solvalia.Core.Portal crossed = FindCameraCrossing(previous, position);
                // Waits for a player crossing to be matched. A camera move over 2.5 m in one frame
                // is taken as that crossing; after 2 s without such a move, the wait is given up.
                if (crossed == null && _unmatchedPlayerCrossing != null)
                {
                    float jump = (position - previous).magnitude;
                    _unmatchedLargestJump = Mathf.Max(_unmatchedLargestJump, jump);
                    if (jump > CameraJumpDistance)
                    {
                        crossed = _unmatchedPlayerCrossing;
                        _logger?.LogInfo(string.Format(
                            "Cyronor transition: camera crossing of gate {0} taken from a {1:0.0} m camera jump ",
                            crossed.Id,
                            jump) + string.Format(
                            "({0}; camera {1:0.00} m from the eye).",
                            DescribeCameraCrossing(crossed, previous, position),
                            _unmatchedEyeDistance));
                    }
                    else if (Time.unscaledTime - _unmatchedPlayerCrossingAt > UnmatchedCrossingSeconds)
                    {
                        _logger?.LogInfo(string.Format(
                            "Cyronor transition: the camera did not follow the player through gate {0} within {1:0} s ",
                            _unmatchedPlayerCrossing.Id,
                            UnmatchedCrossingSeconds) + string.Format(
                            "(largest camera move {0:0.00} m, camera {1:0.00} m from the eye); no crossing transition.",
                            _unmatchedLargestJump,
                            _unmatchedEyeDistance));
                        _unmatchedPlayerCrossing = null;
                    }
                }

                bool playerCrossed = false;
                if (crossed != null)
                {
                    // A camera crossing without a matching player crossing is not a crossing
                    // event; only the player's own crossing drives the transition.
                    playerCrossed = _unmatchedPlayerCrossing != null || _eyeLeadsBody;
                    // The transition is told about every camera crossing, along with whether the
                    // player's crossing backs it.
                    _transition.OnCameraCrossed(crossed, playerCrossed, true);
                    if (playerCrossed)
                    {
                        _unmatchedPlayerCrossing = null;
                        _lastCameraCrossingAt = Time.unscaledTime;
                        _cameraOnlyCrossing = null;
                    }
                    else
                    {
                        // Remembered so that a player crossing of the same gate within 2 s can be
                        // matched in ProcessLocalPlayerFixedStep.
                        _cameraOnlyCrossing = crossed;
                        _cameraOnlyCrossingAt = Time.unscaledTime;
                        _logger?.LogInfo($"Cyronor transition: camera passed gate {crossed.Id} without the player; no crossing transition.");
                    }
                }

                // 900 is 30 m squared, so any camera jump longer than 30 m in one frame also
                // switches the environment at once.
                if (crossed != null || (position - previous).sqrMagnitude > 900f)
                {
                    // A crossing or a large jump switches the environment at once instead of
                    // fading, and exposure catches up with it.
                    EnvMan.instance?.ForceInstantEnvironmentSwitch();
                    PortalExposureCatchUp.Begin();
                }

                // The threshold effect plays only for crossings the player made.
                if (playerCrossed)
                {
                    CyronorThreshold.Cross(previous, position, camera);
                }
            }
            // Remembered after any mapping, so the next frame measures from where the camera
            // actually rendered.
            _lastCameraPosition = position;

            Player localPlayer = Player.m_localPlayer;
            // Ticked on every call, including when nothing crossed. The player's centre and
            // velocity are passed only outside free flight.
            _transition.Tick(
                camera,
                gameCamera.m_skyCamera,
                GameCamera.InFreeFly(),
                _livePortals,
                _unmatchedPlayerCrossing != null,
                localPlayer != null && !GameCamera.InFreeFly()
                    ? (GetTravellerCenter(localPlayer), localPlayer.GetVelocity())
                    : ((Vector3, Vector3)?)null);
        }

        // A live gate whose pair carries the camera's new position back near its old one,
        // with the segment passing through the gate's opening.
        private Solvalia.Core.Portal FindCameraCrossing(Vector3 from, Vector3 to)
        {
            // A move under 1 mm, compared here as a squared length, cannot cross a gate.
            float moved = (to - from).sqrMagnitude;
            if (moved < 0.000001f)
            {
                return null;
            }

            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                Solvalia.Core.Portal pair = portal.Pair;
                if (pair == null || !portal.IsTraversable)
                {
                    continue;
                }

                // 100 is 10 m squared, so the new position must be within 10 m of the gate's pair.
                if ((ValheimPortalMath.ToUnity(pair.Pose.Position) - to).sqrMagnitude > 100f)
                {
                    continue;
                }

                // The new position is carried back through the pair's own transform. It must then
                // land within 6 m of the old position and closer than the raw move; a real
                // crossing makes the long jump short again.
                Vector3 carried = ValheimPortalMath.ToMatrix(pair.GetTransformToPair()).MultiplyPoint3x4(to);
                float carriedDistance = (carried - from).sqrMagnitude;
                if (carriedDistance > 36f || carriedDistance >= moved)
                {
                    continue;
                }

                Solvalia.Mathematics.Vector3 before = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(from));
                Solvalia.Mathematics.Vector3 after = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(carried));
                // The old point and the carried point must lie on opposite sides of this gate's
                // plane.
                if (before.Z * after.Z >= 0f)
                {
                    continue;
                }

                // Finds where the segment meets the plane by linear interpolation. For example, a
                // local Z of 0.2 before and -0.6 after gives a fraction of 0.25.
                float fraction = before.Z / (before.Z - after.Z);
                var hit = new Solvalia.Mathematics.Vector3(
                    before.X + (after.X - before.X) * fraction,
                    before.Y + (after.Y - before.Y) * fraction,
                    0f);
                // Allows a 0.5 m margin on the opening, so a crossing near the rim still counts.
                if (portal.Aperture.ContainsLocalPoint(hit, 0.5f))
                {
                    return portal;
                }
            }

            return null;
        }

        /// <summary>
        /// Callback for the performance tick; it describes the current streaming and transition
        /// load.
        /// </summary>
        private string DescribePerformanceState()
        {
            return string.Format("{0} live gate(s), {1} remote object zone(s), ", _livePortals.Count, _remoteObjectZones.Count) +
                   string.Format("{0} retained zone(s), {1} view texture(s), ", PortalStreamingStats.RetainedZones, SolvaliaPlugin.Renderer?.OutstandingTextures ?? 0) +
                   string.Format("transition {0}", _transition.Current);
        }

        /// <summary>
        /// Builds log text only, from the same measurements that FindCameraCrossing tests.
        /// </summary>
        private static string DescribeCameraCrossing(Solvalia.Core.Portal portal, Vector3 from, Vector3 to)
        {
            Solvalia.Core.Portal pair = portal.Pair;
            if (pair == null)
            {
                return "gate unlinked";
            }

            Vector3 carried = ValheimPortalMath.ToMatrix(pair.GetTransformToPair()).MultiplyPoint3x4(to);
            Solvalia.Mathematics.Vector3 before = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(from));
            Solvalia.Mathematics.Vector3 after = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(carried));
            return string.Format("exit {0:0.0} m away, carried back {1:0.00} m, ", (ValheimPortalMath.ToUnity(pair.Pose.Position) - to).magnitude, (carried - from).magnitude) +
                   string.Format("plane side {0:0.00} -> {1:0.00}", before.Z, after.Z);
        }

        // Pulls the camera in along the boom when geometry stands between its start and end.
        private static Vector3 CollideBoom(GameCamera gameCamera, Vector3 start, Vector3 end)
        {
            Vector3 boom = end - start;
            float length = boom.magnitude;
            if (length < 0.01f)
            {
                return end;
            }

            Vector3 direction = boom / length;
            // The sphere radius follows the camera's own ray width, limited to between 0.05 m and
            // 0.15 m.
            float radius = Mathf.Clamp(gameCamera.m_raycastWidth, 0.05f, 0.15f);
            if (UnityEngine.Physics.SphereCast(start, radius, direction, out RaycastHit hit, length, gameCamera.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            {
                // The camera stops short of the hit by the near clip distance, and never behind
                // the start point.
                return start + direction * Mathf.Max(0f, hit.distance - gameCamera.m_nearClipPlaneMin);
            }

            return end;
        }

        /// <summary>
        /// Half depth of the box DiscoverTravellers checks in front of and behind each gate.
        /// </summary>
        private const float ObjectScanDepth = 4f;
        /// <summary>
        /// A traveller that stays more than 16 m from every live gate for 4 s is no longer watched.
        /// </summary>
        private const float TravellerIdleDistance = 16f;
        private const float TravellerIdleSeconds = 4f;
        /// <summary>
        /// Minimum number of seconds between requests for the same missing endpoint ZDO.
        /// </summary>
        private const float EndpointRequestSeconds = 10f;
        /// <summary>
        /// How long a player crossing waits to be matched with a camera crossing, and a camera
        /// crossing with a player crossing.
        /// </summary>
        private const float UnmatchedCrossingSeconds = 2f;
        /// <summary>
        /// A camera move longer than this in one frame is taken as the crossing that an unmatched
        /// player crossing is waiting for.
        /// </summary>
        private const float CameraJumpDistance = 2.5f;
        /// <summary>
        /// A camera crossing within this time before a player crossing means the camera already
        /// led, so no unmatched crossing is recorded.
        /// </summary>
        private const float CameraLeadSeconds = 0.75f;
        /// <summary>
        /// Overlap buffers. The non-allocating queries drop any hits beyond their size.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[256];
        private readonly RaycastHit[] _projectileHits = new RaycastHit[32];
        private float _nextScan;
        private BepInEx.Logging.ManualLogSource _logger;
        private readonly PortalConfiguration _configuration = new PortalConfiguration();
        private CyronorPairing _pairing;
        private PortalInterestManager _interest;
        /// <summary>
        /// Owner keys held in the interest manager since the last pass. All of them are released
        /// before each new round of acquisition.
        /// </summary>
        private readonly HashSet<string> _interestOwners = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// For each destination id, the unscaled time at which all its render-radius zones were
        /// first seen loaded, in an unbroken run.
        /// </summary>
        private readonly Dictionary<string, double> _destinationLoadedSince = new Dictionary<string, double>(StringComparer.Ordinal);
        private MethodInfo _pokeLocalZoneMethod;
        private MethodInfo _isZoneLoadedMethod;
        private bool _interestApiFailureLogged;
        /// <summary>
        /// Keys already logged, so each failure or first render appears once per session.
        /// </summary>
        private readonly HashSet<string> _renderFailureSources = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _renderActiveSources = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _worldFeatureFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Player tracking between fixed steps. _previousPlayerRoot is also where HoldBack puts the
        /// player.
        /// </summary>
        private bool _playerStateInitialized;
        private Vector3 _previousPlayerCenter;
        private Vector3 _previousPlayerRoot;
        /// <summary>
        /// A struct, passed by ref to RefreshGuard so that its updates stick.
        /// </summary>
        private PortalTraversalGuard _playerGuard;
        /// <summary>
        /// Loaded zones near exits whose objects remote scanning may read. The list is rebuilt on
        /// each interest pass, while _remoteObjectZoneUntil keeps each zone for a grace period.
        /// </summary>
        private readonly List<Vector2s> _remoteObjectZones = new List<Vector2s>();
        private readonly Dictionary<Vector2s, double> _remoteObjectZoneUntil = new Dictionary<Vector2s, double>();
        private readonly List<Vector2s> _expiredZones = new List<Vector2s>();
        /// <summary>
        /// Appends rather than replaces; callers clear their own list.
        /// </summary>
        internal void CopyRemoteObjectZones(List<Vector2s> output) => output.AddRange(_remoteObjectZones);
        private readonly List<Vector3> _remoteObjectCenters = new List<Vector3>();
        internal void CopyRemoteObjectCenters(List<Vector3> output) => output.AddRange(_remoteObjectCenters);
        internal bool HasForcedExits => _forcedExits.Count > 0;
        /// <summary>
        /// Number of seconds a loaded exit zone stays in the object zone list after it was last
        /// wanted.
        /// </summary>
        private const double RemoteObjectZoneGraceSeconds = 3.0;
        private bool _remoteObjectScanLogged;
        private bool _remoteObjectsFoundLogged;
        internal void LogRemoteObjectScan(int zones, int objects)
        {
            // Logged once per session, plus once more when the first objects are found after
            // an empty first scan.
            if (_remoteObjectScanLogged && (objects == 0 || _remoteObjectsFoundLogged))
            {
                return;
            }

            _remoteObjectScanLogged = true;
            if (objects > 0)
            {
                _remoteObjectsFoundLogged = true;
            }
            _logger?.LogInfo($"Portal remote scene: {objects} locally known object(s) in {zones} exit zone(s).");
        }

        internal void LogRemoteSceneFailure(string reason) =>
            _logger?.LogWarning("Portal remote object streaming disabled: " + reason);

        internal void LogRemoteInstanceStatus(int known, int instantiated, int nearby, int nearbyInstantiated) =>
            _logger?.LogInfo($"Portal remote objects: {instantiated}/{known} instantiated in exit zones; {nearbyInstantiated}/{nearby} within 64 m of an exit.");

        /// <summary>
        /// Logs one error per source id, whatever exceptions come later.
        /// </summary>
        internal void LogRenderFailure(string sourceId, Exception exception)
        {
            if (_renderFailureSources.Add(sourceId))
            {
                _logger?.LogError($"Portal view render failed for {sourceId}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal void LogRenderActive(string sourceId, string destinationId, int width, int height)
        {
            if (_renderActiveSources.Add(sourceId))
            {
                _logger?.LogInfo($"Portal render active: {sourceId} -> {destinationId}, first target {width}x{height}.");
            }
        }

        /// <summary>
        /// Shares the failure set, keyed here by the reason text.
        /// </summary>
        internal void LogRenderUnavailable(string reason)
        {
            if (_renderFailureSources.Add(reason))
            {
                _logger?.LogWarning($"Portal rendering: {reason}.");
            }
        }

        internal void LogWorldFeatureFailure(string feature, Exception exception)
        {
            if (_worldFeatureFailures.Add(feature))
            {
                // Reports the innermost exception, which for reflection calls names the actual
                // failure.
                exception = exception.GetBaseException();
                _logger?.LogWarning($"Portal {feature} disabled: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal void LogDebug(string message)
        {
            _logger?.LogDebug(message);
        }
        /// <summary>
        /// Works in four passes. It syncs loaded gates into Core, drops gates that have left the
        /// world, resolves and links each gate's target, then rebuilds the live and classic lists
        /// and requests interest.
        /// </summary>
        public void Scan()
        {
            // Both the local flag and the plugin flag must be on.
            if (!_featuresEnabled || !SolvaliaPlugin.IsEnabled)
            {
                return;
            }

            // Ids of the gates found in this pass. Anything else in _worldPortals is removed
            // afterwards.
            var liveWorldObjectIds = new HashSet<string>(StringComparer.Ordinal);
            float inset = PortalManagerConfig.OpeningInset.Value;
            // Modes are rebuilt from scratch, so a mode removed from a ZDO stops applying after
            // one scan.
            _liveModes.Clear();
            HasForcedLiveViews = false;
            foreach (Cyronor worldPortal in Cyronor.Instances)
            {
                if (worldPortal == null)
                {
                    continue;
                }

                ZDO zdo = worldPortal.Zdo;
                if (zdo == null)
                {
                    continue;
                }

                // The ZDOID string is the key used in every dictionary and in Core.
                string id = zdo.m_uid.ToString();
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                liveWorldObjectIds.Add(id);
                _worldPortals[id] = worldPortal;
                // A target that is now loaded stops being a virtual endpoint; from here on the
                // loaded gate's data replaces it.
                _virtualPortalIds.Remove(id);
                string tag = worldPortal.Tag;
                RecordLiveMode(id, zdo);
                ValheimPortalShape liveShape = GetLiveShape(id, worldPortal);
                // The opening is the measured frame shrunk by the configured inset, so crossings
                // start inside the frame's lip.
                float[] lipRadii = ValheimPortalGeometry.Expand(liveShape.Radii, -inset);
                // The pose sits at the opening centre in world space, with unit scale.
                var pose = new PortalPose(
                    ValheimPortalMath.ToCore(worldPortal.transform.TransformPoint(liveShape.LocalCenter)),
                    ValheimPortalMath.ToCore(worldPortal.transform.rotation),
                    Solvalia.Mathematics.Vector3.One);
                var aperture = new PortalAperture(lipRadii);
                if (!_corePortals.TryGetValue(id, out Solvalia.Core.Portal portal))
                {
                    portal = new Solvalia.Core.Portal(id, pose, aperture, tag);
                    _corePortals.Add(id, portal);
                    if (!Core.Register(portal))
                    {
                        _logger?.LogWarning("Could not register portal " + id + ".");
                    }
                }
                else
                {
                    // Ignores position changes below 0.1 mm and rotation changes below 0.0001 in
                    // every quaternion component.
                    if (HasPoseChanged(portal.Pose, pose))
                    {
                        portal.SetPose(pose);
                    }

                    // The aperture is rebuilt when its shape kind differs, or when either side
                    // differs by more than 1 cm.
                    if (portal.Aperture.Shape != PortalApertureShape.RadialProfile ||
                        Math.Abs(portal.Aperture.Width - aperture.Width) > 0.01f ||
                        Math.Abs(portal.Aperture.Height - aperture.Height) > 0.01f)
                    {
                        portal.SetAperture(aperture);
                    }
                    if (!string.Equals(portal.Tag, tag, StringComparison.Ordinal))
                    {
                        portal.SetTag(tag);
                    }
                }

                // Direction, sealed side and blocked faces are read again from the ZDO on every
                // scan, whether or not the pose changed.
                portal.SetDirection(CyronorDirection.Get(zdo));
                portal.SetSealedSide(SolvaliaSeal.Get(zdo));
                portal.SetBlockedFaces(CyronorWallCheck.Update(worldPortal, zdo, liveShape.LocalCenter, lipRadii));

                // Creates the view the first time the gate is seen; after that it reshapes the
                // view to the current opening.
                EnsurePortalView(id, worldPortal, liveShape.LocalCenter, lipRadii);
            }

            // Gates that are no longer part of the live world become unknown again.
            var removedIds = new List<string>();
            // The removals are collected first, because the dictionary cannot change while it is
            // being enumerated.
            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                if (!liveWorldObjectIds.Contains(item.Key))
                {
                    removedIds.Add(item.Key);
                }
            }

            foreach (string id in removedIds)
            {
                if (_views.TryGetValue(id, out CyronorView view))
                {
                    if (view != null)
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                    _views.Remove(id);
                }
                // Everything keyed by the id is dropped, including its Core registration.
                _worldPortals.Remove(id);
                _corePortals.Remove(id);
                _shapes.Remove(id);
                Core.Unregister(id);
            }

            // Link targets outside the loaded world are registered from their ZDOs as remote
            // endpoints; a vanilla endpoint is remembered so its gate behaves classically.
            var liveRemoteEndpoints = new HashSet<string>(StringComparer.Ordinal);
            // Rebuilt on each pass from the link targets found below.
            _vanillaEndpoints.Clear();
            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                ZDO zdo = item.Value.Zdo;
                if (zdo == null || !_corePortals.TryGetValue(item.Key, out Solvalia.Core.Portal local))
                {
                    continue;
                }

                // The target id stays empty when the gate has no link.
                ZDOID linked = CyronorLink.Get(zdo);
                string targetId = linked == ZDOID.None ? string.Empty : linked.ToString();
                // Loaded targets already have a Core portal, so only targets outside the loaded
                // world are looked up as ZDOs.
                if (linked != ZDOID.None && !_worldPortals.ContainsKey(targetId) && ZDOMan.instance != null)
                {
                    ZDO remote = ZDOMan.instance.GetZDO(linked);
                    if (remote == null)
                    {
                        // Remote endpoints do not arrive as objects, so their data is requested,
                        // at most once per interval.
                        if (!_requestedEndpoints.TryGetValue(linked, out float asked) || Time.unscaledTime - asked >= EndpointRequestSeconds)
                        {
                            // Once more than 256 ids are pending, the table is emptied.
                            if (_requestedEndpoints.Count > 256)
                            {
                                // Unanswered ids must not accumulate without bound on a long
                                // session; a rerequest after a clear is harmless.
                                _requestedEndpoints.Clear();
                            }
                            _requestedEndpoints[linked] = Time.unscaledTime;
                            ZDOMan.instance.RequestZDO(linked);
                        }
                    }
                    // Only Cyronor gates and vanilla portals become endpoints; any other prefab is
                    // ignored.
                    if (remote != null && (CyronorKeys.IsCyronorPrefab(remote.GetPrefab()) || CyronorLink.IsVanilla(remote)))
                    {
                        if (CyronorLink.IsVanilla(remote))
                        {
                            _vanillaEndpoints.Add(targetId);
                        }
                        RecordLiveMode(targetId, remote);
                        // Remote shapes come from the prefab, because no frame is loaded to
                        // measure.
                        ValheimPortalShape remoteShape = ValheimPortalGeometry.ForPrefab(remote.GetPrefab());
                        Quaternion remoteRotation = remote.GetRotation();
                        var remotePose = new PortalPose(
                            ValheimPortalMath.ToCore(remote.GetPosition() + remoteRotation * remoteShape.LocalCenter),
                            ValheimPortalMath.ToCore(remoteRotation),
                            Solvalia.Mathematics.Vector3.One);
                        string remoteTag = CyronorLink.GetTag(remote);
                        var remoteAperture = new PortalAperture(ValheimPortalGeometry.Expand(remoteShape.Radii, -inset));
                        // A new virtual portal is recorded only when Core accepts it. An existing
                        // entry is updated only when it is virtual.
                        if (!_corePortals.TryGetValue(targetId, out Solvalia.Core.Portal virtualPortal))
                        {
                            virtualPortal = new Solvalia.Core.Portal(targetId, remotePose, remoteAperture, remoteTag);
                            if (Core.Register(virtualPortal))
                            {
                                _corePortals.Add(targetId, virtualPortal);
                                _virtualPortalIds.Add(targetId);
                            }
                        }
                        else if (_virtualPortalIds.Contains(targetId) && HasPoseChanged(virtualPortal.Pose, remotePose))
                        {
                            virtualPortal.SetPose(remotePose);
                        }

                        // For virtual endpoints only, direction, seal and blocked faces are read
                        // from the remote ZDO.
                        if (_virtualPortalIds.Contains(targetId))
                        {
                            virtualPortal.SetDirection(CyronorDirection.Get(remote));
                            virtualPortal.SetSealedSide(SolvaliaSeal.Get(remote));
                            virtualPortal.SetBlockedFaces(CyronorWallCheck.Get(remote));
                        }
                    }
                }

                // Marks the endpoint as still wanted, so the cleanup below keeps it.
                if (_virtualPortalIds.Contains(targetId))
                {
                    liveRemoteEndpoints.Add(targetId);
                }
                // A two-way link needs the target to point back; a feeder links one way.
                // Links to a vanilla endpoint are always classic.
                if (!string.IsNullOrEmpty(targetId) && _corePortals.TryGetValue(targetId, out Solvalia.Core.Portal remotePortal) &&
                    LinksBack(targetId, item.Key))
                {
                    // A target that links back forms a two-way pair. A vanilla target also forces
                    // the classic mode on this gate.
                    Core.TryLink(local, remotePortal);
                    if (_vanillaEndpoints.Contains(targetId))
                    {
                        _liveModes[item.Key] = CyronorLiveMode.Classic;
                    }
                }
                else if (!string.IsNullOrEmpty(targetId) && _corePortals.TryGetValue(targetId, out remotePortal) &&
                    Feeds(item.Value.Zdo, targetId))
                {
                    // A target marked as fed by this gate gets a one-way link, with the same
                    // classic rule for vanilla targets.
                    Core.TryLinkOneWay(local, remotePortal);
                    if (_vanillaEndpoints.Contains(targetId))
                    {
                        _liveModes[item.Key] = CyronorLiveMode.Classic;
                    }
                }
                else if (local.IsLinked)
                {
                    Core.Unlink(local);
                }
            }

            // Virtual endpoints that no loaded gate points to any more are dropped from every
            // table and from Core.
            var removedRemotes = new List<string>();
            foreach (string remoteId in _virtualPortalIds)
            {
                if (!liveRemoteEndpoints.Contains(remoteId))
                {
                    removedRemotes.Add(remoteId);
                }
            }

            foreach (string remoteId in removedRemotes)
            {
                _virtualPortalIds.Remove(remoteId);
                _corePortals.Remove(remoteId);
                Core.Unregister(remoteId);
            }

            // Rebuilt after linking, from loaded gates only, so the lists reflect this pass's
            // links.
            _livePortals.Clear();
            _classicPortals.Clear();
            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                // Only loaded gates are listed; remote endpoints are reached through their pair.
                if (_corePortals.TryGetValue(item.Key, out Solvalia.Core.Portal portal) &&
                    portal.IsTraversable)
                {
                    (IsLiveView(item.Key) ? _livePortals : _classicPortals).Add(portal);
                }
            }
            LivePortalsVersion++;

            UpdateRemoteInterest();
            // Counts every linked portal in Core, virtual ones included; the log line halves the
            // count to report pairs.
            int linkedSources = 0;
            foreach (Solvalia.Core.Portal portal in Core.Portals)
            {
                if (portal.IsLinked)
                {
                    linkedSources++;
                }
            }

            // The log line is written only when the gate count or the linked count changes.
            if (liveWorldObjectIds.Count != _lastPortalCount || linkedSources != _lastLinkedCount)
            {
                _lastPortalCount = liveWorldObjectIds.Count;
                _lastLinkedCount = linkedSources;
                _logger?.LogInfo($"Cyronor discovery: {liveWorldObjectIds.Count} live portal(s), {linkedSources / 2} linked pair(s), {_virtualPortalIds.Count} remote endpoint(s).");
            }
        }

        /// <summary>
        /// True when the source's ZDO marks it as feeding the target's ZDO. Both ZDOs are needed,
        /// and the target id must parse to a ZDOID.
        /// </summary>
        private static bool Feeds(ZDO sourceZdo, string targetId)
        {
            return sourceZdo != null && ZDOMan.instance != null && CyronorLink.TryParse(targetId, out ZDOID remoteId) &&
                   CyronorLink.IsFeeder(sourceZdo, ZDOMan.instance.GetZDO(remoteId));
        }
        /// <summary>
        /// Uses the loaded gate's ZDO when the target is loaded, otherwise the ZDO manager's copy.
        /// Without either, the link does not count as two-way.
        /// </summary>
        private bool LinksBack(string targetId, string sourceId)
        {
            ZDO remoteZdo = null;
            if (_worldPortals.TryGetValue(targetId, out Cyronor worldRemote))
            {
                remoteZdo = worldRemote.Zdo;
            }
            else if (ZDOMan.instance != null && CyronorLink.TryParse(targetId, out ZDOID remoteId))
            {
                remoteZdo = ZDOMan.instance.GetZDO(remoteId);
            }

            return remoteZdo != null && CyronorLink.TryParse(sourceId, out ZDOID localId) && CyronorLink.LinksBack(remoteZdo, localId);
        }

        /// <summary>
        /// Reuses the cached shape while the gate has moved less than 1 cm and turned less than
        /// 0.1°, but only if that shape was actually measured. An unmeasured shape is measured
        /// again on every scan.
        /// </summary>
        private ValheimPortalShape GetLiveShape(string id, Cyronor worldPortal)
        {
            Transform transform = worldPortal.transform;
            if (_shapes.TryGetValue(id, out (Vector3 Position, Quaternion Rotation, ValheimPortalShape Shape) cached) &&
                (cached.Position - transform.position).sqrMagnitude < 0.0001f &&
                Quaternion.Angle(cached.Rotation, transform.rotation) < 0.1f &&
                cached.Shape.Measured)
            {
                return cached.Shape;
            }

            ValheimPortalShape measured = ValheimPortalGeometry.Measure(worldPortal);
            _shapes[id] = (transform.position, transform.rotation, measured);
            if (measured.Measured)
            {
                // Logs once, the first time a measurement succeeds for this gate.
                if (cached.Shape?.Measured != true)
                {
                    var aperture = new PortalAperture(measured.Radii);
                    _logger?.LogInfo(string.Format(
                        "Cyronor {0} opening measured from its frame ({1}): {2:0.00} x {3:0.00} m (frame {4:0.00} x {5:0.00} m).",
                        id, measured.Source, aperture.Width, aperture.Height, measured.FrameSize.x, measured.FrameSize.y));
                }
            }
            return measured;
        }

        private void EnsurePortalView(string id, Cyronor worldPortal, Vector3 localCenter, float[] radii)
        {
            // A view destroyed elsewhere reads as null and is replaced.
            if (_views.TryGetValue(id, out CyronorView existing) && existing != null)
            {
                existing.SetShape(localCenter, radii);
                return;
            }

            var viewObject = new GameObject("CyronorView_" + id);
            // Parented to the gate without keeping its world position, so it follows the gate and
            // is destroyed with it.
            viewObject.transform.SetParent(worldPortal.transform, false);
            var view = viewObject.AddComponent<CyronorView>();
            view.Initialize(this, id, localCenter, radii);
            _views[id] = view;
        }

        /// <summary>
        /// Read on each use, so a changed setting applies at once.
        /// </summary>
        private float ReentryClearance => PortalManagerConfig.ReentryClearance.Value;

        internal static float ExitClearDistance => ExitClearRadius;
        /// <summary>
        /// Ready means all of these hold: features are on, the gate is traversable, the
        /// destination's zones have been loaded for the settle time, the exit gate is loaded, and
        /// no objects are pending at the exit. For example, zones loaded at 10.0 s make the exit
        /// ready from 10.25 s.
        /// </summary>
        internal bool IsDestinationReady(Solvalia.Core.Portal source)
        {
            if (!_featuresEnabled || !source.IsTraversable || _interest == null)
            {
                return false;
            }

            Solvalia.Core.Portal destination = source.Pair;
            if (!_destinationLoadedSince.TryGetValue(destination.Id, out double loadedSince))
            {
                return false;
            }

            // A short settle time after the zones load lets the exit's objects arrive.
            if (Time.unscaledTimeAsDouble - loadedSince < ReadySeconds ||
                !AreDestinationZonesLoaded(destination))
            {
                return false;
            }

            // The exit gate must be loaded; a virtual endpoint on its own is never ready.
            if (!_worldPortals.ContainsKey(destination.Id))
            {
                return false;
            }
            // A missing count is treated as none pending.
            return !_pendingNearExit.TryGetValue(destination.Id, out int pending) || pending == 0;
        }

        /// <summary>
        /// Searches with no gate excluded.
        /// </summary>
        private bool TryFindLiveCrossing(Vector3 start, Vector3 end, out PortalCrossing crossing)
        {
            return TryFindLiveCrossing(start, end, null, out crossing);
        }

        private bool TryFindLiveCrossing(Vector3 start, Vector3 end, Solvalia.Core.Portal excluded, out PortalCrossing crossing) =>
            FindCrossing(_livePortals, start, end, excluded, out crossing);

        // The earliest crossing of the segment among the given gates, one gate excluded.
        private static bool FindCrossing(
            List<Solvalia.Core.Portal> portals,
            Vector3 start,
            Vector3 end,
            Solvalia.Core.Portal excluded,
            out PortalCrossing crossing)
        {
            crossing = default;
            bool found = false;
            var from = ValheimPortalMath.ToCore(start);
            var to = ValheimPortalMath.ToCore(end);
            foreach (Solvalia.Core.Portal portal in portals)
            {
                if (ReferenceEquals(portal, excluded) ||
                    !PortalCrossingSolver.TryFindCrossing(portal, from, to, out PortalCrossing candidate))
                {
                    continue;
                }

                // A strictly smaller fraction wins, so on a tie the gate earlier in the list is
                // kept.
                if (!found || candidate.Fraction < crossing.Fraction)
                {
                    crossing = candidate;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Inactive guards are left alone. For an active guard, the guarded portal is looked up
        /// again and the TryGet result is ignored.
        /// </summary>
        private void RefreshGuard(ref PortalTraversalGuard guard, Vector3 point)
        {
            if (!guard.IsActive)
            {
                return;
            }

            Core.TryGet(guard.PortalId, out Solvalia.Core.Portal guardedPortal);
            guard.Refresh(guardedPortal, ValheimPortalMath.ToCore(point), ReentryClearance);
        }

        /// <summary>
        /// Attaches traveller components to dynamic bodies near live gates that lie within 64 m of
        /// the local player.
        /// </summary>
        private void DiscoverTravellers()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _livePortals.Count == 0)
            {
                return;
            }

            Vector3 playerPosition = player.transform.position;
            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                Vector3 center = ValheimPortalMath.ToUnity(portal.Pose.Position);
                if ((center - playerPosition).sqrMagnitude > 64f * 64f)
                {
                    continue;
                }

                // Half extents of the box: half the opening plus 1 m across, and 4 m deep on each
                // side. A 2 by 3 m opening gives (2, 2.5, 4).
                var box = new Vector3(
                    portal.Aperture.Width * 0.5f + 1f,
                    portal.Aperture.Height * 0.5f + 1f,
                    ObjectScanDepth);
                // Queries all layers, ignores triggers, and takes up to 256 colliders per gate.
                int count = UnityEngine.Physics.OverlapBoxNonAlloc(center, box, _overlap, ValheimPortalMath.ToUnity(portal.Pose.Rotation), ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Rigidbody body = _overlap[i].attachedRigidbody;
                    if (body == null)
                    {
                        continue;
                    }

                    GameObject candidate = body.gameObject;
                    // Skips bodies that already carry a traveller or fail the candidate rules.
                    if (candidate.GetComponent<CyronorTraveller>() != null || !IsTravellerCandidate(body))
                    {
                        continue;
                    }
                    // Creatures and objects each follow their own traversal setting.
                    if (candidate.GetComponent<Character>() != null
                        ? PortalManagerConfig.IsCreatureTraversalEnabled
                        : PortalManagerConfig.EnableObjectTraversal.Value)
                    {
                        // A body moving faster than 0.5 m/s (0.25 when squared) is backfilled, so
                        // its first step can already cross.
                        CyronorTraveller.Attach(candidate, body.velocity.sqrMagnitude > 0.25f);
                    }
                }
            }
        }

        // Only dynamic bodies can become travellers, with the exclusions listed one by one.
        private static bool IsTravellerCandidate(Rigidbody body)
        {
            GameObject candidate = body.gameObject;
            // Players, ships, gate parts and projectiles are excluded here; players and
            // projectiles are moved by their own methods.
            if (candidate.GetComponent<Player>() != null ||
                candidate.GetComponent<Ship>() != null ||
                candidate.GetComponentInParent<Cyronor>() != null ||
                candidate.GetComponent<Projectile>() != null)
            {
                return false;
            }

            // Jointed bodies, ragdolls and child bodies are held together by constraints the
            // traversal would break apart.
            return candidate.GetComponent<Joint>() == null &&
                   candidate.GetComponentInParent<Ragdoll>() == null &&
                   (candidate.transform.parent == null || candidate.transform.parent.GetComponentInParent<Rigidbody>() == null) &&
                   (!body.isKinematic || candidate.GetComponent<Character>() != null ||
                    candidate.GetComponent<ICyronorTravellerHandler>() != null ||
                    MjolnirPortalCompat.IsActor(candidate));
        }

        /// <summary>
        /// Called for each traveller on each physics step. Setting HasPrevious to false drops the
        /// remembered point, so a later step starts a fresh segment.
        /// </summary>
        internal void StepTraveller(CyronorTraveller traveller)
        {
            if (!_featuresEnabled)
            {
                traveller.HasPrevious = false;
                return;
            }

            // Projectiles are handled by ProjectilePreStep and ProjectilePostStep instead.
            if (traveller.Projectile != null)
            {
                traveller.HasPrevious = false;
                return;
            }

            // Creatures follow the creature setting and stop when dead; other bodies follow the
            // object setting.
            if (traveller.Character != null
                    ? !PortalManagerConfig.IsCreatureTraversalEnabled || traveller.Character.IsDead()
                    : !PortalManagerConfig.EnableObjectTraversal.Value)
            {
                traveller.HasPrevious = false;
                return;
            }

            // Bodies simulated on another client are not tracked, nor are inert kinematic bodies
            // that nothing moves.
            if (!traveller.IsLocallySimulated ||
                traveller.Body != null && traveller.Body.isKinematic &&
                    traveller.Handlers.Length == 0 && traveller.Character == null &&
                    !traveller.ScriptedMotion)
            {
                traveller.HasPrevious = false;
                return;
            }

            Vector3 position = traveller.ReferencePoint;
            if (traveller.Character != null)
            {
                // The creature cooldown is refreshed from the current position before any crossing
                // test.
                CyronorCreatureTraversal.RefreshCooldown(this, traveller, position);
            }
            if (!traveller.HasPrevious)
            {
                traveller.HasPrevious = true;
                // A backfilled traveller starts one step behind along its velocity, so its
                // first step can already cross.
                traveller.PreviousReference = traveller.Backfill
                    ? position - traveller.Velocity * Time.fixedDeltaTime
                    : position;
                // A traveller that is not backfilled only seeds its point on this step. A
                // backfilled one tests its synthetic segment at once.
                bool backfill = traveller.Backfill;
                traveller.Backfill = false;
                if (!backfill)
                {
                    return;
                }
            }

            // The guard, the creature cooldown and the creature rules can each stop the crossing.
            // A refused creature is logged but keeps moving in this world.
            if (TryFindLiveCrossing(traveller.PreviousReference, position, out PortalCrossing crossing))
            {
                if (traveller.Guard.ShouldDefer(crossing, ValheimPortalMath.ToCore(position), ReentryClearance))
                {
                    return;
                }
                if (traveller.Character != null && CyronorCreatureTraversal.IsCoolingDown(traveller, crossing.Portal))
                {
                    return;
                }
                string creatureRefusal = traveller.Character != null
                    ? CyronorCreatureTraversal.RejectReason(this, traveller.Character, crossing.Portal)
                    : null;
                if (creatureRefusal != null)
                {
                    CyronorCreatureTraversal.LogRejected(traveller, crossing.Portal, creatureRefusal);
                }
                else if (TryTraverseBody(traveller, crossing))
                {
                    // Measured from where the body now is, or the portal just crossed stays
                    // between the remembered and current points and is crossed straight back.
                    traveller.PreviousReference = traveller.ReferencePoint;
                    return;
                }
            }
            else
            {
                // No crossing, so the guard may release once the body is clear.
                RefreshGuard(ref traveller.Guard, position);
            }

            // Also reached after a refused or failed crossing, so the same segment is not tested
            // again.
            traveller.PreviousReference = position;
            // Only unregistered bodies without scripted motion expire; all others stay watched.
            if (!traveller.Registered && !traveller.ScriptedMotion)
            {
                ExpireIfIdle(traveller, position);
            }
        }

        /// <summary>
        /// Near any live gate, the far timer is reset to -1. Otherwise the timer starts, and after
        /// 4 s away the traveller component is destroyed; the body itself remains.
        /// </summary>
        private void ExpireIfIdle(CyronorTraveller traveller, Vector3 position)
        {
            // A traveller that stays away from every live gate for a while is no longer watched.
            bool near = false;
            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                if ((ValheimPortalMath.ToUnity(portal.Pose.Position) - position).sqrMagnitude <
                    TravellerIdleDistance * TravellerIdleDistance)
                {
                    near = true;
                    break;
                }
            }

            if (near)
            {
                traveller.FarSince = -1f;
            }
            else if (traveller.FarSince < 0f)
            {
                traveller.FarSince = Time.time;
            }
            else if (Time.time - traveller.FarSince > TravellerIdleSeconds)
            {
                UnityEngine.Object.Destroy(traveller);
            }
        }

        /// <summary>
        /// Returns false without moving the body in four cases: the side is sealed, the direction
        /// blocks objects, the exit is not ready, or the vanilla item rules forbid what the body
        /// carries.
        /// </summary>
        private bool TryTraverseBody(CyronorTraveller traveller, PortalCrossing crossing)
        {
            Solvalia.Core.Portal source = crossing.Portal;
            if (!source.IsSideOpen(crossing.SourceSide))
            {
                LogTravel(traveller.name + " reached a sealed side of Cyronor " + source.Id + "; it stays in this world.");
                return false;
            }

            // Creatures are not checked against the object direction here; StepTraveller applies
            // the creature rules before calling this method.
            if (traveller.Character == null && CyronorDirection.Blocks(source, CyronorTravellerKinds.Objects))
            {
                LogTravel(traveller.name + " reached one-way Cyronor " + source.Id + " from its closed side; it stays in this world.");
                return false;
            }

            if (!IsDestinationReady(source))
            {
                LogTravel(traveller.name + " reached Cyronor " + source.Id + " but the exit is " + DescribeReadiness(source) + ".");
                return false;
            }

            if (PortalManagerConfig.ApplyVanillaItemRules.Value && CarriesForbiddenItems(traveller.gameObject))
            {
                LogTravel(traveller.name + " reached Cyronor " + source.Id +
                    " but carries items Valheim does not let through portals.");
                return false;
            }
            PortalTransform transform = source.GetTransformToPair();
            Quaternion turn = ValheimPortalMath.ToUnity(transform.Rotation);
            int exitSide = PortalTraversal.ExitSide(crossing);
            // Built before the handlers run, so each handler sees the same description of the
            // move.
            var traversal = new CyronorTraversal(traveller.gameObject, source.Id, source.Pair.Id, ValheimPortalMath.ToMatrix(transform), turn, exitSide);
            // Any handler may veto the traversal; a handler that moves the body itself
            // suppresses the pose change here.
            bool applyPose = true;
            // The first veto ends the attempt before anything has moved.
            foreach (ICyronorTravellerHandler handler in traveller.Handlers)
            {
                if (!handler.CanTraverse(traversal))
                {
                    return false;
                }

                if (handler.HandlesOwnTransform)
                {
                    applyPose = false;
                }
            }

            if (applyPose)
            {
                Transform transformTarget = traveller.transform;
                Rigidbody body = traveller.Body;
                // The body's pose is used when there is a body, because it can differ from the
                // transform within a physics step.
                Vector3 priorPosition = body != null ? body.position : transformTarget.position;
                Quaternion priorRotation = body != null ? body.rotation : transformTarget.rotation;
                Vector3 pivotPosition = ValheimPortalMath.TransformPoint(transform, priorPosition);
                // The exit correction is measured at the traveller's reference point. Characters
                // stay upright and are placed above the ground.
                Vector3 newPosition = pivotPosition + ValheimPortalMath.ToUnity(
                    PortalTraversal.ExitCorrection(source.Pair, ValheimPortalMath.ToCore(ValheimPortalMath.TransformPoint(transform, traveller.ReferencePoint)), exitSide, _configuration.PortalPlaneEpsilon));
                // Non-characters keep their full turned rotation. Characters are reduced to yaw
                // and then placed above the ground.
                Quaternion newRotation = turn * priorRotation;
                if (traveller.Character != null)
                {
                    newRotation = ValheimPortalMath.YawOnly(newRotation);
                    newPosition = CyronorCreatureTraversal.AboveGround(newPosition);
                }
                // Measured after the ground placement, so the air altitude shift matches the real
                // vertical move.
                float verticalShift = newPosition.y - priorPosition.y;
                ApplyPose(transformTarget, body,
                    newPosition,
                    newRotation,
                    body == null ? Vector3.zero : turn * body.velocity,
                    body == null ? Vector3.zero : turn * body.angularVelocity);
                if (traveller.Character != null)
                {
                    TransferCharacterMotion(traveller.Character, turn);
                    // Mirrors the player's ground tilt fix.
                    if (MaxAirAltitudeRef != null)
                    {
                        MaxAirAltitudeRef(traveller.Character) += verticalShift;
                    }
                }
                // Scripted movers are given the same transform, so their own motion continues
                // through the gate.
                if (traveller.ScriptedMotion)
                {
                    MjolnirPortalCompat.OnTraversed(traveller.gameObject,
                        ValheimPortalMath.ToMatrix(transform), turn);
                }
            }

            // Armed at the reference point after the move, even when a handler moved the body
            // itself.
            traveller.Guard.Arm(source.Pair, ValheimPortalMath.ToCore(traveller.ReferencePoint));

            traveller.MarkTraversed(source.Id, source.Pair.Id);
            // Creature bookkeeping needs the pose applied here, so it is skipped when a handler
            // moved the body.
            if (traveller.Character != null && applyPose)
            {
                CyronorCreatureTraversal.OnTraversed(traveller, source, transform);
            }
            BumpTraversalCounter(traveller.NetworkView);
            RaiseTraversed(traveller.gameObject, source, transform, exitSide, traveller.Handlers);
            LogTravel(traveller.name + " crossed Cyronor " + source.Id + " -> " + source.Pair.Id + ".");
            return true;
        }

        /// <summary>
        /// Runs before the projectile's own step and predicts where that step will end, so a
        /// crossing can be handled ahead of the step.
        /// </summary>
        internal void ProjectilePreStep(Projectile projectile)
        {
            if (!_featuresEnabled || !PortalManagerConfig.EnableObjectTraversal.Value ||
                _livePortals.Count == 0 || ProjectileVelRef == null)
            {
                return;
            }

            Vector3 current = projectile.transform.position;
            // Projectiles more than 96 m from every live gate are ignored, and no traveller is
            // created for them.
            if (!IsNearLivePortal(current, 96f))
            {
                return;
            }

            CyronorTraveller traveller = CyronorTraveller.ForProjectile(projectile);
            // Projectiles simulated elsewhere, or that have already hit something, drop their
            // remembered point.
            if (!traveller.IsLocallySimulated || ProjectileDidHit(projectile))
            {
                traveller.HasPrevious = false;
                return;
            }

            // Every pre-step that gets this far starts the segment at the current position, so
            // ProjectilePostStep measures only this step's actual move.
            traveller.PreviousReference = current;
            traveller.HasPrevious = true;

            // The step vanilla is about to take, with gravity applied first.
            Vector3 velocity = ProjectileVelRef(projectile);
            // Worked example: velocity (0, 0, 30), gravity 10 and a step of 0.02 s give an
            // effective vertical speed of -0.2 and a predicted move of (0, -0.004, 0.6).
            float gravity = ProjectileGravityRef != null ? ProjectileGravityRef(projectile) : 0f;
            Vector3 effectiveVelocity = velocity + Vector3.down * (gravity * Time.fixedDeltaTime);
            Vector3 next = current + effectiveVelocity * Time.fixedDeltaTime;
            if (!TryFindLiveCrossing(current, next, out PortalCrossing crossing))
            {
                RefreshGuard(ref traveller.Guard, current);
                return;
            }

            // The guard is tested at the predicted end point, the position this step would reach.
            if (traveller.Guard.ShouldDefer(crossing, ValheimPortalMath.ToCore(next), ReentryClearance))
            {
                return;
            }

            // A player-only portal and a sealed side both leave the shot untouched, so vanilla
            // casts against the real surface exactly as it would without any portal present.
            if (CyronorDirection.Blocks(crossing.Portal, CyronorTravellerKinds.Projectiles) ||
                !crossing.Portal.IsSideOpen(crossing.SourceSide))
            {
                return;
            }

            Vector3 portalPoint = ValheimPortalMath.ToUnity(crossing.Hit.Point);
            // If something is hit between the projectile and the gate plane, the shot keeps flying
            // in this world.
            if (IsProjectileBlockedBeforePlane(
                projectile,
                current,
                portalPoint,
                out string blocker))
            {
                LogTravel("Projectile " + projectile.name + " hit " + blocker + " before Cyronor " + crossing.Portal.Id + ".");
                return;
            }

            // When the exit is not ready, the shot continues in this world and a throttled log
            // line is written.
            if (!IsDestinationReady(crossing.Portal))
            {
                LogTravel("Projectile " + projectile.name + " reached Cyronor " + crossing.Portal.Id + " but the exit is " + DescribeReadiness(crossing.Portal) + ".");
                return;
            }

            // Passes the original velocity. TraverseProjectile turns it and maps the hit point to
            // the exit.
            if (TraverseProjectile(projectile, traveller, crossing, portalPoint, velocity))
            {
                traveller.PreviousReference = projectile.transform.position;
            }
        }

        /// <summary>
        /// Catches crossings the prediction missed, using the actual move since the pre-step.
        /// Refusals here are not logged.
        /// </summary>
        internal void ProjectilePostStep(Projectile projectile)
        {
            if (!_featuresEnabled || ProjectileVelRef == null)
            {
                return;
            }

            CyronorTraveller traveller = projectile.GetComponent<CyronorTraveller>();
            if (traveller == null || !traveller.HasPrevious || !traveller.IsLocallySimulated ||
                ProjectileDidHit(projectile))
            {
                return;
            }

            Vector3 next = projectile.transform.position;
            // No crossing: the guard is refreshed and the segment start moves forward.
            if (!TryFindLiveCrossing(traveller.PreviousReference, next, out PortalCrossing crossing))
            {
                RefreshGuard(ref traveller.Guard, next);
                traveller.PreviousReference = next;
                return;
            }

            if (traveller.Guard.ShouldDefer(crossing, ValheimPortalMath.ToCore(next), ReentryClearance))
            {
                return;
            }

            // The projectile is carried only through an open, unblocked side into a ready exit;
            // otherwise it stays where it is.
            if (IsDestinationReady(crossing.Portal) &&
                !CyronorDirection.Blocks(crossing.Portal, CyronorTravellerKinds.Projectiles) &&
                crossing.Portal.IsSideOpen(crossing.SourceSide))
            {
                TraverseProjectile(projectile, traveller, crossing, next, ProjectileVelRef(projectile));
            }

            // Moved forward in either case, so the next step starts from where the projectile now
            // is.
            traveller.PreviousReference = projectile.transform.position;
        }

        /// <summary>
        /// Maps a projectile from the given point on the gate to the pair and turns its velocity
        /// field. As for bodies, handlers may veto the move or take over the transform.
        /// </summary>
        private bool TraverseProjectile(
            Projectile projectile,
            CyronorTraveller traveller,
            PortalCrossing crossing,
            Vector3 point,
            Vector3 velocity)
        {
            Solvalia.Core.Portal source = crossing.Portal;
            PortalTransform transform = source.GetTransformToPair();
            Quaternion turn = ValheimPortalMath.ToUnity(transform.Rotation);
            int exitSide = PortalTraversal.ExitSide(crossing);
            var traversal = new CyronorTraversal(
                projectile.gameObject,
                source.Id,
                source.Pair.Id,
                ValheimPortalMath.ToMatrix(transform),
                turn,
                exitSide);
            bool applyPose = true;
            foreach (ICyronorTravellerHandler handler in traveller.Handlers)
            {
                if (!handler.CanTraverse(traversal))
                {
                    return false;
                }

                if (handler.HandlesOwnTransform)
                {
                    applyPose = false;
                }
            }

            if (applyPose)
            {
                // The given point is carried through, not the projectile's current transform, and
                // is then pushed off the pair plane by the epsilon.
                Vector3 translated = ValheimPortalMath.TransformPoint(transform, point);
                Vector3 position = translated + ValheimPortalMath.ToUnity(
                    PortalTraversal.ExitCorrection(source.Pair, ValheimPortalMath.ToCore(translated), exitSide, _configuration.PortalPlaneEpsilon));
                Quaternion rotation = turn * projectile.transform.rotation;
                Rigidbody body = traveller.Body;
                ApplyPose(
                    projectile.transform,
                    body,
                    position,
                    rotation,
                    body == null ? Vector3.zero : turn * body.velocity,
                    body == null ? Vector3.zero : turn * body.angularVelocity);
                // The projectile's own velocity field is turned as well; the pre-step prediction
                // reads that field.
                ProjectileVelRef(projectile) = turn * velocity;
                // Resetting the start point to the exit keeps the projectile's stored start on the
                // same side as its new position.
                if (ProjectileStartRef != null && ProjectileHaveStartRef != null)
                {
                    ProjectileStartRef(projectile) = position;
                    ProjectileHaveStartRef(projectile) = true;
                }
            }
            // Armed at the new position, so the next step does not cross straight back.
            traveller.Guard.Arm(source.Pair, ValheimPortalMath.ToCore(projectile.transform.position));

            traveller.MarkTraversed(source.Id, source.Pair.Id);
            BumpTraversalCounter(traveller.NetworkView);
            RaiseTraversed(projectile.gameObject, source, transform, exitSide, traveller.Handlers);
            LogTravel("Projectile " + projectile.name + " crossed Cyronor " + source.Id + " -> " + source.Pair.Id + ".");
            return true;
        }

        /// <summary>
        /// Casts from the projectile towards the gate point, as a sphere of the projectile's ray
        /// radius when that is positive and otherwise as a thin ray. Hits on the projectile, its
        /// owner, or inside a linked live opening are ignored. Any other hit blocks, so the
        /// unsorted order of the hits does not matter.
        /// </summary>
        private bool IsProjectileBlockedBeforePlane(Projectile projectile, Vector3 from, Vector3 to, out string blocker)
        {
            blocker = string.Empty;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A point already on the plane leaves nothing to test.
            if (distance < 0.0001f)
            {
                return false;
            }

            Vector3 direction = delta / distance;
            int mask = ProjectileRayMask();
            float rayRadius = ProjectileRayRadiusRef != null ? ProjectileRayRadiusRef(projectile) : 0f;
            int hitCount = rayRadius > 0f ? UnityEngine.Physics.SphereCastNonAlloc(from, rayRadius, direction, _projectileHits, distance, mask, QueryTriggerInteraction.Ignore) : UnityEngine.Physics.RaycastNonAlloc(from, direction, _projectileHits, distance, mask, QueryTriggerInteraction.Ignore);
            Character owner = ProjectileOwnerRef != null ? ProjectileOwnerRef(projectile) : null;
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = _projectileHits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                Transform hitTransform = collider.transform;
                if (hitTransform.IsChildOf(projectile.transform) ||
                    (owner != null && hitTransform.IsChildOf(owner.transform)) ||
                    IsInsideLinkedOpening(collider, _projectileHits[i].point))
                {
                    continue;
                }

                blocker = collider.name;
                return true;
            }

            return false;
        }

        private static int ProjectileRayMask()
        {
            try
            {
                // Uses the projectile class's own solid-layer mask when it can be read and is not
                // zero.
                if (ProjectileRayMaskField?.GetValue(null) is int mask && mask != 0)
                {
                    return mask;
                }
            }
            catch
            {
                // Use the conservative Valheim layer set below if the internal field changes.
            }

            // Built once and then cached in a static field.
            if (_fallbackProjectileMask == -1)
            {
                _fallbackProjectileMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            }
            return _fallbackProjectileMask;
        }
        /// <summary>
        /// True when the hit lies in the opening of a traversable live gate: within 0.6 m of its
        /// plane and inside the opening radius at that angle minus 0.05 m. For example, with a
        /// radius of 1.2 m at that angle the limit is 1.15 m, so a point 1.1 m out is inside.
        /// </summary>
        internal bool IsInsideLinkedOpening(Collider collider, Vector3 point)
        {
            if (!_featuresEnabled || collider == null)
            {
                return false;
            }

            Cyronor worldPortal = collider.GetComponentInParent<Cyronor>();
            if (worldPortal == null || !Core.TryGet(worldPortal.Id, out Solvalia.Core.Portal portal) ||
                !portal.IsTraversable || !IsLiveView(portal.Id))
            {
                return false;
            }

            Solvalia.Mathematics.Vector3 local = portal.Pose.ToLocalPoint(ValheimPortalMath.ToCore(point));
            if (Math.Abs(local.Z) > OpeningHitDepth)
            {
                return false;
            }

            float allowedRadius = portal.Aperture.RadiusAtAngle((float)Math.Atan2(local.Y, local.X));
            return local.X * local.X + local.Y * local.Y <
                   (allowedRadius - OpeningRimMargin) * (allowedRadius - OpeningRimMargin);
        }
        /// <summary>
        /// Writes at most one travel log line per second; messages in between are dropped.
        /// </summary>
        private void LogTravel(string message)
        {
            if (Time.unscaledTime < _nextTravelLogAt)
            {
                return;
            }

            _nextTravelLogAt = Time.unscaledTime + 1f;
            _logger?.LogInfo(message);
        }

        /// <summary>
        /// Fields that cannot be read answer false and zero velocity.
        /// </summary>
        private static bool ProjectileDidHit(Projectile projectile) => ProjectileDidHitRef != null && ProjectileDidHitRef(projectile);
        internal static Vector3 ProjectileVelocity(Projectile projectile) => ProjectileVelRef == null ? Vector3.zero : ProjectileVelRef(projectile);

        /// <summary>
        /// Compares squared distances to gate centres, so a 96 m limit is tested against 9216.
        /// </summary>
        private bool IsNearLivePortal(Vector3 position, float distance)
        {
            foreach (Solvalia.Core.Portal portal in _livePortals)
            {
                if ((ValheimPortalMath.ToUnity(portal.Pose.Position) - position).sqrMagnitude < distance * distance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves both the transform and the body. Kinematic bodies also get MovePosition and
        /// MoveRotation so the physics target matches; dynamic bodies get the turned velocities
        /// instead.
        /// </summary>
        private static void ApplyPose(Transform target, Rigidbody body, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            // Interpolation is suspended so the jump through the gate is not smoothed.
            if (body != null)
            {
                CyronorInterpolation.Suspend(body);
            }
            target.SetPositionAndRotation(position, rotation);
            if (body == null)
            {
                return;
            }

            body.position = position;
            body.rotation = rotation;
            if (body.isKinematic)
            {
                body.MovePosition(position);
                body.MoveRotation(rotation);
            }
            else
            {
                body.velocity = velocity;
                body.angularVelocity = angularVelocity;
            }
        }

        /// <summary>
        /// Only the owner of the network object writes the counter.
        /// </summary>
        private static void BumpTraversalCounter(ZNetView networkView)
        {
            if (networkView == null || !networkView.IsValid() || !networkView.IsOwner())
            {
                return;
            }

            ZDO zdo = networkView.GetZDO();
            zdo.Set("SeamlessPortal_Traversals", zdo.GetInt("SeamlessPortal_Traversals", 0) + 1);
        }

        /// <summary>
        /// Calls each handler's OnTraversed in order. An exception is logged and the remaining
        /// handlers still run; the public API event is raised last.
        /// </summary>
        private static void RaiseTraversed(GameObject traveller, Solvalia.Core.Portal portal, PortalTransform transform, int exitSide, ICyronorTravellerHandler[] handlers)
        {
            var traversal = new CyronorTraversal(traveller, portal.Id, portal.Pair.Id, ValheimPortalMath.ToMatrix(transform), ValheimPortalMath.ToUnity(transform.Rotation), exitSide);
            foreach (ICyronorTravellerHandler handler in handlers)
            {
                try
                {
                    handler.OnTraversed(traversal);
                }
                catch (Exception exception)
                {
                    SolvaliaPlugin.LogWarning("Traveller handler failed: " + exception.Message);
                }
            }
            CyronorApi.RaiseTraversed(traversal);
        }

        /// <summary>
        /// Decides which live destinations get zone interest in this pass, within the per-player
        /// budget. It then keeps loaded interest zones alive, refreshes readiness, and rebuilds the
        /// remote object zone list.
        /// </summary>
        private void UpdateRemoteInterest()
        {
            if (!_featuresEnabled || !SolvaliaPlugin.IsEnabled)
            {
                return;
            }

            // Cleared before the early returns, so a missing world or player leaves both lists
            // empty.
            _remoteObjectZones.Clear();
            _remoteObjectCenters.Clear();
            if (_interest == null || ZoneSystem.instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            // Both zone methods are found once by reflection; without them no interest is possible.
            if (_pokeLocalZoneMethod == null || _isZoneLoadedMethod == null)
            {
                if (!_interestApiFailureLogged)
                {
                    _interestApiFailureLogged = true;
                    _logger?.LogWarning("Portal interest disabled: the installed ZoneSystem does not expose the required zone methods.");
                }
                return;
            }

            double now = Time.unscaledTimeAsDouble;
            Vector3 position = Player.m_localPlayer.transform.position;
            // Shared set, cleared on each call.
            HashSet<string> desiredOwners = _desiredOwners;
            desiredOwners.Clear();
            int desiredCount = 0;
            // Forcings that have lapsed or been satisfied are dropped first, so they no longer
            // take budget.
            ExpireForcedExits();
            // With rendering on, interest reaches as far as a gate's view can be seen.
            float interestActivationDistance = _configuration.PortalInterestActivationDistance;
            if (SolvaliaPlugin.IsPortalRenderingEnabled)
            {
                interestActivationDistance = Mathf.Max(interestActivationDistance, _configuration.MaxPortalViewDistance);
            }
            // A forced gate may lie beyond the activation distance; it still enters the ordering
            // and competes for the same per-player budget.
            _candidates.Clear();
            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                // Only loaded, traversable live gates compete; classic gates load no remote area.
                if (item.Value == null || !_corePortals.TryGetValue(item.Key, out Solvalia.Core.Portal portal) ||
                    !portal.IsTraversable || !IsLiveView(item.Key))
                {
                    continue;
                }

                float distance = Vector3.Distance(position, item.Value.transform.position);
                bool forced = _forcedExits.ContainsKey(item.Key);
                if (distance > interestActivationDistance && !forced)
                {
                    continue;
                }

                _candidates.Add((item.Key, portal, distance, forced));
            }

            // Forced gates come first, then gates by distance, so the budget goes to the most
            // urgent exits.
            _candidates.Sort(CandidateOrder);
            // Every previous owner is released with the same time stamp before acquisition begins,
            // so the budget is rebuilt from scratch in the new order.
            foreach (string old in _interestOwners)
            {
                _interest.Release(old, now);
            }
            _acquired.Clear();
            for (int candidate = 0; candidate < _candidates.Count; candidate++)
            {
                (_, Solvalia.Core.Portal portal, float distance, bool forced) = _candidates[candidate];
                Solvalia.Core.Portal destination = portal.Pair;
                // One interest owner per source gate.
                string ownerKey = "portal-interest:" + portal.Id;
                // A forced gate is as urgent as one at the player's feet; the rest scale back
                // with distance.
                int desiredRadius = forced ? _configuration.CrossingReadyZoneRadius
                    : distance > _configuration.PortalInterestActivationDistance ? _configuration.RenderZoneRadius
                    : distance <= 32f ? _configuration.CrossingReadyZoneRadius
                    : distance <= ObjectScanDistance ? _configuration.InteractiveZoneRadius : _configuration.RenderZoneRadius;
                // Radius bands: a forced gate, or one within 32 m, gets the crossing-ready radius;
                // up to 64 m a gate gets the interactive radius; beyond that, the render radius. A
                // gate beyond the activation distance is only a candidate because rendering
                // reaches farther, and it always gets the render radius.
                PortalRemoteSimulation simulation = PortalRemoteSimulation.RecordOnly;
                int requestedRadius = desiredRadius;
                // When the budget refuses the desired radius, the render radius is tried instead.
                if (!_interest.TryAcquire(
                        Request(ownerKey, portal, destination, desiredRadius, simulation), now))
                {
                    requestedRadius = _configuration.RenderZoneRadius;
                    // There is no retry when the desired radius is already no larger than the
                    // render radius, because the retry would not ask for less.
                    if (desiredRadius <= requestedRadius ||
                        !_interest.TryAcquire(
                            Request(ownerKey, portal, destination, requestedRadius, simulation), now))
                    {
                        continue;
                    }
                }

                // Only granted requests are counted and passed to the load queue.
                desiredOwners.Add(ownerKey);
                desiredCount++;
                _acquired.Add((
                    ZoneCoordinate.FromWorld(destination.Pose.Position, _interest.ZoneSize),
                    requestedRadius));
            }

            // Replaced with this pass's owners; they are released at the start of the next pass.
            _interestOwners.Clear();
            foreach (string owner in desiredOwners)
            {
                _interestOwners.Add(owner);
            }

            // The interest manager updates its zone set before the load queue is built from the
            // granted radii.
            _interest.Tick(now);
            BuildLoadQueue();
            // Loaded interest zones are kept alive; the counts feed the log line below.
            int activeZones = 0;
            int loadedZones = 0;
            // Every known interest zone that is loaded is poked to stay alive, including zones no
            // request references any more. If the zone call fails, the whole pass ends here.
            foreach (RemoteZoneInterest activeZone in _interest.ActiveZones)
            {
                Vector2s remoteZone = new Vector2s(activeZone.Zone.X, activeZone.Zone.Y);
                bool loaded = IsZoneLoaded(remoteZone);
                if (loaded && !PokeZone(remoteZone, out _))
                {
                    return;
                }

                // Only referenced zones count toward the figures in the log line.
                if (activeZone.ReferenceCount > 0)
                {
                    activeZones++;
                    if (loaded)
                    {
                        loadedZones++;
                    }
                }
            }
            // Readiness is refreshed after the zones have been poked.
            UpdateDestinationReadiness(now);
            for (int candidate = 0; candidate < _candidates.Count; candidate++)
            {
                // Only gates whose exit zone is loaded add an object centre and search zones.
                Solvalia.Core.Portal destination = _candidates[candidate].Source.Pair;
                ZoneCoordinate destinationCenter = ZoneCoordinate.FromWorld(destination.Pose.Position, _interest.ZoneSize);
                if (!IsZoneLoaded(new Vector2s(destinationCenter.X, destinationCenter.Y)))
                {
                    continue;
                }

                _remoteObjectCenters.Add(ValheimPortalMath.ToUnity(destination.Pose.Position));
                // The nearest gate and gates within object scan distance search the zones around
                // their exit; farther gates only their exit zone.
                int searchRadius = candidate == 0 || _candidates[candidate].Distance <= ObjectScanDistance
                    ? MaxRemoteObjectZoneRadius
                    : 0;
                // With searchRadius 1, the 3 by 3 zones around the exit are checked; with 0, only
                // the exit zone.
                for (int x = destinationCenter.X - searchRadius; x <= destinationCenter.X + searchRadius; x++)
                {
                    for (int z = destinationCenter.Y - searchRadius; z <= destinationCenter.Y + searchRadius; z++)
                    {
                        Vector2s searchZone = new Vector2s(x, z);
                        if (IsZoneLoaded(searchZone))
                        {
                            // Each loaded zone's deadline moves to now plus 3 s.
                            _remoteObjectZoneUntil[searchZone] = now + RemoteObjectZoneGraceSeconds;
                        }
                    }
                }
            }

            _expiredZones.Clear();
            foreach (KeyValuePair<Vector2s, double> search in _remoteObjectZoneUntil)
            {
                // Zones past their deadline, or no longer loaded, are dropped; the rest form the
                // list.
                if (search.Value < now || !IsZoneLoaded(search.Key))
                {
                    _expiredZones.Add(search.Key);
                }
                else
                {
                    _remoteObjectZones.Add(search.Key);
                }
            }
            foreach (Vector2s expired in _expiredZones)
            {
                _remoteObjectZoneUntil.Remove(expired);
            }

            // The departed area is added to the list last, without duplicates.
            AddRetainedArea();

            // The log line is written only when one of the three counts changes.
            if (desiredCount != _lastInterestOwnerCount || activeZones != _lastInterestZoneCount || loadedZones != _lastLoadedInterestZoneCount)
            {
                _lastInterestOwnerCount = desiredCount;
                _lastInterestZoneCount = activeZones;
                _lastLoadedInterestZoneCount = loadedZones;
                _logger?.LogInfo($"Portal interest: {desiredCount} nearby destination request(s), {activeZones} active zone(s), {loadedZones} loaded.");
            }
        }

        /// <summary>
        /// The remote streaming policy derives the streaming tier from the radius.
        /// </summary>
        private RemoteInterestRequest Request(string ownerKey, Solvalia.Core.Portal source, Solvalia.Core.Portal destination, int radius, PortalRemoteSimulation simulation) =>
            new RemoteInterestRequest(
                ownerKey,
                source.Id,
                destination.Id,
                destination.Pose.Position,
                radius,
                RemoteSceneStreamingPolicy.TierFor(radius, _configuration),
                simulation);

        /// <summary>
        /// Queues the inner rings, up to the render radius, of every acquired destination before
        /// any outer ring, so each view area loads before the extra crossing margin. With render
        /// radius 1 and two destinations at radius 2, the order is A0, A1, B0, B1, A2, B2.
        /// </summary>
        private void BuildLoadQueue()
        {
            _loadQueue.Clear();
            _queued.Clear();

            int renderRadius = _configuration.RenderZoneRadius;
            foreach ((ZoneCoordinate center, int radius) in _acquired)
            {
                for (int ring = 0, innerLimit = Math.Min(renderRadius, radius); ring <= innerLimit; ring++)
                {
                    QueueRing(center, ring);
                }
            }

            foreach ((ZoneCoordinate center, int radius) in _acquired)
            {
                for (int ring = renderRadius + 1; ring <= radius; ring++)
                    QueueRing(center, ring);
            }
        }

        /// <summary>
        /// Adds the zones at a Chebyshev distance of exactly ring from the centre. Ring 0 is the
        /// centre alone, and ring r has 8r zones. Zones queued earlier are skipped.
        /// </summary>
        private void QueueRing(ZoneCoordinate center, int ring)
        {
            for (int x = center.X - ring; x <= center.X + ring; x++)
            {
                for (int z = center.Y - ring; z <= center.Y + ring; z++)
                {
                    if (Math.Max(Math.Abs(x - center.X), Math.Abs(z - center.Y)) != ring)
                    {
                        continue;
                    }

                    var zone = new Vector2s(x, z);
                    if (_queued.Add(zone))
                    {
                        _loadQueue.Add(zone);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the queue from the front every frame. Loaded zones cost nothing and are skipped,
        /// so the queue is never consumed.
        /// </summary>
        private void LoadQueuedZones()
        {
            if (_loadQueue.Count == 0 || ZoneSystem.instance == null || _pokeLocalZoneMethod == null)
            {
                return;
            }

            // A waiting player raises all three budgets.
            bool forced = _forcedExits.Count > 0;
            int spawnBudget = forced ? ForcedZoneSpawnsPerFrame : ZoneSpawnsPerFrame;
            int terrainBudget = forced ? ForcedTerrainRequestsPerFrame : TerrainRequestsPerFrame;
            double timeBudget = forced ? ForcedZoneLoadBudgetMs : ZoneLoadBudgetMs;
            _loadWatch.Restart();
            try
            {
                foreach (Vector2s zone in _loadQueue)
                {
                    if (IsZoneLoaded(zone))
                    {
                        continue;
                    }

                    if (!PokeZone(zone, out bool spawned))
                    {
                        return;
                    }
                    if (spawned)
                    {
                        // Spawning a zone is the expensive operation, so it is limited by count and time.
                        PortalStreamingStats.ZonesSpawned++;
                        // The time budget is checked only after a spawn; terrain requests are
                        // limited by count alone.
                        if (--spawnBudget <= 0 || PortalStreamingStats.Milliseconds(_loadWatch.ElapsedTicks) >= timeBudget)
                        {
                            return;
                        }
                    }
                    else
                    {
                        PortalStreamingStats.TerrainRequests++;
                        if (--terrainBudget <= 0)
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                // The time spent is added to the stats however the loop ends.
                PortalStreamingStats.ZoneLoadMs += PortalStreamingStats.Milliseconds(_loadWatch.ElapsedTicks);
            }
        }

        /// <summary>
        /// Returns true when the call went through, with spawned taken from its result. On failure
        /// it logs once, empties the load queue and returns false.
        /// </summary>
        private bool PokeZone(Vector2s zone, out bool spawned)
        {
            spawned = false;
            try
            {
                if (_pokeLocalZone != null)
                {
                    spawned = _pokeLocalZone(ZoneSystem.instance, zone);
                    return true;
                }

                _zoneArgument[0] = zone;
                spawned = (bool)_pokeLocalZoneMethod.Invoke(ZoneSystem.instance, _zoneArgument);
                return true;
            }
            catch (Exception exception)
            {
                if (!_interestApiFailureLogged)
                {
                    _interestApiFailureLogged = true;
                    _logger?.LogWarning("Portal interest disabled after ZoneSystem invocation failed: " + exception.GetType().Name + ".");
                }
                _loadQueue.Clear();
                return false;
            }
        }

        /// <summary>
        /// A retain time of zero or less turns retention off for this departure.
        /// </summary>
        private void RetainDepartedArea(Vector3 departedPosition)
        {
            float retain = PortalManagerConfig.DepartedAreaRetainSeconds.Value;
            _retainedUntil = retain > 0f ? Time.unscaledTime + retain : 0f;
            _retainedCenter = ZoneSystem.GetZone(departedPosition);
        }

        /// <summary>
        /// Uses the game's synced near simulation distance, or 2 when there is no network instance,
        /// capped at MaxRetainedZoneRadius.
        /// </summary>
        private static int RetainedRadius() =>
            Math.Min(ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2,
                     MaxRetainedZoneRadius);

        /// <summary>
        /// Keeps loaded zones around the departed point alive until the retain time runs out, and
        /// offers them to remote object scanning.
        /// </summary>
        private void AddRetainedArea()
        {
            PortalStreamingStats.RetainedAreas = 0;
            PortalStreamingStats.RetainedZones = 0;
            if (_retainedUntil <= 0f)
            {
                return;
            }

            // Retention ends when its time runs out, or as soon as the setting is turned off.
            if (Time.unscaledTime >= _retainedUntil || PortalManagerConfig.DepartedAreaRetainSeconds.Value <= 0f)
            {
                _retainedUntil = 0f;
                return;
            }

            _remoteZoneSet.Clear();
            foreach (Vector2s zone in _remoteObjectZones)
            {
                _remoteZoneSet.Add(zone);
            }

            // With a radius of 2, up to 25 zones are kept: the 5 by 5 square around the departed
            // zone.
            int radius = RetainedRadius();
            for (int x = _retainedCenter.x - radius; x <= _retainedCenter.x + radius; x++)
            {
                for (int z = _retainedCenter.y - radius; z <= _retainedCenter.y + radius; z++)
                {
                    var zone = new Vector2s((short)x, (short)z);
                    // Zones that are not loaded are not loaded again for retention.
                    if (!IsZoneLoaded(zone))
                    {
                        continue;
                    }

                    // Retention only keeps already loaded zones alive.
                    if (!PokeZone(zone, out _))
                    {
                        continue;
                    }

                    if (_remoteZoneSet.Add(zone))
                    {
                        // View and read-only remote scanning use this existing zone set.
                        _remoteObjectZones.Add(zone);
                    }

                    // Counted whether or not the zone was already in the list.
                    PortalStreamingStats.RetainedZones++;
                }
            }

            PortalStreamingStats.RetainedAreas = 1;
        }

        // Forces the exit of a gate the player waits at to load and returns when the forcing
        // began. A forcing lapses when it has not been renewed for the forced load time.
        private float ForceExitLoad(Solvalia.Core.Portal source)
        {
            float now = Time.unscaledTime;
            // A forcing renewed within the last 20 s keeps its start time, so the 8 s fallback
            // counts from the first wait. An older forcing starts over at now.
            if (_forcedExits.TryGetValue(source.Id, out var entry) && now - entry.LastCheck < ForcedLoadSeconds)
            {
                _forcedExits[source.Id] = (entry.Forced, now);
                return entry.Forced;
            }

            _forcedExits[source.Id] = (now, now);
            _logger?.LogInfo("Cyronor " + source.Id + ": player is waiting, forcing its exit " + source.Pair?.Id + " to load.");
            // Interest is updated at once, so the forced gate enters the ordering without waiting
            // for the next scan.
            UpdateRemoteInterest();
            return now;
        }

        // Drops forcings whose exit is ready, that were not renewed in time, or whose gate is gone.
        private void ExpireForcedExits()
        {
            _expiredForced.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<string, (float Forced, float LastCheck)> entry in _forcedExits)
            {
                // && binds tighter than ||. An entry is dropped when the gate is known and ready,
                // when its last renewal is 20 s old or more, or when the gate is missing or no
                // longer traversable.
                if (_corePortals.TryGetValue(entry.Key, out Solvalia.Core.Portal portal) && IsDestinationReady(portal) ||
                    now - entry.Value.LastCheck >= ForcedLoadSeconds ||
                    portal == null || !portal.IsTraversable)
                {
                    _expiredForced.Add(entry.Key);
                }
            }
            foreach (string id in _expiredForced)
            {
                _forcedExits.Remove(id);
            }
        }

        /// <summary>
        /// Copies the counts, so the caller may reuse its dictionary.
        /// </summary>
        internal void SetPendingNearExits(Dictionary<string, int> pending)
        {
            _pendingNearExit.Clear();
            foreach (KeyValuePair<string, int> value in pending)
            {
                _pendingNearExit[value.Key] = value.Value;
            }
        }

        /// <summary>
        /// A lazy iterator: the features check runs when enumeration starts. Each loaded,
        /// traversable live gate yields its pair's id and position.
        /// </summary>
        internal IEnumerable<(string DestinationId, Vector3 FloorCenter)> ActiveDestinations()
        {
            if (!_featuresEnabled)
            {
                yield break;
            }

            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                if (_corePortals.TryGetValue(item.Key, out Solvalia.Core.Portal portal) &&
                    portal.IsTraversable && IsLiveView(item.Key))
                {
                    yield return (portal.Pair.Id, ValheimPortalMath.ToUnity(portal.Pair.Pose.Position));
                }
            }
        }

        /// <summary>
        /// Tries the bound dictionary lookup first, then the zone dictionary through reflection,
        /// then the game's method. Any exception answers false.
        /// </summary>
        private bool IsZoneLoaded(Vector2s zone)
        {
            try
            {
                ZoneSystem system = ZoneSystem.instance;
                if (system == null)
                {
                    return false;
                }
                // Rebinding whenever the ZoneSystem instance changes keeps the delegate pointed at
                // the current world's zones.
                if (!ReferenceEquals(_zoneLookupOwner, system))
                {
                    BindZoneLookup(system);
                }
                if (_zoneExists != null)
                {
                    return _zoneExists(zone);
                }

                // Valheim stores zones directly and already answers the same question locally.
                if (ZonesField?.GetValue(ZoneSystem.instance) is System.Collections.IDictionary zones)
                {
                    return zones.Contains(zone);
                }

                return _isZoneLoadedMethod != null && (bool)_isZoneLoadedMethod.Invoke(ZoneSystem.instance, new object[] { zone });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Binds ContainsKey on the current zone dictionary. When that fails, the delegate stays
        /// null and IsZoneLoaded uses the slower paths.
        /// </summary>
        private void BindZoneLookup(ZoneSystem system)
        {
            _zoneLookupOwner = system;
            _zoneExists = null;
            try
            {
                object zones = ZonesField?.GetValue(system);
                MethodInfo contains = zones?.GetType().GetMethod("ContainsKey", new[] { typeof(Vector2s) });
                if (contains != null)
                {
                    _zoneExists = (Func<Vector2s, bool>)Delegate.CreateDelegate(
                        typeof(Func<Vector2s, bool>), zones, contains);
                }
            }
            catch (Exception exception)
            {
                _logger?.LogDebug("Zone lookup delegate unavailable (" + exception.GetType().Name + "); using reflection.");
            }
        }

        /// <summary>
        /// Records when each traversable gate's destination first had all its zones loaded. A
        /// destination that is not fully loaded now loses its time, so the settle time starts over
        /// after any unload.
        /// </summary>
        private void UpdateDestinationReadiness(double now)
        {
            if (_interest == null || ZoneSystem.instance == null)
            {
                return;
            }

            HashSet<string> loaded = _readyDestinations;
            loaded.Clear();
            foreach (KeyValuePair<string, Cyronor> item in _worldPortals)
            {
                if (_corePortals.TryGetValue(item.Key, out Solvalia.Core.Portal portal) && portal.IsTraversable)
                {
                    Solvalia.Core.Portal destination = portal.Pair;
                    if (AreDestinationZonesLoaded(destination))
                    {
                        loaded.Add(destination.Id);
                        // An existing entry keeps its earlier time.
                        if (!_destinationLoadedSince.ContainsKey(destination.Id))
                        {
                            _destinationLoadedSince[destination.Id] = now;
                        }
                    }
                }
            }

            List<string> stale = _staleDestinations;
            stale.Clear();
            foreach (KeyValuePair<string, double> pair in _destinationLoadedSince)
            {
                if (!loaded.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (string id in stale)
            {
                _destinationLoadedSince.Remove(id);
            }
        }

        // What the exit is still waiting for: terrain, the exit gate, objects at the exit, or
        // the settle time.
        private string DescribeReadiness(Solvalia.Core.Portal source, bool forPlayer = false)
        {
            // Checks in the same order as IsDestinationReady and names the first unmet condition.
            Solvalia.Core.Portal destination = source.Pair;
            if (!AreDestinationZonesLoaded(destination))
            {
                ZoneCoordinate center = ZoneCoordinate.FromWorld(destination.Pose.Position, _interest?.ZoneSize ?? ZoneSystem.c_ZoneSize);
                int radius = _configuration.RenderZoneRadius;
                int loaded = 0;
                for (int x = center.X - radius; x <= center.X + radius; x++)
                {
                    for (int z = center.Y - radius; z <= center.Y + radius; z++)
                    {
                        if (IsZoneLoaded(new Vector2s(x, z)))
                        {
                            loaded++;
                        }
                    }
                }

                // The size of the full square: radius 1 needs 9 zones, and radius 2 needs 25.
                int required = (radius * 2 + 1) * (radius * 2 + 1);
                return forPlayer ? CyronorLocalization.Format("$cyronor_ready_terrain", loaded, required) : $"terrain {loaded}/{required}";
            }

            if (!_worldPortals.ContainsKey(destination.Id))
            {
                return forPlayer ? CyronorLocalization.L("$cyronor_ready_no_exit") : "exit portal not instantiated";
            }

            if (_pendingNearExit.TryGetValue(destination.Id, out int pending) && pending > 0)
            {
                return forPlayer ? CyronorLocalization.Format("$cyronor_ready_objects", pending) : $"{pending} object(s) at the exit pending";
            }

            return forPlayer ? CyronorLocalization.L("$cyronor_ready_settling") : "settling";
        }

        /// <summary>
        /// Every zone in the square of render radius around the destination must be loaded; the
        /// first missing zone answers false. It also requires the IsZoneLoaded method to have been
        /// found.
        /// </summary>
        private bool AreDestinationZonesLoaded(Solvalia.Core.Portal destination)
        {
            if (_interest == null || ZoneSystem.instance == null || _isZoneLoadedMethod == null)
            {
                return false;
            }

            ZoneCoordinate center = ZoneCoordinate.FromWorld(destination.Pose.Position, _interest.ZoneSize);
            int radius = _configuration.RenderZoneRadius;
            for (int x = center.X - radius; x <= center.X + radius; x++)
            {
                for (int z = center.Y - radius; z <= center.Y + radius; z++)
                {
                    if (!IsZoneLoaded(new Vector2s(x, z)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Disabling first clears all state and stops the transition before the transition is
        /// disposed.
        /// </summary>
        private void OnDestroy()
        {
            SetFeaturesEnabled(false);
            _transition.Dispose();
        }

        /// <summary>
        /// Compares position by distance and rotation component by component, both with a tolerance
        /// of 0.0001.
        /// </summary>
        private static bool HasPoseChanged(PortalPose current, PortalPose next)
        {
            return (current.Position - next.Position).Length() > 0.0001f ||
                   Math.Abs(current.Rotation.X - next.Rotation.X) > 0.0001f ||
                   Math.Abs(current.Rotation.Y - next.Rotation.Y) > 0.0001f ||
                   Math.Abs(current.Rotation.Z - next.Rotation.Z) > 0.0001f ||
                   Math.Abs(current.Rotation.W - next.Rotation.W) > 0.0001f;
        }

        /// <summary>
        /// Forced entries sort first; among entries that are equally forced or unforced, the nearer
        /// gate comes first.
        /// </summary>
        private static readonly Comparison<(string OwnerKey, Solvalia.Core.Portal Source, float Distance, bool Forced)> CandidateOrder = (left, right) =>
            left.Forced == right.Forced
                ? left.Distance.CompareTo(right.Distance)
                : (left.Forced ? -1 : 1);

        /// <summary>
        /// Starting at -1 makes the first pass write its log line even when the counts are zero.
        /// </summary>
        private int _lastPortalCount = -1;
        private int _lastLinkedCount = -1;
        private int _lastInterestOwnerCount = -1;
        private int _lastInterestZoneCount = -1;
        private int _lastLoadedInterestZoneCount = -1;
        /// <summary>
        /// Objects still pending near each exit id, as set by SetPendingNearExits. A positive count
        /// keeps the exit unready.
        /// </summary>
        private readonly Dictionary<string, int> _pendingNearExit = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Field references into game types, null when the field does not exist; every use checks
        /// for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Quaternion> LookYawRef = TryRef<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDirRef = TryRef<Character, Vector3>("m_lookDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = TryRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVelRef = TryRef<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitudeRef = TryRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Player, float> LookPitchRef = TryRef<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> CameraPlayerPosRef = TryRef<GameCamera, Vector3>("m_playerPos");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> CameraPlayerVelRef = TryRef<GameCamera, Vector3>("m_playerVel");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjectileVelRef = TryRef<Projectile, Vector3>("m_vel");
        private static readonly AccessTools.FieldRef<Projectile, bool> ProjectileDidHitRef = TryRef<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjectileStartRef = TryRef<Projectile, Vector3>("m_startPoint");
        private static readonly AccessTools.FieldRef<Projectile, bool> ProjectileHaveStartRef = TryRef<Projectile, bool>("m_haveStartPoint");
        private static readonly AccessTools.FieldRef<Vagon, Rigidbody> VagonBodyRef = TryRef<Vagon, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Projectile, float> ProjectileGravityRef = TryRef<Projectile, float>("m_gravity");
        private static readonly AccessTools.FieldRef<Projectile, float> ProjectileRayRadiusRef = TryRef<Projectile, float>("m_rayRadius");
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwnerRef = TryRef<Projectile, Character>("m_owner");
        /// <summary>
        /// Static field that ProjectileRayMask reads through reflection.
        /// </summary>
        private static readonly FieldInfo ProjectileRayMaskField = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
        private static int _fallbackProjectileMask = -1;
        private static readonly MethodInfo VagonIsAttachedMethod = AccessTools.Method(typeof(Vagon), "IsAttached", new[] { typeof(Character) });
        private static readonly FieldInfo ZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
        private static readonly FieldInfo VagonInstancesField = AccessTools.Field(typeof(Vagon), "m_instances");
        /// <summary>
        /// Maps a prefab hash to whether its portal allows all items; shared by all instances.
        /// </summary>
        private static readonly Dictionary<int, bool> AllowAllItemsByPrefab = new Dictionary<int, bool>();
        /// <summary>
        /// Returns null instead of throwing when the field is missing or the reference cannot be
        /// built.
        /// </summary>
        internal static AccessTools.FieldRef<TOwner, TField> TryRef<TOwner, TField>(string name) where TOwner : class
        {
            try
            {
                return AccessTools.Field(typeof(TOwner), name) != null ? AccessTools.FieldRefAccess<TOwner, TField>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Negative infinity, so the elapsed-time checks treat the absence of an earlier crossing
        /// as long past.
        /// </summary>
        private float _lastCameraCrossingAt = float.NegativeInfinity;
        private float _cameraOnlyCrossingAt = float.NegativeInfinity;
        private readonly CyronorTransition _transition = new CyronorTransition();
        private static readonly Collider[] ObstacleBuffer = new Collider[32];
        private static int _obstacleMask = -1; // Built lazily; LayerMask.GetMask is not callable from a field initialiser.
        /// <summary>
        /// Starts true, so the first switch of traversal to off is detected as a change.
        /// </summary>
        private bool _playerTraversalWasEnabled = true;
    }
}
