// Stand-in for the climbing mod's ClimbingState: its static IsClimbing(Player) answers a flag the host sets.
namespace Valheim_Climbing_Mod
{
    public static class ClimbingState
    {
        public static bool Climbing;
        public static bool Throws;

        public static bool IsClimbing(Player player)
        {
            if (Throws) throw new System.InvalidOperationException("climbing state unavailable");
            return Climbing;
        }
    }
}
