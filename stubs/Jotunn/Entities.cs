// Stand-in for Jotunn's entities (Jotunn.Entities: CustomEntity, CustomPiece, CustomLocalization); Jotunn is not available here.
// CustomPiece applies its PieceConfig to the prefab's Piece; CustomLocalization feeds JSON translations into the game's Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract partial class CustomEntity { }

    public partial class CustomPiece : CustomEntity
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceTable = pieceConfig.PieceTable ?? string.Empty;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            if (Piece == null)
            {
                Logger.Source.LogError($"CustomPiece {(piecePrefab != null ? piecePrefab.name : "null")} has no Piece component");
                return;
            }
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            // A category name that is not in the enum leaves the prefab's category unchanged in
            // this stub; Jotunn instead adds it as a new custom piece category.
            if (Enum.TryParse(pieceConfig.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
            if (!string.IsNullOrEmpty(pieceConfig.CraftingStation))
            {
                Piece.m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(pieceConfig.CraftingStation);
                if (Piece.m_craftingStation == null) Logger.Source.LogWarning($"Crafting station {pieceConfig.CraftingStation} of {piecePrefab.name} not found");
            }
            var resources = new List<Piece.Requirement>();
            foreach (var requirement in pieceConfig.Requirements ?? Array.Empty<RequirementConfig>())
            {
                // Requirement items are looked up right here, and one that is not found is left
                // out with a warning; Jotunn instead fills the requirements with mock items and
                // swaps in the real ones later, when references are fixed at registration.
                var item = PrefabManager.Cache.GetPrefab<ItemDrop>(requirement.Item);
                if (item == null) { Logger.Source.LogWarning($"Requirement {requirement.Item} of {piecePrefab.name} not found"); continue; }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = requirement.Amount, m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover });
            }
            Piece.m_resources = resources.ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public bool FixReference { get; set; }
        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    public partial class CustomLocalization : CustomEntity
    {
        // language -> token (without '$') -> text
        readonly Dictionary<string, Dictionary<string, string>> translations = new();

        // The file is one flat JSON object of token -> text.
        public void AddJsonFile(string language, string fileContent)
        {
            using var document = JsonDocument.Parse(fileContent);
            if (!translations.TryGetValue(language, out var words)) translations[language] = words = new Dictionary<string, string>();
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String) words[property.Name.TrimStart('$')] = property.Value.GetString();
            ApplyTo(Localization.instance);
        }

        // The selected language's words, with English for tokens it lacks; applied again whenever the game's language changes.
        public void ApplyTo(Localization localization)
        {
            if (localization == null) return;
            string selected = localization.GetSelectedLanguage();
            translations.TryGetValue(selected, out var chosen);
            if (selected != "English" && translations.TryGetValue("English", out var english))
                foreach (var word in english.Where(w => chosen == null || !chosen.ContainsKey(w.Key))) localization.AddWord(word.Key, word.Value);
            if (chosen != null) foreach (var word in chosen) localization.AddWord(word.Key, word.Value);
        }
    }
}
