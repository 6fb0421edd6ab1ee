/*
 * Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the served Lib.Harmony lacks: it hands on
 * to Lib.Harmony's UnpatchAll with this instance's id.
 */
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
