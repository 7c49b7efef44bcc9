// Stand-in for Jotunn's piece configuration (Jotunn.Configs: PieceConfig, RequirementConfig, PieceTables, PieceCategories, CraftingStations); Jotunn is not available here.
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CraftingStation { get; set; } = string.Empty;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public partial class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    // Names the game's own piece tables (the tool items), categories and stations (prefab names) go by.
    public static partial class PieceTables { public static string Hammer => "Hammer"; }
    public static partial class PieceCategories { public static string Misc => "Misc"; }
    public static partial class CraftingStations { public static string Workbench => "piece_workbench"; }
}
