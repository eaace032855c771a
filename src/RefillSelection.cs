/*
 * Lets stations take their input from chests on their refill route when the local player carries
 * none. Each station's item-search method is prefixed: if the player's own inventory already holds
 * a usable item, the original search runs. Otherwise FindFirstInChests walks the route's matching
 * containers and returns the first accepted item, and the original is skipped. Catapult and shield
 * generator loading get the item through their item argument instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeldeNo
{
    internal static class RefillSelection
    {
        /// <summary>
        /// Containers come from ContainerRegistry for the resolved route, centred on the station
        /// and limited to the shared station radius. Each one is read through
        /// MultiUserChestCompat's effective inventory. The search returns null when there is no
        /// component, predicate or route, or when nothing matches.
        /// </summary>
        internal static ItemDrop.ItemData FindFirstInChests(Component component, Func<ItemDrop.ItemData, bool> accepts)
        {
            if (component == null || accepts == null) return null;
            RouteDefinition route = RefillRouting.Resolve(component);
            if (route == null) return null;

            RouteContext context = new RouteContext
            {
                Definition = route,
                Origin = component.transform.position,
                Range = RangeProvider.GetSharedStationRadius()
            };

            List<Container> matches = ContainerRegistry.GetMatching(context);
            for (int c = 0; c < matches.Count; c++)
            {
                Inventory inventory = MultiUserChestCompat.GetEffectiveInventory(matches[c]);
                if (inventory == null) continue;

                ItemDrop.ItemData best = null;
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null) continue;
                    // Skips any item placed before the current best, so the result is the accepted
                    // item with the largest y, with ties going to the smallest x. For example,
                    // accepted items at (0,1), (2,3) and (1,3) in that order give (0,1), then
                    // (2,3), then (1,3).
                    if (best != null &&
                        item.m_gridPos.y < best.m_gridPos.y ||
                        (best != null &&
                         item.m_gridPos.y == best.m_gridPos.y &&
                         item.m_gridPos.x >= best.m_gridPos.x)) continue;
                    if (accepts(item)) best = item;
                }
                // The first container holding an accepted item wins, even if a later container has
                // one in a better position.
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Sorts a copy by y descending, then x ascending, which is the same order
        /// FindFirstInChests prefers. A null inventory yields an empty list.
        /// </summary>
        internal static List<ItemDrop.ItemData> BottomLeftFirst(Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory != null
                ? new List<ItemDrop.ItemData>(inventory.GetAllItems())
                : new List<ItemDrop.ItemData>();
            items.Sort((a, b) =>
            {
                int y = b.m_gridPos.y.CompareTo(a.m_gridPos.y);
                if (y != 0) return y;
                return a.m_gridPos.x.CompareTo(b.m_gridPos.x);
            });
            return items;
        }

        /// <summary>
        /// The chest fallback applies only when the search runs over the local player's own
        /// inventory.
        /// </summary>
        internal static bool IsLocalPlayerInventory(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return player != null && inventory != null && inventory == player.GetInventory();
        }
    }

    /// <summary>
    /// Smelter conversions are matched by drop prefab name against the conversion's source object
    /// name, unlike the cooking station and fermenter patches, which compare shared item names.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Smelter), "FindCookableItem")]
    internal static class SmelterChestSelectionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Smelter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            if (!RefillSelection.IsLocalPlayerInventory(inventory)) return true;
            foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
            {
                if (conversion.m_from == null) continue;
                if (inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name, -1, false) != null) return true;
            }
            // Returning false keeps the original from running, so __result is whatever the chest
            // search found, possibly null.
            __result = RefillSelection.FindFirstInChests(__instance, candidate =>
            {
                if (candidate == null || candidate.m_dropPrefab == null) return false;
                foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
                {
                    if (conversion.m_from != null && conversion.m_from.gameObject.name == candidate.m_dropPrefab.name) return true;
                }
                return false;
            });
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
    internal static class CookingStationChestSelectionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(CookingStation __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            if (!RefillSelection.IsLocalPlayerInventory(inventory)) return true;
            foreach (CookingStation.ItemConversion conversion in __instance.m_conversion)
            {
                if (inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name, -1, false) != null) return true;
            }
            __result = RefillSelection.FindFirstInChests(__instance, candidate =>
            {
                if (candidate == null) return false;
                foreach (CookingStation.ItemConversion conversion in __instance.m_conversion)
                {
                    if (candidate.m_shared.m_name == conversion.m_from.m_itemData.m_shared.m_name) return true;
                }
                return false;
            });
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Fermenter), "FindCookableItem")]
    internal static class FermenterChestSelectionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Fermenter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            if (!RefillSelection.IsLocalPlayerInventory(inventory)) return true;
            foreach (Fermenter.ItemConversion conversion in __instance.m_conversion)
            {
                if (inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name, -1, false) != null) return true;
            }
            __result = RefillSelection.FindFirstInChests(__instance, candidate =>
            {
                if (candidate == null) return false;
                foreach (Fermenter.ItemConversion conversion in __instance.m_conversion)
                {
                    if (candidate.m_shared.m_name == conversion.m_from.m_itemData.m_shared.m_name) return true;
                }
                return false;
            });
            return false;
        }
    }

    /// <summary>
    /// Mirrors the turret's own ammo rule. When only the currently loadable type is allowed and the
    /// turret already holds ammo, candidates must also have the same drop prefab as that ammo.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Turret), "FindAmmoItem")]
    internal static class TurretChestSelectionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Turret __instance, Inventory inventory, bool onlyCurrentlyLoadableType, ref ItemDrop.ItemData __result)
        {
            if (!RefillSelection.IsLocalPlayerInventory(inventory)) return true;
            string matchPrefabName = onlyCurrentlyLoadableType && __instance.HasAmmo() ? __instance.GetAmmoType() : null;
            if (inventory.GetAmmoItem(__instance.m_ammoType, matchPrefabName) != null) return true;

            __result = RefillSelection.FindFirstInChests(__instance, candidate =>
            {
                if (candidate == null || candidate.m_shared == null) return false;
                ItemDrop.ItemData.ItemType type = candidate.m_shared.m_itemType;
                // An item counts as ammo if it is Ammo, Consumable or AmmoNonEquipable and its
                // ammo type equals the turret's.
                bool ammoType = type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.Consumable ||
                                type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                return ammoType && candidate.m_shared.m_ammoType == __instance.m_ammoType &&
                       (matchPrefabName == null || (candidate.m_dropPrefab != null && candidate.m_dropPrefab.name == matchPrefabName));
            });
            return false;
        }
    }

    /// <summary>
    /// Fills the item only when none was passed and the user carries none of the generator's fuel
    /// items. HaveItem is called with true here, unlike the GetItem checks above.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
    internal static class ShieldGeneratorChestSelectionPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(ShieldGenerator __instance, Humanoid user, ref ItemDrop.ItemData item)
        {
            if (item != null || __instance == null || user == null) return;
            Inventory inventory = user.GetInventory();
            foreach (ItemDrop fuel in __instance.m_fuelItems)
            {
                if (fuel != null && inventory.HaveItem(fuel.m_itemData.m_shared.m_name, true)) return;
            }
            item = RefillSelection.FindFirstInChests(__instance, candidate =>
            {
                if (candidate == null) return false;
                foreach (ItemDrop fuel in __instance.m_fuelItems)
                {
                    if (fuel != null && candidate.m_shared.m_name == fuel.m_itemData.m_shared.m_name) return true;
                }
                return false;
            });
        }
    }
}
