// Stand-in for the multi-user chest plug-in, which can't be had here. Not the real plug-in: a
// request to move items out of or into a chest is answered on a later frame, as when the chest's
// owner replies, and can be found by its id until then.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "Multi User Chest", "1.0.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            ContainerHandler.Answer();
        }
    }

    public interface IPackage
    {
        int RequestID { get; }
    }

    /// <summary>Items to move between a chest and another inventory.</summary>
    public class ItemRequest : IPackage
    {
        private static int s_nextId = 1;
        public int RequestID { get; } = s_nextId++;
        public int dragAmount;
        internal Inventory From;
        internal Inventory To;
        internal ItemDrop.ItemData Item;
    }

    public static class ContainerHandler
    {
        /// <summary>Stand-in switch: while false the chest's owner does not reply and requests stay open.</summary>
        public static bool OwnerResponds = true;

        internal static readonly List<ItemRequest> Open = new List<ItemRequest>();

        public static ItemRequest RemoveItemFromChest(Container container, ItemDrop.ItemData item, Inventory targetInventory, Vector2i targetPos, ZDOID sender, int amount, ItemDrop.ItemData switchItem)
        {
            return Request(container.GetInventory(), targetInventory, item, amount);
        }

        public static ItemRequest AddItemToChest(Container container, ItemDrop.ItemData item, Inventory sourceInventory, Vector2i targetPos, ZDOID sender, int amount)
        {
            return Request(sourceInventory, container.GetInventory(), item, amount);
        }

        private static ItemRequest Request(Inventory from, Inventory to, ItemDrop.ItemData item, int amount)
        {
            if (from == null || to == null || !from.ContainsItem(item)) return null;
            ItemRequest request = new ItemRequest { From = from, To = to, Item = item, dragAmount = Mathf.Min(amount, item.m_stack) };
            Open.Add(request);
            return request;
        }

        /// <summary>Moves the items of every open request, as the owner's reply does.</summary>
        internal static void Answer()
        {
            if (!OwnerResponds) return;
            foreach (ItemRequest request in Open)
            {
                int amount = Mathf.Min(request.dragAmount, request.From.ContainsItem(request.Item) ? request.Item.m_stack : 0);
                if (amount <= 0) continue;
                ItemDrop.ItemData moved = request.Item.Clone();
                moved.m_stack = amount;
                if (request.To.AddItem(moved)) request.From.RemoveItem(request.Item, amount);
            }
            Open.Clear();
        }
    }

    public static class PackageHandler
    {
        public static T GetPackage<T>(int id) where T : class, IPackage
        {
            return ContainerHandler.Open.Find(request => request.RequestID == id) as T;
        }
    }
}
