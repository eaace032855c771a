/*
 * Wraps three game methods, Player.HaveRequirements for a piece, Player.UpdatePlacement and
 * Hud.SetupPieceInfo, between RoutingContext.EnterBuild and RoutingContext.ExitBuild. Two of them
 * also have their inventory queries rewritten: HaveRequirements sends HaveItem and CountItems to
 * InventoryBridge, and SetupPieceInfo sends CountItems there. UpdatePlacement only gets the build
 * context, with no rewrite.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class HavePieceRequirementsPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            RoutingContext.EnterBuild();
        }

        // A Harmony finalizer runs even when the original method throws, so every EnterBuild from
        // the prefix is matched by an ExitBuild.
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            RoutingContext.ExitBuild();
        }

        // Harmony picks this transpiler up by its name; the swaps reach only calls made directly
        // in the body of HaveRequirements, not calls made inside methods it calls.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.HaveItemFrom, MethodSwaps.HaveItemTo),
                Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement), new[] { typeof(bool), typeof(float) })]
    internal static class UpdatePlacementPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            RoutingContext.EnterBuild();
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            RoutingContext.ExitBuild();
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo), new[] { typeof(Piece) })]
    internal static class SetupPieceInfoPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            RoutingContext.EnterBuild();
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            RoutingContext.ExitBuild();
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Redirect.Calls(instructions,
                Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo));
        }
    }
}
