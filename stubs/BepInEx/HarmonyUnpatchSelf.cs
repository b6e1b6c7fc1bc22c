// Plain stand-in for the UnpatchSelf call of the Harmony fork the BepInEx loader ships, written from this project's callers.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
