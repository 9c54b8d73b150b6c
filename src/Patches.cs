using HarmonyLib;

namespace EllaVan.ItemFinder
{
    /// <summary>Keeps the inventory open while the search window is, so typing can't close it.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGuiHideGuard
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Plugin.WindowOpen) return true;
            Plugin.NoteBlockedHide();
            return false;
        }
    }

    /// <summary>Swallows "Use" while the search window is open, so typing "e" doesn't interact.</summary>
    [HarmonyPatch(typeof(ZInput), "GetButtonDown", new[] { typeof(string) })]
    internal static class ZInputUsePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(string name, ref bool __result)
        {
            if (!Plugin.WindowOpen || name != "Use") return true;
            __result = false;
            Plugin.NoteSuppressedUse();
            return false;
        }
    }

    /// <summary>Makes the game treat keys as typing while the search field is in use.</summary>
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class TextInputVisibilityPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (Plugin.WindowOpen) __result = true;
        }
    }
}
