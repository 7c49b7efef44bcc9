// Stand-in for Valheim's SoftReferenceableAssets.dll (the game and its asset bundles are not available here): asset ids,
// a manifest of asset paths, and soft references that load only assets registered with the manifest.
using System;
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success = 0, Failed = 1 }

    public partial struct AssetID : IEquatable<AssetID>
    {
        public uint m_u32_0, m_u32_1, m_u32_2, m_u32_3;

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32) return false;
            var parts = new uint[4];
            for (int i = 0; i < 4; i++)
                if (!uint.TryParse(text.Substring(i * 8, 8), System.Globalization.NumberStyles.HexNumber, null, out parts[i])) return false;
            id = new AssetID { m_u32_0 = parts[0], m_u32_1 = parts[1], m_u32_2 = parts[2], m_u32_3 = parts[3] };
            return true;
        }

        public bool IsValid => m_u32_0 != 0 || m_u32_1 != 0 || m_u32_2 != 0 || m_u32_3 != 0;
        public bool Equals(AssetID other) => m_u32_0 == other.m_u32_0 && m_u32_1 == other.m_u32_1 && m_u32_2 == other.m_u32_2 && m_u32_3 == other.m_u32_3;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => (int)(m_u32_0 ^ m_u32_1 * 31 ^ m_u32_2 * 97 ^ m_u32_3 * 193);
        public override string ToString() => m_u32_0.ToString("x8") + m_u32_1.ToString("x8") + m_u32_2.ToString("x8") + m_u32_3.ToString("x8");
    }

    public static partial class Runtime
    {
        public static readonly Dictionary<string, AssetID> s_paths = new Dictionary<string, AssetID>();
        public static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => new Dictionary<string, AssetID>(s_paths);

        // Stand-in only: what an asset bundle in the manifest provides.
        public static void Register(string path, AssetID id, UnityEngine.Object asset) { s_paths[path] = id; s_assets[id] = asset; }
        public static void Reset() { s_paths.Clear(); s_assets.Clear(); }
    }

    public partial struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T m_asset;
        public SoftReference(AssetID assetID) { m_assetID = assetID; m_asset = null; }
        public T Asset => m_asset;

        public LoadResult Load()
        {
            if (Runtime.s_assets.TryGetValue(m_assetID, out var asset) && asset is T typed) { m_asset = typed; return LoadResult.Success; }
            return LoadResult.Failed;
        }
    }
}
