/*
 * Sends the Inventory.RemoveItem calls made inside Player.ConsumeResources and InventoryGui's
 * DoCrafting to InventoryBridge.RemoveItem. Unlike the build patches, neither of these opens a
 * routing context around the call.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class ConsumeResourcesPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.RemoveItemFrom, MethodSwaps.RemoveItemTo));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
    internal static class DoCraftingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.RemoveItemFrom, MethodSwaps.RemoveItemTo));
        }
    }
}
