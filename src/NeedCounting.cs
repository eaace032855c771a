/*
 * Sends item counting and lookup in two Player methods through InventoryBridge:
 * HaveRequirementItems has its CountItems calls swapped, and GetFirstRequiredItem has both
 * CountItems and GetItem swapped. Neither patch opens a routing context.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class HaveRequirementItemsPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo));
        }
    }

    [HarmonyPatch]
    internal static class GetFirstRequiredItemPatch
    {
        /// <summary>
        /// Harmony calls TargetMethod to find the method to patch; the lookup goes by name alone,
        /// with no parameter list.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "GetFirstRequiredItem");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo),
                Redirect.Swap(MethodSwaps.GetItemFrom, MethodSwaps.GetItemTo));
        }
    }
}
