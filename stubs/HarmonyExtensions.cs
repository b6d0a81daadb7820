/*
 * Stand-in for two members of the Harmony fork that the plugin was written against. The served
 * Lib.Harmony lacks them, so each hands on to the member that does the same work.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
