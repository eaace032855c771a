/*
 * Holds the method pairs the patches hand to Redirect: each From is an Inventory method and each
 * To is the InventoryBridge method that takes its place in the rewritten code. All are resolved
 * once, when the class is first used, and every transpiler shares them.
 */
using System.Reflection;
using HarmonyLib;

namespace SeldeNo
{
    internal static class MethodSwaps
    {
        /// <summary>
        /// The From lookups give exact parameter lists, so only that overload of CountItems,
        /// HaveItem, GetItem or RemoveItem is replaced; the To lookups use the name alone.
        /// </summary>
        internal static readonly MethodInfo CountItemsFrom =
            AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) });
        internal static readonly MethodInfo CountItemsTo =
            AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.CountItems));
        internal static readonly MethodInfo HaveItemFrom =
            AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) });
        internal static readonly MethodInfo HaveItemTo =
            AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.HaveItem));
        internal static readonly MethodInfo GetItemFrom =
            AccessTools.Method(typeof(Inventory), nameof(Inventory.GetItem), new[] { typeof(string), typeof(int), typeof(bool) });
        internal static readonly MethodInfo GetItemTo =
            AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.GetItem));
        internal static readonly MethodInfo RemoveItemFrom =
            AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        internal static readonly MethodInfo RemoveItemTo =
            AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.RemoveItem));
    }
}
