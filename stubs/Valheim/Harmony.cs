// Stands in for the one HarmonyX call the plug-in uses that the referenced Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
