/*
 * Tests gate linking end to end through the plug-in. Each test builds gates through the host and
 * moves time on with Host.Run or Idle. It then checks the result three ways: by the link ids on
 * the gates' ZDOs, by hover text, and by lines the plug-in prints into the captured Log. Other
 * players are simulated by adding a ZNetPeer and feeding routed RPCs as if from it, and SentTo
 * reads back the replies sent to that peer. Every test gets a new host from HostTest.
 */
using System.Linq;
using Solvalia.Core;
using Solvalia.Valheim;
using TMPro;
using UnityEngine;
using Xunit;

namespace Solvalia.Tests
{
    /// <summary>Links and per-gate settings, run through the plug-in as the example host starts it.</summary>
    public class LinkTests : HostTest
    {
        /// <summary>
        /// The uid of the guest peer. Its player ID is 5005, which the lock test sets as a gate's
        /// creator.
        /// </summary>
        private const long Guest = 77L;

        /// <summary>
        /// Builds a gate at (x, 0, z) with yaw 0. A tag goes through Host.Name, the same path the
        /// host player uses to rename a gate.
        /// </summary>
        private Cyronor Gate(float x, float z, string tag = null)
        {
            Cyronor gate = Host.Build(new Vector3(x, 0f, z), 0f);
            if (tag != null) Host.Name(gate, tag);
            return gate;
        }

        private static ZDOID Id(Cyronor gate) => gate.Zdo.m_uid;
        /// <summary>
        /// Link reads where a gate leads, ZDOID.None when unlinked. Id is the gate's own ZDO id,
        /// which log lines and RPCs name.
        /// </summary>
        private static ZDOID Link(Cyronor gate) => gate.LinkedPortalId;
        /// <summary>
        /// Joins hover lines with " | " so one Contains can match text that spans several lines.
        /// </summary>
        private static string Line(string text) => text.Replace("\n", " | ");
        /// <summary>
        /// Holds everything printed since the fixture started, so checks also match lines from
        /// earlier steps of a test.
        /// </summary>
        private string Text => Log.ToString();

        // Seconds of idle time, in quarter-second frames.
        private static void Idle(float seconds) => EngineLoop.Run(seconds, .25f);

