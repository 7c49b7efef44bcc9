/*
 * Drives gate travel end to end on a test host and checks the results through positions,
 * velocities, hover text, log lines and the traversal counter stored on each traveller's ZDO. Most
 * tests start from Pair or ReadyPair, which build the far gate B first and the near gate A at the
 * origin, give both the tag "home", and step the engine until the log reports one linked pair. The
 * constructor subscribes Record to CyronorApi.Traversed, so each crossing raised afterwards is
 * kept with the velocity its body had at that moment. The remaining helpers build bare creatures,
 * gravity-free thrown items and a Sled handler that can veto its own crossing.
 */
using System.Collections.Generic;
using System.Linq;
using Solvalia.Core;
using Solvalia.Valheim;
using UnityEngine;
using Xunit;

namespace Solvalia.Tests
{
    /// <summary>Travel through Cyronor gates: players, objects, projectiles and creatures, and the rules at the gates.</summary>
    public class TravelTests : HostTest
    {
        // Gate A at the origin facing +Z, gate B at (30, 0, 10) facing +X: a point (x, y, z) near A maps to (30 - z, y, 10 + x).
        private static readonly Vector3 NearB = new Vector3(30f, 0f, 10f);
        /// <summary>
        /// Filled only by Record, together with _velocities, so entry i of one list belongs to
        /// entry i of the other; a velocity is found through FindIndex on this list.
        /// </summary>
        private readonly List<CyronorTraversal> _traversals = new List<CyronorTraversal>();
        private readonly List<Vector3> _velocities = new List<Vector3>();

        /// <summary>
        /// Each test gets its own instance, and every traversal raised after this subscription
        /// lands in that instance's lists.
        /// </summary>
        public TravelTests() => CyronorApi.Traversed += Record;

        private void Record(CyronorTraversal traversal)
        {
            _traversals.Add(traversal);
            // The velocity is read inside the event because later frames go on changing it; a
            // traveller without a Rigidbody is recorded as standing still.
            _velocities.Add(traversal.Traveller.GetComponent<Rigidbody>()?.velocity ?? Vector3.zero);
        }

        /// <summary>
        /// Rebuilt from the whole log on every read, so a check limited to new lines takes
        /// Substring from a length saved before the action.
        /// </summary>
        private string Text => Log.ToString();

        /// <summary>
        /// Gate B's ZDO, kept as a ZDO because B's GameObject exists only while its zone is loaded.
        /// </summary>
        private ZDO _far;

        private ZDO _near;

        /// <summary>
        /// The same id strings that the gate log lines and Portal.Id use, so they can be spliced
        /// into expected messages.
        /// </summary>
        private string FarId => _far.m_uid.ToString();

        private string NearId => _near.m_uid.ToString();

        /// <summary>
        /// Null whenever B's zone is not instantiated, for example right after Pair with B at (300,
        /// 0, 50).
        /// </summary>
        private Cyronor FarGate => ZNetScene.instance.FindInstance(_far)?.GetComponent<Cyronor>();

        /// <summary>
        /// B is built at far with the given yaw (90 by default, facing +X) and A at the origin
        /// facing +Z; the shared tag "home" is what links them.
        /// </summary>
        private (Cyronor A, Cyronor B) Pair(Vector3 far, float yaw = 90f)
        {
            Cyronor b = Host.Build(far, yaw);
            _far = b.Zdo;
            Host.Name(b, "home");
            Cyronor a = Host.Build(Vector3.zero, 0f);
            Host.Name(a, "home");
            _near = a.Zdo;
            // Gives up after 300 frames even if the line never appears, leaving the assertions
            // that follow to catch a missing link.
            for (int frame = 0; frame < 300 && !Text.Contains("1 linked pair(s)"); frame++) EngineLoop.Step();
            return (a, b);
        }

        private (Cyronor A, Cyronor B) ReadyPair()
        {
            var pair = Pair(NearB);
            // Two more seconds let B's area load, so the pair is ready for a live crossing at
            // once.
            Host.Run(2f);
            return pair;
        }

        // The player stands just behind A, facing through it, and walks on.
        private void WalkThrough(float seconds = .6f)
        {
            // Starts 1.2 m behind A's plane at z = 0, facing +Z, and settles for .3 s before
            // walking; the default .6 s walk is enough to carry the player past the plane.
            Host.MoveTo(new Vector3(.2f, 0f, -1.2f), 0f);
            Host.Run(.3f);
            Host.Walk(4f, seconds);
        }

