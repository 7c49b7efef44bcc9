// Stand-in for Jotunn's managers (Jotunn.Managers: PrefabManager, PieceManager, LocalizationManager, SynchronizationManager); Jotunn is not available here.
// Prefabs are cloned from and registered with the game stand-in's ZNetScene; the host says when the game's prefabs are ready.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial interface IManager { }

    internal static class Events
    {
        // Each handler runs on its own; one that throws is logged and the rest still run.
        internal static void SafeInvoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { Logger.Source.LogError($"Exception in {name} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {ex}"); }
            }
        }
    }

    public partial class PrefabManager : IManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> prefabs = new();
        GameObject container;

        // Inactive parent of the cloned templates, so none of their components wake up.
        GameObject Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("PrefabContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container;
            }
        }

        // The mod's own prefabs first, then the game's.
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out var prefab))
            {
                if (prefab != null) return prefab;
                prefabs.Remove(name);
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var existing = prefabs.TryGetValue(name, out var known) && known != null ? known : null;
            if (existing != null) { Logger.Source.LogWarning($"Prefab {name} already exists"); return existing; }
            var source = GetPrefab(baseName);
            if (source == null) { Logger.Source.LogWarning($"Could not clone {baseName}: no such prefab"); return null; }
            var clone = UnityEngine.Object.Instantiate(source, Container.transform, false);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }

        internal void AddPrefab(GameObject prefab)
        {
            if (prefab != null) prefabs[prefab.name] = prefab;
        }

        internal IEnumerable<GameObject> CustomPrefabs => prefabs.Values.Where(p => p != null);

        // Stand-in-only: the host says the game's prefabs are ready. Raises OnVanillaPrefabsAvailable, then
        // registers the pieces added in its handlers with the game and raises PieceManager.OnPiecesRegistered.
        public void RaiseVanillaPrefabsAvailable()
        {
            Events.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            PieceManager.Instance.RegisterPieces();
        }

        public static partial class Cache
        {
            // Searches the game's prefabs (ZNetScene's, ObjectDB's items, and the mod's own), their child objects, components and materials, by name.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                var roots = (ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
                    .Concat(ObjectDB.instance != null ? ObjectDB.instance.m_items : new List<GameObject>())
                    .Concat(Instance.CustomPrefabs).Where(p => p != null).Distinct().ToList();
                if (typeof(T) == typeof(GameObject))
                    return (roots.FirstOrDefault(p => p.name == name)
                        ?? roots.SelectMany(p => p.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).FirstOrDefault(g => g.name == name)) as T;
                if (typeof(Component).IsAssignableFrom(typeof(T)))
                    return roots.Where(p => p.name == name).Select(p => p.GetComponent<T>()).FirstOrDefault(c => c != null)
                        ?? roots.SelectMany(p => p.GetComponentsInChildren<Transform>(true))
                            .Where(t => t.gameObject.name == name).Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);
                if (typeof(T) == typeof(Material))
                    return roots.SelectMany(p => p.GetComponentsInChildren<Renderer>(true)).SelectMany(r => r.sharedMaterials)
                        .FirstOrDefault(m => m != null && m.name == name) as T;
                return null;
            }
        }
    }

    public partial class PieceManager : IManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        readonly List<CustomPiece> pieces = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid()) { Logger.Source.LogWarning("Custom piece is not valid"); return false; }
            pieces.RemoveAll(p => p.PiecePrefab == null);
            if (pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.Source.LogWarning($"Custom piece {customPiece.PiecePrefab.name} already added");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        // Makes the pieces known to the game (ZNetScene's prefabs and their tool's piece table), then raises OnPiecesRegistered.
        internal void RegisterPieces()
        {
            pieces.RemoveAll(p => p.PiecePrefab == null);
            foreach (var piece in pieces)
            {
                if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(piece.PiecePrefab);
                var table = FindPieceTable(piece.PieceTable);
                if (table == null) Logger.Source.LogWarning($"Piece table {piece.PieceTable} of {piece.PiecePrefab.name} not found");
                else if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            Events.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        // A table is named after its tool ("Hammer"), whose item data holds it; the game's table prefab is "_<Tool>PieceTable".
        static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var tool = PrefabManager.Cache.GetPrefab<ItemDrop>(name);
            var table = tool != null ? tool.m_itemData?.m_shared?.m_buildPieces : null;
            return table != null ? table : PrefabManager.Cache.GetPrefab<PieceTable>("_" + name + "PieceTable") ?? PrefabManager.Cache.GetPrefab<PieceTable>(name);
        }
    }

    public partial class LocalizationManager : IManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new();
        LocalizationManager() => Localization.LanguageChanged += localization.ApplyTo;
        public CustomLocalization GetLocalization() => localization;
    }

    public partial class SynchronizationManager : IManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // The local player is admin when the game's admin list holds its host name or player id, or when this process hosts the game.
        public bool PlayerIsAdmin
        {
            get
            {
                var net = ZNet.instance;
                if (net == null) return false;
                var peer = net.m_localPeer;
                var admins = net.GetAdminList();
                if (peer != null && ((peer.m_socket != null && admins.Contains(peer.m_socket.GetHostName())) || admins.Contains(peer.m_playerID.ToString())))
                    return true;
                return net.IsServer();
            }
        }
    }
}
