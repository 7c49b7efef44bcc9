/*
 * BepInEx entry point that builds Solvalia on the plugin's GameObject. Awake migrates a legacy
 * config, binds settings, and registers localization and the prefab. It then creates the manager
 * ahead of the renderer and frozen views that are initialized with it, and applies Harmony patches
 * last. Settings changes are pushed into the manager's configuration, and the renderer is then
 * refreshed. OnDestroy tears this down, and the static Manager, Renderer and log helpers are null
 * before Awake and after OnDestroy.
 */
extern alias Unity;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Solvalia.Core;
using Unity::UnityEngine;
using Jotunn.Utils;

namespace Solvalia.Valheim;

// Jotunn is required; the Mjolnir package is a soft dependency that loads first when present.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[BepInDependency("com.jalledex.valheimmjolnir", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class SolvaliaPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf removes only the patches made under it.
    /// </summary>
    public const string PluginGuid = "jalledex.valheim.solvalia";
    public const string PluginName = "Solvalia";
    /// <summary>
    /// Used only to find the old plugin's .cfg file for migration.
    /// </summary>
    private const string LegacyPluginGuid = "jalledex.valheim.seamlessportals";
    public const string PluginVersion = "1.3.0";

    private static ManualLogSource _log;

    public static CyronorManager Manager { get; private set; }
    internal static CyronorRenderManager Renderer { get; private set; }

    internal static bool IsEnabled => PortalManagerConfig.IsEnabled;
    /// <summary>
    /// Forced live views from the manager turn rendering on even when the rendering setting is off,
    /// provided the feature itself is enabled.
    /// </summary>
    internal static bool IsPortalRenderingEnabled =>
        PortalManagerConfig.IsRenderingEnabled || (PortalManagerConfig.IsEnabled && Manager != null && Manager.HasForcedLiveViews);

    private CyronorManager _manager;
    private CyronorRenderManager _renderer;
    private Harmony _harmony;

    private void Awake()
    {
        _log = Logger;
        // Runs before Bind so that settings are read from the copied file.
        MigrateLegacyConfig();
        PortalManagerConfig.Bind(Config);
        PortalManagerConfig.Changed += OnSettingsChanged;
        CyronorLocalization.Register(Logger);
        CyronorPrefab.Register(Logger);
        _manager = gameObject.AddComponent<CyronorManager>();
        _manager.Initialize(Logger);
        // The configuration is applied before ConfigurationChanged is raised, the same order
        // OnSettingsChanged uses.
        PortalManagerConfig.ApplyTo(_manager.Configuration);
        Manager = _manager;
        _manager.ConfigurationChanged();
        _renderer = gameObject.AddComponent<CyronorRenderManager>();
        _renderer.Initialize(_manager);
        Renderer = _renderer;
        gameObject.AddComponent<CyronorFrozenViews>().Initialize(_manager);
        gameObject.AddComponent<CyronorDirectory>();
        gameObject.AddComponent<ValheimPortalManagerPanel>();
        gameObject.AddComponent<CyronorRelinkPanel>();
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
        Logger.LogInfo($"Solvalia {PluginVersion} loaded; Solvalia are {(IsEnabled ? "enabled" : "disabled")}.");
    }

    // Copies the old plugin's settings once, when only the old file exists.
    private void MigrateLegacyConfig()
    {
        var legacy = Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".cfg");
        // Returns when the new file already exists, so existing settings are never overwritten, or
        // when there is no legacy file to copy.
        if (File.Exists(Config.ConfigFilePath) || !File.Exists(legacy)) { return; }
        try
        {
            File.Copy(legacy, Config.ConfigFilePath);
            Config.Reload();
            Logger.LogInfo($"Carried settings over from {Path.GetFileName(legacy)}.");
        }
        catch (IOException exception)
        {
            // Only IOException is caught, and loading then carries on without the legacy values.
            Logger.LogWarning($"Could not carry settings over from {Path.GetFileName(legacy)}: {exception.Message}");
        }
    }

    private void OnSettingsChanged()
    {
        if (_manager != null)
        {
            PortalManagerConfig.ApplyTo(_manager.Configuration);
            _manager.ConfigurationChanged();
        }
        _renderer?.RefreshConfiguration();
    }

    /// <summary>
    /// These are static so other classes can log without a plugin reference; the ?. drops messages
    /// sent before Awake sets the logger.
    /// </summary>
    internal static void LogDebug(string message) => _log?.LogDebug(message);
    internal static void LogInfo(string message) => _log?.LogInfo(message);
    internal static void LogWarning(string message) => _log?.LogWarning(message);

    private void OnDestroy()
    {
        // Unsubscribes first, so a settings change during teardown does not reach components being
        // destroyed.
        PortalManagerConfig.Changed -= OnSettingsChanged;
        CyronorPrefab.Unregister();
        _harmony?.UnpatchSelf();
        _harmony = null;
        _manager?.SetFeaturesEnabled(false);
        _renderer?.Shutdown();
        // Statics are cleared before the components are destroyed, so IsPortalRenderingEnabled
        // then depends on the setting alone.
        Manager = null;
        Renderer = null;
        if (_renderer != null) { Destroy(_renderer); }
        if (_manager != null) { Destroy(_manager); }
    }
}
