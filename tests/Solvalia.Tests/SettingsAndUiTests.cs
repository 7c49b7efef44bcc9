/*
 * Exercises the plugin inside a hosted game: its loading and unloading, the config file, the
 * manager and relink panels, gate placement, the public traveller and rendering API, and the
 * carrying over of old settings. Input is driven by `Press`, which holds keys through
 * `Input.SetKey` around `EngineLoop.Step` frames. Panels are found by GameObject name, and their
 * visible text is read as one " | "-joined string that assertions match against. Gates are built
 * and tagged through `Host`, and results are checked on ZDOs, config entries, the minimap and
 * `Log`. Tests that subscribe to static events or flip global flags undo that in `finally` blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Solvalia.Example;
using Solvalia.Valheim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Solvalia.Tests
{
    /// <summary>
    /// `Host`, `Log`, `Folder` and `Near` are not declared here and are reached through the
    /// `HostTest` base; `Host` is reassigned when a test restarts the game.
    /// </summary>
    public class SettingsAndUiTests : HostTest
    {
        /// <summary>
        /// Looked up by name on every access, so after a rebuild it returns the new panel, and
        /// after an unload it returns null, which the unload test asserts.
        /// </summary>
        private GameObject Panel => GameObject.Find("Solvalia_ManagerPanel");
        private GameObject Relink => GameObject.Find("Solvalia_RelinkPanel");
        /// <summary>
        /// Reads visibility from the panel component present in the scene rather than from the
        /// `Panel` object.
        /// </summary>
        private static bool ManagerShown => UnityEngine.Object.FindObjectOfType<ValheimPortalManagerPanel>().IsVisible;
        private static bool RelinkShown => CyronorRelinkPanel.Instance.IsVisible;

        /// <summary>
        /// The held key goes down before the main key so a modifier is already down in the frame
        /// the key is read, as in the Ctrl+K capture. The first step is the frame with the keys
        /// down; releasing them and stepping again makes the next `Press` a fresh key-down.
        /// </summary>
        private static void Press(KeyCode key, KeyCode held = KeyCode.None)
        {
            if (held != KeyCode.None) Input.SetKey(held, true);
            Input.SetKey(key, true);
            EngineLoop.Step();
            Input.SetKey(key, false);
            Input.SetKey(held, false);
            EngineLoop.Step();
        }

        /// <summary>
        /// Only active `TMP_Text` components are collected, in hierarchy order, so assertions using
        /// `StartsWith` or multi-part `Contains` depend on that drawing order.
        /// </summary>
        private static string Texts(GameObject root) => string.Join(" | ", root.GetComponentsInChildren<TMP_Text>().Select(text => text.text));

        // The page's own controls, without the rail and title band.
        private string Page() => Texts(Panel.GetComponentsInChildren<RectTransform>().First(t => t.name == "PortalManagerPage").gameObject);

        /// <summary>
        /// Matches only active buttons whose first child text equals the label exactly. The order
        /// is hierarchy order, so an index counts among matches. For example, "Off" with index 2 is
        /// the third visible button labelled "Off".
        /// </summary>
        private static Button[] Buttons(GameObject root, string label) => root.GetComponentsInChildren<Button>()
            .Where(button => button.gameObject.activeInHierarchy && button.GetComponentInChildren<TMP_Text>()?.text == label).ToArray();

        private static void Click(GameObject root, string label, int index = 0)
        {
            Button[] found = Buttons(root, label);
            // On failure, the message lists every visible text under the root so the missing label
            // can be seen.
            Assert.True(found.Length > index, $"no button '{label}' in: {Texts(root)}");
            found[index].Click();
            // One step lets the panel redraw before the next lookup, because clicks often relabel
            // or replace buttons.
            EngineLoop.Step();
        }

        /// <summary>
        /// Picks the relink row by its object name and its first text. `First` throws if no row
        /// shows that name, and no step follows, so callers run the host afterwards.
        /// </summary>
        private void ClickRow(string name) => Relink.GetComponentsInChildren<Button>()
            .First(row => row.name == "RelinkRow" && row.GetComponentInChildren<TMP_Text>().text == name).Click();

        private static ZDO Zdo(Cyronor gate) => gate.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The status is the second line of the hover text, which is where "[Connected]" or "No
        /// destination" appear.
        /// </summary>
        private static string Status(Cyronor gate) => gate.GetHoverText().Split('\n')[1];

        /// <summary>
        /// Gate i is built at x = 5i, z = 10 with yaw 0, so `Gates("p", "q")` puts p at (0,0,10)
        /// and q at (5,0,10). An empty tag leaves that gate unnamed.
        /// </summary>
        private List<Cyronor> Gates(params string[] tags)
        {
            var gates = new List<Cyronor>();
            for (int i = 0; i < tags.Length; i++)
            {
                Cyronor gate = Host.Build(new Vector3(5f * i, 0f, 10f), 0f);
                if (tags[i].Length > 0) Host.Name(gate, tags[i]);
                gates.Add(gate);
            }
            return gates;
        }

        /// <summary>
        /// The player is placed 3 m short of the portal on z before it is built. One step registers
        /// the portal before `Interact` opens the game's text box, and `Submit` then sets the tag.
        /// </summary>
        private GameObject VanillaPortal(Vector3 position, string tag)
        {
            Host.MoveTo(position - new Vector3(0f, 0f, 3f), 0f);
            GameObject portal = StandInWorld.Build("portal_wood", position, Quaternion.identity);
            EngineLoop.Step();
            portal.GetComponent<TeleportWorld>().Interact(Host.Player, false, false);
            TextInput.instance.Submit(tag);
            EngineLoop.Step();
            return portal;
        }

        /// <summary>
        /// Counts patched methods whose patch info lists this plugin's GUID as an owner, so a
        /// method patched several times by the plugin counts once.
        /// </summary>
        private static int OwnPatches() => Harmony.GetAllPatchedMethods()
            .Count(method => Harmony.GetPatchInfo(method).Owners.Contains(SolvaliaPlugin.PluginGuid));

        // ----- one test per job -----

        [Fact]
        public void PluginLoadsItsPartsAndUnloadsThemAgain()
        {
            // Two gates with the same tag link to each other, which gives the loaded plugin views
            // and cameras to clean up.
            Gates("u", "u");
            // Stands between the two gates, 4 m in front of them, so their views are created.
            Host.MoveTo(new Vector3(2.5f, 0f, 6f), 0f);
            Host.Run(3f);
            var parts = Host.Manager.GetComponents<MonoBehaviour>().Select(part => part.GetType().Name).ToList();
            // The components must be present in exactly this order, since `Assert.Equal` compares
            // sequences.
            Assert.Equal(new[] { "SolvaliaPlugin", "CyronorManager", "CyronorRenderManager", "CyronorFrozenViews",
                "CyronorDirectory", "ValheimPortalManagerPanel", "CyronorRelinkPanel" }, parts);
            // The patch count is pinned. Adding or removing a patch changes this number and the
            // one asserted after the reload.
            Assert.Equal(33, OwnPatches());
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<CyronorView>());
            // The manager is opened before unloading so the unload has to close it and release the
            // input block.
            Press(KeyCode.F6);
            Assert.True(ManagerShown);

            Host.Unload();
            Host.Run(.5f);
            Assert.Equal(0, OwnPatches());
            Assert.Null(SolvaliaPlugin.Manager);
            Assert.Null(CyronorDirectory.Instance);
            Assert.Null(CyronorRelinkPanel.Instance);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<CyronorView>());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Camera>(), camera => CyronorRendering.IsPortalCamera(camera));
            Assert.Null(Panel);
            Assert.False(GUIManager.InputBlocked);
            // With the plugin gone, the toggle key builds no new panel.
            Press(KeyCode.F6);
            Assert.Null(Panel);

            // A fresh plugin component on a new manager-named object is the reload path. Running
            // the host lets it start, re-patch and rebuild views.
            new GameObject("BepInEx_Manager").AddComponent<SolvaliaPlugin>();
            Host.Run(1f);
            Assert.Equal(33, OwnPatches());
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<CyronorView>());
        }

        [Fact]
        public void SettingsAreWrittenAppliedLiveAndBatched()
        {
            string path = Host.Plugin.Config.ConfigFilePath;
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(77, Host.Plugin.Config.Count);
            // Each entry writes exactly one "key = value" line. Description lines start with "#"
            // and are excluded even if they contain " = ".
            Assert.Equal(Host.Plugin.Config.Count, lines.Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            foreach (string section in new[] { "General", "Gameplay", "Links", "Rendering", "Atmosphere", "Transition", "Glass", "RayTracingIsolation", "Streaming" })
                Assert.Contains("[" + section + "]", lines);

            List<Cyronor> gates = Gates("x", "x");
            Host.Run(3f);
            Assert.Contains("[Connected]", Status(gates[0]));
            int changes = 0;
            Action count = () => changes++;
            // `Changed` is static, so the counter is removed in `finally` to keep it from
            // outliving this test.
            PortalManagerConfig.Changed += count;
            try
            {
                // Turning the master switch off raises one change. It empties the core's portal
                // list, removes every view, shows "[Solvalia off]" and writes the file at once
                // under the key `EnableSeamlessPortals`.
                PortalManagerConfig.EnableSolvalia.Value = false;
                Host.Run(1f);
                Assert.Equal(1, changes);
                Assert.Contains("[Solvalia off]", Status(gates[0]));
                Assert.Empty(SolvaliaPlugin.Manager.Core.Portals);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<CyronorView>());
                Assert.Contains("EnableSeamlessPortals = false", File.ReadAllLines(path));
                PortalManagerConfig.EnableSolvalia.Value = true;
                Host.Run(1f);
                Assert.Contains("[Connected]", Status(gates[0]));

                changes = 0;
                // A preset sets many entries but raises a single change, and the live
                // configuration follows it immediately with no host step.
                PortalManagerConfig.ApplyPreset("High Fidelity");
                Assert.Equal(1, changes);
                Assert.Equal("High Fidelity", PortalManagerConfig.ActivePreset());
                Assert.Equal(196, SolvaliaPlugin.Manager.Configuration.MaxRemoteZonesPerPlayer);
                changes = 0;
                // Resetting every entry is also batched into one change, and the defaults read
                // back as the "Balanced" preset.
                PortalManagerConfig.ResetToDefaults(Host.Plugin.Config.Values);
                Assert.Equal(1, changes);
                Assert.Equal("Balanced", PortalManagerConfig.ActivePreset());
                Assert.Equal(98, SolvaliaPlugin.Manager.Configuration.MaxRemoteZonesPerPlayer);
            }
            finally
            {
                PortalManagerConfig.Changed -= count;
            }
        }

        [Fact]
        public void EveryTextShownResolvesInEachLanguage()
        {
            // The third gate is unnamed, and a vanilla portal shares tag "l", so hover texts cover
            // both linked and unlinked states.
            List<Cyronor> gates = Gates("l", "l", "");
            VanillaPortal(new Vector3(30f, 0f, 10f), "l");
            Host.MoveTo(new Vector3(0f, 0f, 7f), 0f);
            Host.Run(3f);
            var shown = new List<string> { gates[0].GetHoverText(), gates[2].GetHoverText() };
            Press(KeyCode.F6);
            GameObject built = Panel;
            // Visits each rail page and collects both TextMeshPro texts and legacy `Text`
            // components, since either could carry an unresolved token.
            foreach (string page in new[] { "Cyronors", "Portals", "Rendering", "Streaming", "Appearance", "Transition", "Interface", "General" })
            {
                Click(Panel, page);
                Host.Run(.3f);
                shown.Add(Texts(Panel));
                shown.AddRange(Panel.GetComponentsInChildren<Text>().Select(text => text.text));
            }
            Click(Panel, "Cyronors");
            Click(Panel, "...");
            shown.Add(Texts(Panel));
            // Locking the gate before pressing Rename produces the "This gate is locked" message
            // checked below.
            Click(Panel, "Lock");
            Click(Panel, "Back");
            Click(Panel, "Rename");
            Press(KeyCode.F6);
            // A third argument of true opens the relink list rather than the rename box.
            gates[1].Interact(Host.Player, false, true);
            Host.Run(.5f);
            shown.Add(Texts(Relink));
            Press(KeyCode.Escape);
            // Chat and hint output appear in the log as lines starting "[Message]" or "[Hugin]",
            // and they are checked for tokens too.
            shown.AddRange(Log.ToString().Split('\n').Where(line => line.StartsWith("[Message]") || line.StartsWith("[Hugin]")));

            Assert.Contains("Linked to l", shown[0]);
            Assert.Contains("This gate is locked", Log.ToString());
            // Localization tokens start with '$', as in "$piece_cyronor", so any '$' left means a
            // key was not resolved.
            Assert.DoesNotContain(shown, text => text.Contains('$'));

            // A language change, as in the game's settings, rebuilds the manager and the relink panel in it: each listed
            // language has its own texts, placeholders filled; a language without its own file falls back to English.
            foreach (string language in CyronorLocalization.Languages.Skip(1).Append("Swedish"))
            {
                Localization.instance.SetLanguage(language);
                Press(KeyCode.F6);
                // A different panel object proves the language change rebuilt the manager instead
                // of relabelling it.
                Assert.NotSame(built, Panel);
                string seen = gates[0].GetHoverText() + Texts(Panel);
                Press(KeyCode.F6);
                gates[1].Interact(Host.Player, false, true);
                Host.Run(.5f);
                seen += Texts(Relink);
                Press(KeyCode.Escape);
                Assert.DoesNotContain("$", seen);
                Assert.DoesNotContain("{", seen);
                // Only Swedish should show the English "Linked to l"; each other listed language
                // must show its own wording.
                Assert.Equal(language == "Swedish", seen.Contains("Linked to l"));
            }
        }

        [Fact]
        public void TheGateIsClonedRegisteredAndItsRecipeSwapsLive()
        {
            // The cloned prefab keeps `Cyronor` but has neither `TeleportWorld` nor its trigger,
            // while the vanilla prefab still has `TeleportWorld`, so the clone was stripped
            // without touching its source.
            GameObject prefab = ZNetScene.instance.GetPrefab("SeamlessPortal_Wood");
            Cyronor gate = prefab.GetComponent<Cyronor>();
            Assert.NotNull(gate);
            Assert.Null(prefab.GetComponent<TeleportWorld>());
            Assert.Empty(prefab.GetComponentsInChildren<TeleportWorldTrigger>(true));
            Assert.NotNull(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<TeleportWorld>());
            Assert.Equal("OdinOpeningVolume", gate.m_openingVolume.name);
            Assert.NotNull(prefab.GetComponentInChildren<OdinPortalVisual>(true));

            Piece piece = prefab.GetComponent<Piece>();
            // Lists resources as "name amount" in recipe order, so the expected strings also pin
            // that order.
            string Recipe() => string.Join(",", piece.m_resources.Select(item => item.m_resItem.name + " " + item.m_amount));
            Assert.Equal("$piece_cyronor", piece.m_name);
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Assert.NotNull(piece.m_icon);
            // The piece must be in the hammer's build list to be placeable.
            Assert.Contains(prefab, ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal("FineWood 20,GreydwarfEye 10,YggdrasilWood 5,Eitr 5,Crystal 6", Recipe());

            // Setting the entry swaps the recipe immediately without a host step, and setting it
            // back restores the custom recipe.
            PortalManagerConfig.UseVanillaRecipe.Value = true;
            Assert.Equal("FineWood 20,GreydwarfEye 10,SurtlingCore 2", Recipe());
            PortalManagerConfig.UseVanillaRecipe.Value = false;
            Assert.Equal("FineWood 20,GreydwarfEye 10,YggdrasilWood 5,Eitr 5,Crystal 6", Recipe());

        }

        /// <summary>
        /// A 60 x 1 x 60 box on the terrain layer. Its top face sits at y + 0.5 and its underside
        /// at y - 0.5, so `Ground(-.5f)` is a floor at 0 and `Ground(4.5f)` is a ceiling at 4.
        /// </summary>
        private static GameObject Ground(float y)
        {
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
            ground.transform.position = new Vector3(0f, y, 0f);
            return ground;
        }

        // The game's placement ghost: the piece cloned without its network view and behaviour.
        private GameObject Ghost()
        {
            var holder = new GameObject("holder");
            // The holder starts inactive so the clone's behaviours do not wake before they are
            // removed. `DestroyImmediate` removes them before the ghost is activated.
            holder.SetActive(false);
            GameObject ghost = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("SeamlessPortal_Wood"), holder.transform, false);
            foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            UnityEngine.Object.DestroyImmediate(ghost.GetComponent<Cyronor>());
            UnityEngine.Object.DestroyImmediate(ghost.GetComponent<WearNTear>());
            UnityEngine.Object.DestroyImmediate(ghost.GetComponent<ZNetView>());
            ghost.transform.SetParent(null, false);
            ghost.SetActive(true);
            // Handing the ghost to the player's placement fields makes the game's placement update
            // move and rotate it.
            Host.Player.m_placementGhost = ghost;
            Host.Player.m_placementMode = true;
            return ghost;
        }

        /// <summary>
        /// Unions the bounds of the enabled renderers, starting from the first one; a ghost with no
        /// enabled renderer makes `renderers[0]` throw.
        /// </summary>
        private static Bounds MeshBounds(GameObject ghost)
        {
            MeshRenderer[] renderers = ghost.GetComponentsInChildren<MeshRenderer>().Where(renderer => renderer.enabled).ToArray();
            Bounds bounds = renderers[0].bounds;
            foreach (MeshRenderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        [Fact]
        public void TheTiltKeyTurnsThePlacedGateAQuarterAtATime()
        {
            Ground(-.5f);
            GameObject ghost = Ghost();
            Host.MoveTo(new Vector3(0f, 0f, -3f), 0f);
            // A positive pitch looks down at the floor, so placement snaps to the ground.
            Host.Player.m_lookPitch = 40f;
            // With tilting not allowed, the key leaves the ghost upright.
            Press(KeyCode.T);
            Near(Vector3.up, ghost.transform.up, .01f);

            PortalManagerConfig.AllowTiltedPlacement.Value = true;
            // Each press turns the gate a quarter: up, then forward, then down, then back, then up
            // again.
            Press(KeyCode.T);
            Near(Vector3.forward, ghost.transform.up, .01f);
            Press(KeyCode.T);
            Near(Vector3.down, ghost.transform.up, .01f);
            // Upside down on the floor, its lowest mesh point still rests on the floor at y = 0.
            Assert.Equal(0f, MeshBounds(ghost).min.y, 2);

            // Hanging upside down from a ceiling, its top rests against it.
            Ground(4.5f);
            // A negative pitch looks up at the ceiling box, whose underside is at 4, so the gate's
            // highest mesh point lands there.
            Host.Player.m_lookPitch = -40f;
            Host.Run(.1f);
            Near(Vector3.down, ghost.transform.up, .01f);
            Assert.Equal(4f, MeshBounds(ghost).max.y, 2);
            // A real gate is built at the ghost's pose so its support can be tested against the
            // upright one.
            WearNTear hanging = StandInWorld.Build("SeamlessPortal_Wood", ghost.transform.position, ghost.transform.rotation).GetComponent<WearNTear>();

            Press(KeyCode.T);
            Near(Vector3.back, ghost.transform.up, .01f);
            Press(KeyCode.T);
            Near(Vector3.up, ghost.transform.up, .01f);

            WearNTear upright = Host.Build(new Vector3(20f, 0f, 0f), 0f).GetComponent<WearNTear>();
            // Both pieces' support flags are cleared. The test expects the hanging gate to still
            // report support from the ceiling while the upright gate, away from it, reports none.
            foreach (WearNTear wear in new[] { hanging, upright }) (wear.m_supports, wear.m_support) = (false, 0f);
            Assert.True(hanging.HaveSupport());
            Assert.False(upright.HaveSupport());
        }

        [Fact]
        public void ManagerPagesDrawAndChangeTheirSettings()
        {
            Press(KeyCode.F6);
            Assert.True(ManagerShown);
            Assert.True(GUIManager.InputBlocked);
            // The rail buttons are read in hierarchy order and must appear exactly in this order.
            Assert.Equal("General | Cyronors | Portals | Rendering | Streaming | Appearance | Transition | Interface",
                string.Join(" | ", Panel.GetComponentsInChildren<Button>().Where(b => b.transform.parent.name == "PortalManagerRail")
                    .Select(b => b.GetComponentInChildren<TMP_Text>().text)));

            Assert.Contains("Master switch.", Page());
            // A toggle's label shows the current value, so clicking the first "Off" turns
            // `DefaultPortalTravel` on.
            Click(Panel, "Off", 0);
            Assert.True(PortalManagerConfig.DefaultPortalTravel.Value);
            Click(Panel, "Rendering");
            Click(Panel, "High fidelity");
            Host.Run(.3f);
            Assert.Equal(8, PortalManagerConfig.MaxPortalViews.Value);
            Assert.Contains("Preset: High fidelity", Page());
            // The second slider on the Rendering page sets max views; 11.4 is stored as the
            // integer 11, which no preset matches.
            Panel.GetComponentsInChildren<Slider>()[1].value = 11.4f;
            Host.Run(.3f);
            Assert.Equal(11, PortalManagerConfig.MaxPortalViews.Value);
            Assert.Contains("Custom: the settings match no preset.", Page());
            Click(Panel, "Streaming");
            // Slider changes write the entry synchronously, with no step needed before reading it
            // back.
            Panel.GetComponentsInChildren<Slider>()[0].value = 3f;
            Assert.Equal(3, PortalManagerConfig.RemoteZoneRadius.Value);
            Click(Panel, "Appearance");
            Click(Panel, "On", 0);
            Assert.False(PortalManagerConfig.EnableAtmosphere.Value);
            Click(Panel, "Transition");
            Click(Panel, "On", 0);
            Assert.False(PortalManagerConfig.EnablePortalTransition.Value);
            Click(Panel, "Interface");
            // The capture button is labelled with the current key, and clicking it starts
            // listening for a new one.
            Click(Panel, "F6");
            Assert.Contains("Press a key...", Page());
            // Control is held before K, so the capture records the combination "LeftControl + K".
            Press(KeyCode.K, KeyCode.LeftControl);
            Assert.Equal("LeftControl + K", PortalManagerConfig.ToggleKey.Value.ToString());
            // Dropdown option 0 sets the menu scale to 1, and the panel's scale follows at once.
            Panel.GetComponentInChildren<Dropdown>().value = 0;
            Assert.Equal(1f, PortalManagerConfig.MenuScale.Value);
            Assert.Equal(1f, Panel.transform.localScale.x);

            // The old key no longer closes it, the new one does.
            Press(KeyCode.F6);
            Assert.True(ManagerShown);
            Press(KeyCode.K, KeyCode.LeftControl);
            Assert.False(ManagerShown);
            Assert.False(GUIManager.InputBlocked);
        }

        [Fact]
        public void ManagerListsGatesAndEachRowActsOnItsGate()
        {
            // Ten gates fill two list pages. "delta" and "Delta" differ only by case, which
            // triggers the case warning, and two vanilla portals share tag "v".
            List<Cyronor> gates = Gates("alpha", "alpha", "beta", "beta", "gamma", "delta", "Delta", "eps", "eps", "zeta");
            VanillaPortal(new Vector3(60f, 0f, 10f), "v");
            VanillaPortal(new Vector3(66f, 0f, 10f), "v");
            Host.MoveTo(new Vector3(0f, 0f, 7f), 0f);
            Host.Run(3f);
            Press(KeyCode.F6);
            Click(Panel, "Cyronors");
            Assert.Contains("Page 1/2  ·  10 gates", Page());
            Assert.Contains("A gate is tagged Delta: tags are case-sensitive.", Page());
            Click(Panel, ">");
            Assert.Contains("Page 2/2", Page());
            Assert.Contains("zeta", Page());
            InputField search = Panel.GetComponentInChildren<InputField>();
            // Search ignores case: "BETA" matches both beta gates.
            search.Type("BETA");
            Assert.Contains("2 of 10 gates", Page());
            search.Type("nothing");
            Assert.Contains("Nothing matches the search.", Page());
            // A search of only spaces counts as empty and brings back the full list.
            search.Type("  ");
            Assert.Contains("Page 1/2  ·  10 gates", Page());
            Click(Panel, "Sort: name");
            Assert.StartsWith("Sort: distance", Page());
            // The filter cycles All, On map, Unlinked, Live, Not live, Climate off, Customised,
            // then All again. The label shows the current filter, so clicking All leaves On map
            // showing.
            Click(Panel, "Show: All");
            Click(Panel, "Show: On map");
            Assert.Contains("Show: Unlinked", Page());
            // No row shows an "Unlink" button under the Unlinked filter, since every gate here has
            // a partner.
            Assert.DoesNotContain("Unlink |", Page());
            foreach (string filter in new[] { "Unlinked", "Live", "Not live", "Climate off", "Customised" }) Click(Panel, "Show: " + filter);
            Assert.StartsWith("Sort: distance | Show: All", Page());

            // Details of the nearest gate: direction, seal and lock.
            Click(Panel, "...");
            Click(Panel, "Outbound only");
            Click(Panel, "Seal front");
            Click(Panel, "Lock");
            Host.Run(.3f);
            Assert.Contains("Travellers cross only from alpha to alpha.", Page());
            Assert.Contains("Only the back is open.", Page());
            Assert.Contains("Locked by Player.", Page());
            ZDO first = Zdo(gates[0]);
            Assert.True(CyronorLock.IsLocked(first));
            // The gate is unlocked before leaving so the row's later Unlink is not refused.
            Click(Panel, "Unlock");
            Click(Panel, "Back");
            // The row summary is checked after a short run, once the direction and seal changes
            // have taken effect.
            Host.Run(1.2f);
            Assert.Contains("One-way out  ·  Front sealed", Page());

            // Unlink takes a confirming second press; Relink releases the gate.
            Click(Panel, "Unlink");
            Click(Panel, "Sure?");
            Host.Run(2.5f);
            Assert.True(CyronorLink.IsHeld(first));
            Assert.Contains("[Message] Gate unlinked: alpha", Log.ToString());
            Click(Panel, "Relink");
            Host.Run(2.5f);
            Assert.False(CyronorLink.IsHeld(first));

            // On map, Live and Climate of the beta gate, then its rename through the game's text box.
            Click(Panel, "Off", 2);
            ZDO beta = Zdo(gates[2]);
            Assert.True(CyronorDirectory.Instance.IsMarked(beta.m_uid));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "beta" && pin.m_type == Minimap.PinType.Icon4);
            // Pins are stored per world as "uid@x@y@z@tag", here with beta's position 10, 0, 10.
            Assert.Equal($"{beta.m_uid}@10@0@10@beta", Host.Player.m_customData["Cyronor_MapPins_" + ZNet.instance.GetWorldUID()]);
            // `Buttons` is searched again on every click. Once the first click relabels its
            // button, the same index reaches the next "On (default)" control, so Live and then
            // Climate are changed.
            Click(Panel, "On (default)", 0);
            Host.Run(.3f);
            Click(Panel, "On (default)", 0);
            Assert.Equal(CyronorLiveMode.Classic, CyronorLiveView.GetMode(beta));
            Assert.Equal(CyronorClimateMode.Off, CyronorClimateSpread.GetMode(beta));
            // Renaming hands over to the game's text box, so the manager hides while it is open
            // and shows again after the submit.
            Click(Panel, "Rename", 2);
            Assert.False(ManagerShown);
            TextInput.instance.Submit("omega");
            Host.Run(1.2f);
            Assert.True(ManagerShown);
            Assert.Equal("omega", CyronorLink.GetTag(beta));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "omega");

            Click(Panel, "Portals");
            Host.Run(.3f);
            // The Portals page lists vanilla portals with their position and their partner's
            // position.
            Assert.Contains("v | Portal  ·  At 60, 10  ·  Exit at 66, 10", Page());
            // Moving the filter off All leaves no vanilla portal matching, so the empty message
            // shows.
            Click(Panel, "Show: All");
            Assert.Contains("Nothing matches the search.", Page());
        }

        [Fact]
        public void RelinkPanelListsPicksAndResetsDestinations()
        {
            // Gates lie 5 m apart on x from gates[0]. From "home", the other "home" is 5 m away,
            // "farm" 20 m, "camp" 40 m and "cave" 45 m, and "vport" sits at 50 m.
            List<Cyronor> gates = Gates("home", "home", "mine", "mine", "farm", "lake", "hill", "sea", "camp", "cave");
            VanillaPortal(new Vector3(50f, 0f, 10f), "vport");
            Host.MoveTo(new Vector3(0f, 0f, 7f), 0f);
            Host.Run(3f);
            // A third argument of true opens the destination list for gates[0].
            gates[0].Interact(Host.Player, false, true);
            Host.Run(.5f);
            Assert.True(RelinkShown);
            string list = Texts(Relink);
            // The sort label names the order in use; here the rows follow distance, with the
            // current partner first.
            Assert.StartsWith("Destination for home | X | Linked to home | Sort: distance | Permanent | Reset | home | Cyronor | Meadows  ·  5 m  ·  Current destination | mine", list);
            Assert.Contains("Page 1/2  ·  10 destinations", list);
            Click(Relink, ">");
            // The vanilla portal is listed on page 2 but marked unusable while links to portals
            // are off.
            Assert.Contains("vport | Portal | Meadows  ·  50 m  ·  Links to portals are off", Texts(Relink));
            Click(Relink, "<");
            // Switching the sort changes the order; the reopened list below shows the choice is
            // kept as "Sort: name".
            Click(Relink, "Sort: distance");
            Assert.Contains("Current destination | camp | Cyronor | Meadows  ·  40 m  ·  Unlinked | cave", Texts(Relink));
            InputField search = Relink.GetComponentInChildren<InputField>();
            search.Type("zzz");
            Assert.Contains("Nothing matches the search. | < | > | Page 1/1  ·  0 destinations", Texts(Relink));
            // "FA" matches only farm, ignoring case.
            search.Type("FA");
            Assert.Contains("Page 1/1  ·  1 destinations", Texts(Relink));
            search.Type("");

            // The mode cycles Permanent, "Temporary: 5:00", "Until next crossing", then "Extra
            // entrance". In a non-permanent mode, the current partner's row reads "Already the
            // current destination".
            Click(Relink, "Permanent");
            Assert.Contains("Temporary: 5:00", Texts(Relink));
            Assert.Contains("home | Cyronor | Meadows  ·  5 m  ·  Already the current destination", Texts(Relink));
            Click(Relink, "Temporary: 5:00");
            Click(Relink, "Until next crossing");
            Click(Relink, "Extra entrance");
            ClickRow("farm");
            Host.Run(2.5f);
            Assert.False(RelinkShown);
            Assert.Contains("[Message] Linking home to farm...", Log.ToString());
            // The link is set both ways, and the gate's old partner is left with no destination.
            Assert.Equal(Zdo(gates[4]).m_uid, CyronorLink.Get(Zdo(gates[0])));
            Assert.Equal(Zdo(gates[0]).m_uid, CyronorLink.Get(Zdo(gates[4])));
            Assert.Equal("No destination", Status(gates[1]));

            gates[0].Interact(Host.Player, false, true);
            Host.Run(.5f);
            Assert.Contains("Linked to farm | Sort: name | Permanent | Reset | farm | Cyronor | Meadows  ·  20 m  ·  Current destination", Texts(Relink));
            // Reset drops the chosen link and relinks by tag, so home pairs with the other home
            // again.
            Click(Relink, "Reset");
            Host.Run(2.5f);
            Assert.False(RelinkShown);
            Assert.Contains("[Message] home is back to linking by its tag", Log.ToString());
            Assert.Equal(Zdo(gates[1]).m_uid, CyronorLink.Get(Zdo(gates[0])));
        }

        /// <summary>
        /// Records "asked" on each `CanTraverse` and "source-&gt;destination" on each
        /// `OnTraversed`. `Allow` vetoes a crossing, and `Own` tells the gate to leave moving the
        /// traveller to the handler.
        /// </summary>
        private sealed class Handler : MonoBehaviour, ICyronorTravellerHandler
        {
            public bool Allow = true;
            public bool Own;
            public readonly List<string> Seen = new List<string>();
            public bool CanTraverse(CyronorTraversal traversal) { Seen.Add("asked"); return Allow; }
            public bool HandlesOwnTransform => Own;
            public void OnTraversed(CyronorTraversal traversal) => Seen.Add(traversal.SourcePortalId + "->" + traversal.DestinationPortalId);
        }

        /// <summary>
        /// Starts at (.2, 1.1, -1) moving +z at 4 m/s with no gravity, so it reaches gate A's plane
        /// at z = 0 after 0.25 s. It is registered as an API traveller.
        /// </summary>
        private static GameObject Ball(string name, bool allow, bool own)
        {
            var ball = new GameObject(name);
            ball.transform.position = new Vector3(.2f, 1.1f, -1f);
            ball.AddComponent<SphereCollider>().radius = .1f;
            Rigidbody body = ball.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.velocity = new Vector3(0f, 0f, 4f);
            Handler handler = ball.AddComponent<Handler>();
            handler.Allow = allow;
            handler.Own = own;
            CyronorApi.RegisterTraveller(ball);
            return ball;
        }

        [Fact]
        public void ApiTellsGatesCarriesTravellersCastsAndHooksRendering()
        {
            // Gate A sits at the origin facing +z, and gate B at (20,0,0) is turned 90°, so a
            // crossing exits along -x.
            Cyronor a = Host.Build(Vector3.zero, 0f);
            Host.Name(a, "api");
            Cyronor b = Host.Build(new Vector3(20f, 0f, 0f), 90f);
            Host.Name(b, "api");
            Host.MoveTo(new Vector3(10f, 0f, -6f), 0f);
            Host.Run(4f);
            // A child object of a gate counts as part of it; the player and null do not.
            Assert.True(CyronorApi.IsCyronor(a.transform.GetChild(0).gameObject));
            Assert.False(CyronorApi.IsCyronor(Host.Player.gameObject));
            Assert.False(CyronorApi.IsCyronor(null));
            Assert.Throws<ArgumentNullException>(() => CyronorApi.RegisterTraveller(null));

            string ids = Zdo(a).m_uid + "->" + Zdo(b).m_uid;
            var traversed = new List<string>();
            Action<CyronorTraversal> record = traversal => traversed.Add(traversal.Traveller.name + " " + traversal.TransformPoint(Vector3.zero));
            // The throwing handler is added first to show that a failing subscriber is logged as a
            // warning and does not stop the ones after it.
            Action<CyronorTraversal> failing = traversal => throw new InvalidOperationException("boom");
            CyronorApi.Traversed += failing;
            CyronorApi.Traversed += record;
            int before = 0, after = 0;
            bool inside = false;
            Camera seen = null;
            // Records whether the rendering flags are set during the callback, and which camera
            // was rendering.
            Action<Camera> begin = camera => { before++; inside = CyronorRendering.IsRenderingPortal && CyronorRendering.CurrentPortalCamera == camera; seen = camera; };
            Action<Camera> end = camera => after++;
            CyronorRendering.BeforePortalCameraRender += begin;
            CyronorRendering.AfterPortalCameraRender += end;
            try
            {
                // The player watches gate A from 4 m in front so portal cameras render during the
                // run.
                Host.MoveTo(new Vector3(0f, 0f, -4f), 0f);
                GameObject free = Ball("free", true, false);
                GameObject vetoed = Ball("vetoed", false, false);
                GameObject own = Ball("own", true, true);
                Host.Run(.6f);

                // After 0.6 s the ball has moved 2.4 m to z = 1.4, which is 1.4 m past A. Mapped
                // through B's 90° turn, that becomes x = 20 - 1.4 = 18.6, and the local offset .2
                // becomes z = .2.
                Near(new Vector3(18.6f, 1.1f, .2f), free.transform.position);
                Assert.Equal(new[] { "asked", ids }, free.GetComponent<Handler>().Seen);
                Assert.Equal(ids, free.GetComponent<CyronorTraveller>().LastSourcePortalId + "->" + free.GetComponent<CyronorTraveller>().LastDestinationPortalId);
                // The vetoed ball was asked but not carried, so it keeps flying to z = 1.4 on A's
                // side.
                Near(new Vector3(.2f, 1.1f, 1.4f), vetoed.transform.position);
                Assert.Equal(new[] { "asked" }, vetoed.GetComponent<Handler>().Seen);
                // The handler that moves itself was told of the crossing, but the gate left its
                // position unchanged.
                Near(new Vector3(.2f, 1.1f, 1.4f), own.transform.position);
                Assert.Equal(new[] { "asked", ids }, own.GetComponent<Handler>().Seen);
                // A's origin maps to B's origin, (20,0,0). Only the carried and self-moved balls
                // appear; the vetoed one does not.
                Assert.Equal(new[] { "free (20.00, 0.00, 0.00)", "own (20.00, 0.00, 0.00)" }, traversed);
                Assert.Contains("[Warning: Solvalia] Traversed handler failed: boom", Log.ToString());

                // At least one portal camera rendered, every before-call had a matching
                // after-call, and the flags were set inside the callback.
                Assert.True(before > 0 && before == after && inside);
                Assert.StartsWith(CyronorRendering.CameraNamePrefix, seen.name);
                Assert.True(CyronorRendering.IsPortalCamera(seen));
                Assert.False(CyronorRendering.IsPortalCamera(Camera.main));
                Assert.False(CyronorRendering.IsRenderingPortal);
                Assert.All(UnityEngine.Object.FindObjectsOfType<CyronorRenderSurface>(), surface => Assert.True(CyronorRendering.IsPortalSurface(surface.gameObject)));
                // The balls are destroyed so they stop moving and crossing during later steps.
                foreach (GameObject ball in new[] { free, vetoed, own }) UnityEngine.Object.Destroy(ball);
                EngineLoop.Step();
            }
            finally
            {
                CyronorApi.Traversed -= failing;
                CyronorApi.Traversed -= record;
                CyronorRendering.BeforePortalCameraRender -= begin;
                CyronorRendering.AfterPortalCameraRender -= end;
            }

            // A cast through gate A comes out of gate B and hits the wall behind it.
            var wall = new GameObject("wall");
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);
            wall.transform.position = new Vector3(15f, 1f, 0f);
            // The ray meets A's plane after 2 m, leaves B heading -x from x = 20, and hits the
            // wall box spanning x 14.5 to 15.5 on its +x face at 15.5.
            Assert.True(CyronorApi.Raycast(new Vector3(.2f, 1.1f, -2f), Vector3.forward, 30f, ~0, out RaycastHit hit, out Vector3 point, out Vector3 normal));
            Assert.Equal("wall", hit.collider.name);
            Near(new Vector3(15.5f, 1.1f, .2f), point);
            Near(Vector3.right, normal);
            // A ray that passes no gate and hits nothing returns false and zeroes the point.
            Assert.False(CyronorApi.Raycast(new Vector3(.2f, 1.1f, -2f), Vector3.left, 30f, ~0, out _, out point, out _));
            Assert.Equal(Vector3.zero, point);
        }

        // ----- the rules these jobs rest on -----

        [Fact]
        public void OnlyAnAdminChangesServerSettingsOnAServerElsewhere()
        {
            // Acts as a client, not the server, with player id 1, which is not yet on the admin
            // list.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_localPeer.m_playerID = 1L;
            try
            {
                Press(KeyCode.F6);
                // The fourth "On" is creature traversal, a server setting. The click is refused
                // with a message and the value stays true.
                Click(Panel, "On", 3);
                Assert.True(PortalManagerConfig.AllowCreatureTraversal.Value);
                Assert.Contains("[Message] Only an admin can change server settings", Log.ToString());
                // The first "Off" is a local setting, so the client's click still turns it on.
                Click(Panel, "Off", 0);
                Assert.True(PortalManagerConfig.DefaultPortalTravel.Value);

                // The page reset leaves the server settings alone for a player who is not an admin.
                PortalManagerConfig.AllowCreatureTraversal.Value = false;
                // The first press only arms the reset; the second, on the relabelled button,
                // carries it out.
                Click(Panel, "Reset page");
                Assert.True(PortalManagerConfig.DefaultPortalTravel.Value);
                Click(Panel, "Confirm reset");
                Assert.False(PortalManagerConfig.DefaultPortalTravel.Value);
                Assert.False(PortalManagerConfig.AllowCreatureTraversal.Value);

                // Once id 1 is an admin, creature traversal shows "Off". It is the second "Off"
                // after the first page toggle, so index 1 reaches it and the click now takes
                // effect.
                ZNet.instance.m_adminList.Add("1");
                Click(Panel, "Off", 1);
                Assert.True(PortalManagerConfig.AllowCreatureTraversal.Value);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
            }
        }

        [Fact]
        public void OldSettingsCarryOverOnceAndBadValuesAreKeptInRange()
        {
            string path = Host.Plugin.Config.ConfigFilePath;
            string legacy = Path.Combine(Path.GetDirectoryName(path), "jalledex.valheim.seamlessportals.cfg");
            // The old file uses old key names, which are mapped onto the current entries when no
            // current config file exists.
            File.WriteAllText(legacy, "[General]\nEnableCreatureTraversal = false\nMenuScale = 1.25\n[Rendering]\nMaxPortalViewsPerFrame = 7\n");
            File.Delete(path);
            Host = ValheimHost.Start(Folder);
            Assert.Contains("Carried settings over from jalledex.valheim.seamlessportals.cfg.", Log.ToString());
            Assert.False(PortalManagerConfig.AllowCreatureTraversal.Value);
            Assert.Equal(1.25f, PortalManagerConfig.MenuScale.Value);
            Assert.Equal(7, PortalManagerConfig.MaxPortalViews.Value);
            // The old key name is not written into the new file.
            Assert.DoesNotContain("EnableCreatureTraversal", File.ReadAllText(path));

            // Set before restarting so the saved value is later shown to win over the old file's
            // 7.
            PortalManagerConfig.MaxPortalViews.Value = 3;
            // MenuScale 9 is out of range and is clamped to 2, and a non-numeric value falls back
            // to the default 98.
            File.WriteAllText(path, File.ReadAllText(path).Replace("MenuScale = 1.25", "MenuScale = 9").Replace("MaxRemoteZonesPerPlayer = 98", "MaxRemoteZonesPerPlayer = lots"));
            Host = ValheimHost.Start(Folder);
            Assert.Equal(3, PortalManagerConfig.MaxPortalViews.Value);
            Assert.Equal(2f, PortalManagerConfig.MenuScale.Value);
            Assert.Equal(98, PortalManagerConfig.MaxRemoteZones.Value);
            // Across both starts, the carry-over message appears once, because the second start
            // found a current config file.
            Assert.Single(Log.ToString().Split('\n'), line => line.StartsWith("[Info: Solvalia] Carried settings over"));
        }

        [Fact]
        public void MapPinsBelongToTheirWorldAndComeBackAfterAReload()
        {
            List<Cyronor> gates = Gates("p", "q");
            Host.Run(2f);
            string key = "Cyronor_MapPins_" + ZNet.instance.GetWorldUID();
            // An entry stored under another world's key must not create a pin here.
            Host.Player.m_customData["Cyronor_MapPins_1"] = $"{Zdo(gates[1]).m_uid}@5@0@10@elsewhere";
            Press(KeyCode.F6);
            Click(Panel, "Cyronors");
            // Turning on the first row's map toggle pins gate p and stores its position 0, 0, 10
            // under this world's key.
            Click(Panel, "Off", 0);
            Assert.Single(Minimap.instance.m_pins);
            Assert.Contains("@0@0@10@p", Host.Player.m_customData[key]);

            // Unloading removes the plugin's pins; the reloaded plugin rebuilds them from the
            // player's stored data.
            Host.Unload();
            Assert.Empty(Minimap.instance.m_pins);
            new GameObject("BepInEx_Manager").AddComponent<SolvaliaPlugin>();
            Host.Run(1.5f);
            Assert.Equal("p", Assert.Single(Minimap.instance.m_pins).m_name);

            // Unpinning removes the world's entry; the other world's stays.
            Press(KeyCode.F6);
            Click(Panel, "Cyronors");
            // Unpinning the last gate removes this world's key entirely.
            Click(Panel, "On", 0);
            Assert.Empty(Minimap.instance.m_pins);
            Assert.False(Host.Player.m_customData.ContainsKey(key));
            Assert.True(Host.Player.m_customData.ContainsKey("Cyronor_MapPins_1"));
        }

        [Fact]
        public void PageResetsReturnEveryToggleThePageDraws()
        {
            Press(KeyCode.F6);
            foreach (string page in new[] { "General", "Appearance" })
            {
                Click(Panel, page);
                string fresh = Page();
                // The toggles are collected once before clicking, so relabelled buttons are not
                // clicked a second time.
                foreach (Button toggle in Buttons(Panel, "On").Concat(Buttons(Panel, "Off")))
                    toggle.Click();
                Host.Run(.3f);
                Assert.NotEqual(fresh, Page());
                Click(Panel, "Reset page");
                Click(Panel, "Confirm reset");
                // After the confirmed reset, the page text must match its fresh state exactly.
                Assert.Equal(fresh, Page());
            }
        }

        [Fact]
        public void ManagerGuardsItsConfirmationsAndLockedGates()
        {
            List<Cyronor> gates = Gates("k", "k");
            Host.MoveTo(new Vector3(2.5f, 0f, 7f), 0f);
            Host.Run(3f);
            Press(KeyCode.F6);

            // A reset press arms only for three seconds.
            Click(Panel, "Rendering");
            Click(Panel, "High fidelity");
            Click(Panel, "Reset page");
            // Waiting 3.2 s lets the armed reset expire. The next press arms it again instead of
            // confirming, so the preset value 8 survives until the confirm sets the default 4.
            Host.Run(3.2f);
            Click(Panel, "Reset page");
            Assert.Equal(8, PortalManagerConfig.MaxPortalViews.Value);
            Click(Panel, "Confirm reset");
            Assert.Equal(4, PortalManagerConfig.MaxPortalViews.Value);

            // Escape cancels a key capture and keeps the key.
            Click(Panel, "Interface");
            // The capture button shows the current tilt key, T.
            Click(Panel, "T");
            Press(KeyCode.Escape);
            Assert.Equal("T", PortalManagerConfig.TiltKey.Value.ToString());
            Assert.True(ManagerShown);

            // An unlink press that is not confirmed in time does nothing.
            Click(Panel, "Cyronors");
            Click(Panel, "Unlink");
            // The unlink confirmation expires the same way, so the second press only arms it
            // again.
            Host.Run(3.2f);
            Click(Panel, "Unlink");
            Host.Run(2.5f);
            Assert.False(CyronorLink.IsHeld(Zdo(gates[0])));

            // A locked gate refuses its row's and its details' changes.
            Click(Panel, "...");
            Click(Panel, "Lock");
            Host.Run(.3f);
            // While locked, the direction change is refused and the gate keeps travel in both
            // directions.
            Click(Panel, "Inbound only");
            Assert.Equal(Solvalia.Core.PortalTraversalDirection.Both, CyronorDirection.Get(Zdo(gates[0])));
            Click(Panel, "Back");
            Click(Panel, "Rename");
            Assert.True(ManagerShown);
            // The log must hold exactly one "This gate is locked" line.
            Assert.Single(Log.ToString().Split('\n'), line => line.StartsWith("[Message] This gate is locked"));

            // Esc closes the manager; a text box being open keeps it shut.
            Press(KeyCode.Escape);
            Assert.False(ManagerShown);
            // A false third argument opens the rename text box, and while it is open the toggle
            // key does not open the manager.
            gates[1].Interact(Host.Player, false, false);
            Press(KeyCode.F6);
            Assert.False(ManagerShown);
        }

        [Fact]
        public void RelinkPanelRefusesWhatTheServerWouldAndClosesWhenLeft()
        {
            // The vanilla portal "w" is 20 m from gates[0], and gates[1] is its partner through
            // tag "r".
            List<Cyronor> gates = Gates("r", "r", "s");
            VanillaPortal(new Vector3(20f, 0f, 10f), "w");
            Host.MoveTo(new Vector3(0f, 0f, 7f), 0f);
            Host.Run(3f);
            gates[0].Interact(Host.Player, false, true);
            Host.Run(.5f);

            // Extra entrances lead only into gates; the pick is refused and the panel stays.
            foreach (string mode in new[] { "Permanent", "Temporary: 5:00", "Until next crossing" }) Click(Relink, mode);
            Assert.Contains("w | Portal | Meadows  ·  20 m  ·  Extra entrances only lead into Cyronors", Texts(Relink));
            ClickRow("w");
            Assert.Contains("[Message] Extra entrances only lead into Cyronors", Log.ToString());
            Assert.True(RelinkShown);
            // The refused pick leaves the existing link to gates[1] in place.
            Assert.Equal(Zdo(gates[1]).m_uid, CyronorLink.Get(Zdo(gates[0])));

            // With temporary links off, the mode skips the temporary choices.
            Click(Relink, "Extra entrance");
            PortalManagerConfig.EnableTemporaryLinks.Value = false;
            Click(Relink, "Permanent");
            Assert.Contains("Extra entrance", Texts(Relink));

            // Picking the current destination keeps it; the list closes.
            Click(Relink, "Extra entrance");
            ClickRow("r");
            Assert.False(RelinkShown);
            Assert.Contains("Cyronor destination list closed: kept the current destination.", Log.ToString());

            // The list closes on Escape and when its player walks away.
            gates[0].Interact(Host.Player, false, true);
            Host.Run(.5f);
            Press(KeyCode.Escape);
            Assert.False(RelinkShown);
            gates[0].Interact(Host.Player, false, true);
            // Moving to z = -10 puts the player 20 m from the gate, which closes the list as
            // "walked away".
            Host.MoveTo(new Vector3(0f, 0f, -10f), 0f);
            Host.Run(.5f);
            Assert.False(RelinkShown);
            Assert.Contains("Cyronor destination list closed: walked away.", Log.ToString());
        }
    }
}
