/*
 * Checks through the test host that the plugin starts: its load line is logged, the wooden portal
 * prefab gets a Cyronor, and Harmony patches are applied under its id. Then two gates with the
 * same name pair, and a player walking through one comes out mapped at the other.
 */
using System.Linq;
using HarmonyLib;
using Solvalia.Valheim;
using UnityEngine;
using Xunit;

namespace Solvalia.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void PluginLoadsRegistersTheGateAndAppliesItsPatches()
        {
            Assert.Contains("Solvalia 1.3.0 loaded; Solvalia are enabled.", Log.ToString());
            Assert.NotNull(ZNetScene.instance.GetPrefab("SeamlessPortal_Wood").GetComponent<Cyronor>());

            // Keeps only the patched methods whose patch owners include the plugin's id.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(SolvaliaPlugin.PluginGuid))
                .Select(method => method.DeclaringType.Name + "." + method.Name).ToList();
            Assert.Contains("Player.FixedUpdate", patched);
            Assert.Contains("GameCamera.LateUpdate", patched);
            Assert.Contains("ZNetScene.CreateObjects", patched);
            // This is the total number of patched methods; adding or removing any patch changes
            // it.
            Assert.Equal(33, patched.Count);
        }

        [Fact]
        public void PlayerWalksThroughALinkedPairAndComesOutMapped()
        {
            Cyronor far = Host.Build(new Vector3(100f, 0f, 50f), 90f);
            Host.Name(far, "home");
            Cyronor near = Host.Build(Vector3.zero, 0f);
            Host.Name(near, "home");
            Host.Run(4f);
            Assert.Contains("Solvalia paired on tag 'home'", Log.ToString());

            Host.MoveTo(new Vector3(.2f, 0f, -1.5f), 0f);
            Host.Run(2f);
            Host.Walk(4f, .75f);

            // The far gate is turned 90° and the player leaves by its back, so heading 0° becomes
            // 270°. The player's .2 m sideways offset ends up on Z, 1.5 m out on the far gate's -X
            // side.
            Near(new Vector3(98.5f, 0f, 50.2f), Host.Player.transform.position, .1f);
            Assert.Equal(270f, Host.Player.transform.eulerAngles.y, 0);
            Assert.Contains("Player crossed Cyronor", Log.ToString());

            // with live views switched off there, the game's own distant terrain shows again
            PortalManagerConfig.EnablePortalRendering.Value = false;
            Host.Run(.1f);
            // The true argument also checks renderers on inactive objects.
            Assert.DoesNotContain(GameObject.Find("_TerrainLod").GetComponentsInChildren<MeshRenderer>(true), renderer => renderer.forceRenderingOff);
        }
    }
}