        /// <summary>
        /// A minimal Character for the crossing rules: gravity is off so a velocity set by a test
        /// holds, and the ZNetView gives it a ZDO for the traversal counter.
        /// </summary>
        private static Character Creature(string name, Vector3 at, float radius = .4f, float height = 1.4f, bool ai = false)
        {
            var body = new GameObject(name);
            body.transform.position = at;
            body.AddComponent<Rigidbody>().useGravity = false;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            // Raising the centre by half the height puts the capsule's base at the given point;
            // the troll's radius 1 and height 3 span y 0 to 3 and appear in the log as 2.00 x 3.00
            // m.
            capsule.center = new Vector3(0f, height / 2f, 0f);
            body.AddComponent<ZNetView>();
            var character = body.AddComponent<Character>();
            if (ai)
            {
                // The AI and the character must point at each other so a target set on the
                // MonsterAI moves this character.
                var monster = body.AddComponent<MonsterAI>();
                character.m_baseAI = monster;
                monster.m_character = character;
            }
            return character;
        }

        /// <summary>
        /// With gravity off, the item keeps a straight line at the given velocity, which makes its
        /// crossing point and its mapped exit position easy to predict.
        /// </summary>
        private static GameObject Thrown(string prefab, Vector3 at, Vector3 velocity)
        {
            GameObject item = StandInWorld.Build(prefab, at, Quaternion.identity);
            var body = item.GetComponent<Rigidbody>();
            body.useGravity = false;
            body.velocity = velocity;
            return item;
        }

        /// <summary>
        /// Reads the counter the gate stores on the traveller's ZDO, 0 if it was never set; the
        /// traveller needs a ZNetView with a ZDO.
        /// </summary>
        private static int Traversals(GameObject traveller) =>
            traveller.GetComponent<ZNetView>().GetZDO().GetInt("SeamlessPortal_Traversals", 0);

        /// <summary>
        /// Copper ore serves as the item the teleport rules refuse, both in the player's inventory
        /// and as a loose drop.
        /// </summary>
        private static GameObject Ore() => ZNetScene.instance.GetPrefab("CopperOre");

        /// <summary>
        /// Puts the ore's item data into the player's inventory, so the item rules see it on the
        /// player.
        /// </summary>
        private void Carry(GameObject prefab) => Host.Player.GetInventory().AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone());

        /// <summary>
        /// A handler for an object registered with CyronorApi: Allow is returned from CanTraverse
        /// to accept or refuse a crossing, and Crossed counts OnTraversed calls;
        /// HandlesOwnTransform is false, and a crossed sled ends up at B's side.
        /// </summary>
        public sealed class Sled : MonoBehaviour, ICyronorTravellerHandler
        {
            public bool Allow = true;
            public int Crossed;
            public bool CanTraverse(CyronorTraversal traversal) => Allow;
            public bool HandlesOwnTransform => false;
            public void OnTraversed(CyronorTraversal traversal) => Crossed++;
        }

        [Fact]
        public void DiscoveryRegistersLoadedGatesRemoteEndpointsAndFeeders()
        {
            // At (300, 0, 50) B is outside the loaded area at first, so discovery sees one live
            // gate and one remote endpoint.
            var (a, b) = Pair(new Vector3(300f, 0f, 50f));
            Assert.Contains("Cyronor discovery: 1 live portal(s), 1 linked pair(s), 1 remote endpoint(s).", Text);
            Assert.True(SolvaliaPlugin.Manager.TryGetLinkedPair(NearId, out Portal near, out Portal far));
            Assert.Equal(FarId, far.Id);
            // B's pose position, converted to Unity space, sits about 1.2 m above B's base.
            Near(new Vector3(300f, 1.2f, 50f), ValheimPortalMath.ToUnity(far.Pose.Position), .15f);

            // After three seconds B's area has loaded, so both gates are live and none is remote.
            Host.Run(3f);
            Assert.Contains("Cyronor discovery: 2 live portal(s), 1 linked pair(s), 0 remote endpoint(s).", Text);
            Assert.Contains($"Cyronor {FarId} opening measured from its frame (Collider): 2.17 x 2.40 m", Text);
            // Both ends of the pair point back to each other.
            Assert.Same(near, far.Pair);

            // A feeder links one way into B; a third gate on a taken tag finds no partner.
            Cyronor feeder = Host.Build(new Vector3(-20f, 0f, 0f), 0f);
            // A third gate on the taken tag "home"; the linked pair keeps it out, so it gets no
            // partner.
            Cyronor spare = Host.Build(new Vector3(20f, 0f, 0f), 0f);
            Host.Name(spare, "home");
            // The feeder's link to B is requested with true, unlike the vanilla link later that
            // passes false.
            CyronorRelink.Request(feeder.Zdo.m_uid, _far.m_uid, true);
            Host.Run(2f);
            // The feeder reaches B, yet B's partner stays A: the one-way link does not take B away
            // from the pair.
            Assert.True(SolvaliaPlugin.Manager.TryGetLinkedPair(feeder.Id, out _, out Portal fed));
            Assert.Equal(FarId, fed.Id);
            Assert.Equal(NearId, fed.Pair.Id);
            Assert.False(SolvaliaPlugin.Manager.IsLinked(spare.Id));
            Assert.Contains("No destination", spare.GetHoverText());
            Assert.Equal(3, SolvaliaPlugin.Manager.LivePortals.Count);
        }

