// Stand-in for the game's chests, guard stones, crafting stations and station extensions. Not the
// real game: plain components with only what the plug-in and its host need.
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater
{
}

/// <summary>A use point on a piece, such as a smelter's ore or fuel slot.</summary>
public class Switch : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    /// <summary>False when the point lies inside an enabled area that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius &&
                !area.m_permitted.Contains(playerID))
                return false;
        }
        return true;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    /// <summary>
    /// The inventory starts empty and lives only in this object, where the game loads it from the
    /// chest's ZDO and saves it back.
    /// </summary>
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || playerID == m_creator;

    /// <summary>Opens the chest for the character when it may use it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position))
            return true;
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        // The in-use flag is read here directly from the ZDO, where the game asks the chest's
        // owner through a call and opens the chest on its reply.
        if (m_inUse || (m_nview != null && !m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
        return Localization.instance.Localize(text);
    }
}

public class CraftingStation : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public Transform m_connectionPoint;

    private void Awake()
    {
        Instances.Add(this);
    }

    private void Start()
    {
        if (m_connectionPoint == null) m_connectionPoint = transform;
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public float GetStationBuildRange() => m_rangeBuild;
    public Vector3 GetConnectionEffectPoint() => m_connectionPoint != null ? m_connectionPoint.position : transform.position;
}

/// <summary>An extension of a crafting station, with the effect that connects it to the station.</summary>
public class StationExtension : MonoBehaviour
{
    private static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public GameObject m_connectionPrefab;
    private GameObject m_connection;

    private void Awake()
    {
        m_allExtensions.Add(this);
    }

    private void OnDestroy()
    {
        m_allExtensions.Remove(this);
        StopConnectionEffect();
    }

    public GameObject GetConnection() => m_connection;

    /// <summary>Shows the connection effect stretched from this extension to its station.</summary>
    public void StartConnectionEffect()
    {
        if (m_connection != null || m_craftingStation == null || m_connectionPrefab == null) return;
        Vector3 start = transform.position;
        Vector3 delta = m_craftingStation.GetConnectionEffectPoint() - start;
        m_connection = Instantiate(m_connectionPrefab, start, Quaternion.LookRotation(delta.normalized));
        m_connection.transform.localScale = new Vector3(1f, 1f, delta.magnitude);
    }

    public void StopConnectionEffect()
    {
        if (m_connection == null) return;
        Destroy(m_connection);
        m_connection = null;
    }
}
