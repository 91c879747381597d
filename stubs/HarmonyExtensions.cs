// Stand-in for the host: BepInEx's build of Harmony has Harmony.UnpatchSelf(), which the served
// Lib.Harmony lacks; this hands it on to UnpatchAll with the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
