/*
 * Swaps the gate's rune carvings and raven eyes between their cold and glowing materials as the
 * link state changes, and drives the two ravens each frame while the camera is near. EnsureRunes
 * builds everything lazily on the first SetLinked or ReactToTeleport call, so Update does nothing
 * before one of those has run. SetLinked swaps whole sharedMaterials arrays and toggles the eye
 * lights. Each frame, Update passes the player target and the teleport reaction window to the
 * ravens. Per-raven eye materials are destroyed in OnDestroy; the rune glow material is static and
 * shared by every instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Huginn and Muninn in their real authored cabinet. While the gate is linked, the rune
    /// carving swaps to one shared emissive material, and the ravens light their eyes and
    /// their tiny built-in eye lights; no Unity light is needed for the carving.
    /// </summary>
    internal sealed class OdinPortalVisual : MonoBehaviour
    {
        /// <summary>
        /// Compared squared against sqrMagnitude, so 40 becomes 1600.
        /// </summary>
        private const float ActiveDistance = 40f;

        /// <summary>
        /// Built once, from the first rune material found by any instance, and reused by all; it is
        /// never added to _owned, so OnDestroy leaves it alone.
        /// </summary>
        private static Material _sharedGlow;

        /// <summary>
        /// HDR colours above 1; AddEyeLight divides by the largest channel, so Hugin's light colour
        /// becomes (1, about 0.0115, about 0.0038).
        /// </summary>
        private static readonly Color HuginEye = new Color(5.2f, 0.06f, 0.02f);
        private static readonly Color MuninEye = new Color(0.05f, 4.6f, 5.2f);

        private const float EyeLightRange = 0.45f;

        /// <summary>
        /// Each entry keeps the renderer's original array beside a same-length glow array, so
        /// SetLinked can swap in either direction without rebuilding.
        /// </summary>
        private readonly List<(MeshRenderer renderer, Material[] cold, Material[] glow)> _runes =
            new List<(MeshRenderer, Material[], Material[])>();

        /// <summary>
        /// For native eyes every slot holds the glow; for fallback eyes only slots whose material
        /// name contains Raven_Eye are replaced.
        /// </summary>
        private readonly List<(Renderer renderer, Material[] cold, Material[] glow)> _eyes =
            new List<(Renderer, Material[], Material[])>();

        private readonly List<RavenSentinel> _ravens = new List<RavenSentinel>();
        /// <summary>
        /// Raven eye materials this component created and must destroy.
        /// </summary>
        private readonly List<Material> _owned = new List<Material>();
        /// <summary>
        /// Either stays null when its group is missing under the gate, hence the null-conditional
        /// calls in Update.
        /// </summary>
        private RavenSentinel _hugin;
        private RavenSentinel _munin;

        /// <summary>
        /// Starts false, so the cold materials are the initial state and a first SetLinked(false)
        /// only initializes.
        /// </summary>
        private bool _linked;
        private bool _initialized;
        private float _phase;
        /// <summary>
        /// With -10, the check in Update (now &lt; -8.2) stays false until ReactToTeleport runs.
        /// </summary>
        private float _reactionEnd = -10f;

        private void EnsureRunes()
        {
            if (_initialized) return;
            _initialized = true;
            _runes.Clear();
            _eyes.Clear();
            // Example: x = 10, z = 0 gives |131| % 100 = 31, a value in [0, 100) that is fed into
            // each raven's constructor.
            _phase = Mathf.Abs(transform.position.x * 13.1f + transform.position.z * 7.7f) % 100f;

            // Inactive children are included.
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!OdinPortalAsset.IsActiveRunePart(renderer.name)) continue;
                Material[] cold = renderer.sharedMaterials;
                // A renderer with no materials or an empty first slot is skipped and never glows.
                if (cold.Length == 0 || cold[0] == null) continue;
                if (_sharedGlow == null)
                {
                    // The copy drops the main texture, then takes the orange tint and emission,
                    // but only on properties the shader has.
                    _sharedGlow = new Material(cold[0]) { name = "Odin_MAT_Rune_Emissive" };
                    if (_sharedGlow.HasProperty("_MainTex")) _sharedGlow.SetTexture("_MainTex", null);
                    if (_sharedGlow.HasProperty("_Color")) _sharedGlow.SetColor("_Color", new Color(0.65f, 0.23f, 0.055f));
                    if (_sharedGlow.HasProperty("_EmissionColor")) _sharedGlow.SetColor("_EmissionColor", new Color(1.9f, 0.55f, 0.09f));
                    _sharedGlow.EnableKeyword("_EMISSION");
                }
                Material[] glow = new Material[cold.Length];
                for (int i = 0; i < glow.Length; i++) glow[i] = _sharedGlow;
                _runes.Add((renderer, cold, glow));
                CyronorRayTracingInterop.MarkNoLightProxy(renderer);
            }

            // Order matters: the seed offset is the raven count times 1.37, so Hugin gets 0 and
            // Munin 1.37; if Hugin's group is missing, Munin gets 0.
            _hugin = AddRaven("Raven_Huginn", "Hugin", RavenRole.WatchesTraveller, HuginEye, OdinPortalAsset.HuginYaw, OdinPortalAsset.HuginLean, OdinPortalAsset.HuginReach);
            _munin = AddRaven("Raven_Muninn", "Munin", RavenRole.WatchesGate, MuninEye, OdinPortalAsset.MuninYaw, OdinPortalAsset.MuninLean, OdinPortalAsset.MuninReach);
        }

        /// <summary>
        /// One raven: the group found under the gate becomes its pivot; its carved-wood body
        /// supplies the bones and the native eyes, otherwise the group's own eye materials
        /// are lit. A raven with glowing eyes also gets a small eye light.
        /// </summary>
        private RavenSentinel AddRaven(string groupName, string ravenName, RavenRole role, Color eyeColor, float restYaw, float restLean, Vector2 reach)
        {
            Transform mount = transform.Find(groupName);
            // A missing group returns before anything is created or added to _ravens.
            if (mount == null) return null;

            List<Material> glows = new List<Material>();
            // With phase 31, Hugin's seed is 31 and Munin's is 32.37.
            RavenSentinel raven = new RavenSentinel(mount, role, restYaw, restLean, reach, _ravens.Count * 1.37f + _phase)
            {
                EyeColor = eyeColor,
                Eyes = glows,
            };

            Transform carving = mount.Find(ravenName + "_CarvedWood");
            if (carving != null)
            {
                raven.FindBones(carving);
                AddNativeEyes(carving, ravenName, eyeColor, glows);
            }
            else
            {
                AddFallbackEyes(mount, ravenName, eyeColor, glows);
            }

            // Only a raven with at least one glow material gets a light: on its Head at zero
            // offset, otherwise on the mount 0.42 up.
            if (glows.Count > 0)
            {
                raven.EyeLight = raven.Head != null
                    ? AddEyeLight(raven.Head, Vector3.zero, ravenName, eyeColor)
                    : AddEyeLight(mount, Vector3.up * 0.42f, ravenName, eyeColor);
            }

            // The same list is the raven's Eyes, so the raven and OnDestroy see the same
            // materials.
            _owned.AddRange(glows);
            _ravens.Add(raven);
            return raven;
        }

        /// <summary>
        /// Lights only the raven's eye mask: each skinned mesh gets an emissive copy of its
        /// material with the mask as its emission map.
        /// </summary>
        private void AddNativeEyes(Transform mount, string ravenName, Color glowColor, List<Material> glows)
        {
            Texture2D mask = OdinPortalAsset.GetRavenEyeMask(ravenName);
            // Without a mask this raven gets no eye glow and therefore no eye light.
            if (mask == null) return;
            foreach (SkinnedMeshRenderer body in mount.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] shared = body.sharedMaterials;
                if (shared.Length == 0 || shared[0] == null) continue;
                // The mesh's first material is the emission template; if its shader lacks
                // _EmissionMap, the raven's source material is used instead, and the renderer is
                // skipped if that is null too.
                Material emissionSource = shared[0];
                if (!emissionSource.HasProperty("_EmissionMap"))
                {
                    // Without an emission map on the mesh's own material, reuse the raven's
                    // source material instead.
                    Material source = OdinPortalAsset.GetRavenSourceMaterial(ravenName);
                    if (source == null) continue;
                    emissionSource = source;
                }
                Material glow = new Material(emissionSource) { name = "Odin_" + ravenName + "_EyeGlow" };
                // A borrowed template takes the body's albedo, normal map and tint so the glow
                // copy still looks like the body, and its metallic gloss map is cleared.
                if (emissionSource != shared[0])
                {
                    if (glow.HasProperty("_MainTex") && shared[0].HasProperty("_MainTex")) glow.SetTexture("_MainTex", shared[0].GetTexture("_MainTex"));
                    if (glow.HasProperty("_BumpMap") && shared[0].HasProperty("_BumpMap")) glow.SetTexture("_BumpMap", shared[0].GetTexture("_BumpMap"));
                    if (glow.HasProperty("_Color") && shared[0].HasProperty("_Color")) glow.SetColor("_Color", shared[0].GetColor("_Color"));
                    if (glow.HasProperty("_MetallicGlossMap")) glow.SetTexture("_MetallicGlossMap", null);
                }
                glow.SetTexture("_EmissionMap", mask);
                // Resetting tiling and offset maps the mask 1:1 over the UVs, whatever the
                // template's tiling was.
                glow.SetTextureScale("_EmissionMap", Vector2.one);
                glow.SetTextureOffset("_EmissionMap", Vector2.zero);
                if (glow.HasProperty("_EmissionColor")) glow.SetColor("_EmissionColor", glowColor);
                glow.EnableKeyword("_EMISSION");
                Material[] materials = new Material[shared.Length];
                // Every slot gets the one glow material, so the whole renderer swaps.
                for (int i = 0; i < materials.Length; i++) materials[i] = glow;
                _eyes.Add((body, shared, materials));
                glows.Add(glow);
                CyronorRayTracingInterop.MarkNoLightProxy(body);
            }
        }

        private Light AddEyeLight(Transform parent, Vector3 localOffset, string ravenName, Color eyeColor)
        {
            GameObject light = new GameObject("Odin_" + ravenName + "_EyeLight");
            light.transform.SetParent(parent, false);
            light.transform.localPosition = localOffset;
            Light point = light.AddComponent<Light>();
            point.type = LightType.Point;
            // Dividing by the largest channel brings the brightest channel to 1, so intensity
            // alone sets the strength.
            point.color = eyeColor / Mathf.Max(eyeColor.r, Mathf.Max(eyeColor.g, eyeColor.b));
            point.range = EyeLightRange;
            point.intensity = 0.55f;
            point.shadows = LightShadows.None;
            point.renderMode = LightRenderMode.ForcePixel;
            // Matches the link state at creation; SetLinked toggles it afterwards.
            point.enabled = _linked;
            return point;
        }

        private void AddFallbackEyes(Transform pivot, string ravenName, Color glowColor, List<Material> glows)
        {
            // One glow per raven, copied from the first eye material found and reused for every
            // later eye slot on every renderer.
            Material glow = null;
            foreach (MeshRenderer body in pivot.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] shared = body.sharedMaterials;
                // Cloned so the cold array stays untouched; only renderers with at least one
                // replaced slot are recorded.
                Material[] materials = (Material[])shared.Clone();
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].name.Contains("Raven_Eye")) continue;
                    if (glow == null)
                    {
                        glow = new Material(materials[i]) { name = "Odin_" + ravenName + "_FallbackEyeGlow" };
                        if (glow.HasProperty("_EmissionColor")) glow.SetColor("_EmissionColor", glowColor);
                        glow.EnableKeyword("_EMISSION");
                        glows.Add(glow);
                    }
                    materials[i] = glow;
                    changed = true;
                }
                if (changed)
                {
                    _eyes.Add((body, shared, materials));
                    CyronorRayTracingInterop.MarkNoLightProxy(body);
                }
            }
        }

        internal void SetLinked(bool linked)
        {
            // Initializing first guarantees the lists exist; repeating the current state returns
            // early, and destroyed renderers or lights are skipped.
            EnsureRunes();
            if (_linked == linked) return;
            _linked = linked;
            foreach (var rune in _runes)
                if (rune.renderer != null)
                    rune.renderer.sharedMaterials = linked ? rune.glow : rune.cold;
            foreach (var eye in _eyes)
                if (eye.renderer != null)
                    eye.renderer.sharedMaterials = linked ? eye.glow : eye.cold;
            foreach (RavenSentinel raven in _ravens)
                if (raven.EyeLight != null)
                    raven.EyeLight.enabled = linked;
        }

        private void Update()
        {
            // Idle until EnsureRunes has run and at least one raven was found.
            if (!_initialized || _ravens.Count == 0) return;
            Camera view = Utils.GetMainCamera();
            if (view == null || (view.transform.position - transform.position).sqrMagnitude > ActiveDistance * ActiveDistance)
                return;

            Player player = Player.m_localPlayer;
            // The watch point is 1.55 above the local player, or null when there is no player or
            // the player is dead.
            Vector3? watchTarget = player != null && !player.IsDead() ? player.transform.position + Vector3.up * 1.55f : (Vector3?)null;
            float now = Time.time;
            RavenContext context = new RavenContext(transform, _linked, watchTarget,
                now < _reactionEnd + 1.8f, now, Time.deltaTime);
            _hugin?.Tick(in context);
            _munin?.Tick(in context);
            // Eye glow is refreshed only while linked, since the cold materials are on the
            // renderers otherwise.
            if (!_linked) return;
            foreach (RavenSentinel raven in _ravens)
                raven.SetEyeGlow(raven.EyeLevel);
        }

        internal void ReactToTeleport()
        {
            EnsureRunes();
            // A repeat call restarts the window from now.
            _reactionEnd = Time.time + 0.42f;
        }

        private void OnDestroy()
        {
            // Destroyed renderers may leave null entries, which are skipped.
            foreach (Material material in _owned)
                if (material != null) Destroy(material);
            _owned.Clear();
        }
    }
}
