using HarmonyLib;

namespace CyvaVia
{
    /// <summary>
    /// BepInEx ships HarmonyX, whose Harmony has UnpatchSelf. Lib.Harmony lacks it, so this gives
    /// the same call there; where the instance method exists it is the one used.
    /// </summary>
    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Removes only the patches made under this instance's id. UnpatchAll without an id would
        /// remove every plugin's patches.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
