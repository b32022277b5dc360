// Stand-in for the one member of HarmonyX (the Harmony build that BepInEx ships) that the plug-in calls
// beyond Lib.Harmony: Harmony.UnpatchSelf, which removes every patch made under this instance's ID.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
