// Stand-in for the one member of BepInEx's own Harmony build that the real Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance installed.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
