/*
 * Replaces a portal prefab's look with a carved frame built from an embedded OBJ model. Load reads
 * the OBJ, MTL and two textures once into static fields. TryApply then adds a scaled visual root
 * under the prefab, with one mesh object per OBJ part whose materials are derived from the game's
 * own materials, and mounts the game's raven models as still wooden carvings. It then disables the
 * prefab's native colliders and renderers and adds box and ramp colliders in their place. Carved
 * raven materials and eye masks are cached statically by name. If TryApply fails, it destroys the
 * new visual and restores every enabled flag it changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solvalia.Valheim;

// Builds the portal's carved decoration from an embedded OBJ mesh with native
// game materials, perched wooden ravens and replacement colliders.
internal static class OdinPortalAsset
{
    /// <summary>
    /// Applied to the visual root, so every OBJ part, raven anchor and replacement collider under
    /// it grows by this factor; a post at local x 1.18 ends up 1.298 from the prefab's origin.
    /// </summary>
    internal const float VisualScale = 1.1f;
    const string ObjResource = "Solvalia.Assets.OdinPortal.obj";
    const string MtlResource = "Solvalia.Assets.OdinPortal.mtl";
    const string WoodResource = "Solvalia.Assets.OdinWood.png";
    const string StoneResource = "Solvalia.Assets.OdinStone.png";
    /// <summary>
    /// Raven anchor positions in the visual root's unscaled space. OBJ raven parts are shifted back
    /// by these so they keep their modelled placement.
    /// </summary>
    internal static readonly Vector3 HuginPerch = new(0.84f, 2.15f, 0.4f);
    internal static readonly Vector3 MuninPerch = new(-0.8f, 2.24f, -0.435f);
    /// <summary>
    /// FacingYaw of the negative forward axis is atan2(0, -1), which turns Muninn 180 degrees while
    /// Huginn keeps yaw 0.
    /// </summary>
    internal static readonly float MuninYaw = FacingYaw(-Vector3.forward);
    internal static readonly Vector2 HuginReach = new(-95f, 70f);
    internal static readonly Vector2 MuninReach = new(-40f, 40f);
    internal const float HuginYaw = 0f;
    internal const float HuginLean = 5f;
    internal const float MuninLean = 3f;
    /// <summary>
    /// These half extents equal half the size of the trigger box built in TryApply (1.86 by 2.02),
    /// and the centre height matches its 1.12.
    /// </summary>
    internal const float OpeningHalfWidth = 0.93f;
    internal const float OpeningHalfHeight = 1.01f;
    internal static readonly Vector3 OpeningCenter = new(0f, 1.12f, 0.035f);
    /// <summary>
    /// Process-wide caches keyed by raven name (eye masks) or by raven name plus source material
    /// name (carved materials). Entries are added only on success, so a failed build is retried on
    /// the next call.
    /// </summary>
    static readonly Dictionary<string, Texture2D> RavenEyeMasks =
        new(StringComparer.Ordinal);
    static readonly Dictionary<string, Material> CarvedRavenMaterials = new(StringComparer.Ordinal);
    /// <summary>
    /// Set on the first Load call and never cleared, so the embedded resources are read at most
    /// once; _parts stays null after a failed load.
    /// </summary>
    static bool _attempted;
    static List<OdinPortalObjMesh.Part> _parts;
    static Dictionary<string, Color> _colors;
    static Texture2D _wood;
    static Texture2D _stone;

    /// <summary>
    /// Yaw in degrees around the up axis that turns +Z toward the given direction; for example (1,
    /// 0, 0) gives 90.
    /// </summary>
    static float FacingYaw(Vector3 direction) =>
        Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

    /// <summary>
    /// Returns false and leaves the prefab unchanged if the embedded model could not be loaded.
    /// Otherwise it gathers materials, mounts the ravens, instantiates the OBJ parts, disables
    /// native colliders and renderers, and adds new colliders. The two lists record each changed
    /// component's earlier enabled flag so the catch block can undo them.
    /// </summary>
    internal static bool TryApply(GameObject prefab, Cyronor portal, ManualLogSource logger)
    {
        if (!Load(logger) || _parts == null) return false;
        GameObject visual = null;
        List<(Collider Collider, bool WasEnabled)> colliders = [];
        List<(MeshRenderer Renderer, bool WasEnabled)> renderers = [];
        try
        {
            // The frame material comes from the prefab itself. The wood and stone materials come
            // from named game prefabs and may be null, in which case GetMaterial bases copies on
            // the frame material and uses the embedded textures.
            Material frame = FindFrameMaterial(prefab);
            Material wood = FindNativeMaterial("darkwood_beam", "DarkWood_mat");
            Material stone = FindNativeMaterial("stone_wall_2x1", "stone_mat");
            // Local to this call, so each OBJ material name yields one Material instance shared by
            // every part that uses it here.
            Dictionary<string, Material> materials = new(StringComparer.Ordinal);

            visual = new GameObject("OdinPortalVisual");
            visual.transform.SetParent(prefab.transform, false);
            visual.transform.localScale = Vector3.one * VisualScale;
            OdinPortalVisual controller = visual.AddComponent<OdinPortalVisual>();
            Transform huginAnchor = AddGroup(visual.transform, "Raven_Huginn", HuginPerch);
            Transform muninAnchor = AddGroup(visual.transform, "Raven_Muninn", MuninPerch);
            // Built before the ravens so it can fill any raven mesh slot whose carved material
            // cannot be made.
            Material carvedRavenWood = GetMaterial(
                "MAT_Raven_CarvedWood", frame, wood, stone, materials);
            // A cull value of 0 is Unity's CullMode.Off, so both sides of the raven faces render;
            // each property is set only where the shader has it.
            if (carvedRavenWood.HasProperty("_Cull")) carvedRavenWood.SetInt("_Cull", 0);
            if (carvedRavenWood.HasProperty("_CullMode")) carvedRavenWood.SetInt("_CullMode", 0);
            // The native dark wood's albedo supplies the grain for the carved ravens. The embedded
            // wood texture is used when that material is missing, lacks _MainTex or has no texture
            // assigned.
            Texture nativeCarvingGrain = wood != null && wood.HasProperty("_MainTex")
                ? wood.GetTexture("_MainTex") ?? _wood : _wood;
            bool nativeHuginn = TryAddNativeRaven(huginAnchor, "Hugin", HuginYaw, carvedRavenWood,
                nativeCarvingGrain, logger);
            bool nativeMuninn = TryAddNativeRaven(muninAnchor, "Munin", MuninYaw, carvedRavenWood,
                nativeCarvingGrain, logger);

            foreach (var part in _parts)
            {
                // Each native raven is carved from its own mesh after the
                // installed game loads; its OBJ mesh is only a load-failure
                // fallback and must not be rendered beside the real mesh.
                if (nativeHuginn && part.Name.StartsWith("Huginn_", StringComparison.Ordinal))
                    continue;
                if (nativeMuninn && part.Name.StartsWith("Muninn_", StringComparison.Ordinal))
                    continue;

                var partObject = new GameObject(part.Name);
                // Raven parts are recognised only by their name prefix; every other part goes
                // directly under the visual root.
                Transform parent = part.Name.StartsWith("Huginn_", StringComparison.Ordinal)
                    ? huginAnchor
                    : part.Name.StartsWith("Muninn_", StringComparison.Ordinal) ? muninAnchor
                    : visual.transform;
                partObject.transform.SetParent(parent, false);
                if (parent != visual.transform)
                {
                    // The source crows are modeled in place on the frame, so
                    // offset the mesh back by its anchor's position.
                    partObject.transform.localPosition = -parent.localPosition;
                }
                // Meshes and cached materials are assigned as shared references, so one material
                // instance can serve many parts.
                partObject.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer renderer = partObject.AddComponent<MeshRenderer>();
                Material[] mats = new Material[part.Materials.Length];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = GetMaterial(part.Materials[i], frame, wood, stone, materials);
                renderer.sharedMaterials = mats;
            }

            // The layer of the last non-trigger collider found wins. If there are no colliders or
            // all are triggers, the prefab's own layer is used for the new colliders.
            int layer = prefab.layer;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // The flag is recorded before the collider is disabled so the catch block can
                // restore it.
                colliders.Add((collider, collider.enabled));
                if (!collider.isTrigger) layer = collider.gameObject.layer;
                // The carved frame occupies the same volume as the native
                // collision, so the native colliders are switched off.
                collider.enabled = false;
            }
            // The cloned vanilla stone frame remains only as a disabled
            // rollback.
            foreach (MeshRenderer nativeRenderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (!nativeRenderer.transform.IsChildOf(visual.transform))
                {
                    // Renderers under the new visual are skipped, so only the prefab's
                    // pre-existing renderers are recorded and switched off.
                    renderers.Add((nativeRenderer, nativeRenderer.enabled));
                    nativeRenderer.enabled = false;
                }

            // Box colliders stand in for the posts and the lintel; a convex
            // ramp covers the threshold.
            AddBox(visual.transform, "COL_Left", new Vector3(-1.18f, 0.94f, 0), new Vector3(.39f, 1.62f, .62f), layer, false);
            AddBox(visual.transform, "COL_Right", new Vector3(1.18f, 0.94f, 0), new Vector3(.39f, 1.62f, .62f), layer, false);
            AddBox(visual.transform, "COL_Top", new Vector3(0, 2.33f, 0), new Vector3(1.35f, .24f, .52f), layer, false);
            AddRamp(visual.transform, "COL_Base", 1.8f, .11f, .3f, .78f, layer);
            // Only this trigger box is handed to the portal; the solid post, lintel and ramp
            // colliders are not stored anywhere.
            portal.m_openingVolume = AddBox(visual.transform, "OdinOpeningVolume", new Vector3(0f, 1.12f, 0f),
                new Vector3(1.86f, 2.02f, .3f), layer, true);
            portal.m_odinVisual = controller;
            // The carved ravens replace the portal's own crow model.
            portal.m_model = null;

            // One authored group is subtracted for each raven mounted from the game mesh, because
            // that raven's OBJ parts were skipped above.
            int groupCount = _parts.Count - (nativeHuginn ? 1 : 0) - (nativeMuninn ? 1 : 0);
            logger?.LogInfo($"Applied Odin portal model: {groupCount} authored mesh groups, " +
                $"{(nativeHuginn ? 1 : 0) + (nativeMuninn ? 1 : 0)} native wooden ravens; " +
                $"wood material={wood?.name ?? "embedded fallback"}, " +
                $"stone material={stone?.name ?? "embedded fallback"}.");
            return true;
        }
        catch (Exception ex)
        {
            // DestroyImmediate removes the half-built visual at once, with any raven mounts and
            // colliders under it. Each recorded component that still exists then gets its earlier
            // enabled state back.
            if (visual != null) Object.DestroyImmediate(visual);
            foreach ((Collider collider, bool wasEnabled) in colliders)
                if (collider != null) collider.enabled = wasEnabled;
            foreach ((MeshRenderer renderer, bool wasEnabled) in renderers)
                if (renderer != null) renderer.enabled = wasEnabled;
            logger?.LogWarning($"Odin portal asset could not be applied; keeping cloned frame: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Creates an empty child at the given local position. TryAddNativeRaven aligns each raven
    /// model to the origin of such a group.
    /// </summary>
    static Transform AddGroup(Transform parent, string name, Vector3 localPosition)
    {
        Transform group = new GameObject(name).transform;
        group.SetParent(parent, false);
        group.localPosition = localPosition;
        return group;
    }

    /// <summary>
    /// Copies the game's raven model by prefab name, strips it down to meshes, freezes it in one
    /// idle pose, gives it carved wood materials, then scales and places it on the anchor. On any
    /// failure it destroys the partial mount and returns false, so the caller keeps the OBJ crow
    /// for that raven.
    /// </summary>
    static bool TryAddNativeRaven(Transform parent, string prefabName, float yaw,
        Material fallbackWood, Texture grain, ManualLogSource logger)
    {
        GameObject mount = null;
        try
        {
            // Looks the prefab up through Jotunn's manager first and then its cache of loaded
            // assets. A missing prefab and a missing child named model end in the same exception.
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName) ??
                PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            Transform modelRoot = source?.transform.Find("model");
            if (modelRoot == null) throw new InvalidOperationException(
                $"{prefabName} model prefab is unavailable");

            mount = new GameObject($"{prefabName}_CarvedWood");
            mount.transform.SetParent(parent, false);
            // Build the copy while the mount is inactive so that none of the
            // source prefab's components wake up before they are stripped.
            mount.SetActive(false);

            // The copy inherits the mount's inactive state, so it stays inactive while its
            // components are removed.
            GameObject model = Object.Instantiate(modelRoot.gameObject, mount.transform, false);
            model.name = $"{prefabName}_PerchedModel";

            // Keep only the transforms, the skinned meshes and the animator;
            // every other behaviour of the source raven is discarded.
            foreach (Component component in model.GetComponentsInChildren<Component>(true))
                if (component is not Transform
                    and not SkinnedMeshRenderer
                    and not Animator)
                    Object.DestroyImmediate(component);

            // Borrow only the idle clip, sample one pose from it and then drop
            // the animator so the raven stays still.
            Animator animator = model.GetComponent<Animator>();
            // Only a clip named HuginIdle is accepted, for both ravens; without it the mount is
            // abandoned.
            AnimationClip idle = null;
            if (animator?.runtimeAnimatorController != null)
                foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                    if (clip != null && clip.name == "HuginIdle")
                    {
                        idle = clip;
                        break;
                    }
            if (idle == null) throw new InvalidOperationException(
                $"{prefabName} idle clip is unavailable");

            // The mount is activated before the pose search. The chosen time is sampled again
            // afterwards because the search leaves the model at its last tested frame.
            mount.SetActive(true);
            float sampleTime = PickFoldedIdleTime(model, mount.transform, idle);
            idle.SampleAnimation(model, sampleTime);
            if (animator != null) Object.DestroyImmediate(animator);

            // Starts at opposite infinities so the first measured corner sets both bounds.
            Vector3 min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            int vertexCount = 0;
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] sourceMaterials = renderer.sharedMaterials;
                // At least one slot is kept. A renderer with no materials passes a null source,
                // which yields no carved material and so falls back to the carved darkwood.
                Material[] mats = new Material[Math.Max(1, sourceMaterials.Length)];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = GetCarvedRavenMaterial(prefabName,
                        i < sourceMaterials.Length ? sourceMaterials[i] : null,
                        grain, logger) ?? fallbackWood;
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.updateWhenOffscreen = true;

                Mesh mesh = renderer.sharedMesh;
                if (mesh == null) continue;
                vertexCount += mesh.vertexCount;
                // Measure the mesh bounds' corners in the mount's space.
                Bounds bounds = mesh.bounds;
                // Maps the shared mesh's local coordinates into the mount's space, so min and max
                // describe the model as the mount sees it.
                Matrix4x4 worldToMount = mount.transform.worldToLocalMatrix *
                    renderer.transform.localToWorldMatrix;
                // The three loops of -1 and +1 visit all eight corners of the bounds box.
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = bounds.center + Vector3.Scale(
                                bounds.extents, new Vector3(x, y, z));
                            Vector3 point = worldToMount.MultiplyPoint3x4(corner);
                            min = Vector3.Min(min, point);
                            max = Vector3.Max(max, point);
                        }
            }

            float height = max.y - min.y;
            // Fewer than 100 vertices or an implausible height counts as a failed measurement and
            // keeps the OBJ crow.
            if (vertexCount < 100 || height < .05f || height > 100f)
                throw new InvalidOperationException($"{prefabName} mesh could not be measured");

            // The carved crows are scaled as a whole model to 0.55m.
            float targetHeight = .55f;
            // Example: a measured height of 0.275 gives scale 2.0. Because height is already
            // limited to 0.05 to 100, the range check below can only reject heights above 55.
            float meshScale = targetHeight / height;
            if (meshScale < .01f || meshScale > 20f)
                throw new InvalidOperationException(
                    $"{prefabName} mesh scale is out of range: {meshScale}");

            Quaternion pose = Quaternion.Euler(0, yaw, 0);
            // Stand the raven on the midpoint of its two toe bones, raised by
            // a small headroom.
            const float headroom = .015f;
            Vector3 contact = Vector3.zero;
            int contacts = 0;
            foreach (Transform transform in model.GetComponentsInChildren<Transform>(true))
            {
                // Bones are matched by exact name. Anything but exactly two matches, such as a
                // missing or duplicated bone, aborts the mount.
                if (transform.name != "Mid3.l" && transform.name != "Mid3.r") continue;
                // Contact is measured in the mount's frame rather than in the
                // local space of either foot.
                contact += mount.transform.InverseTransformPoint(transform.position);
                contacts++;
            }
            if (contacts != 2) throw new InvalidOperationException(
                $"{prefabName} toe bones are unavailable");
            contact /= contacts;

            // Headroom is divided by the scale so that after scaling it is 0.015 in the anchor's
            // units; with scale 2.0 the offset is 0.0075 model units.
            Vector3 bindPoint = contact + new Vector3(0, headroom / meshScale, 0);
            mount.transform.localRotation = pose;
            mount.transform.localScale = Vector3.one * meshScale;
            // Places bindPoint, once rotated and scaled, on the anchor's origin: position + pose *
            // (meshScale * bindPoint) = 0. The toe midpoint therefore lies 0.015 anchor units
            // below that origin.
            mount.transform.localPosition = -(pose * (bindPoint * meshScale));
            logger?.LogInfo($"Mounted carved {prefabName} from the installed game mesh " +
                $"({vertexCount} vertices, idle t={sampleTime:0.00}s, mesh height {height:0.00} m, " +
                $"target height {targetHeight:0.00} m, scale {meshScale:0.000}).");
            return true;
        }
        catch (Exception ex)
        {
            if (mount != null) Object.DestroyImmediate(mount);
            logger?.LogWarning($"Could not mount native {prefabName}; keeping authored crow: {ex.Message}");
            return false;
        }
    }

    // Choose the sampled idle frame with the slimmest side profile, measured
    // as width over height in the mount's space.
    static float PickFoldedIdleTime(GameObject model, Transform mount, AnimationClip idle)
    {
        // A clip of zero length has only one pose, so time 0 is returned without sampling.
        if (idle.length <= 0f) return 0f;
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // One scratch mesh is reused for every bake and destroyed in the finally block even if
        // sampling throws.
        Mesh scratch = new();
        float bestTime = 0f;
        float bestSlimness = float.PositiveInfinity;
        const int samples = 24;
        try
        {
            for (int sample = 0; sample < samples; sample++)
            {
                // Tests 24 evenly spaced times from 0 up to just before the clip's end; a 2.4 s
                // clip is tested at 0, 0.1, and so on up to 2.3 s.
                float time = idle.length * sample / samples;
                idle.SampleAnimation(model, time);
                float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    if (renderer.sharedMesh == null) continue;
                    renderer.BakeMesh(scratch);
                    Matrix4x4 rendererToMount = mount.worldToLocalMatrix *
                        renderer.transform.localToWorldMatrix;
                    Vector3[] vertices = scratch.vertices;
                    // Only every second baked vertex is checked, which halves the work and gives
                    // an approximate extent.
                    for (int i = 0; i < vertices.Length; i += 2)
                    {
                        Vector3 point = rendererToMount.MultiplyPoint3x4(vertices[i]);
                        minX = Math.Min(minX, point.x);
                        maxX = Math.Max(maxX, point.x);
                        minY = Math.Min(minY, point.y);
                        maxY = Math.Max(maxY, point.y);
                    }
                }

                float height = maxY - minY;
                if (height <= 0f) continue;
                // Lower is slimmer; for example 0.3 wide by 0.6 tall gives 0.5. A tie keeps the
                // earlier time, and frames with no height are skipped, so if none qualifies the
                // result stays 0.
                float slimness = (maxX - minX) / height;
                if (slimness >= bestSlimness) continue;
                bestSlimness = slimness;
                bestTime = time;
            }
        }
        finally { Object.DestroyImmediate(scratch); }
        return bestTime;
    }

    /// <summary>
    /// Returns a cached or new copy of the raven's material with its albedo recoloured as wood. It
    /// returns null when the source has no albedo texture or the copy fails, and callers then use
    /// the carved darkwood. Failures are not cached.
    /// </summary>
    static Material GetCarvedRavenMaterial(string ravenName, Material native,
        Texture grain, ManualLogSource logger)
    {
        if (native == null || !native.HasProperty("_MainTex") ||
            native.GetTexture("_MainTex") is not Texture albedo) return null;
        // The key includes the raven name, so two ravens sharing one source material still get
        // separate textures.
        string key = $"{ravenName}/{native.name}";
        if (CarvedRavenMaterials.TryGetValue(key, out Material cached)) return cached;
        try
        {
            // Copying the native material keeps its shader and other maps, such as the normal map
            // whose strength is raised below.
            Material material = new(native)
            {
                name = $"Odin_{ravenName}_CarvedWood"
            };
            material.SetTexture("_MainTex", BuildCarvedAlbedo(albedo, grain, ravenName));
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .14f);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 1.35f);
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
            CarvedRavenMaterials.Add(key, material);
            return material;
        }
        catch (Exception ex)
        {
            logger?.LogWarning($"Could not carve {ravenName} material; using darkwood: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Each source pixel's brightness is normalised between the 4th and 96th percentile, curved and
    /// mapped to a multiplier from 0.46 to 1.42. When a grain is given, that multiplier is
    /// modulated by the grain. The result is applied to the grain's average colour, and alpha is
    /// copied from the source.
    /// </summary>
    static Texture2D BuildCarvedAlbedo(Texture albedo, Texture grain, string ravenName)
    {
        Color32[] diffuse = ReadPixels(albedo, 1024, out int width, out int height);
        Color32[] wood = null;
        int woodWidth = 0, woodHeight = 0;
        // Default brown used when no grain texture is given; woodLuma of 1 then goes unused.
        float woodR = 96f, woodG = 64f, woodB = 40f;
        float woodLuma = 1f;
        if (grain != null)
        {
            wood = ReadPixels(grain, 512, out woodWidth, out woodHeight);
            double r = 0, g = 0, b = 0;
            foreach (Color32 p in wood) { r += p.r; g += p.g; b += p.b; }
            woodR = (float)(r / wood.Length);
            woodG = (float)(g / wood.Length);
            woodB = (float)(b / wood.Length);
            // Floored at 1 so the per-pixel division below cannot divide by zero on an all-black
            // grain.
            woodLuma = Math.Max(1f, .2126f * woodR + .7152f * woodG + .0722f * woodB);
        }

        int[] histogram = new int[256];
        foreach (Color32 p in diffuse) histogram[Luma(p)]++;
        // Example: with 1000 pixels the target is 40, so the 4% point is the first luma bin whose
        // running count passes 40.
        int bottom = Percentile(histogram, diffuse.Length, .04f);
        // Keeping top at least 8 above bottom stops a flat texture from dividing by zero or by a
        // tiny range.
        int top = Math.Max(bottom + 8, Percentile(histogram, diffuse.Length, .96f));
        Color32[] pixels = new Color32[diffuse.Length];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                // Example: bottom 20, top 220 and luma 120 give tone 0.5. The 0.85 power raises it
                // to about 0.555, and the lerp turns that into about 0.99, so the pixel ends up
                // near the average wood colour.
                float tone = Mathf.Clamp01((Luma(diffuse[index]) - bottom) /
                    (float)(top - bottom));
                tone = Mathf.Pow(tone, .85f);
                float value = Mathf.Lerp(.46f, 1.42f, tone);
                if (wood != null)
                {
                    // Tile the wood grain three times across the texture and
                    // modulate the tone by its relative brightness.
                    int grainX = (int)((x * 3L * woodWidth / width) % woodWidth);
                    int grainY = (int)((y * 3L * woodHeight / height) % woodHeight);
                    Color32 q = wood[grainY * woodWidth + grainX];
                    // Grain brightness is taken relative to the grain's average and clamped to 0.7
                    // to 1.3, so the grain changes a pixel by at most 30% either way.
                    value *= Mathf.Clamp((.2126f * q.r + .7152f * q.g + .0722f * q.b) / woodLuma, .7f, 1.3f);
                }
                pixels[index] = new Color32(
                    (byte)Mathf.Clamp(woodR * value, 0, 255),
                    (byte)Mathf.Clamp(woodG * value, 0, 255),
                    (byte)Mathf.Clamp(woodB * value, 0, 255),
                    diffuse[index].a);
            }

        // Mipmapped. Apply(true, true) builds the mip chain and then releases the CPU copy, so the
        // result is no longer readable from script.
        Texture2D result = new(width, height, TextureFormat.RGBA32, true)
        {
            name = $"Odin_{ravenName}_CarvedAlbedo",
            wrapMode = albedo.wrapMode,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        result.SetPixels32(pixels);
        result.Apply(true, true);
        return result;
    }

    /// <summary>
    /// Integer luma with weights 54, 183 and 19 out of 256, roughly 0.21, 0.72 and 0.07. Because
    /// the weights sum to 256, the result stays within 0 to 255 and indexes the histogram directly.
    /// </summary>
    static int Luma(Color32 p) => (54 * p.r + 183 * p.g + 19 * p.b) >> 8;

    /// <summary>
    /// Returns the first bin whose running count exceeds total times fraction, or 255 if none does.
    /// </summary>
    static int Percentile(int[] histogram, int total, float fraction)
    {
        int target = (int)(total * fraction), seen = 0;
        for (int i = 0; i < histogram.Length; i++)
            if ((seen += histogram[i]) > target) return i;
        return histogram.Length - 1;
    }

    // A GPU blit makes this work for compressed, non-readable textures while
    // keeping the working size bounded.
    static Color32[] ReadPixels(Texture texture, int maxSize, out int width, out int height)
    {
        // Each side is clamped separately, so the aspect ratio may change: a 2048 by 1024 texture
        // read with a maximum of 1024 becomes 1024 by 1024.
        width = Math.Min(texture.width, maxSize);
        height = Math.Min(texture.height, maxSize);
        RenderTexture temporary = RenderTexture.GetTemporary(
            width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The active render texture is saved and restored in finally, and the temporary is always
        // returned to the pool, even if reading fails.
        RenderTexture previous = RenderTexture.active;
        Texture2D readable = null;
        try
        {
            // Resample large maps with the GPU's bilinear filter.
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;
            readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            return readable.GetPixels32();
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            if (readable != null) Object.Destroy(readable);
        }
    }

    /// <summary>
    /// The collider is returned so the caller can keep a reference, as TryApply does for the
    /// opening trigger.
    /// </summary>
    static BoxCollider AddBox(Transform parent, string name, Vector3 center, Vector3 size, int layer, bool trigger)
    {
        GameObject go = new(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.isTrigger = trigger;
        return collider;
    }

    /// <summary>
    /// Builds a convex mesh collider shaped like a trapezoidal prism standing on the parent's
    /// origin, with a narrower top than base. For COL_Base that is 1.8 by 0.78 at the bottom and
    /// 1.8 by 0.3 at 0.11 up.
    /// </summary>
    static void AddRamp(Transform parent, string name, float width, float height,
        float topDepth, float baseDepth, int layer)
    {
        GameObject go = new(name) { layer = layer };
        go.transform.SetParent(parent, false);
        float halfWidth = width * .5f, topZ = topDepth * .5f, baseZ = baseDepth * .5f;
        Mesh mesh = new() { name = name };
        // Vertices 0-3 are the base; 4-7 are the narrower top.
        mesh.vertices =
        [
            new(-halfWidth, 0, -baseZ), new(halfWidth, 0, -baseZ),
            new(halfWidth, 0, baseZ), new(-halfWidth, 0, baseZ),
            new(-halfWidth, height, -topZ), new(halfWidth, height, -topZ),
            new(halfWidth, height, topZ), new(-halfWidth, height, topZ)
        ];
        mesh.triangles =
        [
            0, 1, 2, 0, 2, 3,       // base
            4, 6, 5, 4, 7, 6,       // top
            0, 4, 5, 0, 5, 1,       // front
            2, 6, 7, 2, 7, 3,       // back
            3, 7, 4, 3, 4, 0,       // left side
            1, 5, 6, 1, 6, 2        // right side
        ];
        mesh.RecalculateBounds();
        MeshCollider collider = go.AddComponent<MeshCollider>();
        collider.convex = true;
        collider.sharedMesh = mesh;
    }

    // Builds and caches a grayscale mask from the raven's emission map.
    internal static Texture2D GetRavenEyeMask(string ravenName)
    {
        // Cached per raven name. A missing emission texture or a failure is not cached, so later
        // calls try again.
        if (RavenEyeMasks.TryGetValue(ravenName, out Texture2D cached)) return cached;
        try
        {
            Material material = GetRavenSourceMaterial(ravenName);
            if (material == null || !material.HasProperty("_EmissionMap")) return null;
            if (material.GetTexture("_EmissionMap") is not Texture2D source) return null;
            Texture2D mask = MakeGrayscaleMask(source, ravenName);
            RavenEyeMasks.Add(ravenName, mask);
            return mask;
        }
        catch (Exception ex)
        {
            // Logged through Unity's own log because no logger is passed to this method.
            Debug.LogWarning("Could not prepare " + ravenName + " eye mask: " + ex.Message);
            return null;
        }
    }

    // Returns the first material of the raven's model that has an emission map.
    internal static Material GetRavenSourceMaterial(string ravenName)
    {
        // Uses the same lookup order as TryAddNativeRaven. A material qualifies when its shader
        // has an _EmissionMap property, whether or not a texture is set.
        var source = PrefabManager.Instance.GetPrefab(ravenName)
            ?? PrefabManager.Cache.GetPrefab<GameObject>(ravenName);
        var model = source?.transform.Find("model");
        if (model == null) return null;
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            foreach (Material eye in renderer.sharedMaterials)
                if (eye != null && eye.HasProperty("_EmissionMap"))
                    return eye;
        return null;
    }

    static Texture2D MakeGrayscaleMask(Texture2D source, string ravenName)
    {
        // Blitting into a temporary render texture lets the pixels be read even when the source
        // texture is not readable from script.
        RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            Texture2D readback = new(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = $"Odin_{ravenName}_EyeMask",
                wrapMode = source.wrapMode,
                filterMode = source.filterMode
            };
            readback.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
            readback.Apply(false, false);
            Color32[] pixels = readback.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each pixel becomes grey at its brightest channel, keeping alpha; for example
                // (200, 40, 10) becomes (200, 200, 200).
                byte emissive = Math.Max(pixels[i].r, Math.Max(pixels[i].g, pixels[i].b));
                pixels[i] = new Color32(emissive, emissive, emissive, pixels[i].a);
            }
            readback.SetPixels32(pixels);
            // The second flag releases the CPU copy, so the mask cannot be read back or edited
            // afterwards.
            readback.Apply(false, true);
            return readback;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>
    /// Ordinal prefix test of a part name against four fixed prefixes.
    /// </summary>
    internal static bool IsActiveRunePart(string name) =>
        name.StartsWith("Rune_Wood_Active", StringComparison.Ordinal) ||
        name.StartsWith("Rune_Stone_Active", StringComparison.Ordinal) ||
        name.StartsWith("OdinEye_Carving", StringComparison.Ordinal) ||
        name.StartsWith("OdinEye_Pupil", StringComparison.Ordinal);

    /// <summary>
    /// The donor is the shared material of the first mesh renderer, inactive ones included, whose
    /// render queue is below 3000, where Unity's transparent range begins. Otherwise a new
    /// Standard-shader material is used, and if that shader is missing the whole apply fails.
    /// </summary>
    static Material FindFrameMaterial(GameObject prefab)
    {
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material material = renderer.sharedMaterial;
            if (material != null && material.renderQueue < 3000) return material;
        }
        Shader shader = Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No usable frame shader found.");
        return new Material(shader);
    }

    /// <summary>
    /// Returns the first material named exactly materialName among the prefab's mesh renderers, or
    /// null if the prefab or material is absent. Unlike the raven lookup, it does not consult
    /// Jotunn's cache.
    /// </summary>
    static Material FindNativeMaterial(string prefabName, string materialName)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
        if (source == null) return null;
        foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.name == materialName) return material;
        return null;
    }

    /// <summary>
    /// Builds one material per OBJ material name as a copy of a basis material. It picks a grey
    /// tint or the MTL colour and swaps textures depending on whether the name is wood, stone or
    /// other and whether a native basis exists. Example: MAT_Wood_Dark without native wood copies
    /// the frame material, uses the embedded wood texture and gets grey 0.55.
    /// </summary>
    static Material GetMaterial(string name, Material donor, Material nativeWood,
        Material nativeStone, Dictionary<string, Material> cache)
    {
        if (cache.TryGetValue(name, out Material cached)) return cached;

        // Prefix matching makes MAT_Raven_CarvedWood_Cut count as wood too.
        bool wood = name.StartsWith("MAT_Wood", StringComparison.Ordinal) ||
            name.StartsWith("MAT_Raven_CarvedWood", StringComparison.Ordinal) ||
            name == "MAT_Rope";
        bool stone = name.StartsWith("MAT_Stone", StringComparison.Ordinal);
        // Start from the native material where one exists so its shader
        // settings carry over; otherwise fall back to the frame's material.
        Material basis = wood ? nativeWood ?? donor
            : stone ? nativeStone ?? donor : donor;
        Material material = new(basis) { name = $"Odin_{name}" };
        Color color = _colors != null && _colors.TryGetValue(name, out Color parsed)
            ? parsed : Color.white;
        // Embedded wood replaces the albedo only when no native wood exists. The embedded stone
        // texture is applied to every stone material, native or not.
        Texture2D replacement = wood && nativeWood == null ? _wood
            : stone ? _stone : null;
        if (replacement != null)
        {
            // Embedded textures are tinted with a neutral grey level per
            // material.
            float level = name == "MAT_Wood_Dark" ? .55f
                : name == "MAT_Wood_Worn" ? 1.13f
                : name == "MAT_Wood_Cut" ? 1.42f
                : name == "MAT_Stone_Dark" ? .46f
                : name == "MAT_Stone_Light" ? .72f
                : name == "MAT_Raven_CarvedWood" ? .59f
                : name == "MAT_Raven_CarvedWood_Cut" ? .91f
                : name == "MAT_Rope" ? .42f
                : stone ? .58f : .92f;
            color = new Color(level, level, level);
        }
        // Materials that are neither wood nor stone get their albedo cleared and keep only the
        // colour from the MTL file, or white.
        if (material.HasProperty("_MainTex") &&
            (replacement != null || (!wood && !stone)))
        {
            material.SetTexture("_MainTex", replacement);
        }
        // When a native basis exists, its grey level overrides the one chosen above; for example
        // MAT_Wood_Cut ends at 1.32 with native wood but 1.42 with the embedded texture.
        if ((wood && nativeWood != null) || (stone && nativeStone != null))
        {
            float level = name == "MAT_Wood_Dark" ? .56f
                : name == "MAT_Wood_Worn" ? 1.13f
                : name == "MAT_Wood_Cut" ? 1.32f
                : name == "MAT_Raven_CarvedWood" ? .76f
                : name == "MAT_Raven_CarvedWood_Cut" ? 1.12f
                : name == "MAT_Rope" ? .42f
                : name == "MAT_Stone_Dark" ? .46f
                : name == "MAT_Stone_Light" ? .72f : .58f;
            color = new Color(level, level, level);
        }
        if (stone)
        {
            // Stone materials drop their normal map and value noise.
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
            if (material.HasProperty("_ValueNoise")) material.SetFloat("_ValueNoise", 0f);
        }
        // True for names that are neither wood nor stone, and for wood or stone names with no
        // native material. The frame copy then loses its normal map and gets a plain white
        // emission map.
        if (ReferenceEquals(basis, donor))
        {
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        }
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        material.DisableKeyword("_EMISSION");
        cache.Add(name, material);
        return material;
    }

    /// <summary>
    /// Any missing resource, or an OBJ without triangles, throws. The error is logged and _parts is
    /// left null, so this and every later call return false.
    /// </summary>
    static bool Load(ManualLogSource logger)
    {
        if (_attempted) return _parts != null;
        _attempted = true;
        try
        {
            Assembly assembly = typeof(OdinPortalAsset).Assembly;
            // ReadText returns null rather than throwing when a resource name is absent, and the
            // check below turns that into an error.
            string obj = ReadText(assembly, ObjResource);
            string mtl = ReadText(assembly, MtlResource);
            if (obj == null || mtl == null) throw new FileNotFoundException("Embedded Odin OBJ/MTL missing.");
            _parts = OdinPortalObjMesh.Build(obj);
            if (_parts.Count == 0) throw new InvalidDataException("Odin OBJ has no triangles.");
            _colors = ParseColors(mtl);
            _wood = ReadTexture(assembly, WoodResource);
            _stone = ReadTexture(assembly, StoneResource);
            if (_wood == null || _stone == null) throw new InvalidDataException("Odin textures are missing.");
            return true;
        }
        catch (Exception ex)
        {
            _parts = null;
            logger?.LogWarning($"Could not load embedded Odin portal model: {ex}");
            return false;
        }
    }

    static string ReadText(Assembly assembly, string resource)
    {
        using Stream stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    static Texture2D ReadTexture(Assembly assembly, string resource)
    {
        using Stream stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        // Decoded with Jotunn's image helper; repeat wrapping lets the textures tile across the
        // mesh UVs.
        Texture2D texture = AssetUtils.LoadImage(buffer.ToArray());
        texture.name = resource;
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.anisoLevel = 2;
        return texture;
    }

    /// <summary>
    /// Reads only newmtl and Kd lines. Each Kd with three invariant-culture floats sets the colour
    /// of the latest newmtl name, with alpha 1, and a later Kd for the same name overwrites the
    /// earlier one. A Kd line before any newmtl is ignored.
    /// </summary>
    static Dictionary<string, Color> ParseColors(string mtl)
    {
        Dictionary<string, Color> colours = new(StringComparer.Ordinal);
        string current = null;
        foreach (string raw in mtl.Split('\n'))
        {
            // Trimming and also splitting on carriage returns lets the file use either line
            // ending; for example "Kd 0.8 0.6 0.4" yields Color(0.8, 0.6, 0.4).
            string[] p = raw.Trim().Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 2 && p[0] == "newmtl") current = p[1];
            if (current != null && p.Length >= 4 && p[0] == "Kd" &&
                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                colours[current] = new Color(r, g, b);
        }
        return colours;
    }
}
