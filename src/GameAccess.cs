namespace SoundPropagation
{
    // One place for the game-specific checks, so the rest of the mod does not depend on them.
    internal static class GameAccess
    {
        /// <summary>
        /// Each manager may have no instance, so each is checked before its flag is read; any one
        /// of them is enough.
        /// </summary>
        public static bool InExplorationMap()
        {
            if (SteamLobby.Instance && SteamLobby.Instance.isInExplorationMap) return true;
            if (SceneMotor.Instance && SceneMotor.Instance.testMap) return true;      // the test map
            if (MapsManager.Instance && MapsManager.Instance.inExplorationMap) return true;
            return false;
        }
    }
}
