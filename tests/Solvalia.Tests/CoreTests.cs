/*
 * Unit tests for the portal core library, run without the game host. They cover the link graph,
 * side and direction rules, where a segment crosses an aperture, how poses map through a linked
 * pair, traversal and its re-entry guard, raycasts that continue through portals, and hearing
 * through a gate. They also cover the render budget and view scheduler, remote zone interest,
 * authority checks on a crossing and configuration clamping. Most tests start from LinkedPair,
 * which builds a new manager and gate pair on each call, so no portal state passes from one test
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solvalia.Core;
using Solvalia.Mathematics;
using Solvalia.Networking;
using Solvalia.Physics;
using Solvalia.Rendering;
using Solvalia.Streaming;
using Xunit;

namespace Solvalia.Tests
{
    /// <summary>
    /// Each test builds the objects it checks, so the tests can run in any order.
    /// </summary>
    public class CoreTests
    {
        // Gate A at the origin facing +Z, gate B at (100, 0, 50) turned 90 degrees about Y.
        private static readonly Quaternion Yaw90 = new Quaternion(0f, (float)Math.Sin(Math.PI / 4), 0f, (float)Math.Cos(Math.PI / 4));

        /// <summary>
        /// Both gates get the same 2 by 3 aperture. The link is asserted here, so a failed TryLink
        /// shows up in setup and not in later assertions about the pair.
        /// </summary>
        private static (PortalManager, Portal, Portal) LinkedPair()
        {
            var manager = new PortalManager();
            var a = new Portal("A", new PortalPose(Vector3.Zero, Quaternion.Identity), new PortalAperture(2f, 3f));
            var b = new Portal("B", new PortalPose(new Vector3(100f, 0f, 50f), Yaw90), new PortalAperture(2f, 3f));
            manager.Register(a);
            manager.Register(b);
            Assert.True(manager.TryLink(a, b));
            return (manager, a, b);
        }

        /// <summary>
        /// Compares by distance with a 1e-3 tolerance, because values that pass through quaternion
        /// rotations pick up float rounding and would fail an exact comparison.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).Length() < 1e-3f, $"expected {expected}, got {actual}");

        /// <summary>
        /// A second gate registered with id "A" is refused. A one-way link from C to B sets C's
        /// pair but leaves B paired with A, so B and C do not resolve as a linked pair. Linking A
        /// with C then clears B's pair, and unregistering C leaves A unlinked.
        /// </summary>
        [Fact]
        public void PortalGraphLinksUnlinksAndResolvesPairs()
        {
            var (manager, a, b) = LinkedPair();
            Assert.True(a.IsMutual && manager.TryResolveLinkedPair("A", "B", out _, out _));
            Assert.False(manager.Register(new Portal("A", PortalPose.Identity, new PortalAperture(1f, 1f))));

            var c = new Portal("C", PortalPose.Identity, new PortalAperture(1f, 1f));
            manager.Register(c);
            Assert.True(manager.TryLinkOneWay(c, b));
            Assert.Same(b, c.Pair);
            Assert.Same(a, b.Pair);
            Assert.False(manager.TryResolveLinkedPair("B", "C", out _, out _));

            manager.TryLink(a, c);
            Assert.Null(b.Pair);
            manager.Unregister("C");
            Assert.False(a.IsLinked);
        }

        /// <summary>
        /// Making B outbound-only stops travel from A into B, while B can still send to A, so a
        /// direction set on one gate limits the way in from its partner. A front seal closes side 1
        /// of A only. Blocking B's back face closes A's side -1 as well, so a face blocked at the
        /// far gate shuts the matching side of the near one.
        /// </summary>
        [Fact]
        public void DirectionSealsAndBlockedFacesCloseTheRoute()
        {
            var (_, a, b) = LinkedPair();
            b.SetDirection(PortalTraversalDirection.OutboundOnly);
            Assert.False(a.AllowsTraversalToPair);
            Assert.True(b.AllowsTraversalToPair);

            a.SetSealedSide(PortalSealedSide.Front);
            Assert.False(a.IsSideOpen(1));
            Assert.True(a.IsSideOpen(-1));
            b.SetBlockedFaces(PortalFaces.Back);
            Assert.True(a.IsSideBlocked(-1));
            Assert.False(a.IsSideOpen(-1));
        }

        [Fact]
        public void SegmentCrossesOnlyInsideTheAperture()
        {
            // A step at x 0.2 from z -1 to z 1 meets the plane halfway, at fraction 0.5, coming
            // from the negative side. At x 1.5 the same step passes outside the 2 m wide opening,
            // and a step from z 0.5 to z 1 never reaches the plane.
            var aperture = new PortalAperture(2f, 3f);
            Assert.True(aperture.SegmentIntersects(PortalPose.Identity, new Vector3(.2f, 0f, -1f), new Vector3(.2f, 0f, 1f), out var hit));
            Assert.Equal(-1, hit.SourceSide);
            Assert.Equal(.5f, hit.Fraction, 3);
            Assert.False(aperture.SegmentIntersects(PortalPose.Identity, new Vector3(1.5f, 0f, -1f), new Vector3(1.5f, 0f, 1f), out _));
            Assert.False(aperture.SegmentIntersects(PortalPose.Identity, new Vector3(0f, 0f, .5f), new Vector3(0f, 0f, 1f), out _));
            // A step that starts on the plane comes from the side opposite its end.
            Assert.True(aperture.SegmentIntersects(PortalPose.Identity, Vector3.Zero, new Vector3(0f, 0f, 1f), out var fromPlane));
            Assert.Equal(-1, fromPlane.SourceSide);

            // Sixteen equal radii make a radial-profile opening that holds a point 0.9 up, yet
            // does not fit the upright capsule given. A profile of four values is rejected with
            // ArgumentException.
            var radial = new PortalAperture(Enumerable.Repeat(1f, 16).ToArray());
            Assert.Equal(PortalApertureShape.RadialProfile, radial.Shape);
            Assert.True(radial.ContainsLocalPoint(new Vector3(0f, .9f, 0f)));
            Assert.False(radial.FitsUprightCapsule(.5f, 2.5f));
            Assert.Throws<ArgumentException>(() => new PortalAperture(new float[4]));
        }

        [Fact]
        public void PoseMapMirrorsThroughThePair()
        {
            var (_, a, _) = LinkedPair();
            var map = a.GetTransformToPair();
            // The expected point follows from a half turn and then B's pose. (1,2,3) flips to
            // (-1,2,-3), the 90 degree yaw turns that into (-3,2,1), and adding B's position
            // (100,0,50) gives (97,2,51).
            Near(new Vector3(97f, 2f, 51f), map.TransformPoint(new Vector3(1f, 2f, 3f)));
            // The direction +Z flips to -Z and the yaw turns it to -X. Rotation alone gives the
            // same result, so TransformDirection adds no translation.
            Near(new Vector3(-1f, 0f, 0f), map.TransformDirection(Vector3.UnitZ));
            Near(new Vector3(-1f, 0f, 0f), Vector3.Transform(Vector3.UnitZ, map.Rotation));

            // A traveller at A's centre moving along +Z at 4 arrives at B's position moving along
            // -X at 4. Speed is kept and only the heading turns with the map.
            var state = map.TransformState(new PortalTravellerState(Vector3.Zero, Quaternion.Identity, new Vector3(0f, 0f, 4f), Vector3.Zero));
            Near(new Vector3(100f, 0f, 50f), state.Position);
            Near(new Vector3(-4f, 0f, 0f), state.Velocity);
        }

        [Fact]
        public void TraversalLeavesOnTheSideItEnteredAndTheGuardDefersReentry()
        {
            var (_, a, b) = LinkedPair();
            // A step from z -0.5 to z 0.5 through A is found as a crossing, and its exit side is
            // -1, the side the step came from.
            Assert.True(PortalCrossingSolver.TryFindCrossing(a, new Vector3(.2f, 0f, -.5f), new Vector3(.2f, 0f, .5f), out var crossing));
            int exitSide = PortalTraversal.ExitSide(crossing);
            Assert.Equal(-1, exitSide);

            var map = a.GetTransformToPair();
            // The end of the step, mapped through the pair, lands behind B in B's local frame,
            // with z below zero. ExitCorrection returns zero there, while a point on B's plane
            // gets pushed by nearly the full 0.02 clearance.
            var exit = map.TransformPoint(new Vector3(.2f, 0f, .5f));
            Assert.True(b.Pose.ToLocalPoint(exit).Z < 0f);
            Near(Vector3.Zero, PortalTraversal.ExitCorrection(b, exit, exitSide, .02f));
            Assert.True(PortalTraversal.ExitCorrection(b, b.Pose.Position, exitSide, .02f).Length() > .019f);

            // A guard armed at the exit point defers the short step back through B that would
            // return the traveller at once. After the traveller is 1 m behind B, Refresh switches
            // the guard off.
            var guard = new PortalTraversalGuard();
            guard.Arm(b, exit);
            Assert.True(PortalCrossingSolver.TryFindCrossing(b, exit, b.Pose.ToWorldPoint(new Vector3(.2f, 0f, .1f)), out var back));
            Assert.True(guard.ShouldDefer(back, b.Pose.ToWorldPoint(new Vector3(.2f, 0f, .1f)), .5f));
            guard.Refresh(b, b.Pose.ToWorldPoint(new Vector3(0f, 0f, -1f)), .5f);
            Assert.False(guard.IsActive);
        }

        /// <summary>
        /// A world with one endless wall at x = WallX facing +X. It ends rays after they pass
        /// through portals, and its Portals list is what the raycast walks through.
        /// </summary>
        private sealed class Wall : IPortalRaycastWorld
        {
            public IEnumerable<Portal> Portals { get; set; }
            public float WallX = 90f;
            public bool TryRaycast(PortalRay ray, float maxDistance, out PortalRayHit hit)
            {
                hit = default;
                // A ray nearly parallel to the wall never reaches it, and this check also keeps
                // the division below away from zero.
                if (Math.Abs(ray.Direction.X) < 1e-6f) return false;
                // t is the distance along the ray to x = WallX when the direction has unit length.
                // A hit behind the origin or beyond maxDistance counts as a miss.
                float t = (WallX - ray.Origin.X) / ray.Direction.X;
                if (t < 0f || t > maxDistance) return false;
                hit = new PortalRayHit(ray.GetPoint(t), new Vector3(1f, 0f, 0f), t, "wall");
                return true;
            }
        }

        [Fact]
        public void RaycastContinuesThroughAPortalChain()
        {
            var (manager, a, b) = LinkedPair();
            var world = new Wall { Portals = new[] { a, b } };
            // The ray from (0,0,-5) travels 5 m to A and leaves B at (100,0,50) heading -X, as in
            // the pose test. After 10 m more it meets the wall at x 90, so one traversal and a hit
            // distance of 15 m.
            var result = PortalRaycast.Cast(world, new PortalRay(new Vector3(0f, 0f, -5f), Vector3.UnitZ), 50f);
            Assert.Equal(PortalRaycastTermination.Hit, result.Termination);
            Assert.Equal(1, result.Path.Count);
            // the hit's point and normal are both where the wall stands beyond the pair
            Near(new Vector3(90f, 0f, 50f), result.SurfaceHit.Point);
            Near(new Vector3(1f, 0f, 0f), result.SurfaceHit.Normal);
            Assert.Equal(15f, result.SurfaceHit.Distance, 1);
            Assert.Equal("A>B:2:2", result.Path.Signature);
            // a path taken before a portal on it is re-linked is no longer current
            Assert.True(result.Path.HasCurrentRevisions(manager));
            // The test expects SetTag on A to change A's revision, so the path recorded before the
            // change no longer matches the manager.
            a.SetTag("other");
            Assert.False(result.Path.HasCurrentRevisions(manager));

            // With no traversals allowed, the same ray stops at A and reports the traversal limit
            // in place of a hit. A negative maximum distance throws.
            var none = PortalRaycast.Cast(world, new PortalRay(new Vector3(0f, 0f, -5f), Vector3.UnitZ), 50f, maxPortalTraversals: 0);
            Assert.Equal(PortalRaycastTermination.MaximumPortalTraversals, none.Termination);
            Assert.Throws<ArgumentOutOfRangeException>(() => PortalRaycast.Cast(world, new PortalRay(Vector3.Zero, Vector3.UnitZ), -1f));
        }

        [Fact]
        public void HearingPassesThroughOneWayOnly()
        {
            var settings = new PortalHearingSettings(.5f, 24f, 0f);
            // With these settings the test expects 10 of range to remain through the gate. A
            // listener at 8 hears, one at 12 does not, and a source almost at full range leaves
            // none.
            Assert.Equal(10f, PortalAcoustics.RangeThrough(30f, 10f, 112f, settings));
            Assert.True(PortalAcoustics.Hears(8f, 30f, 10f, settings));
            Assert.False(PortalAcoustics.Hears(12f, 30f, 10f, settings));
            Assert.Equal(0f, PortalAcoustics.RangeThrough(30f, 29.5f, 0f, settings));

            var (_, a, _) = LinkedPair();
            a.SetDirection(PortalTraversalDirection.InboundOnly);
            // A gate set to inbound-only passes no sound from a point 2 m on its negative side.
            Assert.Equal(0f, PortalAcoustics.RangeThrough(a, new Vector3(0f, 0f, -2f), 30f, settings));
        }

        [Fact]
        public void RenderBudgetAndSchedulerKeepWithinTheirLimits()
        {
            var (_, a, b) = LinkedPair();
            // With room for one portal, the candidate with the larger last value wins, and its
            // requested depth of 3 comes back capped at 2.
            var plan = new PortalRenderManager(new PortalRenderBudget(1, 2, 64f)).BuildPlan(new[]
            {
                new PortalRenderCandidate(a, 500f, 1, 1f), new PortalRenderCandidate(b, 500f, 3, 2f),
            });
            Assert.Single(plan);
            Assert.Same(b, plan[0].Portal);
            Assert.Equal(2, plan[0].RecursionDepth);

            Assert.Equal(PortalViewTier.Minimal, PortalViewScheduler.Select(.5f, false, true, 1f, true).Tier);
            Assert.Equal(PortalViewTier.High, PortalViewScheduler.Select(.01f, true, true, 1f).Tier);
            var low = PortalViewScheduler.Select(.05f, false, true, 1f);
            Assert.Equal(PortalViewTier.Low, low.Tier);
            var schedules = new[] { low, low, low };
            // Of three Low schedules, only the first is raised to every frame with these
            // arguments, and the second keeps LowTierInterval.
            PortalViewScheduler.RaiseRatesWithinBudget(schedules, 3, 2);
            Assert.Equal(1, schedules[0].FrameInterval);
            Assert.Equal(PortalViewScheduler.LowTierInterval, schedules[1].FrameInterval);
            Assert.True(PortalViewScheduler.IsDue(10, 6, 4));
            Assert.False(PortalViewScheduler.IsDue(9, 6, 4));
            // A size of 33 rounds up to 64, not down to 32.
            Assert.Equal(64, PortalViewScheduler.QuantizeTextureSize(33f));
        }

        [Fact]
        public void RemoteInterestKeepsTheBudgetAndUnloadsAfterGrace()
        {
            var interest = new PortalInterestManager(maxRemoteZones: 10, unloadGraceSeconds: 10d);
            var near = new RemoteInterestRequest("a", "A", "B", new Vector3(0f, 0f, 0f), 1, RemoteInterestTier.Render, PortalRemoteSimulation.None);
            var far = new RemoteInterestRequest("b", "C", "D", new Vector3(1000f, 0f, 0f), 1, RemoteInterestTier.Render, PortalRemoteSimulation.None);
            Assert.True(interest.TryAcquire(near, 0d));
            // The request at x 1000 shares no zone with the one at the origin, and the test
            // expects it refused under a budget of 10.
            Assert.False(interest.TryAcquire(far, 0d));
            var higher = new RemoteInterestRequest("c", "E", "F", new Vector3(0f, 0f, 0f), 0, RemoteInterestTier.CrossingReady, PortalRemoteSimulation.RecordOnly);
            Assert.True(interest.TryAcquire(higher, 0d));
            // Zone (0,0) is held by both origin requests, so it counts two references and takes
            // the higher tier, CrossingReady.
            Assert.True(interest.TryGet(new ZoneCoordinate(0, 0), out var centre));
            Assert.Equal(RemoteInterestTier.CrossingReady, centre.Tier);
            Assert.Equal(2, centre.ReferenceCount);
            // zones another owner already holds are not counted again against the budget
            Assert.True(interest.TryAcquire(new RemoteInterestRequest("d", "G", "H", new Vector3(0f, 0f, 0f), 1, RemoteInterestTier.Render, PortalRemoteSimulation.None), 0d));

            interest.Release("a", 5d);
            interest.Release("c", 5d);
            interest.Release("d", 5d);
            // Released at 5 s with 10 s of grace, nothing unloads at 14 s. Released zones no
            // longer count against the budget, since the far request now succeeds, and at 15 s the
            // nine zones around the origin unload.
            Assert.Equal(0, interest.Tick(14d));
            Assert.True(interest.TryAcquire(far, 14d));
            Assert.Equal(9, interest.Tick(15d));
            Assert.Throws<ArgumentOutOfRangeException>(() => interest.Configure(0, 1d));
        }

        [Fact]
        public void AuthorityIssuesATicketOnlyForAProvenCrossing()
        {
            var (manager, a, b) = LinkedPair();
            var authority = new PortalAuthority(manager);
            var request = new PortalTraversalRequest("player", "A", "B", a.ConnectionRevision, Vector3.Zero, new Vector3(0f, 0f, 4f), 1);
            // A step from z -0.1 to z 0.1 through A, at the speed the request claims, earns a
            // ticket that names B as destination.
            Assert.True(authority.TryValidate(request, new Vector3(0f, 0f, -.1f), new Vector3(0f, 0f, .1f), new Vector3(0f, 0f, 4f), out var ticket));
            Assert.Same(b, ticket.Destination);
            Assert.Equal("B", ticket.Transform.DestinationPortalId);

            // At x 5 the step misses A's opening, and a speed of 400 against the claimed 4 is
            // refused. A request carrying an older connection revision is refused as stale.
            Assert.False(authority.TryValidate(request, new Vector3(5f, 0f, -.1f), new Vector3(5f, 0f, .1f), Vector3.Zero, out _));
            Assert.False(authority.TryValidate(request, new Vector3(0f, 0f, -.1f), new Vector3(0f, 0f, .1f), new Vector3(0f, 0f, 400f), out _));
            var stale = new PortalTraversalRequest("player", "A", "B", a.ConnectionRevision - 1, Vector3.Zero, Vector3.Zero, 2);
            Assert.False(authority.TryValidate(stale, new Vector3(0f, 0f, -.1f), new Vector3(0f, 0f, .1f), Vector3.Zero, out _));
        }

        [Fact]
        public void ConfigurationValidateClampsIntoWorkingRanges()
        {
            var configuration = new Solvalia.Configuration.PortalConfiguration
            {
                MaxRemoteZonesPerPlayer = 0, RemoteUnloadGraceSeconds = double.NaN, PortalRenderScale = 3f, RenderZoneRadius = -1,
            };
            // Zero zones is raised to 1, a NaN grace falls back to 10, the render scale is cut to
            // 1 and a negative radius becomes 0. The last line checks that the interest manager
            // accepts the clamped values.
            configuration.Validate();
            Assert.Equal(1, configuration.MaxRemoteZonesPerPlayer);
            Assert.Equal(10d, configuration.RemoteUnloadGraceSeconds);
            Assert.Equal(1f, configuration.PortalRenderScale);
            Assert.Equal(0, configuration.RenderZoneRadius);
            new PortalInterestManager(configuration.MaxRemoteZonesPerPlayer, configuration.RemoteUnloadGraceSeconds);
        }
    }
}