        [Fact]
        public void ExitStreamsWithinTheBudgetTheWaitingPlayerForcesItAndTheDepartedAreaIsKept()
        {
            // Turns on the per-second streaming stats line that is matched below.
            PortalManagerConfig.LogStreamingStats.Value = true;
            // The once-a-second clock of the stats line is kept from an earlier host start in this process.
            typeof(PortalStreamingStats).GetField("_nextLogAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
            // B is far enough away that A shows a loading far side and B has no instance yet.
            var (a, b) = Pair(new Vector3(300f, 0f, 50f));
            Assert.Contains("Connected, far side loading", a.GetHoverText());
            Assert.Null(ZNetScene.instance.FindInstance(_far));

            // Starts only .6 m from the plane, so the short walk reaches A before B is loaded.
            Host.MoveTo(new Vector3(.2f, 0f, -.6f), 0f);
            Host.Walk(4f, .3f);
            Assert.Contains($"Cyronor {NearId}: player is waiting, forcing its exit {FarId} to load.", Text);
            Assert.Contains("[Message] The far side is loading (", Text);
            // The player is held in front of A's plane while B's area is forced to load.
            Assert.True(Host.Player.transform.position.z < .1f);

            // Walking on, B's zone loads and the crossing goes ahead.
            Host.Walk(4f, 1f);
            Assert.True(ZoneSystem.instance.IsZoneLoaded(new Vector3(300f, 0f, 50f)));
            Assert.NotNull(ZNetScene.instance.FindInstance(_far));
            Assert.Contains($"Player crossed Cyronor {NearId} -> {FarId}", Text);
            Host.Run(1.2f);
            Assert.Contains("[Connected]", FarGate.GetHoverText());
            // Requires at least one exit object created in a stats line.
            Assert.Matches(@"Portal streaming/s: zones \d+ spawned, .*exit objects [1-9]\d* created", Text);
            Assert.Contains("retained 1 area(s), 9 zone(s).", Text);
            // A is still instantiated after the player has gone, because the area just left is
            // retained.
            Assert.NotNull(ZNetScene.instance.FindInstance(a.Zdo));
        }

        [Fact]
        public void AnExitThatCannotLoadWithinTheBudgetFallsBackToTheLoadingScreen()
        {
            // Limits remote zones to four, which is too few for B's exit, so the far side never
            // finishes loading.
            PortalManagerConfig.MaxRemoteZones.Value = 4;
            var (a, b) = Pair(new Vector3(300f, 0f, 50f));
            Host.MoveTo(new Vector3(.2f, 0f, -.6f), 0f);
            // Each step resets the forward speed of 4 and advances .1 s; the loop ends after 90
            // steps or once the player is past x = 100, which only the jump to B's side can
            // produce.
            for (int frame = 0; frame < 90 && Host.Player.transform.position.x < 100f; frame++)
            {
                Host.Player.m_body.velocity = Host.Player.transform.forward * 4f;
                EngineLoop.Step(.1f);
                // At step 70, seven seconds in, the player is still in front of A's plane.
                if (frame == 70) Assert.True(Host.Player.transform.position.z < .1f, "held back while the exit loads");
            }
            Assert.Contains("[Message] The far side is loading (terrain 0/9)", Text);
            Assert.DoesNotContain("Portal interest: 1 nearby destination request(s)", Text);
            Assert.Contains("[Message] The far side is slow to load: teleporting instead", Text);
            Assert.Contains($"Player used classic Cyronor {NearId} -> {FarId}.", Text);
            // The loading-screen jump lands near B at x = 300.
            Assert.True(Host.Player.transform.position.x > 290f);
            // The loading-screen jump moves the camera with no crossing transition.
            Assert.Contains($"Cyronor transition: camera passed gate {NearId} without the player; no crossing transition.", Text);
            Assert.Null(GameObject.Find("CyronorThreshold"));
        }

        [Fact]
        public void ExitZonesAreSpawnedOneAFrameAndThreeAFrameWhileThePlayerWaits()
        {
            Pair(new Vector3(300f, 0f, 50f));
            // The exit's zone is (5, 1); its crossing-ready interest reaches three zones around it.
            int Loaded() => ZoneSystem.instance.m_zones.Keys.Count(zone => Mathf.Abs(zone.x - 5) <= 3 && Mathf.Abs(zone.y - 1) <= 3);
            // counts[0] is the number before any step, followed by the count after each of six
            // steps.
            var counts = new List<int> { Loaded() };
            for (int frame = 0; frame < 6; frame++)
            {
                EngineLoop.Step();
                counts.Add(Loaded());
            }
            // Exactly one new zone per frame: a start of 10 must be followed by 11 through 16.
            Assert.Equal(Enumerable.Range(counts[0], 7), counts);

            Host.MoveTo(new Vector3(.2f, 0f, -.6f), 0f);
            // Pushes the player into A at 4 m/s in steps of .02 s until the gate reports it is
            // waiting.
            for (int frame = 0; frame < 20 && !Text.Contains("player is waiting"); frame++)
            {
                Host.Player.m_body.velocity = new Vector3(0f, 0f, 4f);
                EngineLoop.Step(.02f);
            }
            int before = Loaded();
            EngineLoop.Step(.02f);
            // While the player waits, the same window gains three zones in a single frame.
            Assert.Equal(before + 3, Loaded());

            // Once the gate stops showing its far side, the exit's objects go at most sixteen a tick.
            Host.MoveTo(new Vector3(.2f, 0f, -3f), 0f);
            // Forty logs in an 8 by 5 grid from (290, 0, 45) to (297, 0, 49), inside B's exit
            // area; log 13, for instance, lies at (295, 0, 46).
            var logs = Enumerable.Range(0, 40).Select(i => StandInWorld.Build("Wood", new Vector3(290f + i % 8, 0f, 45f + i / 8), Quaternion.identity)
                .GetComponent<ZNetView>().GetZDO()).ToList();
            // A second of running gets all forty instantiated before the removal is counted.
            Host.Run(1f);
            int Kept() => logs.Count(zdo => ZNetScene.instance.FindInstance(zdo) != null);
            Assert.Equal(40, Kept());
            // Switching A's live view off makes B's objects go.
            CyronorLiveView.RequestLive(_near.m_uid, false);
            // Counts the survivors after each step for up to 300 steps; at sixteen a step, forty
            // logs need at least three steps to reach zero.
            for (int frame = 0, kept = 40; frame < 300 && kept > 0; frame++)
            {
                EngineLoop.Step();
                int now = Kept();
                Assert.True(kept - now <= 16, $"{kept - now} objects went in one tick");
                kept = now;
            }
            Assert.Equal(0, Kept());
        }

        [Fact]
        public void PlayerCrossesALiveGateMappedWithItsCartAndAClassicGateByTeleport()
        {
            var (a, b) = ReadyPair();
            // The cart is attached to the player 2 m behind it, at (.2, 0, -3.2), and has a
            // ZNetView so its own counter can be read.
            var cart = new GameObject("Cart");
            cart.transform.position = new Vector3(.2f, 0f, -3.2f);
            cart.AddComponent<Rigidbody>().useGravity = false;
            cart.AddComponent<ZNetView>();
            cart.AddComponent<Vagon>().m_attachedTo = Host.Player;

            Host.MoveTo(new Vector3(.2f, 0f, -1.2f), 0f);
            Host.Run(.3f);
            Host.Walk(4f, .36f);
            Player player = Host.Player;
            // Exit side -1 and a turn of 270: facing +Z at A becomes facing -X at B.
            Assert.Contains($"Player crossed Cyronor {NearId} -> {FarId} (exit side -1, look yaw 0 -> 270, portal turn 270).", Text);
            // By the mapping (30 - z, y, 10 + x), a player just past A's plane with z between 0
            // and 1 arrives at x between 29 and 30, and x = .2 gives z = 10.2.
            Assert.True(player.transform.position.x < 30f && player.transform.position.x > 29f);
            Near(new Vector3(player.transform.position.x, 0f, 10.2f), player.transform.position);
            Assert.Equal(270f, player.transform.eulerAngles.y, 0);
            // The walking velocity (0, 0, 4) is turned with the player into (-4, 0, 0).
            Near(new Vector3(-4f, 0f, 0f), _velocities[_traversals.FindIndex(t => t.Traveller == player.gameObject)]);
            Near(Vector3.left, player.m_eye.forward);
            Assert.Equal(270f, player.m_lookYaw.eulerAngles.y, 0);
            // The cart, still 3.2 m behind A's plane at z = -3.2, is placed at 30 + 3.2 = 33.2,
            // the same distance on the far side of B's plane.
            Near(new Vector3(30f + 3.2f, 0f, 10.2f), cart.transform.position, .1f);
            Assert.Equal(1, Traversals(player.gameObject));
            Assert.Equal(1, Traversals(cart));
            CyronorTraversal crossing = _traversals.Single(t => t.Traveller == player.gameObject);
            Assert.Equal((NearId, FarId, -1), (crossing.SourcePortalId, crossing.DestinationPortalId, crossing.ExitSide));
            Host.Run(.1f);
            // A tenth of a second later the camera has caught up with the player's eye.
            Near(player.m_eye.position, GameCamera.instance.transform.position);

            // Back through B, then through A as a classic gate.
            Host.Run(1f);
            // Walking backwards from behind B moves the player along +X back over B's plane.
            Host.Walk(-4f, .6f);
            Assert.Contains($"Player crossed Cyronor {FarId} -> {NearId} (exit side -1, look yaw 270 -> 0, portal turn 90).", Text);
            // The reverse mapping (x - 30 becomes -z, z - 10 becomes x) puts a player who passed x
            // = 30 behind A with z < 0 and x back at .2.
            Assert.True(player.transform.position.z < -.3f && Mathf.Abs(player.transform.position.x - .2f) < .05f);
            Assert.Equal(2, Traversals(player.gameObject));
            // Turns A into a classic gate, so the next passage is a teleport, not a mapped
            // crossing.
            CyronorLiveView.Request(a.Zdo.m_uid, CyronorLiveMode.Classic);
            Host.Run(1f);
            Assert.Contains("Connected, classic teleport", a.GetHoverText());
            WalkThrough();
            Assert.Contains($"Player used classic Cyronor {NearId} -> {FarId}.", Text);
            // A classic jump lands between x = 25 and 29, at B's side.
            Assert.True(player.transform.position.x < 29f && player.transform.position.x > 25f);
            // The stat reads 1 after two live crossings and one classic use, so only the classic
            // use counted.
            Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);
        }

