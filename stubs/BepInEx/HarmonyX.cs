// Stand-in for HarmonyX's Harmony.UnpatchSelf() (BepInEx ships HarmonyX; the Lib.Harmony package used here lacks this member).
namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
