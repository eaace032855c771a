using HarmonyLib;

namespace SeldeNo
{
    /// <summary>Recheck the graph once a crafting station has started.</summary>
    [HarmonyPatch(typeof(CraftingStation), "Start")]
    internal static class CraftingStationStartGraphPatch
    {
        /// <summary>
        /// Runs after Start so the new station is initialized before the graph is rechecked.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            ConnectionVisuals.NotifyGraphChanged();
        }
    }

    /// <summary>Remove ids and previews when a component leaves the graph.</summary>
    [HarmonyPatch(typeof(CraftingStation), "OnDestroy")]
    internal static class CraftingStationDestroyGraphPatch
    {
        /// <summary>
        /// Prefix runs before the station's own teardown, while it can still be seen by the graph.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            ConnectionVisuals.NotifyGraphChanged();
        }
    }
}
