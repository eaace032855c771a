/*
 * After the network shuts down, calls the clear or reset method of each registry, the routing
 * context, the connection visuals and the compatibility and range helpers, one after another.
 */
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNetShutdownPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RefillTargetRegistry.Clear();
            ContainerRegistry.Clear();
            RoutingContext.Reset();
            ConnectionVisuals.Cleanup();
            KeywordSync.Reset();
            MultiUserChestCompat.Reset();
            RangeProvider.Invalidate();
            RouteRegistry.ClearInstanceCache();
        }
    }
}
