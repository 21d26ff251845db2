// Stand-in for the one member BepInEx's own Harmony build adds to Harmony: UnpatchSelf (not BepInEx's code).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
