/*
 * Maintains a second TerrainLod whose heightmaps rebuild around a remote point instead of the
 * camera, and lets each camera render whichever LOD is nearer. SetRemoteCenter creates the clone
 * lazily by copying settings fields from the first TerrainLod found in the scene. Creation is
 * tried at most once every 2 seconds and never again after an exception. A Harmony prefix sends
 * the clone's NeedsRebuild to RemoteNeedsRebuild, which drives TerrainLod's private state fields
 * to regenerate at the snapped remote point. A separate postfix regenerates grass patches around
 * ValheimRemoteGrass.Center.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim;

/// <summary>
/// Keeps a second distant-terrain LOD centred on the remote point. The vanilla
/// LOD stays visible unless the remote one is nearer to the camera.
/// </summary>
internal static class ValheimRemoteTerrain
{
    private static readonly FieldInfo StateField = AccessTools.Field(typeof(TerrainLod), "m_heightmapState");
    private static readonly FieldInfo LastPointField = AccessTools.Field(typeof(TerrainLod), "m_lastPoint");
    private static readonly FieldInfo HeightmapsField = AccessTools.Field(typeof(TerrainLod), "m_heightmaps");
    private static readonly FieldInfo StepField = AccessTools.Field(typeof(TerrainLod), "m_updateStepDistance");
    private static readonly FieldInfo VertexDistanceField = AccessTools.Field(typeof(TerrainLod), "m_vertexDistance");
    /// <summary>
    /// Reads the state field of TerrainLod's nested HeightmapWithOffset type, so each heightmap
    /// entry can be reset.
    /// </summary>
    private static readonly FieldInfo EntryStateField = AccessTools.Field(AccessTools.Inner(typeof(TerrainLod), "HeightmapWithOffset"), "m_state");
    /// <summary>
    /// Copied onto the clone before it activates, so it matches the vanilla LOD's layout and
    /// material.
    /// </summary>
    private static readonly string[] CopiedFields = { "m_updateStepDistance", "m_terrainSize", "m_regionsPerAxis", "m_vertexDistance", "m_material" };

    private static TerrainLod _vanilla, _remote;
    private static Vector3? _remoteCenter;
    private static float _nextSearch;
    private static bool _failed;

    internal static bool IsRemote(TerrainLod lod) { return _remote != null && lod == _remote; }

    public static void SetRemoteCenter(Vector3? center)
    {
        // Turning rendering off or passing null removes the clone and shows the vanilla LOD again.
        if (!SolvaliaPlugin.IsPortalRenderingEnabled) { Disable(); return; }
        if (!center.HasValue) { Disable(); return; }
        _remoteCenter = center;
        EnsureRemote();
    }

    internal static void Disable()
    {
        _remoteCenter = null;
        if (_remote == null) return;
        SetVisible(_remote, false);
        if (_vanilla != null) SetVisible(_vanilla, true);
        UnityEngine.Object.Destroy(_remote.gameObject);
        _remote = null;
    }

    public static void ShowFor(Vector3 cameraPosition)
    {
        if (_vanilla == null || _remote == null) return;
        var vanillaDistance = HorizontalDistance(_vanilla, cameraPosition);
        var remoteDistance = HorizontalDistance(_remote, cameraPosition);
        // The LOD whose centre is horizontally nearer the camera renders; on a tie the vanilla one
        // stays visible.
        var useRemote = remoteDistance < vanillaDistance;
        SetVisible(_vanilla, !useRemote);
        SetVisible(_remote, useRemote);
    }
    private static float HorizontalDistance(TerrainLod lod, Vector3 position)
    {
        var center = LastPointField?.GetValue(lod) is Vector3 value ? value : lod.transform.position;
        // A centre with x above 90000 counts as infinitely far, so that LOD never wins.
        if (center.x > 90000.0f) return float.MaxValue;
        return Utils.DistanceXZ(center, position);
    }

    private static void SetVisible(TerrainLod lod, bool visible)
    {
        // Hiding uses forceRenderingOff, so the objects and components stay active while hidden.
        foreach (var renderer in lod.GetComponentsInChildren<MeshRenderer>(true))
            renderer.forceRenderingOff = !visible;
    }

    private static void EnsureRemote()
    {
        // Gives up silently while throttled, after a failure, or when a clone already exists.
        if (_remote != null || _failed || Time.unscaledTime < _nextSearch) return;
        _nextSearch = Time.unscaledTime + 2.0f;
        if (_vanilla == null)
        {
            foreach (var lod in UnityEngine.Object.FindObjectsOfType<TerrainLod>())
                if (lod != _remote) { _vanilla = lod; break; }
        }
        if (_vanilla == null) return;
        try
        {
            var go = new GameObject("CyronorRemoteTerrainLod");
            // The object stays inactive while fields are copied. The clone's Awake therefore runs
            // only at SetActive(true), with the settings already in place.
            go.SetActive(false);
            var clone = go.AddComponent<TerrainLod>();
            foreach (var name in CopiedFields)
            {
                var field = AccessTools.Field(typeof(TerrainLod), name);
                field?.SetValue(clone, field.GetValue(_vanilla));
            }
            _remote = clone;
            go.SetActive(true);
            // The clone starts hidden until ShowFor picks it.
            SetVisible(clone, false);
        }
        catch (Exception ex)
        {
            _failed = true;
            SolvaliaPlugin.Manager?.LogWorldFeatureFailure("remote distant terrain", ex);
        }
    }

    internal static bool RemoteNeedsRebuild(TerrainLod lod)
    {
        if (!_remoteCenter.HasValue || StateField == null ||
            LastPointField == null || HeightmapsField == null) return false;
        // State 0 reports a rebuild; any state other than 0 or 2 reports none.
        var state = Convert.ToInt32(StateField.GetValue(lod));
        if (state == 0) return true;
        if (state != 2) return false;
        var target = _remoteCenter.Value;
        var current = (Vector3)LastPointField.GetValue(lod);
        var step = StepField?.GetValue(lod) is float s ? s : 256.0f;
        // No rebuild until the remote point is more than one update step from the last centre; the
        // step defaults to 256 when unreadable.
        if (Utils.DistanceXZ(target, current) <= step) return false;
        var vertex = VertexDistanceField?.GetValue(lod) is float value && value > 0.0f ? value : 10.0f;
        if (HeightmapsField.GetValue(lod) is IList entries && EntryStateField != null)
        {
            var zero = Enum.ToObject(EntryStateField.FieldType, 0);
            // Every heightmap entry's state is reset to zero before the centre moves.
            foreach (var entry in entries) EntryStateField.SetValue(entry, zero);
        }
        // The new centre snaps to the vertex grid; for example, with vertex distance 10, x = 1234
        // becomes 1230.
        LastPointField.SetValue(lod, new Vector3(Mathf.Round(target.x / vertex) * vertex, 0.0f,
            Mathf.Round(target.z / vertex) * vertex));
        StateField.SetValue(lod, Enum.ToObject(StateField.FieldType, 0));
        return true;
    }
}

// The remote clone rebuilds around the remote point instead of the camera.
[HarmonyPatch(typeof(TerrainLod), "NeedsRebuild")]
internal static class TerrainLodRemoteRebuildPatch
{
    private static bool Prefix(TerrainLod __instance, ref bool __result)
    {
        if (!ValheimRemoteTerrain.IsRemote(__instance)) return true;
        __result = ValheimRemoteTerrain.RemoteNeedsRebuild(__instance);
        // Returning false skips the original NeedsRebuild for the clone only; every other
        // TerrainLod runs it unchanged.
        return false;
    }
}

/// <summary>
/// Keeps grass around the remote point while portal views show it: each grass
/// pass also refreshes the patches there, so they don't time out.
/// </summary>
[HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
internal static class ValheimRemoteGrass
{
    internal static Vector3? Center { get; set; }

    private static void Postfix(ClutterSystem __instance)
    {
        // Runs after every grass update while Center is set.
        if (Center.HasValue) __instance.GeneratePatches(false, Center.Value);
    }
}
