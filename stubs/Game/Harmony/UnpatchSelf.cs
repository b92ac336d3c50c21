// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks (not HarmonyX's code).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfShim
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
