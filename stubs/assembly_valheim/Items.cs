// Stand-in for the game's items, inventories, recipes, pieces and skills. Not the real game:
// plain classes that hold real items in a grid and count, find and remove them.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Skills
{
    public enum SkillType
    {
        None,
        WoodCutting,
        Cooking,
        Farming,
        Crafting
    }
}

public class EffectList
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>
    /// This stub instantiates every prefab and ignores the scale and variant arguments, while the
    /// game's effect list uses the variant to choose which effects to create and the scale to size
    /// them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        GameObject[] created = new GameObject[m_prefabs.Count];
        for (int i = 0; i < created.Length; i++)
        {
            created[i] = UnityEngine.Object.Instantiate(m_prefabs[i], basePos, baseRot);
            if (baseParent != null) created[i].transform.SetParent(baseParent);
        }
        return created;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Tool,
            Ammo,
            AmmoNonEquipable,
            Misc
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 50;
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public EffectList m_buildEffect = new EffectList();
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Makes a stack of the prefab's item and adds it; null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    /// <summary>Tops up matching stacks first, then fills free slots row by row.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (Stacks(stack, item)) room += stack.m_shared.m_maxStackSize - stack.m_stack;
        room += (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        if (room < item.m_stack) return false;

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0 || !Stacks(stack, item)) continue;
            int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            stack.m_gridPos = FreeSlot();
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData copy = item.Clone();
        if (AddItem(copy)) fromInventory.RemoveItem(item, item.m_stack);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel, false)) count += item.m_stack;
        return count;
    }

    public int CountItemsByName(string[] names, int quality = -1, bool matchWorldLevel = true, bool isPrefabName = false)
    {
        int count = 0;
        foreach (string name in names)
            foreach (ItemDrop.ItemData item in m_inventory)
                if (Matches(item, name, quality, matchWorldLevel, isPrefabName)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(item => Matches(item, name, quality, false, isPrefabName));
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        return m_inventory.Find(item =>
            (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
             item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) &&
            item.m_shared.m_ammoType == ammoName &&
            (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)));
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased, false)) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel, bool isPrefabName)
    {
        string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
        return itemName == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    private static bool Stacks(ItemDrop.ItemData stack, ItemDrop.ItemData item)
    {
        return stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality &&
               stack.m_worldLevel == item.m_worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(item => item.m_gridPos.x == x && item.m_gridPos.y == y))
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public int m_selectedPiece;

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The global key that makes building free in a world.</summary>
    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