        [Fact]
        public void PlayerIsHeldBackWithTheGatesMessageWhenTheGateRefuses()
        {
            var (a, _) = ReadyPair();
            // Checks one refusal: the 1.1 s wait comes before each attempt, the player must still
            // stand in front of A, well short of x = 30, and the gate's message must appear as a
            // whole line after the saved length.
            void Refused(string message)
            {
                int from = Text.Length;
                Host.Run(1.1f);
                WalkThrough();
                Assert.True(Host.Player.transform.position.z < .2f && Host.Player.transform.position.x < 1f, message);
                Assert.Contains("[Message] " + message + "\n", Text.Substring(from));
            }

            // Sealing A's back side refuses the approach from -Z used by WalkThrough.
            SolvaliaSeal.Request(a.Zdo.m_uid, PortalSealedSide.Back);
            Refused("This side is sealed");
            SolvaliaSeal.Request(a.Zdo.m_uid, PortalSealedSide.None);
            // Each refusal's setting is undone before the next, so every attempt fails for exactly
            // one reason.
            CyronorDirection.Request(a.Zdo.m_uid, PortalTraversalDirection.InboundOnly);
            Refused("This gate is one-way: you cannot cross from here");
            CyronorDirection.Request(a.Zdo.m_uid, PortalTraversalDirection.Both);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
            Refused("Blocked");
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals);
            // The boss key blocks only while a boss event is set.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBossPortals);
            RandEventSystem.instance.m_bossEvent = "boss_eikthyr";
            Refused("Blocked by the boss");
            RandEventSystem.instance.m_bossEvent = null;
            // None of the four refused attempts moved the counter.
            Assert.Equal(0, Traversals(Host.Player.gameObject));

