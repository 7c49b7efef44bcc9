// Stand-in for BepInEx's plug-in base and attributes (BepInEx.BaseUnityPlugin, BepInPlugin, BepInDependency, Paths); BepInEx is not available here.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    // The BepInEx folder: config/ and cache/ below it. The host picks the folder with SetRoot.
    public static partial class Paths
    {
        /// <summary>
        /// Until SetRoot runs, the root is a BepInEx folder under the application's base directory,
        /// while BepInEx derives its root from the game's folder.
        /// </summary>
        static string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(root, "config");
        public static string CachePath => Path.Combine(root, "cache");

        // Stand-in-only: where the BepInEx folder is; makes <root>/config and <root>/cache.
        public static void SetRoot(string bepInExFolder)
        {
            root = Path.GetFullPath(bepInExFolder);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource? logger;
        ConfigFile? config;

        /// <summary>
        /// In this stub a plug-in class without BepInPlugin fails only when Logger or Config is
        /// first read, while BepInEx's BaseUnityPlugin already throws in its constructor.
        /// </summary>
        BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");

        public ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
    }
}