        /// <summary>
        /// Admin checks match the socket's host name, which is why the admin tests add another
        /// peer's host name to the admin list.
        /// </summary>
        private ZNetPeer AddGuest()
        {
            var peer = new ZNetPeer { m_uid = Guest, m_playerName = "Guest", m_playerID = 5005L, m_socket = new StandInSocket("Steam_77") };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// Hands an RPC to the server as though peer 77 had sent it.
        /// </summary>
        private static void FromGuest(string rpc, params object[] args) => ZRoutedRpc.instance.Receive(Guest, rpc, args);

        /// <summary>
        /// Returns the parameters of each message sent to that peer under that RPC name, joined by
        /// commas, in send order.
        /// </summary>
        private static string[] SentTo(long peer, string rpc) => ZRoutedRpc.instance.m_sentToPeers
            .Where(sent => sent.target == peer && sent.method == rpc).Select(sent => string.Join(",", sent.parameters)).ToArray();

        // The player walks forward through the gate's opening from 1.5 m behind it.
        private void Cross(Cyronor gate)
        {
            // Starts 0.2 m to one side of centre and 1.5 m behind the gate, so the walk goes
            // through the opening and not along its edge.
            Host.MoveTo(gate.transform.position + new Vector3(.2f, 0f, -1.5f), 0f);
            Host.Player.SetLookDir(Vector3.forward);
            Host.Run(1f);
            Host.Walk(4f, .75f);
        }

        /// <summary>
        /// Linked state is read from the runes. Any child renderer, inactive ones included, that
        /// uses the emissive rune material counts.
        /// </summary>
        private static bool RunesGlow(Cyronor gate) => gate.GetComponentsInChildren<MeshRenderer>(true)
            .Any(part => part.sharedMaterial != null && part.sharedMaterial.name == "Odin_MAT_Rune_Emissive");

        // ----- one test per job -----

        [Fact]
        public void ServerAnswersTheHandshakeAndAWardRefusesAGuest()
        {
            // A guest greeting with 1.2.0 gets a logged mismatch and an acknowledgement carrying
            // the server's 1.3.0, so a different version is reported, not refused.
            AddGuest();
            FromGuest("SeamlessPortal_Hello", "1.2.0");
            Assert.Contains("Peer 77 runs Solvalia 1.2.0; this server runs 1.3.0.", Text);
            Assert.Equal(new[] { "1.3.0" }, SentTo(Guest, "SeamlessPortal_HelloAck"));

            Cyronor warded = Gate(10f, 0f, "home");
            Cyronor open = Gate(60f, 0f, "open");
            // The ward stands about 3.6 m from the "home" gate and about 48 m from the "open" one,
            // so only the first is covered.
            StandInWorld.Build("guard_stone", new Vector3(12f, 0f, 3f), Quaternion.identity);
            Idle(10.5f); // wards are rescanned every 10 s

            // Both renames come from the guest, who has no permission on the ward. The warded gate
            // keeps "home" and the guest gets one denial, while the open gate takes the new tag.
            FromGuest("SeamlessPortal_RenameGate", Id(warded), "guest");
            FromGuest("SeamlessPortal_RenameGate", Id(open), "guest");
            Assert.Contains($"Cyronor {Id(warded)}: change from peer 77 refused (inside a ward the player is not permitted on).", Text);
            Assert.Equal(new[] { "$piece_noaccess" }, SentTo(Guest, "SeamlessPortal_Denied"));
            Assert.Equal("home", warded.Tag);
            Assert.Equal("guest", open.Tag);

            // The host itself passes everywhere.
            Host.Name(warded, "host");
            Assert.Equal("host", warded.Tag);
        }

        /// <summary>
        /// A new gate joins Cyronor.Instances, stamps the current key version on its ZDO and gets
        /// its effect components, while CyronorFrost is expected to be absent. Its runes stay dark
        /// while it is unlinked and glow on both gates once they pair on a tag. Removing the
        /// partner's piece clears the link within 3 s and darkens them again.
        /// </summary>
        [Fact]
        public void BuiltGateRegistersAndShowsWhetherItIsLinked()
        {
            Cyronor a = Gate(10f, 0f);
            Cyronor b = Gate(20f, 0f);
            Assert.Contains(a, Cyronor.Instances);
            Assert.Equal(CyronorKeys.CurrentVersion, a.Zdo.GetInt(CyronorKeys.Version));
            Assert.NotNull(a.GetComponent<CyronorWeather>());
            Assert.NotNull(a.GetComponent<CyronorAtmosphere>());
            Assert.NotNull(a.GetComponent<CyronorClimate>());
            Assert.NotNull(a.GetComponent<SolvaliaSoundscape>());
            Assert.NotNull(a.GetComponent<CyronorLightLeak>());
            Assert.Null(a.GetComponent<CyronorFrost>());
            Host.Run(1f);
            Assert.False(RunesGlow(a));

            Host.Name(a, "home");
            Host.Name(b, "home");
            Host.Run(3f);
            Assert.True(RunesGlow(a) && RunesGlow(b));

            b.GetComponent<WearNTear>().Remove();
            Host.Run(3f);
            Assert.Equal(ZDOID.None, Link(a));
            Assert.False(RunesGlow(a));
        }

        [Fact]
        public void HoverShowsTagPartnerStateBiomeAndWaitingHint()
        {
            Cyronor a = Gate(10f, 0f);
            // An untagged gate says in its hover that it needs a tag. Once tagged and alone, it
            // waits for a partner with that tag.
            Assert.Contains("Cyronor: (no tag) | No destination | <color=#c8b27a>No tag: give it one to link.</color>", Line(a.GetHoverText()));

            Host.Name(a, "home");
            Host.Run(2.5f);
            Assert.Contains("Waiting for another gate tagged home.", a.GetHoverText());

            ZDOID id = Id(a);
            Cyronor far = Gate(4600f, 0f, "home"); // the Mountain ring
            ZDOID farId = Id(far);
            Host.MoveTo(new Vector3(10f, 0f, -3f), 0f);
            Host.Run(3f);
            a = ZNetScene.instance.FindInstance(id).GetComponent<Cyronor>(); // built anew when the player came back
            string hover = Line(a.GetHoverText());
            // The rebuilt gate's hover quotes its tag, names the partner and gives the biome at
            // the far end. The link is to the distant gate.
            Assert.StartsWith("Cyronor: \"home\" | Linked to home  [", hover);
            Assert.Contains("Leads to Mountain", hover);
            Assert.DoesNotContain("Waiting", hover);
            Assert.Equal(farId, Link(a));
        }

        [Fact]
        public void PairingByTagTakesTheOldestWaiterFirst()
        {
            // The order of tagging decides the pair. z is tagged first and waits through 2.5 s,
            // then x and y are tagged in that order. z pairs with x, y keeps its waiting tag, and
            // the link is also written as the ZDO's portal connection.
            Cyronor x = Gate(0f, 10f);
            Cyronor y = Gate(10f, 10f);
            Cyronor z = Gate(20f, 10f, "w");
            Host.Run(2.5f);
            Host.Name(x, "w");
            Host.Name(y, "w");
            Host.Run(2.5f);

            Assert.Contains($"Solvalia paired on tag 'w': {Id(z)} <-> {Id(x)}.", Text);
            Assert.Equal(Id(x), Link(z));
            Assert.Equal(Id(z), Link(x));
            Assert.Equal(ZDOID.None, Link(y));
            Assert.Equal("w", y.Zdo.GetString(CyronorKeys.WaitingTag));
            Assert.Equal(Id(z), x.Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }

        [Fact]
        public void RenameThroughUseRepairsAndIsRefusedWhileLocked()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Cyronor c = Gate(30f, 0f, "away");
            Host.Run(3f);
            Assert.Equal(Id(b), Link(a));

            // Blanks around a tag are trimmed, since "  away " is logged and paired as "away". The
            // rename moves a from b to c and leaves b unlinked.
            Host.Name(a, "  away ");
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(a)}: renamed from \"home\" to \"away\".", Text);
            Assert.Equal(Id(c), Link(a));
            Assert.Equal(ZDOID.None, Link(b));

