// Stand-in for the game's characters: Character, Humanoid and Player. Not the real game: a player
// that carries an inventory, holds an item, hovers an object, stands at a crafting station and
// places pieces when the host presses place; messages it is shown are kept in a list.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_stamina = 100f;
    public readonly List<string> m_messages = new List<string>();
    public readonly Dictionary<Skills.SkillType, float> m_skillGains = new Dictionary<Skills.SkillType, float>();
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_health <= 0f;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
    }

    /// <summary>
    /// Gains are only summed raw per skill in this stub, with no levels or multipliers, while the
    /// game turns raised skill values into level progress.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skillGains.TryGetValue(skill, out float gained);
        m_skillGains[skill] = gained + value;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData RightItem => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public GameObject m_hovering;
    public bool m_noPlacementCost;
    public float m_buildStamina = 10f;
    /// <summary>The host's place input, taken by the next UpdatePlacement.</summary>
    public bool m_placePressed;
    private CraftingStation m_currentStation;
    private GameObject m_placementGhost;
    private float m_lastToolUseTime;
    private int m_buildRemoveDebt;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (m_localPlayer == this) UpdatePlacement(true, Time.deltaTime);
    }

    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public bool NoCostCheat() => m_noPlacementCost;
    public bool InPlaceMode() => RightItem != null && RightItem.m_shared.m_buildPieces != null;
    public Piece GetSelectedPiece() => InPlaceMode() ? RightItem.m_shared.m_buildPieces.GetSelectedPiece() : null;
    private float GetBuildStamina() => m_buildStamina;
    private float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            int need = resource.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name);
            if (discover ? need > 0 && have == 0 : have < need) return false;
        }
        return true;
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement resource in recipe.m_resources)
        {
            if (resource.m_resItem == null) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            int need = resource.GetAmount(qualityLevel) * craftMultiplier;
            if (need > 0 && inventory.CountItems(name) >= need)
            {
                amount = need;
                extraAmount = resource.m_extraAmountOnlyOneIngredient;
                return inventory.GetItem(name);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild ? m_inventory.CountItems(name) < resource.m_amount : !m_inventory.HaveItem(name))
                return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    /// <summary>Keeps the ghost two units ahead and places the selected piece on place input.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece piece = GetSelectedPiece();
        if (piece == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            return;
        }
        if (m_placementGhost == null) m_placementGhost = new GameObject(piece.name + " ghost");
        m_placementGhost.transform.position = transform.position + transform.rotation * Vector3.forward * 2f;
        m_placementGhost.transform.rotation = transform.rotation;
        if (!takeInput || !m_placePressed) return;
        m_placePressed = false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!HaveStamina(GetBuildStamina()) || !TryPlacePiece(piece)) return;
        m_lastToolUseTime = Time.time;
        if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(GetBuildStamina());
        PieceTable table = RightItem.m_shared.m_buildPieces;
        if (table.m_skill != Skills.SkillType.None)
        {
            if (m_buildRemoveDebt > 0) m_buildRemoveDebt--;
            else RaiseSkill(table.m_skill, 1f);
        }
        if (RightItem.m_shared.m_useDurability)
            RightItem.m_durability -= GetPlaceDurability(RightItem) * Game.m_durabilityRate;
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null) return false;
        Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }
}
