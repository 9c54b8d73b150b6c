// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it hands on to
// Lib.Harmony's own class processor, which applies the class's annotated patches.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
