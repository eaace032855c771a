/*
 * Swaps the Inventory.CountItems calls in InventoryGui's SetupRequirement for
 * InventoryBridge.CountItems, with no routing context opened around them.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class SetupRequirementPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo));
        }
    }
}
