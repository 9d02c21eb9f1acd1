// Stand-in for the two HarmonyX members the plug-in calls that Lib.Harmony lacks: the six-argument
// Harmony.Patch (with an IL manipulator slot) and Harmony.UnpatchSelf. Both hand on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
            => harmony.Patch(original, prefix, postfix, transpiler, finalizer);

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
