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
        /// <summary>
        /// Computed once with the game's stable hash, so they match the game's Wet and Cold status
        /// effects by name.
        /// </summary>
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

        // The game's clock never goes back and its environments stay the same objects, but each test's world starts anew:
        // timers the mod keeps across worlds start over too,
        public ThroughGateTests()
        {
            // The boxed value must match each field's type, an int for _rankedFrame and a float
            // for the others, or SetValue throws.
            foreach (var (type, name) in new[] { (typeof(CyronorHugin), "_nextAt"), (typeof(CyronorLightLeak), "_nextRank"), (typeof(CyronorLightLeak), "_rankedFrame") })
                type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, name == "_rankedFrame" ? -1 : (object)0f);
            // and so do the caches of far environments and their storms, which would hand out the previous world's weather
            foreach (var (type, name) in new[] { (typeof(ValheimRemoteEnvironment), "Cache"), (typeof(SolvaliaSoundscape), "Storms") })
                ((System.Collections.IDictionary)type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        }

        // Builds and names the far gates first, then their partners near the origin, so no near gate unloads meanwhile.
        private Cyronor[] Pairs(params (Vector3 Far, string Tag, Vector3 Near)[] pairs)
        {
            // Every far gate here is turned 90°, so the mapping through each pair is the same as
            // in the single-pair tests.
            foreach (var pair in pairs) Host.Name(Host.Build(pair.Far, 90f), pair.Tag);
            return pairs.Select(pair =>
            {
                Cyronor gate = Host.Build(pair.Near, 0f);
                Host.Name(gate, pair.Tag);
                return gate;
            }).ToArray();
        }

        // Goes to a spot by way of a point off to the side, so the jump never runs through a gate's opening.
        private void Go(Vector3 position, float yaw)
        {
            // 30 m along x keeps the path between the two spots clear of any gate at the target's
            // x.
            Host.MoveTo(new Vector3(position.x + 30f, 0f, position.z), yaw);
            Host.MoveTo(position, yaw);
        }

        private MonsterAI Creature(Vector3 position, float yaw)
        {
            var go = new GameObject("Greyling") { layer = LayerMask.NameToLayer("character") };
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            // Without gravity the creature keeps the height it is placed at.
            go.AddComponent<Rigidbody>().useGravity = false;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = 1.6f;
            capsule.center = new Vector3(0f, .8f, 0f);
            capsule.radius = .4f;
            go.AddComponent<ZNetView>();
            var eye = new GameObject("eye");
            eye.transform.SetParent(go.transform, false);
            // The eye sits 1.4 m above the feet, so sight lines start there rather than at the
            // feet.
            eye.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            var body = go.AddComponent<Humanoid>();
            body.m_eye = eye.transform;
            var ai = go.AddComponent<MonsterAI>();
            // AddComponent wires nothing, so body, AI and character are linked to each other by
            // hand.
            body.m_baseAI = ai;
            ai.m_character = body;
            return ai;
        }

        // Runs frames until both gates of the pair see their far side streamed in and settled.
        private static void WaitReady()
        {
            CyronorManager manager = SolvaliaPlugin.Manager;
            // Capped at 900 frames. With several pairs this returns as soon as any two linked
            // gates are ready.
            for (int frame = 0; frame < 900 && manager.Core.Portals.Count(p => p.IsLinked && manager.IsDestinationReady(p)) < 2; frame++)
                EngineLoop.Step();
        }

        private static ZDOID Uid(Cyronor gate) => gate.GetComponent<ZNetView>().GetZDO().m_uid;

        private static CyronorView View(Cyronor gate) => SolvaliaPlugin.Manager.Views.First(view => view.SourceId == gate.Id);

        private static Texture2D Impression(Cyronor gate) =>
            (Texture2D)View(gate).GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "CyronorFill").sharedMaterial.mainTexture;

        private static bool FillShows(Cyronor gate) =>
            View(gate).GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name == "CyronorFill")?.enabled == true;

        // The mod writes its cache files in the background.
        private static bool Saved(string path)
        {
            // Polls every 20 ms for up to 100 tries, about 2 s, before giving up.
            for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(20);
            return File.Exists(path);
        }

        /// <summary>
        /// Counts log lines, so a message logged twice counts 2.
        /// </summary>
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
            // From 1.5 m behind the near gate the bench 3 m before the far gate is the hovered
            // piece.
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
            // Facing +Z here maps to -X beyond the far gate, the same turn as yaw 0 to 270.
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

            // This is the spot where the bench was the hover target, so RemovePiece aims at it.
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Assert.True(player.RemovePiece());
            Host.Run(.1f);
            // Unity's overloaded == reports a destroyed object as null, which Assert.Null would
            // not see.
            Assert.True(bench == null);
        }

        [Fact]
        public void CreatureSeesThePlayerThroughAGateAndAimsWhereItAppears()
        {
            Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            WaitReady();
            MonsterAI facing = Creature(new Vector3(95f, 0f, 50f), 90f);
            // Turned to 270° it looks away from the far gate, so its sight never crosses the
            // opening.
            MonsterAI turned = Creature(new Vector3(93f, 0f, 52f), 270f);
            Host.Run(.3f);

            Assert.Same(Host.Player, facing.m_targetCreature);
            // The player 1.5 m behind the near gate appears 1.5 m past the far gate, at x 101.5.
            // The aim point is 0.9 m up, mid-body, and the top is 1.8 m.
            Near(new Vector3(101.5f, .9f, 50f), facing.m_aimPoint);
            Near(new Vector3(101.5f, 1.8f, 50f), facing.m_aimTop);
            Near(new Vector3(101.5f, 0f, 50f), facing.m_lastKnownTargetPos);
            // At least half a metre from where it started.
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
            WaitReady();
            MonsterAI there = Creature(new Vector3(99f, 0f, 51f), 0f);
            MonsterAI here = Creature(new Vector3(-1f, 0f, -2f), 180f);
            MonsterAI far = Creature(new Vector3(99f, 0f, 40f), 0f);

            // the player's footsteps are heard at the far gate, not 20 m past it
            Assert.Same(Host.Player, Player.GetPlayerNoiseRange(new Vector3(97f, 0f, 50f)));
            Assert.Null(Player.GetPlayerNoiseRange(new Vector3(80f, 0f, 50f)));

            BaseAI.DoProjectileHitNoise(new Vector3(0f, 1f, -2f), 8f, Host.Player);
            Assert.True(there.m_alerted && here.m_alerted);
            // This creature is over 8 m from the noise on either side, so it stays calm.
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

        [Fact]
        public void LiveViewRendersThroughThePairWithTheFarSidesLightAndItsHooks()
        {
            Cyronor near = Pair(new Vector3(7600f, 0f, 0f), 90f);
            // An unlinked gate gets no render texture.
            Cyronor unlinked = Host.Build(new Vector3(20f, 0f, 0f), 180f);
            Host.Name(unlinked, "alone");
            Host.Run(3f);
            Host.MoveTo(new Vector3(0f, 0f, -4f), 0f);
            // During a portal render the listed keyword is switched off and the listed texture
            // becomes white. Both are put back afterwards, as checked below.
            PortalManagerConfig.IsolationDisabledKeywords.Value = "RT_SHADOWS";
            PortalManagerConfig.IsolationWhiteTextures.Value = "_RTShadowMask";
            int mask = Shader.PropertyToID("_RTShadowMask");
            var localMask = new Texture2D(2, 2);
            Shader.SetGlobalTexture(mask, localMask);
            Shader.EnableKeyword("RT_SHADOWS");

            var seen = new List<(Vector3 Position, float Yaw, Matrix4x4 Projection, string Ids, float Sun, bool Keyword, Texture Mask, bool Current)>();
            // Captures the camera and global render state at the moment the portal camera renders.
            void Before(Camera camera)
            {
                var marker = camera.GetComponent<CyronorRenderCamera>();
                seen.Add((camera.transform.position, camera.transform.eulerAngles.y, camera.projectionMatrix,
                    marker.SourcePortalId + ">" + marker.DestinationPortalId, EnvMan.instance.m_dirLight.intensity,
                    Shader.IsKeywordEnabled("RT_SHADOWS"), Shader.GetGlobalTexture(mask),
                    CyronorRendering.IsRenderingPortal && CyronorRendering.CurrentPortalCamera == camera));
            }
            int after = 0;
            void After(Camera camera) => after++;
            CyronorRendering.BeforePortalCameraRender += Before;
            CyronorRendering.AfterPortalCameraRender += After;
            // The render events are static, so the handlers are removed even when the run throws,
            // or they would fire into later tests.
            try
            {
                Host.Run(.5f);
            }
            finally
            {
                CyronorRendering.BeforePortalCameraRender -= Before;
                CyronorRendering.AfterPortalCameraRender -= After;
            }

            Assert.NotEmpty(seen);
            Assert.Equal(seen.Count, after);
            var render = seen.Last();
            string far = SolvaliaPlugin.Manager.Views.First(view => view.SourceId != near.Id && view.SourceId != unlinked.Id).SourceId;
            Assert.Equal(near.Id + ">" + far, render.Ids);
            // The eye 4 m behind the near gate, 1.6 m up, maps to 4 m past the far gate at x 7604,
            // facing 270°.
            Near(new Vector3(7604f, 1.6f, 0f), render.Position);
            Assert.Equal(270f, render.Yaw, 0);
            // the oblique clip puts the near plane on the far gate, 4 m ahead of the eye
            Matrix4x4 p = render.Projection;
            // For a perspective matrix m23 / (m22 - 1) gives the near distance n: (-2fn/(f-n)) /
            // (-2f/(f-n)) = n, here 4.
            Assert.Equal(4f, p.m23 / (p.m22 - 1f), 1);
            Assert.True(render.Current);

            // the far side's night light during the render, this side's light after it; isolation undone likewise
            Assert.Equal(0f, render.Sun);
            Assert.Equal(1f, EnvMan.instance.m_dirLight.intensity);
            Assert.False(render.Keyword);
            Assert.Same(Texture2D.whiteTexture, render.Mask);
            Assert.True(Shader.IsKeywordEnabled("RT_SHADOWS"));
            Assert.Same(localMask, Shader.GetGlobalTexture(mask));
            Assert.False(CyronorRendering.IsRenderingPortal);

            Assert.NotNull(View(near).Texture);
            Assert.Null(View(unlinked).Texture);
            Assert.Contains("Portal render active: " + near.Id + " -> " + far, Log.ToString());
        }

        [Fact]
        public void GateWithoutALiveViewShowsItsImpressionThenAFrozenViewCachedOnDisk()
        {
            PortalManagerConfig.EnableFrozenViews.Value = true;
            Cyronor snowy = Pair(new Vector3(0f, 0f, 4600f), 90f, "snow");
            Cyronor green = Pair(new Vector3(60f, 0f, 60f), 0f, "green", new Vector3(10f, 0f, 0f));
            Host.Run(2f);
            string snowyId = snowy.Id, greenId = green.Id;
            // Live views are off for both gates, so they fall back on their impressions.
            CyronorLiveView.RequestLive(Uid(snowy), false);
            CyronorLiveView.RequestLive(Uid(green), false);
            Host.MoveTo(new Vector3(5f, 0f, -6f), 0f);
            Host.Run(.5f);

            // the impression is painted from each exit's biome: snow at the mountain, grass in the meadows
            Color snow = Impression(snowy).GetPixel(8, 0), grass = Impression(green).GetPixel(8, 0);
            Assert.Equal(CyronorImpression.Width, Impression(snowy).width);
            Assert.True(snow.b > grass.b + .05f && snow.r > grass.r, $"{snow} / {grass}");
            Assert.True(FillShows(snowy) && FillShows(green));

            // a stay at the snowy exit freezes both its faces to the cache
            Go(new Vector3(-4f, 0f, 4600f), 90f);
            Host.Run(6f);
            // Frozen views are stored per world UID. Gate ids have ':' replaced by '_' in the file
            // names.
            string folder = Path.Combine(Folder, "cache", "Solvalia", "FrozenViews", ZNet.instance.GetWorldUID().ToString());
            string farId = SolvaliaPlugin.Manager.Views.Select(view => view.SourceId).First(id => id != snowyId && id != greenId && Vector3.Distance(Cyronor.Instances.First(g => g.Id == id).transform.position, new Vector3(0f, 0f, 4600f)) < 1f);

            // back home the frozen view covers the snowy gate; the green one keeps its impression
            Go(new Vector3(5f, 0f, -6f), 0f);
            Host.Run(.5f);
            Assert.True(Saved(Path.Combine(folder, farId.Replace(':', '_') + "_front.bin")));
            Assert.True(Saved(Path.Combine(folder, farId.Replace(':', '_') + "_back.bin")));
            // Looked up again by id, since the references taken before the trip may be to objects
            // unloaded while away.
            snowy = Cyronor.Instances.First(g => g.Id == snowyId);
            green = Cyronor.Instances.First(g => g.Id == greenId);
            Assert.True(View(snowy).FillShown);
            Assert.False(FillShows(snowy));
            Assert.True(FillShows(green));
        }

        [Fact]
        public void ArchTakesOnTheFarSidesAtmosphereAndClimate()
        {
            Cyronor[] gates = Pairs((new Vector3(0f, 0f, 4600f), "snow", Vector3.zero), (new Vector3(0f, 0f, 3500f), "swamp", new Vector3(10f, 0f, 0f)),
                (new Vector3(0f, 0f, -8600f), "ash", new Vector3(-10f, 0f, 0f)), (new Vector3(30f, 0f, -8600f), "cinder", new Vector3(-20f, 0f, 0f)));
            // Climate is switched off only at the cinder gate; its embers still show, as checked
            // below.
            CyronorClimateSpread.Request(Uid(gates[3]), CyronorClimateMode.Off);
            Host.MoveTo(new Vector3(0f, 0f, -8f), 0f);
            Host.Run(4.5f);

            // each arch shows its exit's aspects: snow and blizzard, rain and damp, embers
            IEnumerable<string> Parts(Cyronor gate) => gate.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
            Assert.Contains("Cyronor_Snowfall", Parts(gates[0]));
            Assert.Contains("Cyronor_SnowDrive", Parts(gates[0]));
            Assert.Contains("Cyronor_Rain", Parts(gates[1]));
            Assert.Contains("Cyronor_Damp", Parts(gates[1]));
            Assert.DoesNotContain("Cyronor_Snowfall", Parts(gates[1]));
            Assert.Contains("Cyronor_Embers", Parts(gates[2]));
            Assert.Contains("Cyronor_Embers", Parts(gates[3]));

            // the climate spreads: a shelter from this side's rain at the cold and the hot arch, warmth at the hot one only;
            // none at the ash gate whose climate was switched off
            Assert.Contains("SolvaliaShelter", Parts(gates[0]));
            Assert.DoesNotContain("CyronorWarmth", Parts(gates[0]));
            Assert.Contains("SolvaliaShelter", Parts(gates[2]));
            Assert.Contains("CyronorWarmth", Parts(gates[2]));
            Assert.DoesNotContain("CyronorWarmth", Parts(gates[3]));
            Assert.DoesNotContain("SolvaliaShelter", Parts(gates[3]));
        }

        [Fact]
        public void ArchCarriesTheFarSidesWeatherStatusSoundAndLight()
        {
            var clip = new AudioClip { name = "rain" };
            var loop = new AudioClip { name = "swamp loop" };
            var rain = new GameObject("RainSound");
            rain.AddComponent<ParticleSystem>();
            rain.AddComponent<AudioSource>().clip = clip;
            var thunder = new GameObject("Thunder").AddComponent<Thunder>();
            // A strike every second with a 0.2 s delay, so a flash comes well within the 150
            // frames below.
            thunder.m_strikeIntervalMin = thunder.m_strikeIntervalMax = 1f;
            thunder.m_thunderDelayMin = thunder.m_thunderDelayMax = .2f;
            EnvSetup swamp = EnvMan.instance.m_environments.First(e => e.m_name == "SwampRain");
            // FogClouds sits among the systems to show that not every particle system is carried
            // to the arch.
            swamp.m_psystems = new[] { rain, new GameObject("FogClouds"), thunder.gameObject };
            swamp.m_ambientLoop = loop;

            Cyronor[] gates = Pairs((new Vector3(0f, 0f, 4600f), "snow", Vector3.zero), (new Vector3(0f, 0f, 3500f), "swamp", new Vector3(10f, 0f, 0f)),
                (new Vector3(-8f, 0f, 8f), "west", new Vector3(-6f, 0f, 0f)), (new Vector3(20f, 0f, 20f), "east", new Vector3(25f, 0f, 0f)));
            Cyronor wet = gates[1];
            Cyronor lone = Host.Build(new Vector3(-12f, 0f, -4f), 0f);
            Host.Name(lone, "lone");
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(3f);

            // cold within 3 m of the snowy arch, gone a few steps away
            Assert.True(Host.Player.GetSEMan().HaveStatusEffect(Cold));
            Host.MoveTo(new Vector3(0f, 0f, -6f), 0f);
            Host.Run(.2f);
            Assert.False(Host.Player.GetSEMan().HaveStatusEffect(Cold));

            // at the swamp arch: wet, its rain heard through a clone, its loop and its thunder with a flash
            Host.MoveTo(new Vector3(10f, 0f, -1.5f), 0f);
            bool flashed = false;
            for (int frame = 0; frame < 150; frame++)
            {
                EngineLoop.Step();
                flashed |= wet.GetComponentsInChildren<Light>().Any(light => light.transform.parent == wet.transform && light.name == "SolvaliaSoundscape" && light.enabled);
            }
            Assert.True(Host.Player.GetSEMan().HaveStatusEffect(Wet));
            AudioSource spilled = Assert.Single(wet.GetComponentsInChildren<AudioSource>(), source => source.clip == clip);
            Assert.True(spilled.isPlaying && spilled.loop);
            Assert.DoesNotContain(wet.GetComponentsInChildren<Transform>(true), t => t.name == "CyronorWeather_FogClouds");
            Assert.Contains(wet.GetComponentsInChildren<AudioSource>(), source => source.clip == loop && source.isPlaying && source.volume > 0f);
            Assert.True(flashed, "lightning flashes at the arch");

            // light leaks from the four nearest linked gates; the two farther ones and the lone gate stay dark
            Host.Run(2f);
            // From (10, -1.5) the near gates at x -6, 0, 10 and 25 lie within about 16 m. The far
            // gates at (-8, 8) and (20, 20) lie over 20 m off and stay dark, as does the lone
            // gate.
            var lit = Object.FindObjectsOfType<Light>().Where(light => light.name == "CyronorLightLeak" && light.enabled)
                .Select(light => light.transform.parent.position.x).OrderBy(x => x);
            Assert.Equal(new[] { -6f, 0f, 10f, 25f }, lit);

            // weather sounds off: no clone plays at the arch, which still wets; on again, the rain comes back
            PortalManagerConfig.EnableWeatherSounds.Value = false;
            // Long enough for the sound change to take effect before checking.
            Host.Run(2.5f);
            Assert.DoesNotContain(wet.GetComponentsInChildren<AudioSource>(), source => source.clip == clip);
            Assert.True(Host.Player.GetSEMan().HaveStatusEffect(Wet));
            PortalManagerConfig.EnableWeatherSounds.Value = true;
            Host.Run(2.5f);
            Assert.Single(wet.GetComponentsInChildren<AudioSource>(), source => source.clip == clip && source.isPlaying);
        }

        [Fact]
        public void HuginAnnouncesLinksLossesRenamesManyGatesAndDanger()
        {
            Host.Name(Host.Build(new Vector3(0f, 0f, 4600f), 90f), "peak");
            Cyronor near = Host.Build(Vector3.zero, 0f);
            Host.Name(near, "peak");
            Host.MoveTo(new Vector3(0f, 0f, -3f), 0f);
            Host.Run(4f);
            Assert.Contains("[Hugin] Cyronor: Two gates, one name, and now one way.", Log.ToString());
            Assert.Contains("[Hugin] Cyronor: Careful! Something waits on the far side of this gate.", Log.ToString());

            // renaming to the same name is no rename; a new name is
            Host.Name(near, "peak");
            Host.Run(2f);
            Assert.DoesNotContain("A new name, a new way", Log.ToString());
            // A second pair nearby, so that breaking one of its gates later is announced.
            Cyronor a = Host.Build(new Vector3(20f, 0f, 0f), 0f);
            Host.Name(a, "pair");
            Cyronor b = Host.Build(new Vector3(25f, 0f, 0f), 0f);
            Host.Name(b, "pair");
            Host.Run(2f);
            Host.Name(near, "summit");
            Host.Run(2f);
            Assert.Contains("[Hugin] Cyronor: A new name, a new way.", Log.ToString());

            // a linked gate broken nearby
            b.GetComponent<WearNTear>().Remove();
            Host.Run(2f);
            Assert.Contains("[Hugin] Cyronor: The bond is broken.", Log.ToString());

            // the eighth gate
            for (int i = 0; i < 5; i++) Host.Build(new Vector3(-10f * (i + 1), 0f, 10f), 0f);
            // Checked before any frame runs, so the announcement cannot have fired early. It must
            // then appear exactly once.
            Assert.DoesNotContain("So many gates!", Log.ToString());
            Host.Run(1.5f);
            Host.Build(new Vector3(-60f, 0f, 10f), 0f);
            Host.Run(2f);
            Assert.Contains("[Hugin] Cyronor: So many gates!", Log.ToString());
            Assert.Equal(1, Count("So many gates!"));
        }

        [Fact]
        public void ReachStopsWhenSwitchedOffAndAtTheUsualReach()
        {
            Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.Run(3f);
            GameObject bench = StandInWorld.Build("piece_workbench", new Vector3(97f, .8f, 50f), Quaternion.Euler(0f, 90f, 0f));
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(.2f);
            Assert.Same(bench, Host.Player.m_hovering.transform.parent.gameObject);

            // 5 m is the reach on either side: a step back puts the bench out of it, as it would be here
            Host.MoveTo(new Vector3(0f, 0f, -2.6f), 0f);
            Host.Run(.1f);
            Assert.NotSame(bench, Host.Player.m_hovering?.transform.parent?.gameObject);

            PortalManagerConfig.ReachThroughPortals.Value = false;
            // Half a metre from the gate the bench would be well in reach, so only the switch
            // keeps it out.
            Host.MoveTo(new Vector3(0f, 0f, -.5f), 0f);
            Host.Run(.1f);
            Assert.NotSame(bench, Host.Player.m_hovering?.transform.parent?.gameObject);
            var swing = new Attack { m_attackRange = 5f };
            swing.Setup(Host.Player);
            swing.DoMeleeAttack();
            Assert.Empty(swing.m_hits);
            Assert.False(bench.GetComponent<CraftingStation>().InUseDistance(Host.Player));
        }

        [Fact]
        public void CreaturesSenseThroughGatesOnlyWhenAllowedAndForgetAfterASecond()
        {
            Pair(new Vector3(100f, 0f, 50f), 90f);
            Host.MoveTo(new Vector3(0f, 0f, -1.5f), 0f);
            Host.Run(3f);
            PortalManagerConfig.CreaturesSenseThroughPortals.Value = false;
            MonsterAI blind = Creature(new Vector3(95f, 0f, 50f), 90f);
            Host.Run(.3f);
            Assert.Null(blind.m_targetCreature);

            PortalManagerConfig.CreaturesSenseThroughPortals.Value = true;
            Host.Run(.3f);
            Assert.Same(Host.Player, blind.m_targetCreature);
            // The sense remembers the gate it looked through; 1.5 s out of sight is past the one
            // second it keeps that.
            Assert.True(PortalSense.TryGetView(blind.transform, Host.Player, out Portal seenThrough));
            Go(new Vector3(0f, 0f, -40f), 0f);
            Host.Run(1.5f);
            Assert.False(PortalSense.TryGetView(blind.transform, Host.Player, out _));
            Assert.NotNull(seenThrough);
        }

        [Fact]
        public void OnlyAGateShowingItsViewToThisSideWithinRangeIsRendered()
        {
            Cyronor[] gates = Pairs((new Vector3(0f, 0f, 4600f), "classic", Vector3.zero), (new Vector3(0f, 0f, 3500f), "sealed", new Vector3(10f, 0f, 0f)),
                (new Vector3(0f, 0f, 3000f), "open", new Vector3(-10f, 0f, 0f)));
            CyronorLiveView.RequestLive(Uid(gates[0]), false);
            // The player looks at the back face, which this seal closes, so this gate shows no
            // view to this side.
            SolvaliaSeal.Request(Uid(gates[1]), PortalSealedSide.Back);
            Host.MoveTo(new Vector3(0f, 0f, -12f), 0f);
            Host.Run(3f);
            Assert.Null(View(gates[0]).Texture);
            Assert.Null(View(gates[1]).Texture);
            Assert.NotNull(View(gates[2]).Texture);
            Assert.True(FillShows(gates[0]) && FillShows(gates[1]));
            Assert.False(FillShows(gates[2]));

            // beyond the view distance the open gate too falls back on its impression
            PortalManagerConfig.MaxPortalViewDistance.Value = 50f;
            Go(new Vector3(-10f, 0f, -80f), 0f);
            Host.Run(1.5f);
            Assert.True(FillShows(gates[2]));
            Assert.Null(View(gates[2]).Texture);
        }
    }
}
