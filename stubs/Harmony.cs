// Stand-in for the one call that the BepInEx fork of Harmony adds: PatchAll for a single class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
