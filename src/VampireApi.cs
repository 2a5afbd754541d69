/*
 * Lets other mods convert or cure a player, acting only on the local player while the plugin is
 * loaded; the calls return false otherwise, or when the controller's Convert or Cure returns
 * false.
 */
namespace Vampirizm
{
    /// <summary>
    /// Stable optional-integration surface for other mods.
    /// </summary>
    public static class VampireApi
    {
        public static bool TryConvertToVampire(Player player)
        {
            return GetLocalController(player)?.Convert() ?? false;
        }

        public static bool TryCure(Player player)
        {
            return GetLocalController(player)?.Cure() ?? false;
        }

        /// <summary>
        /// Only the local player maps to VampireController.Local; any other or null player, or an
        /// unloaded plugin, yields null.
        /// </summary>
        private static Core.VampireController GetLocalController(Player player)
        {
            return Plugin.Instance != null && player != null && player == Player.m_localPlayer
                ? Core.VampireController.Local
                : null;
        }
    }
}
