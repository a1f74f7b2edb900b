// Stand-in for the one member that the loader's Harmony build has and the Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
