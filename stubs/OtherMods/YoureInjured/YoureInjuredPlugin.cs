// Stand-in for the optional injury add-on, which the plug-in finds by reflection: its instance, whether a leg
// injury is active for a player and that injury's run-speed multiplier. The host sets the injury.
namespace YoureInjured
{
    public class YoureInjuredPlugin
    {
        public static YoureInjuredPlugin Instance;

        /// <summary>The leg injury's run-speed multiplier; 1 means no leg injury.</summary>
        public float LegRunSpeedMultiplier = 1f;

        public bool IsActiveFor(Player player) { return player == Player.m_localPlayer && LegRunSpeedMultiplier < 1f; }

        public float GetRunSpeedMultiplier() { return LegRunSpeedMultiplier; }
    }
}
