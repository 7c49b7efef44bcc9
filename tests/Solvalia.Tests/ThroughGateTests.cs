using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solvalia.Core;
using Solvalia.Valheim;
using UnityEngine;
using Xunit;

namespace Solvalia.Tests
{
    /// <summary>
    /// Acting through a live gate and what a gate shows of its far side. The near gate stands at the origin facing +Z;
    /// through its back face a point at (x, y, z) is seen where it really is beyond the far gate.
    /// </summary>
    public class ThroughGateTests : HostTest
    {
        private static readonly int Wet = "Wet".GetStableHashCode();
        private static readonly int Cold = "Cold".GetStableHashCode();

        // Builds the far gate and the near one at the origin, names both alike and lets them pair and load.
        private Cyronor Pair(Vector3 far, float yaw, string tag = "home", Vector3 near = default)
        {
            Host.Name(Host.Build(far, yaw), tag);
            Cyronor gate = Host.Build(near, 0f);
            Host.Name(gate, tag);
            return gate;
        }

        // Goes to a spot by way of a point off to the side, so the jump never runs through a gate's opening.
        private void Go(Vector3 position, float yaw)
        {
            Host.MoveTo(new Vector3(position.x + 30f, 0f, position.z), yaw);
            Host.MoveTo(position, yaw);
        }

        private MonsterAI Creature(Vector3 position, float yaw)
        {
            var go = new GameObject("Greyling") { layer = LayerMask.NameToLayer("character") };
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            go.AddComponent<Rigidbody>().useGravity = false;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = 1.6f;
            capsule.center = new Vector3(0f, .8f, 0f);
            capsule.radius = .4f;
            go.AddComponent<ZNetView>();
            var eye = new GameObject("eye");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            var body = go.AddComponent<Humanoid>();
            body.m_eye = eye.transform;
            var ai = go.AddComponent<MonsterAI>();
            body.m_baseAI = ai;
            ai.m_character = body;
            return ai;
        }

        private static ZDOID Uid(Cyronor gate) => gate.GetComponent<ZNetView>().GetZDO().m_uid;

        private static CyronorView View(Cyronor gate) => SolvaliaPlugin.Manager.Views.First(view => view.SourceId == gate.Id);

        private static Texture2D Impression(Cyronor gate) =>
            (Texture2D)View(gate).GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "CyronorFill").sharedMaterial.mainTexture;

