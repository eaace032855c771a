// Stand-in for the game's refillable stations: smelters (and kilns, furnaces, mills), fireplaces,
// cooking stations, fermenters, ballistas, shield generators and catapults. Not the real game:
// each takes its item or fuel from the user's inventory and keeps its fuel, queue or load in
// plain fields.
using System.Collections.Generic;
using UnityEngine;

internal static class StationItems
{
    /// <summary>The first item the inventory holds of the given kinds, found by name.</summary>
    internal static ItemDrop.ItemData First(Inventory inventory, List<ItemDrop> kinds)
    {
        foreach (ItemDrop kind in kinds)
        {
            ItemDrop.ItemData item = inventory.GetItem(kind.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_fuel;
    public readonly List<string> m_queue = new List<string>();

    /// <summary>
    /// Empty here. In the game a station's Awake binds its net view and registers its calls, and
    /// ore and fuel are kept in its ZDO and added through a call to the owner. Here the fields
    /// change at once and nothing ever burns fuel or smelts the queue.
    /// </summary>
    private void Awake()
    {
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        if (!m_conversion.Exists(conversion => conversion.m_from.gameObject.name == item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (m_queue.Count >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_queue.Add(item.m_dropPrefab.name);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (m_fuel >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel++;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        return true;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        bool any = player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name) || FindCookableItem(player.GetInventory()) != null;
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        return any;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationItems.First(inventory, m_conversion.ConvertAll(conversion => conversion.m_from));
    }
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_fuel;

    /// <summary>
    /// Empty here. In the game the fire's fuel lives in its ZDO and burns down over time; m_fuel
    /// here only ever rises.
    /// </summary>
    private void Awake()
    {
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (m_fuel >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel);
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel++;
        return true;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        bool any = player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name);
        return any;
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slots = 4;
    public int m_fuel;
    public readonly List<string> m_cooking = new List<string>();

    /// <summary>
    /// Empty here. In the game items cook over time and can be taken off again; m_cooking here is
    /// never emptied.
    /// </summary>
    private void Awake()
    {
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (m_fuel >= m_maxFuel || !user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, m_fuel >= m_maxFuel ? "$msg_itsfull" : "$msg_donthaveany " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel++;
        return true;
    }

    public bool OnInteract(Switch sw, Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        return CookItem(user, item);
    }

    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_cooking.Count >= m_slots)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_cooking.Add(item.m_shared.m_name);
        return true;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        bool any = FindCookableItem(player.GetInventory()) != null;
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
        return any;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationItems.First(inventory, m_conversion.ConvertAll(conversion => conversion.m_from));
    }
}

public class Fermenter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "Fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public string m_content = "";

    /// <summary>
    /// Empty here. In the game the content ferments over time and is then tapped; m_content here
    /// stays set once filled.
    /// </summary>
    private void Awake()
    {
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        return AddItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);

    private bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_content != "")
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!m_conversion.Exists(conversion => conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddthis");
            return false;
        }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_content = item.m_shared.m_name;
        return true;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationItems.First(inventory, m_conversion.ConvertAll(conversion => conversion.m_from));
    }
}

public class Turret : MonoBehaviour
{
    public string m_name = "Ballista";
    public string m_ammoType = "$ammo_turretbolt";
    public int m_maxAmmo = 10;
    public int m_ammo;
    private string m_loadedAmmo = "";

    /// <summary>
    /// Empty here. In the game the ballista spends ammo as it fires; m_ammo here only rises.
    /// </summary>
    private void Awake()
    {
    }

    public bool HasAmmo() => m_ammo > 0;
    public string GetAmmoType() => m_loadedAmmo;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindAmmoItem(user.GetInventory(), true);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
                return false;
            }
        }
        if (item.m_shared.m_ammoType != m_ammoType || (HasAmmo() && item.m_dropPrefab.name != m_loadedAmmo))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (m_ammo >= m_maxAmmo)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_loadedAmmo = item.m_dropPrefab.name;
        m_ammo++;
        return true;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        bool any = FindAmmoItem(player.GetInventory(), true) != null;
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
        return any;
    }

    public ItemDrop.ItemData FindAmmoItem(Inventory inventory, bool onlyCurrentlyLoadableType)
    {
        return inventory.GetAmmoItem(m_ammoType, onlyCurrentlyLoadableType && HasAmmo() ? GetAmmoType() : null);
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public string m_name = "Shield generator";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public int m_fuel;

    /// <summary>
    /// Empty here. In the game the generator's fuel is used up as the shield takes hits; m_fuel
    /// here only rises.
    /// </summary>
    private void Start()
    {
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuel >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (item == null)
        {
            ItemDrop fuel = m_fuelItems.Find(candidate => user.GetInventory().HaveItem(candidate.m_itemData.m_shared.m_name));
            item = fuel != null ? user.GetInventory().GetItem(fuel.m_itemData.m_shared.m_name) : null;
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_donthaveany");
                return false;
            }
        }
        if (!m_fuelItems.Exists(fuel => fuel.m_itemData.m_shared.m_name == item.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_fuel++;
        return true;
    }

    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        bool any = m_fuelItems.Exists(fuel => player.GetInventory().HaveItem(fuel.m_itemData.m_shared.m_name));
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_donthaveany");
        return any;
    }
}

public class Catapult : MonoBehaviour
{
    public string m_name = "Catapult";
    public List<ItemDrop> m_loadableItems = new List<ItemDrop>();
    public string m_loadedItem = "";

    /// <summary>
    /// Empty here. In the game the catapult launches its load; m_loadedItem here stays set once
    /// filled.
    /// </summary>
    private void Start()
    {
    }

    public bool CanItemBeLoaded(ItemDrop.ItemData item)
    {
        return item != null && m_loadableItems.Exists(loadable => loadable.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    public bool OnLoadPointUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_catapult_noitem");
            return false;
        }
        if (!CanItemBeLoaded(item) || m_loadedItem != "")
        {
            user.Message(MessageHud.MessageType.Center, m_loadedItem != "" ? "$msg_itsfull" : "$msg_wrongitem");
            return false;
        }
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_loadedItem = item.m_shared.m_name;
        return true;
    }
}