            // A tag over 20 characters is cut; a blank one clears the tag, and an untagged gate does not link.
            Host.Name(b, "abcdefghijklmnopqrstuvwxyz");
            Assert.Equal("abcdefghijklmnopqrst", b.Tag);
            Host.Name(c, "   ");
            Host.Run(3f);
            Assert.Equal("", c.Tag);
            Assert.Equal(ZDOID.None, Link(c));
            Assert.Equal(ZDOID.None, Link(a));

            // While the gate is locked, Host.Name only shows the lock message. A direct rename
            // request is refused in the log under the local uid, so the lock holds for the host as
            // well.
            CyronorLock.Request(Id(a), true);
            Host.Name(a, "other");
            Assert.Contains("[Message] This gate is locked", Text);
            CyronorRename.Request(Id(a), "other");
            Assert.Contains($"Cyronor {Id(a)}: change from peer {ZNet.GetUID()} refused (locked).", Text);
            Assert.Equal("away", a.Tag);
        }

        [Fact]
        public void RelinkPanelPicksADestinationMultiLinksAndResetReturnsToTags()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Cyronor c = Gate(0f, 5f, "far");
            Cyronor d = Gate(0f, 15f, "near");
            Host.Run(3f);

            c.Interact(Host.Player, false, true); // Alt + Use
            Host.Run(.5f);
            // Alt + Use opens the relink panel with one row for each other gate, three here.
            var rows = Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(row => row.name == "RelinkRow").ToList();
            Assert.Equal(3, rows.Count);
            // The row is picked by tag and shown distance. c at (0,0,5) is about 11.2 m from a at
            // (10,0,0) and about 20.6 m from b at (20,0,0), so "11 m" selects a.
            rows.First(row => row.GetComponentInChildren<TMP_Text>().text == "home"
                              && row.GetComponentsInChildren<TMP_Text>()[2].text.Contains("11 m")).onClick.Invoke();
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(c)}: relinked to Cyronor {Id(a)} at the gate.", Text);
            // The chosen destination is linked both ways, and a's former partner b is left
            // unlinked.
            Assert.Equal(Id(a), Link(c));
            Assert.Equal(Id(c), Link(a));
            Assert.Equal(ZDOID.None, Link(b));

            // A multi-link makes d an extra entrance into a. d leads to a, while a keeps leading
            // to c.
            CyronorRelink.Request(Id(d), Id(a), true);
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(d)}: multi-linked into Cyronor {Id(a)} at the gate.", Text);
            Assert.Equal(Id(a), Link(d));
            Assert.Equal(Id(c), Link(a));
            Assert.True(SolvaliaPlugin.Manager.IsLinked(d.Id));

            // Resetting a's chosen link puts it back to pairing on "home" with b, and c, which
            // pointed at a, is left unlinked.
            CyronorRelink.RequestReset(Id(a));
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(a)}: chosen link reset at the gate; pairing on \"home\" again.", Text);
            Assert.Equal(Id(b), Link(a));
            Assert.Equal(ZDOID.None, Link(c));
        }

        [Fact]
        public void TemporaryLinksEndWhenTimeIsUpAndAtTheFirstCrossing()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Cyronor c = Gate(30f, 0f, "far");
            Host.Run(3f);
            // The length is set after the first pair forms. 3 s of running plus 8 s idle passes
            // the 10 s, so the link ends with a back to b and c unlinked.
            PortalManagerConfig.TemporaryLinkSeconds.Value = 10f;

            CyronorTemporary.Request(Id(a), Id(c), CyronorTemporaryMode.Timed);
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(a)}: temporarily linked to {Id(c)} for 10 s; returns to Gate, the far end to None.", Text);
            Assert.Equal(Id(c), Link(a));
            Assert.Equal(Id(a), Link(c));
            Assert.Contains("Temporary link: back to home in 0:0", a.GetHoverText());
            // The gate left behind tells in its hover that its partner is away and will return.
            Assert.Contains("home is away on a temporary link and will come back here.", b.GetHoverText());

            Idle(8f);
            Assert.Contains($"Cyronor {Id(a)}: temporary link to {Id(c)} ended (time up).", Text);
            Assert.Equal(Id(b), Link(a));
            Assert.Equal(Id(a), Link(b));
            Assert.Equal(ZDOID.None, Link(c));
            Assert.Null(CyronorTemporary.Describe(a.Zdo));

            CyronorTemporary.Request(Id(b), Id(c), CyronorTemporaryMode.Crossing);
            Host.Run(3f);
            Assert.Equal(Id(c), Link(b));
            Assert.Contains("back to home after the next crossing", b.GetHoverText());
            // In crossing mode the link ends at the first crossing. The player leaves b and
            // arrives near c at x 29.8: c's 30 less the 0.2 side offset, mirrored through the
            // pair.
            Cross(b);
            Assert.Contains($"Cyronor {Id(b)}: temporary link to {Id(c)} ended (crossed once).", Text);
            Near(new Vector3(29.8f, 0f, -1.5f), Host.Player.transform.position, .2f);
            Host.Run(2.5f);
            Assert.Equal(Id(a), Link(b));
            Assert.Equal(ZDOID.None, Link(c));
        }

        [Fact]
        public void HoldUnlinksThePairAndReleaseLetsItPairAgain()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Host.Run(3f);
            // c is built after a and b pair, so it waits alone.
            Cyronor c = Gate(30f, 0f, "home");
            Host.Run(3f);
            Assert.Equal(Id(b), Link(a));

            // Holding a unlinks a and b, and the waiting c stays unlinked.
            CyronorHold.Request(Id(a), true);
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(a)}: unlinked and held from the manager.", Text);
            Assert.Equal(ZDOID.None, Link(a));
            Assert.Equal(ZDOID.None, Link(b));
            Assert.Equal(ZDOID.None, Link(c));
            Assert.Contains("Unlinked by hand: it waits until relinked.", a.GetHoverText());

            // Released, a pairs with the waiting c and not with its former partner b.
            CyronorHold.Request(Id(a), false);
            Host.Run(3f);
            Assert.Contains($"Cyronor {Id(a)}: released to pair on \"home\" again.", Text);
            Assert.Equal(Id(c), Link(a));
            Assert.Equal(ZDOID.None, Link(b));
        }

        [Fact]
        public void LockKeepsTheGateAsItIsAndPairingPassesItBy()
        {
            AddGuest();
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "far");
            // The host built this gate, so the guest's lock request is refused and the guest is
            // sent a denial.
            FromGuest("SeamlessPortal_SetLock", Id(a), true);
            Assert.Contains($"Cyronor {Id(a)}: lock from peer 77 refused (not its builder, locker or an admin).", Text);
            Assert.Equal(new[] { "$cyronor_msg_lock_denied" }, SentTo(Guest, "SeamlessPortal_Denied"));

            // The lock records the locking player's ID and the tag as it stood, which is used
            // below to put a changed tag back.
            CyronorLock.Request(Id(a), true);
            Assert.Contains($"Cyronor {Id(a)}: locked by peer {ZNet.GetUID()} (Player).", Text);
            Assert.Equal(Host.Player.GetPlayerID(), a.Zdo.GetLong(CyronorKeys.LockedBy));
            Assert.Equal("home", a.Zdo.GetString(CyronorKeys.LockedTag));

            // While a is locked, four requests and one direct ZDO write follow. The test counts
            // three refusal log lines and four lock messages, and the written tag is set back to
            // "home". c, also tagged home, stays unpaired, because a locked gate does not pair.
            Cyronor c = Gate(30f, 0f, "home");
            CyronorRelink.Request(Id(a), Id(b), false);
            CyronorHold.Request(Id(a), true);
            CyronorDirection.Request(Id(a), PortalTraversalDirection.InboundOnly);
            SolvaliaSeal.Request(Id(a), PortalSealedSide.Front);
            a.Zdo.Set(CyronorKeys.Tag, "changed");
            Host.Run(3f);
            Assert.Equal(3, Text.Split('\n').Count(line => line.Contains($"Cyronor {Id(a)}: change from peer {ZNet.GetUID()} refused (locked).")));
            Assert.Equal(4, Text.Split('\n').Count(line => line == "[Message] This gate is locked"));
            Assert.Contains($"Cyronor {Id(a)}: locked, but its tag changed to \"changed\"; restored \"home\".", Text);
            Assert.Equal("home", a.Tag);
            Assert.Equal(ZDOID.None, Link(a));
            Assert.Equal(ZDOID.None, Link(c));
            Assert.Equal(0, a.Zdo.GetInt(CyronorKeys.Direction) + a.Zdo.GetInt(CyronorKeys.SealedSide) + a.Zdo.GetInt(CyronorKeys.Hold));
            Assert.Contains("<color=#c8b27a>Locked</color>", a.GetHoverText());

            // Lifting the lock lets a pair with the waiting c.
            CyronorLock.Request(Id(a), false);
            Host.Run(3f);
            Assert.Equal(Id(c), Link(a));
        }

        [Fact]
        public void OneWayGateHoldsBackOnlyTheKindsItAppliesTo()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(30f, 0f, "home");
            Host.Run(3f);
            CyronorDirection.Request(Id(a), PortalTraversalDirection.InboundOnly);
            CyronorDirection.Request(Id(b), (PortalTraversalDirection)7); // no such direction
            Host.Run(1f);
            Assert.Contains($"Cyronor {Id(a)}: traversal direction InboundOnly.", Text);
            // An undefined direction value such as 7 stores nothing, so the read falls back to the
            // -1 default passed in.
            Assert.Equal(-1, b.Zdo.GetInt(CyronorKeys.Direction, -1));
            Assert.Contains("One-way: exit only", a.GetHoverText());

            // The inbound-only gate turns the player back with a message, leaving them short of x
            // 15, between the gates at 10 and 30.
            Cross(a);
            Assert.Contains("[Message] This gate is one-way: you cannot cross from here", Text);
            Assert.True(Host.Player.transform.position.x < 15f);

            // Once one-way rules apply only to creatures and objects, the same crossing takes the
            // player through to b, past x 25.
            PortalManagerConfig.OneWayAppliesTo.Value = CyronorTravellerKinds.Creatures | CyronorTravellerKinds.Objects;
            Cross(a);
            Assert.Contains($"Player crossed Cyronor {Id(a)} -> {Id(b)}", Text);
            Assert.True(Host.Player.transform.position.x > 25f);
        }

        [Fact]
        public void GateLinksToAVanillaPortalOnlyWhenAllowed()
        {
            var portal = StandInWorld.Build("portal_wood", new Vector3(20f, 0f, 10f), Quaternion.identity).GetComponent<TeleportWorld>();
            ZDO vanilla = portal.GetComponent<ZNetView>().GetZDO();
            // The portal is tagged through its own Interact and the text input after one engine
            // step, and gate a takes the same tag "old".
            EngineLoop.Step();
            portal.Interact(Host.Player, false, false);
            TextInput.instance.Submit("old");
            Cyronor a = Gate(10f, 0f, "old");
            Host.Run(3f);
            Assert.Contains("Only a portal bears this tag, and links to portals are off.", a.GetHoverText());

            PortalManagerConfig.AllowVanillaLinks.Value = true;
            Host.Run(3f);
            Assert.Equal(ZDOID.None, Link(a)); // the portal must stay free for 6 s first
            Assert.Contains("Linking to the portal with this tag...", a.GetHoverText());
            // After 7 more seconds the link forms both ways and is written as the portal's
            // connection too. Crossing then uses the classic teleport, landing within 4 m of the
            // portal.
            Host.Run(7f);
            Assert.Contains($"Cyronor {Id(a)} linked to vanilla portal {vanilla.m_uid} on tag 'old' (classic teleport both ways).", Text);
            Assert.Equal(vanilla.m_uid, Link(a));
            Assert.Equal(Id(a), vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Contains("Linked to old  [Connected to a portal]", a.GetHoverText());

            Cross(a);
            Assert.Contains($"Player used classic Cyronor {Id(a)} -> {vanilla.m_uid}.", Text);
            Assert.True(Vector3.Distance(Host.Player.transform.position, vanilla.GetPosition()) < 4f);
        }

        [Fact]
        public void LiveAndClimateModesArePerGate()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(30f, 0f, "home");
            Host.Run(3f);

            // Classic view and climate Off are stored as 1 on a only. b keeps the default and its
            // hover shows a plain connection, while crossing a is logged as a classic use.
            CyronorLiveView.RequestLive(Id(a), false);
            CyronorClimateSpread.RequestSpread(Id(a), false);
            Host.Run(1f);
            Assert.Contains($"Cyronor {Id(a)}: live view mode Classic.", Text);
            Assert.Contains($"Cyronor {Id(a)}: climate spread mode Off.", Text);
            Assert.Equal(1, a.Zdo.GetInt(CyronorKeys.LiveViewDisabled));
            Assert.Equal(1, a.Zdo.GetInt(CyronorKeys.ClimateMode));
            Assert.Contains("[Connected, classic teleport]", a.GetHoverText());
            Assert.Contains("[Connected]", b.GetHoverText());
            Cross(a);
            Assert.Contains($"Player used classic Cyronor {Id(a)} -> {Id(b)}.", Text);

            // Asking for what the default gives hands the gate back to the default.
            CyronorLiveView.RequestLive(Id(a), true);
            CyronorClimateSpread.RequestSpread(Id(a), true);
            Assert.Equal(0, a.Zdo.GetInt(CyronorKeys.LiveViewDisabled, -1));
            Assert.Equal(0, a.Zdo.GetInt(CyronorKeys.ClimateMode, -1));

            // With DefaultPortalTravel on, asking for live view differs from the default, so it is
            // stored as 2, and only a reports live view.
            PortalManagerConfig.DefaultPortalTravel.Value = true;
            CyronorLiveView.RequestLive(Id(a), true);
            Host.Run(1f);
            Assert.Equal(2, a.Zdo.GetInt(CyronorKeys.LiveViewDisabled));
            Assert.True(SolvaliaPlugin.Manager.IsLiveView(a.Id));
            Assert.False(SolvaliaPlugin.Manager.IsLiveView(b.Id));
        }

        // ----- the rules these jobs rest on -----

        [Fact]
        public void AccessLetsPermittedGuestsAndAdminsThroughAndNoUnknownPeer()
        {
            ZNetPeer guest = AddGuest();
            Cyronor a = Gate(10f, 0f, "home");
            var ward = StandInWorld.Build("guard_stone", new Vector3(12f, 0f, 3f), Quaternion.identity).GetComponent<PrivateArea>();
            Idle(10.5f);

            // A uid not in ZNet's peer list is refused as an unknown peer and is still sent a
            // denial.
            ZRoutedRpc.instance.Receive(88L, "SeamlessPortal_RenameGate", Id(a), "stranger");
            Assert.Contains($"Cyronor {Id(a)}: change from peer 88 refused (unknown peer).", Text);
            Assert.Equal(new[] { "$piece_noaccess" }, SentTo(88L, "SeamlessPortal_Denied"));

            // Adding the guest to the ward's permitted list lets its rename through.
            ward.AddPermitted(guest.m_playerID, "Guest");
            FromGuest("SeamlessPortal_RenameGate", Id(a), "friend");
            Assert.Equal("friend", a.Tag);

            // Peer 78 is neither permitted nor an admin and is refused. Once its socket's host
            // name is on the admin list, the same request passes.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 78L, m_playerID = 6006L, m_socket = new StandInSocket("Steam_78") });
            ZRoutedRpc.instance.Receive(78L, "SeamlessPortal_RenameGate", Id(a), "outsider");
            Assert.Equal("friend", a.Tag);
            ZNet.instance.m_adminList.Add("Steam_78");
            ZRoutedRpc.instance.Receive(78L, "SeamlessPortal_RenameGate", Id(a), "admin");
            Assert.Equal("admin", a.Tag);
        }

        [Fact]
        public void ClientRefusesGatesUntilTheServerAnswers()
        {
            Cyronor a = Gate(10f, 0f, "home");
            // Clearing m_isServer makes this side a client waiting for the server's HelloAck.
            ZNet.instance.m_isServer = false;
            Host.Run(1f);
            a.Interact(Host.Player, false, false);
            Assert.True(TextInput.IsVisible()); // still within the 15 s the answer may take
            TextInput.instance.Hide();

            // After 15 s without an answer, both the hover and Use report that the server lacks
            // the plug-in, and the text input stays closed.
            Idle(15f);
            Assert.Contains("The server does not run Solvalia: gates cannot link", a.GetHoverText());
            a.Interact(Host.Player, false, false);
            Assert.False(TextInput.IsVisible());
            Assert.Contains("[Message] The server does not run Solvalia: gates cannot link", Text);

            // A late HelloAck from uid 1 with a newer version is logged and opens the gate again.
            // A Denied RPC shows the message for its key.
            ZRoutedRpc.instance.Receive(1L, "SeamlessPortal_HelloAck", "1.3.1");
            Assert.Contains("The server runs Solvalia 1.3.1; this client runs 1.3.0.", Text);
            a.Interact(Host.Player, false, false);
            Assert.True(TextInput.IsVisible());
            ZRoutedRpc.instance.Receive(1L, "SeamlessPortal_Denied", "$piece_noaccess");
            Assert.Contains("[Message] You don't have access to this", Text);
        }

        [Fact]
        public void AnExitTakesAtMostFiveEntrances()
        {
            Cyronor exit = Gate(0f, 10f);
            Cyronor[] feeders = Enumerable.Range(0, 6).Select(i => Gate(20f + 5f * i, 0f)).ToArray();
            Host.Run(2.5f); // the server counts entrances among the gates of its last pass
            // Of six multi-link requests into one exit, the first five succeed and the sixth gets
            // the no-room message.
            foreach (Cyronor feeder in feeders) CyronorRelink.Request(Id(feeder), Id(exit), true);
            Assert.Contains("[Message] No room for another entrance", Text);
            Assert.Equal(5, feeders.Count(feeder => Link(feeder) == Id(exit)));

            // Paired by tag, the exit's partner is a sixth entrance: the last feeder is dropped.
            Host.Name(exit, "v");
            Host.Name(feeders[5], "v");
            Host.Run(5f);
            Assert.Equal(Id(feeders[5]), Link(exit));
            // The dropped entrance is feeders[4], the last of the five added, while feeders[0] to
            // feeders[3] keep leading into the exit.
            Assert.Contains($"Cyronor {Id(feeders[4])}: dropped as an extra entrance into {Id(exit)}, which already has 5.", Text);
            Assert.Equal(ZDOID.None, Link(feeders[4]));
            Assert.Equal(Id(exit), Link(feeders[3]));
        }

        [Fact]
        public void RelinkRefusesWhatItsRulesForbid()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Cyronor c = Gate(30f, 0f, "far");
            Cyronor locked = Gate(40f, 0f, "shut");
            ZDO portal = StandInWorld.Build("portal_wood", new Vector3(20f, 0f, 10f), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            CyronorLock.Request(Id(locked), true);
            Host.Run(3f);

            // Each refused request below adds one message line. The reset of b, which is paired by
            // tag, adds none, so eight requests give seven messages in this order.
            CyronorRelink.Request(Id(a), Id(locked), false);
            CyronorRelink.Request(Id(a), portal.m_uid, false);
            CyronorRelink.Request(Id(a), portal.m_uid, true);
            CyronorRelink.Request(Id(a), Id(a), false);
            CyronorTemporary.Request(Id(a), Id(b), CyronorTemporaryMode.Timed);
            CyronorTemporary.Request(Id(a), portal.m_uid, CyronorTemporaryMode.Crossing);
            PortalManagerConfig.EnableTemporaryLinks.Value = false;
            CyronorTemporary.Request(Id(a), Id(c), CyronorTemporaryMode.Timed);
            CyronorRelink.RequestReset(Id(b)); // paired by tag: nothing to reset
            Host.Run(3f);
            // Substring(10) drops the ten-character "[Message] " prefix.
            string[] said = Text.Split('\n').Where(line => line.StartsWith("[Message]")).Select(line => line.Substring(10)).ToArray();
            Assert.Equal(new[]
            {
                "That gate is locked", "Links to portals are off", "Extra entrances only lead into Cyronors", "That gate is gone",
                "Already the current destination", "Temporary links only reach Cyronors", "Temporary links are off",
            }, said);
            // After all the refusals, a and b are still paired.
            Assert.Equal(Id(b), Link(a));
            Assert.Equal(Id(a), Link(b));

            // An extra entrance may lead into a locked gate: the gate's own link is left alone.
            CyronorRelink.Request(Id(c), Id(locked), true);
            Assert.Equal(Id(locked), Link(c));
        }

        [Fact]
        public void ChangingATemporaryLinkEndsItAndPutsTheOtherEndBack()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "home");
            Cyronor c = Gate(30f, 0f, "far");
            Host.Run(3f);

            CyronorTemporary.Request(Id(a), Id(c), CyronorTemporaryMode.Timed);
            // Renaming the far end c ends a's timed link at once. a points back to b straight
            // away, and within 3 s b points back at a.
            Host.Name(c, "near");
            Assert.Contains($"Cyronor {Id(c)}: temporary link ended by a change to the gate.", Text);
            Assert.Equal(Id(b), Link(a));
            Assert.Null(CyronorTemporary.Describe(a.Zdo));
            Host.Run(3f);
            Assert.Equal(Id(a), Link(b));
            Assert.Equal(ZDOID.None, Link(c));

            // A crossing-mode link also ends when the gate holding it is reset, and a and b are
            // restored both ways.
            CyronorTemporary.Request(Id(b), Id(c), CyronorTemporaryMode.Crossing);
            CyronorRelink.RequestReset(Id(b));
            Assert.Contains($"Cyronor {Id(b)}: temporary link to {Id(c)} ended (reset at the gate).", Text);
            Host.Run(3f);
            Assert.Equal(Id(a), Link(b));
            Assert.Equal(Id(b), Link(a));
            Assert.Equal(ZDOID.None, Link(c));
        }

        [Fact]
        public void WaitingHintsSayWhyAGateIsNotLinked()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(20f, 0f, "Home");
            Host.Run(2.5f);
            // A tag that differs only in case is named in the hint, since tags are case-sensitive.
            Assert.Contains("Waiting for another gate tagged home. A gate is tagged Home: tags are case-sensitive.", a.GetHoverText());

            Gate(30f, 0f, "home");
            Host.Run(3f);
            // Once a has paired with the third home gate, b, renamed to home, finds its tag
            // already paired. When locked, its hint says it does not pair.
            Host.Name(b, "home");
            Host.Run(3f);
            Assert.Contains("The gates tagged home are paired; waiting for another.", b.GetHoverText());

            CyronorLock.Request(Id(b), true);
            Assert.Contains("Locked: it does not pair while locked.", b.GetHoverText());

            // A locked gate is not waiting to pair, so a gate of its tag waits for another; unlocked, the two pair.
            Cyronor x = Gate(40f, 0f, "ford");
            CyronorLock.Request(Id(x), true);
            Cyronor y = Gate(50f, 0f, "ford");
            // Even 8 s of running leaves y waiting while x is locked.
            Host.Run(8f);
            Assert.Contains("Waiting for another gate tagged ford.", y.GetHoverText());
            CyronorLock.Request(Id(x), false);
            Host.Run(3f);
            Assert.Equal(Id(x), Link(y));
        }

        [Fact]
        public void LockIsTakenByTheBuilderAndLiftedByItsLockerOrAnAdmin()
        {
            AddGuest();
            Cyronor mine = Gate(10f, 0f, "home");
            // The guest's player ID 5005 is set as the creator, so the guest may lock this gate.
            // It may also lock the gate with creator 0.
            mine.GetComponent<Piece>().SetCreator(5005L); // the guest built it
            Cyronor unclaimed = Gate(20f, 0f, "far");
            unclaimed.GetComponent<Piece>().SetCreator(0L);

            FromGuest("SeamlessPortal_SetLock", Id(mine), true);
            Assert.Contains($"Cyronor {Id(mine)}: locked by peer 77 (Guest).", Text);
            FromGuest("SeamlessPortal_SetLock", Id(unclaimed), true);
            Assert.True(CyronorLock.IsLocked(unclaimed.Zdo));

            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 78L, m_playerID = 6006L, m_socket = new StandInSocket("Steam_78") });
            // Peer 78 neither built nor locked the gate, so its unlock is refused until it is an
            // admin. The admin unlock clears LockedBy to 0.
            ZRoutedRpc.instance.Receive(78L, "SeamlessPortal_SetLock", Id(mine), false);
            Assert.True(CyronorLock.IsLocked(mine.Zdo));
            ZNet.instance.m_adminList.Add("Steam_78");
            ZRoutedRpc.instance.Receive(78L, "SeamlessPortal_SetLock", Id(mine), false);
            Assert.False(CyronorLock.IsLocked(mine.Zdo));
            Assert.Equal(0L, mine.Zdo.GetLong(CyronorKeys.LockedBy));

            // Whoever locked a gate may lift the lock, though another built it.
            FromGuest("SeamlessPortal_SetLock", Id(unclaimed), false);
            Assert.False(CyronorLock.IsLocked(unclaimed.Zdo));
        }

        [Fact]
        public void SealedAndWalledSidesCloseTheirSideOnly()
        {
            Cyronor a = Gate(10f, 0f, "home");
            Cyronor b = Gate(30f, 0f, "home");
            Host.Run(3f);

            // Sealing b's back side closes the route from the side of a where the player stands at
            // z -3, and both hovers report the seal.
            SolvaliaSeal.Request(Id(b), PortalSealedSide.Back);
            Host.MoveTo(new Vector3(10f, 0f, -3f), 0f);
            Host.Run(1f);
            Assert.Contains($"Cyronor {Id(b)}: sealed side Back.", Text);
            Assert.Contains("Sealed on this side", a.GetHoverText());
            Assert.Contains("Sealed on this side", b.GetHoverText());
            Cross(a);
            Assert.Contains("[Message] This side is sealed", Text);
            Assert.True(Host.Player.transform.position.x < 15f);
            SolvaliaSeal.Request(Id(b), PortalSealedSide.None);

            // A box 4 by 4 m and 0.2 m thick, 0.4 m behind b and raised 1.2 m, is found within 4.5
            // s as blocking b's back face. Crossing from a is then refused as walled off.
            var wall = new GameObject("wall");
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, .2f);
            wall.transform.position = b.transform.position + new Vector3(0f, 1.2f, -.4f);
            Host.Run(4.5f);
            Assert.Equal((int)PortalFaces.Back, b.Zdo.GetInt(CyronorKeys.BlockedFaces));
            Assert.Contains("Walled off on this side", a.GetHoverText());
            Cross(a);
            Assert.Contains("[Message] This side is walled off", Text);
            Assert.True(Host.Player.transform.position.x < 15f);

            // Without CloseWalledSides the side stays open; the wall still stops whoever would land in it.
            PortalManagerConfig.CloseWalledSides.Value = false;
            // The crossing is still stopped. The log says the exit is blocked by the wall, and no
            // crossing is logged.
            Cross(a);
            Assert.DoesNotContain("Walled off", a.GetHoverText());
            Assert.Contains($"Cyronor {Id(a)} is closed for the player: the exit is blocked by wall.", Text);
            Assert.DoesNotContain("Player crossed", Text);
        }
    }
}
