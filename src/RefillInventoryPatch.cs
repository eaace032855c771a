/*
 * Rewrites inventory lookups and removals inside station refill methods so they go through
 * InventoryBridge, and wraps each call in a refill routing context for that station. The prefix
 * enters the context and the finalizer leaves it. When a call ends in a MucPendingException, the
 * finalizer swallows it. It then hands the pending operation to MultiUserChestCompat with
 * callbacks that either rerun the original method or report the missing requirement.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    /// <summary>
    /// Pairs each Inventory method used by the patched stations with its InventoryBridge
    /// replacement. Either side stays null when AccessTools finds no method with that name and
    /// signature, and the transpiler skips such pairs.
    /// </summary>
    internal static class RefillSwaps
    {
        private static KeyValuePair<MethodInfo, MethodInfo> Swap(MethodInfo from, MethodInfo to)
        {
            return new KeyValuePair<MethodInfo, MethodInfo>(from, to);
        }

        /// <summary>
        /// RemoveItem has two overloads, so parameter types pick the exact one; the bridge's
        /// RemoveItem is looked up with Inventory added in front of the original parameters.
        /// </summary>
        internal static readonly KeyValuePair<MethodInfo, MethodInfo>[] All =
        {
            Swap(AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.CountItems))),
            Swap(AccessTools.Method(typeof(Inventory), "CountItemsByName", new[] { typeof(string[]), typeof(int), typeof(bool), typeof(bool) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.CountItemsByName))),
            Swap(AccessTools.Method(typeof(Inventory), "HaveItem", new[] { typeof(string), typeof(bool) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.HaveItem))),
            Swap(AccessTools.Method(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.GetItem))),
            Swap(AccessTools.Method(typeof(Inventory), "GetAmmoItem", new[] { typeof(string), typeof(string) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.GetAmmoItem))),
            Swap(AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.RemoveItem), new[] { typeof(Inventory), typeof(string), typeof(int), typeof(int), typeof(bool) })),
            Swap(AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.RemoveItemData))),
            Swap(AccessTools.Method(typeof(Inventory), "RemoveOneItem", new[] { typeof(ItemDrop.ItemData) }), AccessTools.Method(typeof(InventoryBridge), nameof(InventoryBridge.RemoveOneItem)))
        };
    }

    [HarmonyPatch]
    internal static class RefillInventoryPatch
    {
        /// <summary>
        /// Harmony applies Prefix, Finalizer and Transpiler to every method returned here. A name
        /// the game lacks is left out with a warning, so the other targets still get patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> methods = new List<MethodBase>();
            Add(methods, typeof(Smelter), "OnAddFuel");
            Add(methods, typeof(Smelter), "OnAddOre");
            Add(methods, typeof(Smelter), "CanUseItems");

            Add(methods, typeof(Fireplace), "Interact");
            Add(methods, typeof(Fireplace), "CanUseItems");

            Add(methods, typeof(CookingStation), "OnAddFuelSwitch");
            Add(methods, typeof(CookingStation), "OnInteract");
            Add(methods, typeof(CookingStation), "CookItem");
            Add(methods, typeof(CookingStation), "CanUseItems");

            Add(methods, typeof(Fermenter), "Interact");
            Add(methods, typeof(Fermenter), "UseItem");
            Add(methods, typeof(Fermenter), "AddItem");

            Add(methods, typeof(Turret), "UseItem");
            Add(methods, typeof(Turret), "CanUseItems");

            Add(methods, typeof(ShieldGenerator), "OnAddFuel");
            Add(methods, typeof(ShieldGenerator), "CanUseItems");

            Add(methods, typeof(Catapult), "OnLoadPointUse");
            return methods;
        }

        private static void Add(List<MethodBase> methods, Type type, string name)
        {
            MethodInfo method = AccessTools.Method(type, name);
            if (method != null) methods.Add(method);
            else if (Plugin.Log != null) Plugin.Log.LogWarning("Refill patch target not found: " + type.Name + "." + name);
        }

        /// <summary>
        /// __state records whether a routing context was actually entered, so the finalizer exits
        /// only a context this call opened; stations with no route leave it false.
        /// </summary>
        private static void Prefix(object __instance, ref bool __state)
        {
            __state = RefillRouting.Enter(__instance as Component);
        }

        /// <summary>
        /// Runs after the original whether it returned or threw, so the context is left even on
        /// exceptions. Any exception other than MucPendingException is returned and so rethrown;
        /// returning null suppresses the pending one.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state, MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (__state) RoutingContext.ExitRefill();
            MucPendingException pending = __exception as MucPendingException;
            if (pending == null) return __exception;

            // The first callback reports whether the station still exists. The second reruns the
            // original method with arguments passed through RefreshItemArgs. The third shows the
            // missing-requirement message to the local player.
            MultiUserChestCompat.Attach(pending.Pending,
                () => (__instance as Component) != null,
                () =>
                {
                    if (__originalMethod == null || (__instance as Component) == null) return;
                    object[] refreshed = MultiUserChestCompat.RefreshItemArgs(__args);
                    __originalMethod.Invoke(__instance, refreshed);
                },
                () =>
                {
                    Player player = Player.m_localPlayer;
                    if (player != null) player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                });
            return null;
        }

        /// <summary>
        /// Each call to a swapped Inventory method becomes a static call to its bridge. The opcode
        /// is forced to Call because the Inventory reference already pushed as the instance stays
        /// on the stack and becomes the bridge's first argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                for (int i = 0; i < RefillSwaps.All.Length; i++)
                {
                    KeyValuePair<MethodInfo, MethodInfo> pair = RefillSwaps.All[i];
                    if (pair.Key != null && pair.Value != null && instruction.Calls(pair.Key))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = pair.Value;
                        // Stops at the first matching pair, so an instruction is rewritten at most
                        // once.
                        break;
                    }
                }
                yield return instruction;
            }
        }
    }
}