            // The boss key alone, with no boss about, lets the player through.
            Host.Run(1.1f);
            // NoBossPortals is still set here, but with m_bossEvent cleared the crossing succeeds.
            WalkThrough();
            Assert.Equal(1, Traversals(Host.Player.gameObject));
        }

        [Fact]
        public void CameraCrossingIntoAnotherBiomeDrivesTheTransitionWashesAndExposure()
        {
            // B at (1600, 0, 0); the wait before walking lets its area load.
            var (a, b) = Pair(new Vector3(1600f, 0f, 0f));
            Host.Run(2.5f);
            // The scene must hold exactly one post-processing behaviour; its eye adaptation
            // settings are read after the crossing.
            var exposure = Object.FindObjectsOfType<UnityEngine.PostProcessing.PostProcessingBehaviour>().Single().profile.eyeAdaptation;
            // A marker value: a different value after the crossing shows the crossing changed the
            // environment period.
            EnvMan.instance.m_environmentPeriod = 12345L;
            WalkThrough(.4f);
            Assert.Contains($"Cyronor transition: camera crossing of gate {NearId} taken from a 1599.", Text);
            Assert.Contains($"Cyronor transition: camera crossed gate {NearId} (build-up", Text);
            Assert.Contains("Cyronor transition: warp on Main Camera", Text);
            Assert.NotNull(GameObject.Find("CyronorThreshold"));
            // Eye adaptation is fast right after the crossing and back to 2 two seconds later.
            Assert.Equal(8f, exposure.settings.speedUp);
            Assert.NotEqual(12345L, EnvMan.instance.m_environmentPeriod);
            Near(Host.Player.m_eye.position, GameCamera.instance.transform.position);
            Host.Run(2f);
            Assert.Equal(2f, exposure.settings.speedUp);
            Assert.Equal(FarId, _traversals.Single().DestinationPortalId);
        }

        [Fact]
        public void ItemsThrownObjectsRegisteredActorsAndProjectilesCross()
        {
            // 75 steps of .02 s give the travellers 1.5 s in all.
            var (a, b) = ReadyPair();
            Host.MoveTo(new Vector3(3f, 0f, -3f), 0f);
            // Wood at 3 m/s from z = -1.5 covers 4.5 m, ending 3 m past the plane; the mapping
            // sends x = .3, z = 3 to (27, 1, 10.3).
            GameObject wood = Thrown("Wood", new Vector3(.3f, 1f, -1.5f), new Vector3(0f, 0f, 3f));
            // Stone from z = -2.5 ends 2 m past the plane, at (28, 1, 9.7).
            GameObject stone = Thrown("Stone", new Vector3(-.3f, 1f, -2.5f), new Vector3(0f, 0f, 3f));
            // A kinematic box moved by hand, registered so its Sled handler is asked at the gate.
            Sled Actor(string name, float x, bool allow)
            {
                var actor = new GameObject(name);
                actor.transform.position = new Vector3(x, 1.5f, -1.5f);
                actor.AddComponent<Rigidbody>().isKinematic = true;
                actor.AddComponent<BoxCollider>().size = new Vector3(.4f, .4f, .4f);
                var sled = actor.AddComponent<Sled>();
                sled.Allow = allow;
                CyronorApi.RegisterTraveller(actor);
                return sled;
            }
            // One actor is allowed and one vetoed, half a metre either side of A's centre.
            Sled sled = Actor("Sled", -.5f, true), vetoed = Actor("Sledge", .5f, false);
            var arrow = new GameObject("arrow");
            // Its tenth step ends exactly on A's plane.
            arrow.transform.position = new Vector3(0f, 1.2f, -2f);
            arrow.AddComponent<ZNetView>();
            var projectile = arrow.AddComponent<Projectile>();
            // A velocity of 10 along +Z moves the arrow .2 m per .02 s step, from z = -2 to A's
            // plane in ten steps.
            projectile.Setup(null, new Vector3(0f, 0f, 10f));

            for (int step = 0; step < 75; step++)
            {
                // Each actor moves .05 m along its own forward while its x stays below 10; after
                // the crossing the sled is past x = 29, so pushing stops there.
                foreach (Sled moving in new[] { sled, vetoed })
                    if (moving.transform.position.x < 10f) moving.transform.position += moving.transform.forward * .05f;
                EngineLoop.Step(.02f);
            }

            // The velocity is turned as well, from (0, 0, 3) to (-3, 0, 0).
            Near(new Vector3(30f - 3f, 1f, 10.3f), wood.transform.position, .1f);
            Near(new Vector3(-3f, 0f, 0f), wood.GetComponent<Rigidbody>().velocity);
            Near(new Vector3(30f - 2f, 1f, 9.7f), stone.transform.position, .1f);
            Assert.Equal(1, Traversals(wood));
            // The crossing line ends with a full stop right after the exit id.
            Assert.Contains(" crossed Cyronor " + NearId + " -> " + FarId + ".", Text);
            Assert.Equal(1, sled.Crossed);
            Assert.True(sled.transform.position.x > 29f);
            Assert.Equal(0, vetoed.Crossed);
            // The vetoed box, pushed 3.75 m from z = -1.5, ends near z = 2.25 on A's far side with
            // its x unchanged: it passed the plane without crossing.
            Assert.True(vetoed.transform.position.z > 1f && vetoed.transform.position.x < 1f);
            // After ten steps the remaining 1.3 s at 10 m/s along -X take the arrow from x = 30 to
            // about 17, inside 15 to 19.
            Near(new Vector3(-10f, 0f, 0f), projectile.m_vel);
            Assert.InRange(arrow.transform.position.x, 15f, 19f);
            Near(new Vector3(arrow.transform.position.x, 1.2f, 10f), arrow.transform.position);
            // Exactly four travellers crossed; the vetoed one never appears.
            Assert.Equal(new[] { "Wood(Clone)", "Stone(Clone)", "Sled", "arrow" }.OrderBy(n => n),
                _traversals.Select(t => t.Traveller.name).OrderBy(n => n));
            Assert.All(_traversals, t => Assert.Equal((NearId, FarId), (t.SourcePortalId, t.DestinationPortalId)));
        }

        [Fact]
        public void TravellersAreWatchedNearGatesOnlyAndDoNotBounceBack()
        {
            // At 20 m/s the wood reaches the plane within about .08 s.
            ReadyPair();
            Host.MoveTo(new Vector3(3f, 0f, -3f), 0f);
            GameObject wood = Thrown("Wood", new Vector3(.3f, 1f, -1.5f), new Vector3(0f, 0f, 20f));
            // The stone rests .05 m short of A's plane.
            GameObject resting = Thrown("Stone", new Vector3(-.3f, 1f, -.05f), Vector3.zero);
            Host.Run(.3f);
            Assert.Equal(1, Traversals(wood));
            // A CyronorTraveller component marks a body the gates are watching.
            Assert.NotNull(wood.GetComponent<CyronorTraveller>());
            // Turned straight back, it re-enters B only once it has cleared the exit plane.
            wood.GetComponent<Rigidbody>().velocity = new Vector3(20f, 0f, 0f);
            // Moving along +X from its exit point, the wood re-crosses B back to A's side.
            Host.Run(.4f);
            Assert.Equal(2, Traversals(wood));
            // Reversing the mapping puts the wood behind A, at z < -1.
            Assert.True(wood.transform.position.z < -1f && wood.transform.position.x < 1f);
            // A body resting at the plane is watched but does not cross.
            Assert.NotNull(resting.GetComponent<CyronorTraveller>());
            Assert.Equal(0, Traversals(resting));
            // Far from every gate for more than 4 s, a traveller is let go.
            Host.Run(5.5f);
            // Moving away at 20 m/s, the wood is far from every gate and loses the component,
            // while the stone at A's plane keeps it.
            Assert.Null(wood.GetComponent<CyronorTraveller>());
            Assert.NotNull(resting.GetComponent<CyronorTraveller>());
        }

        [Fact]
        public void CreaturesCrossWithinTheRulesAndWaitOutTheCooldown()
        {
            var (a, b) = ReadyPair();
            Host.MoveTo(new Vector3(3f, 0f, -3f), 0f);
            // The names are matched against a comma list with a space after the comma.
            PortalManagerConfig.ExcludedCreatures.Value = "Deer, Wolf";
            // Greyling and wolf start 1.5 m behind the plane, 0.6 m either side of the troll; boss
            // and lox start 2.5 m behind.
            Character greyling = Creature("Greyling", new Vector3(-.6f, 0f, -1.5f));
            // Radius 1 and height 3, larger than the opening in both directions.
            Character troll = Creature("Troll", new Vector3(0f, 0f, -1.5f), 1f, 3f);
            Character wolf = Creature("Wolf", new Vector3(.6f, 0f, -1.5f));
            Character boss = Creature("Eikthyr", new Vector3(.3f, 0f, -2.5f));
            boss.m_boss = true;
            Character lox = Creature("Lox", new Vector3(-.3f, 0f, -2.5f));
            lox.m_tamed = true;
            // A tamed creature with a rider is refused.
            lox.gameObject.AddComponent<Tameable>().m_haveRider = true;
            Character[] all = { greyling, troll, wolf, boss, lox };
            // Set before the creatures move, so it covers the first crossing.
            PortalManagerConfig.CreatureTraversalCooldown.Value = 10f;
            foreach (Character creature in all) creature.m_body.velocity = new Vector3(0f, 0f, 3f);
            // At 3 m/s for 1.1 s the greyling travels 3.3 m, ending 1.8 m past the plane.
            Host.Run(1.1f);

            // Mapping x = -.6, z = 1.8 gives x = 30 - 1.8 and z = 9.4.
            Near(new Vector3(30f - 1.8f, .05f, 9.4f), greyling.transform.position, .1f);
            Assert.Equal(270f, greyling.transform.eulerAngles.y, 0);
            Assert.Contains($"Greyling crossed Cyronor {NearId} -> {FarId}.", Text);
            Assert.Contains($"[Cyronor] Troll rejected at {NearId}: exceeds portal size (2.00 x 3.00 m).", Text);
            Assert.Contains($"[Cyronor] Wolf rejected at {NearId}: excluded in ExcludedCreatures.", Text);
            Assert.Contains($"[Cyronor] Eikthyr rejected at {NearId}: bosses never cross.", Text);
            Assert.Contains($"[Cyronor] Lox rejected at {NearId}: has a rider.", Text);
            // Every creature except the greyling is still on A's side.
            foreach (Character stayed in all.Skip(1)) Assert.True(stayed.transform.position.x < 1f, stayed.name);
            Assert.Equal(1, Traversals(greyling.gameObject));

            // Turned straight back into B, it is refused until the cooldown is over.
            greyling.m_body.velocity = new Vector3(3f, 0f, 0f);
            // At 3 m/s the greyling goes from about x = 28.2 to 31.8 in 1.2 s, past B's plane
            // without a crossing, because the ten-second cooldown is still running.
            Host.Run(1.2f);
            Assert.True(greyling.transform.position.x > 30.5f);
            Assert.Equal(1, Traversals(greyling.gameObject));
        }

        [Fact]
        public void CreatureRoutesThroughAGateTowardItsTarget()
        {
            var (a, b) = ReadyPair();
            // The player stands 10 m from B's plane, on B's exit side.
            Host.MoveTo(new Vector3(20f, 0f, 10f), 0f);
            Character greyling = Creature("Greyling", new Vector3(.3f, 0f, -6f), ai: true);
            PortalManagerConfig.ExcludedCreatures.Value = "Wolf";
            Character wolf = Creature("Wolf", new Vector3(-3f, 0f, -6f), ai: true);
            foreach (Character hunter in new[] { greyling, wolf })
            {
                var monster = (MonsterAI)hunter.m_baseAI;
                monster.m_targetCreature = Host.Player;
                monster.m_alerted = true;
            }
            Host.Run(3.5f);

            // The direct figure follows from the positions: from (.3, 0, -6) to (20, 0, 10) is the
            // square root of 19.7² + 16², about 25 m.
            Assert.Contains($"[Cyronor] Greyling selected gate {NearId} -> {FarId} (route 13 m, direct 25 m).", Text);
            Assert.Contains($"Greyling crossed Cyronor {NearId} -> {FarId}.", Text);
            Assert.True(greyling.transform.position.x > 20f && greyling.transform.position.x < 29f);
            // The excluded wolf is turned away when the gate is chosen as a route, not only at the
            // plane.
            Assert.Contains($"[Cyronor] Wolf rejected for gate {NearId}: excluded in ExcludedCreatures.", Text);
            Assert.Equal(0, Traversals(wolf.gameObject));
            // The wolf starts about 28 m from the player and ends within 16 m, having gone on
            // foot.
            Assert.True(Vector3.Distance(wolf.transform.position, Host.Player.transform.position) < 16f);
        }

        [Fact]
        public void ValheimsItemRulesApplyAtVanillaLinksAndWhenConfigured()
        {
            // Allows A to link to a standard wooden portal placed at NearB facing +X.
            PortalManagerConfig.AllowVanillaLinks.Value = true;
            GameObject vanilla = StandInWorld.Build("portal_wood", NearB, Quaternion.Euler(0f, 90f, 0f));
            Cyronor a = Host.Build(Vector3.zero, 0f);
            Host.Name(a, "home");
            _near = a.Zdo;
            // False here, unlike the feeder link made with true.
            CyronorRelink.Request(a.Zdo.m_uid, vanilla.GetComponent<ZNetView>().GetZDO().m_uid, false);
            Host.Run(2f);
            Assert.Contains("Connected to a portal", a.GetHoverText());

            // Vanilla item rules apply on this link, so carried ore stops the player.
            Carry(Ore());
            WalkThrough();
            Assert.Contains("[Message] You can't teleport carrying those items", Text);
            Assert.True(Host.Player.transform.position.z < .2f);
            // TeleportAll lifts the item rule; the player is still holding the ore.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.TeleportAll);
            WalkThrough(.1f);
            Assert.Contains($"Player used classic Cyronor {NearId} -> {vanilla.GetComponent<ZNetView>().GetZDO().m_uid}.", Text);
            // The classic jump lands about one metre out along +X and one metre up from the wooden
            // portal.
            Near(NearB + new Vector3(1f, 1f, 0f), Host.Player.transform.position, .5f);
        }

        [Fact]
        public void ItemRulesOnEveryGateStopOresOnPlayersCartsAndDroppedItems()
        {
            var (a, b) = ReadyPair();
            // Applies the item rules on gate-to-gate links too.
            PortalManagerConfig.ApplyVanillaItemRules.Value = true;
            Host.MoveTo(new Vector3(3f, 0f, -3f), 0f);
            // Dropped ore moving into the gate is stopped at the plane and never counted.
            GameObject ore = Thrown("CopperOre", new Vector3(-.3f, 1f, -1.5f), new Vector3(0f, 0f, 3f));
            Host.Run(1f);
            Assert.Contains($"CopperOre(Clone) reached Cyronor {NearId} but carries items Valheim does not let through portals.", Text);
            Assert.Equal(0, Traversals(ore));
            Thrown("Wood", new Vector3(.3f, 1f, -1.5f), new Vector3(0f, 0f, 3f));
            Host.Run(1f);
            // The wood is the only traversal, so the ore never crossed.
            Assert.Equal("Wood(Clone)", _traversals.Single().Traveller.name);

            // This cart has no Rigidbody or ZNetView; it only carries a container for the item
            // check.
            var cart = new GameObject("Cart");
            cart.transform.position = new Vector3(.2f, 0f, -3.2f);
            var store = new GameObject("Container");
            store.transform.SetParent(cart.transform, false);
            // The ore sits in a child container of the cart, not on the player.
            store.AddComponent<Container>().GetInventory().AddItem(Ore().GetComponent<ItemDrop>().m_itemData.Clone());
            Vagon vagon = cart.AddComponent<Vagon>();
            vagon.m_attachedTo = Host.Player;
            // Only lines written after this point are searched for the refusal.
            int from = Text.Length;
            WalkThrough();
            Assert.Contains("[Message] You can't teleport carrying those items", Text.Substring(from));
            Assert.Equal(0, Traversals(Host.Player.gameObject));
            // Detaching the cart removes its ore from the check; the ore then goes on the player
            // instead.
            vagon.m_attachedTo = null;
            Carry(Ore());
            Host.Run(1.1f);
            WalkThrough();
            // Ore on the player blocks the crossing just as ore in the cart did.
            Assert.Equal(0, Traversals(Host.Player.gameObject));
            // With the inventory empty, nothing blocks the player any more.
            Host.Player.GetInventory().m_inventory.Clear();
            Host.Run(1.1f);
            WalkThrough();
            Assert.Contains($"Player crossed Cyronor {NearId} -> {FarId}", Text);
        }
    }
}
