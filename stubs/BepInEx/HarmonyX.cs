// BepInEx stand-in: BepInEx ships HarmonyX, whose Harmony.UnpatchSelf() removes this instance's patches; Lib.Harmony names it UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
