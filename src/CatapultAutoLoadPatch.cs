/*
 * When a catapult load point is used with no item, looks through the chests on the catapult's
 * route for the first item the catapult's own CanItemBeLoaded check accepts, and passes it in as
 * the item.
 */
using System;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Catapult), "OnLoadPointUse")]
    internal static class CatapultAutoLoadPatch
    {
        /// <summary>
        /// Stays null when Catapult has no CanItemBeLoaded taking an ItemData, and then the prefix
        /// does nothing.
        /// </summary>
        private static readonly Func<Catapult, ItemDrop.ItemData, bool> CanLoad = AccessTools.Method(typeof(Catapult), "CanItemBeLoaded", new[] { typeof(ItemDrop.ItemData) }) == null ? null : AccessTools.MethodDelegate<Func<Catapult, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(Catapult), "CanItemBeLoaded", new[] { typeof(ItemDrop.ItemData) }));

        [HarmonyPrefix]
        private static void Prefix(Catapult __instance, Humanoid user, ref ItemDrop.ItemData item)
        {
            if (item != null || __instance == null || user == null || CanLoad == null) return;
            item = RefillSelection.FindFirstInChests(__instance, candidate => CanLoad(__instance, candidate));
        }
    }
}
