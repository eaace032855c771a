using System.Collections.Generic;
using UnityEngine;

namespace SeldeNo
{
    /// <summary>
    /// Stands in for the game's Inventory calls inside the patched methods. Each method takes the
    /// inventory first, then the game method's own arguments; for the local player's inventory
    /// while a route is active, the chests that serve the route count as part of it.
    /// </summary>
    internal static class InventoryBridge
    {
        internal static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            int count = inventory.CountItems(name, quality, matchWorldLevel);
            foreach (Inventory chest in Chests(inventory))
                count += chest.CountItems(name, quality, matchWorldLevel);
            return count;
        }

        internal static int CountItemsByName(Inventory inventory, string[] names, int quality, bool matchWorldLevel, bool isPrefabName)
        {
            int count = inventory.CountItemsByName(names, quality, matchWorldLevel, isPrefabName);
            foreach (Inventory chest in Chests(inventory))
                count += chest.CountItemsByName(names, quality, matchWorldLevel, isPrefabName);
            return count;
        }

        internal static bool HaveItem(Inventory inventory, string name, bool matchWorldLevel)
        {
            if (inventory.HaveItem(name, matchWorldLevel)) return true;
            foreach (Inventory chest in Chests(inventory))
                if (chest.HaveItem(name, matchWorldLevel)) return true;
            return false;
        }

        internal static ItemDrop.ItemData GetItem(Inventory inventory, string name, int quality, bool isPrefabName)
        {
            ItemDrop.ItemData item = inventory.GetItem(name, quality, isPrefabName);
            if (item != null) return item;
            foreach (Inventory chest in Chests(inventory))
            {
                item = chest.GetItem(name, quality, isPrefabName);
                if (item != null) return item;
            }
            return null;
        }

        internal static ItemDrop.ItemData GetAmmoItem(Inventory inventory, string ammoName, string matchPrefabName)
        {
            ItemDrop.ItemData item = inventory.GetAmmoItem(ammoName, matchPrefabName);
            if (item != null) return item;
            foreach (Inventory chest in Chests(inventory))
            {
                item = chest.GetAmmoItem(ammoName, matchPrefabName);
                if (item != null) return item;
            }
            return null;
        }

        /// <summary>
        /// Takes from the player first and the rest from the chests in route order; see CanDrawFrom.
        /// </summary>
        internal static void RemoveItem(Inventory inventory, string name, int amount, int quality, bool worldLevelBased)
        {
            if (!TryRoute(inventory, out RouteContext context))
            {
                inventory.RemoveItem(name, amount, quality, worldLevelBased);
                return;
            }
            ThrowIfPending(context, () => MultiUserChestCompat.PrepareName(context, name, amount, quality, worldLevelBased));

            int left = amount - TakeUpTo(inventory, name, amount, quality, worldLevelBased);
            List<Container> chests = ContainerRegistry.GetMatching(context);
            for (int i = 0; i < chests.Count && left > 0; i++)
            {
                Inventory chest = MultiUserChestCompat.GetEffectiveInventory(chests[i]);
                if (chest == null || chest.CountItems(name, quality, worldLevelBased) == 0) continue;
                if (!CanDrawFrom(chests[i], chest)) continue;
                left -= TakeUpTo(chest, name, left, quality, worldLevelBased);
            }
        }

        internal static bool RemoveItemData(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            Inventory holder = FindHolder(inventory, item, amount);
            return holder != null ? holder.RemoveItem(item, amount) : inventory.RemoveItem(item, amount);
        }

        internal static bool RemoveOneItem(Inventory inventory, ItemDrop.ItemData item)
        {
            Inventory holder = FindHolder(inventory, item, 1);
            return holder != null ? holder.RemoveOneItem(item) : inventory.RemoveOneItem(item);
        }

        /// <summary>
        /// Null means the game's own call on the given inventory; otherwise the player's inventory
        /// or the matching chest that holds the item.
        /// </summary>
        private static Inventory FindHolder(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            if (!TryRoute(inventory, out RouteContext context) || inventory.ContainsItem(item)) return null;
            ThrowIfPending(context, () => MultiUserChestCompat.PrepareExactItem(context, item, amount));
            List<Container> chests = ContainerRegistry.GetMatching(context);
            for (int i = 0; i < chests.Count; i++)
            {
                Inventory chest = MultiUserChestCompat.GetEffectiveInventory(chests[i]);
                if (chest != null && chest.ContainsItem(item) && CanDrawFrom(chests[i], chest)) return chest;
            }
            return null;
        }

        /// <summary>
        /// A chest's own inventory is claimed before anything leaves it; the multi-user chest
        /// plug-in's reservation is drawn from without touching the chest's owner.
        /// </summary>
        private static bool CanDrawFrom(Container container, Inventory from)
        {
            return from != container.GetInventory() || ContainerRegistry.TryTakeOwnership(container);
        }

        private static int TakeUpTo(Inventory from, string name, int amount, int quality, bool worldLevelBased)
        {
            int take = Mathf.Min(amount, from.CountItems(name, quality, worldLevelBased));
            if (take > 0) from.RemoveItem(name, take, quality, worldLevelBased);
            return take;
        }

        /// <summary>
        /// Only refill routes wait for items held by the multi-user chest plug-in; the pending
        /// action is thrown for RefillInventoryPatch's finalizer to replay the station call.
        /// </summary>
        private static void ThrowIfPending(RouteContext context, System.Func<MultiUserChestCompat.PendingAction> prepare)
        {
            if (context.Definition.Kind != RouteKind.Refill || !MultiUserChestCompat.Active) return;
            MultiUserChestCompat.PendingAction pending = prepare();
            if (pending != null) throw new MucPendingException(pending);
        }

        private static bool TryRoute(Inventory inventory, out RouteContext context)
        {
            context = null;
            return RefillSelection.IsLocalPlayerInventory(inventory) && RoutingContext.TryGet(out context);
        }

        private static List<Inventory> Chests(Inventory inventory)
        {
            List<Inventory> result = new List<Inventory>();
            if (!TryRoute(inventory, out RouteContext context)) return result;
            List<Container> chests = ContainerRegistry.GetMatching(context);
            for (int i = 0; i < chests.Count; i++)
            {
                Inventory chest = MultiUserChestCompat.GetEffectiveInventory(chests[i]);
                if (chest != null) result.Add(chest);
            }
            return result;
        }
    }
}
