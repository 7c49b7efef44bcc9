// Stand-in for Jotunn's plug-in class (Jotunn.Main), its Jotunn.Logger, its Jotunn.Utils attributes and image loading (Jotunn is not available here).
using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.26.0";
    }

    // Jotunn's own log; the mod only names the type (a using alias).
    public static partial class Logger
    {
        internal static readonly ManualLogSource Source = new ManualLogSource(Main.ModName);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { Minor = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static partial class AssetUtils
    {
        // A texture from PNG/JPG bytes, or null when they do not decode.
        public static Texture2D LoadImage(byte[] data)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            return ImageConversion.LoadImage(texture, data, false) ? texture : null;
        }
    }
}