        private static bool FillShows(Cyronor gate) =>
            View(gate).GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "CyronorFill").enabled;

        private int Count(string text) => Log.ToString().Split('\n').Count(line => line.Contains(text));

        [Fact]
        public void PlayerHoversBuildsStrikesUsesAndRemovesThroughALiveGate()
        {
            Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.Run(3f);
            GameObject bench = StandInWorld.Build("piece_workbench", new Vector3(97f, .8f, 50f), Quaternion.Euler(0f, 90f, 0f));
            var chest = new GameObject("chest").AddComponent<Container>();
            chest.transform.position = new Vector3(98f, 0f, 50f);
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(.2f);
            Player player = Host.Player;
            Assert.Same(bench, player.m_hovering.transform.parent.gameObject);

            // the ghost lands on the bench's far face, turned with the pair; the hammer's repair hover finds the bench
            var ghost = new GameObject("ghost");
            ghost.AddComponent<Piece>();
            player.m_placementGhost = ghost;
            player.m_placementMode = true;
            player.m_lookPitch = 10f;
            Host.Run(.1f);
            Near(new Vector3(97.5f, .89f, 50f), ghost.transform.position);
            Assert.Equal(270f, ghost.transform.eulerAngles.y, 0);
            Assert.Same(bench.GetComponent<WearNTear>(), player.m_wearNTearHover);
            player.m_placementMode = false;
            player.m_lookPitch = 0f;
            Host.Run(.1f);
            Assert.True(player.CopyPiece());

            // a swing and a slam hit the bench where it is, pushed along the far side's direction
            Host.MoveTo(new Vector3(0f, 0f, -.5f), 0f);
            var swing = new Attack { m_attackRange = 5f };
            swing.Setup(player);
            swing.DoMeleeAttack();
            HitData hit = Assert.Single(swing.m_hits);
            Near(new Vector3(97.5f, .9f, 50f), hit.m_point);
            Near(Vector3.left, hit.m_dir);
            var slam = new Attack { m_attackRange = 2.5f, m_attackRadius = 1.5f };
            slam.Setup(player);
            slam.DoAreaAttack();
            Assert.Contains(slam.m_hits, h => h.m_hitCollider.transform.parent == bench.transform && Vector3.Distance(h.m_dir, Vector3.left) < .05f);

            // the bench is in use at 3.6 m through the gate, the open chest stays open at 2.5 m
            bench.GetComponent<CraftingStation>().m_useDistance = 5f;
            Assert.True(bench.GetComponent<CraftingStation>().InUseDistance(player));
            InventoryGui.instance.Show(chest);
            Host.Run(.1f);
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);

            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Assert.True(player.RemovePiece());
            Host.Run(.1f);
            Assert.True(bench == null);
        }

        [Fact]
        public void CreatureSeesThePlayerThroughAGateAndAimsWhereItAppears()
        {
            Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(3f);
            MonsterAI facing = Creature(new Vector3(95f, 0f, 50f), 90f);
            MonsterAI turned = Creature(new Vector3(93f, 0f, 52f), 270f);
            Host.Run(.3f);

            Assert.Same(Host.Player, facing.m_targetCreature);
            Near(new Vector3(101.5f, .9f, 50f), facing.m_aimPoint);
            Near(new Vector3(101.5f, 1.8f, 50f), facing.m_aimTop);
            Near(new Vector3(101.5f, 0f, 50f), facing.m_lastKnownTargetPos);
            Assert.True(facing.transform.position.x > 95.5f, "it walks toward the gate");
            Assert.Null(turned.m_targetCreature);

            var shot = new Attack();
            shot.Setup((Humanoid)facing.m_character, facing);
            shot.GetProjectileSpawnPoint(out Vector3 spawn, out Vector3 aim);
            Assert.True(Vector3.Angle(aim, new Vector3(101.5f, .9f, 50f) - spawn) < 1f, $"aims at {aim}");
        }

        [Fact]
        public void SoundsPassThroughAGateBothWays()
        {
            Cyronor near = Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(3f);
            MonsterAI there = Creature(new Vector3(99f, 0f, 51f), 0f);
            MonsterAI here = Creature(new Vector3(-1f, 0f, -2f), 180f);
            MonsterAI far = Creature(new Vector3(99f, 0f, 40f), 0f);

            // the player's footsteps are heard at the far gate, not 20 m past it
            Assert.Same(Host.Player, Player.GetPlayerNoiseRange(new Vector3(97f, 0f, 50f)));
            Assert.Null(Player.GetPlayerNoiseRange(new Vector3(80f, 0f, 50f)));

            BaseAI.DoProjectileHitNoise(new Vector3(0f, 1f, -2f), 8f, Host.Player);
            Assert.True(there.m_alerted && here.m_alerted);
            Assert.False(far.m_alerted);
            there.m_alerted = here.m_alerted = false;
            BaseAI.DoProjectileHitNoise(new Vector3(100f, 1f, 52f), 8f, Host.Player);
            Assert.True(there.m_alerted && here.m_alerted);

            // one way: a sound goes only where travellers may
            CyronorDirection.Request(Uid(near), PortalTraversalDirection.InboundOnly);
            Host.Run(.5f);
            there.m_alerted = here.m_alerted = false;
            BaseAI.DoProjectileHitNoise(new Vector3(0f, 1f, -2f), 8f, Host.Player);
            Assert.True(here.m_alerted);
            Assert.False(there.m_alerted);
            here.m_alerted = false;
            BaseAI.DoProjectileHitNoise(new Vector3(100f, 1f, 52f), 8f, Host.Player);
            Assert.True(there.m_alerted && here.m_alerted);
        }
    }
}
