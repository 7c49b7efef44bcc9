/*
 * Turns a clone of the vanilla wood portal into a separate hammer piece whose recipe can be
 * switched at runtime. Register subscribes three handlers. Create runs once when vanilla prefabs
 * exist: it clones the portal, has Configure move the vanilla TeleportWorld data onto a Cyronor
 * component, loads the embedded icon and adds the piece. ApplyRecipe runs on pieces registered and
 * on every UseVanillaRecipe change. It swaps m_resources between the piece's own captured
 * requirements and a copy of the vanilla ones. ApplyRecipe does nothing until Create has stored
 * _piece.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// The coop-only Cyronor. The vanilla wood portal (`portal_wood`) is cloned as
    /// `SeamlessPortal_Wood` and registered as a hammer piece; the vanilla portal stays unchanged.
    /// </summary>
    internal static class CyronorPrefab
    {
        /// <summary>
        /// These are localization tokens that the game resolves, not literal display text.
        /// </summary>
        internal const string DisplayName = "$piece_cyronor";
        internal const string Description = "$piece_cyronor_description";

        /// <summary>
        /// This must match the embedded resource's manifest name. Otherwise LoadBuildIcon throws,
        /// Create logs the error, and the piece is not registered.
        /// </summary>
        private const string BuildIconResource = "Solvalia.Assets.CyronorBuildIcon.png";

        private static ManualLogSource? _logger;
        private static bool _added;
        /// <summary>
        /// This is set only after AddPiece succeeds, so ApplyRecipe is a no-op when registration
        /// failed.
        /// </summary>
        private static Piece? _piece;
        /// <summary>
        /// This holds the piece's first-seen requirement array, captured once so that turning the
        /// vanilla recipe off can restore it.
        /// </summary>
        private static Piece.Requirement[]? _ownResources;

        /// <summary>
        /// Registration is deferred until the vanilla prefabs are available; the recipe is
        /// applied once pieces are registered and again whenever UseVanillaRecipe changes.
        /// </summary>
        internal static void Register(ManualLogSource logger)
        {
            // The logger is stored before subscribing because every handler logs through it.
            _logger = logger;
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            PieceManager.OnPiecesRegistered += ApplyRecipe;
            PortalManagerConfig.UseVanillaRecipe.SettingChanged += OnRecipeSettingChanged;
        }

        /// <summary>
        /// This detaches the same three handlers and leaves any already added piece in place.
        /// </summary>
        internal static void Unregister()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            PieceManager.OnPiecesRegistered -= ApplyRecipe;
            PortalManagerConfig.UseVanillaRecipe.SettingChanged -= OnRecipeSettingChanged;
        }

        /// <summary>
        /// The expression body builds a new array on each read. The arguments are item, amount,
        /// amountPerLevel (0) and recover (true).
        /// </summary>
        internal static RequirementConfig[] Requirements =>
        [
            new RequirementConfig("FineWood", 20, 0, true),
            new RequirementConfig("GreydwarfEye", 10, 0, true),
            new RequirementConfig("YggdrasilWood", 5, 0, true),
            new RequirementConfig("Eitr", 5, 0, true),
            new RequirementConfig("Crystal", 6, 0, true),
        ];

        private static void Create()
        {
            // Detaching first makes Create run at most once per Register. A failure below is
            // therefore not retried, and the piece stays missing.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            if (_added) return;

            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    "SeamlessPortal_Wood", "portal_wood");
                if (prefab == null)
                {
                    _logger?.LogError("Could not clone 'portal_wood'; the Cyronor piece is unavailable.");
                    return;
                }
                // Configure runs before AddPiece so the registered prefab already carries the
                // Cyronor setup.
                Configure(prefab);

                Sprite icon = LoadBuildIcon();

                // Throwing here lands in the catch below, leaving _added false.
                Piece? piece = prefab.GetComponent<Piece>()
                    ?? throw new InvalidOperationException("Cyronor prefab has no Piece component");
                piece.m_icon = icon;
                var pieceConfig = new PieceConfig
                {
                    Name = DisplayName,
                    Description = Description,
                    Icon = icon,
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = Requirements,
                };
                // With fixReference false, the clone, which is a real prefab, is registered
                // without Jotunn's mock-reference resolution.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, pieceConfig));
                _piece = piece;

                _added = true;
                _logger?.LogInfo("Registered SeamlessPortal_Wood (cloned from portal_wood; vanilla portal unchanged).");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Cyronor piece registration failed: {ex}");
            }
        }

        // Flipping UseVanillaRecipe swaps the Cyronor's own requirements for
        // the vanilla portal's at any time; turning it off restores its own.
        private static void OnRecipeSettingChanged(object? sender, EventArgs args) => ApplyRecipe();

        private static void ApplyRecipe()
        {
            // An early return also skips capturing _ownResources, so the capture waits for the
            // first call that gets past both checks.
            if (_piece == null || ObjectDB.instance == null) return;
            // The original array is kept even after m_resources is overwritten below. For example,
            // the first call captures the own five-item recipe and then installs the vanilla copy;
            // turning the setting off later restores those five items.
            _ownResources ??= _piece.m_resources;

            Piece.Requirement[] resources = _ownResources;
            if (PortalManagerConfig.UseVanillaRecipe.Value)
            {
                Piece? vanilla = PrefabManager.Instance
                    .GetPrefab("portal_wood")
                    ?.GetComponent<Piece>();
                if (vanilla != null && vanilla.m_resources is { Length: > 0 } vanillaResources)
                {
                    // Clone copies the array only, so both pieces share the Requirement objects
                    // but not the array.
                    resources = (Piece.Requirement[])vanillaResources.Clone();
                }
                else
                {
                    // Execution falls through with resources still set to the own recipe.
                    _logger?.LogWarning("'portal_wood' has no recipe to copy; Solvalia keep their own.");
                }
            }
            _piece.m_resources = resources;
        }

        /// <summary>
        /// Loads the embedded build-menu icon as a sprite.
        /// </summary>
        private static Sprite LoadBuildIcon()
        {
            using Stream source = typeof(CyronorPrefab).Assembly.GetManifestResourceStream(BuildIconResource)
                ?? throw new FileNotFoundException($"Embedded Cyronor build icon is missing: {BuildIconResource}");
            using var rawIcon = new MemoryStream();
            source.CopyTo(rawIcon);

            // The raw PNG bytes from the stream are decoded into a texture.
            Texture2D texture = AssetUtils.LoadImage(rawIcon.ToArray());
            texture.name = "Cyronor Build Icon";
            // Clamp stops the icon's edges from sampling the opposite side. The sprite pivot below
            // is centred.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
        }

        /// <summary>Apply the Cyronor's look and tuning to the finished clone.</summary>
        private static void Configure(GameObject prefab)
        {
            // An existing Cyronor on the clone is reused rather than duplicated.
            Cyronor controller = prefab.GetComponent<Cyronor>()
                ?? prefab.AddComponent<Cyronor>();

            // The clone carries the vanilla portal's TeleportWorld. Its model,
            // colors and hover offset are copied onto the Cyronor, then the
            // component is removed.
            var teleport = prefab.GetComponent<TeleportWorld>();
            if (teleport != null)
            {
                // Reflection returns null for absent fields, so the type checks below skip them
                // and the Cyronor keeps its defaults.
                controller.m_model = Read(teleport, "m_model") as MeshRenderer;
                if (Read(teleport, "m_colorUnconnected") is Color unconnected)
                {
                    controller.m_colorUnconnected = unconnected;
                }
                if (Read(teleport, "m_colorTargetfound") is Color found)
                {
                    controller.m_colorConnected = found;
                }
                if (Read(teleport, "m_hoverOffset") is float hover)
                {
                    controller.m_hoverOffset = hover;
                }
                // The connected effect starts deactivated.
                object? targetFound = Read(teleport, "m_target_found");
                // The field may hold either a GameObject or a component, so both are resolved to a
                // GameObject.
                GameObject? connectedEffect = targetFound as GameObject ?? (targetFound as Component)?.gameObject;
                // This guard keeps the effect from resolving to the prefab root, which would
                // deactivate the whole piece.
                if (connectedEffect != null && connectedEffect != prefab)
                {
                    connectedEffect.SetActive(false);
                }
                UnityEngine.Object.DestroyImmediate(teleport);
            }

            // The first trigger's box collider becomes the opening volume; the
            // vanilla triggers themselves are removed.
            foreach (TeleportWorldTrigger trigger in prefab.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                BoxCollider? volume = trigger.GetComponent<BoxCollider>();
                // The first trigger that has a box collider wins. Every trigger is destroyed, but
                // its collider stays as the volume.
                if (controller.m_openingVolume == null && volume != null)
                {
                    controller.m_openingVolume = volume;
                }
                UnityEngine.Object.DestroyImmediate(trigger);
            }
            // Without a trigger, fall back to the first trigger box collider.
            if (controller.m_openingVolume == null)
            {
                // The true argument includes inactive children. Only trigger colliders qualify.
                foreach (BoxCollider collider in prefab.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (collider.isTrigger)
                    {
                        controller.m_openingVolume = collider;
                        break;
                    }
                }
            }

            // This runs last so it sees the final model and opening volume.
            OdinPortalAsset.TryApply(prefab, controller, _logger);
        }

        private static object? Read(object instance, string field)
        {
            // AccessTools.Field also finds non-public fields. A missing field yields null, and any
            // reflection exception is swallowed as null.
            try { return HarmonyLib.AccessTools.Field(instance.GetType(), field)?.GetValue(instance); }
            catch { return null; }
        }
    }
}
