// Stand-in for the game's HUD, inventory screen, text prompt and localization. Not the real game:
// plain components that keep what they would show where the host and tests can read it.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildHud m_buildUi = new BuildHud();
    /// <summary>The piece info panel: "have/need" per required item name.</summary>
    public readonly Dictionary<string, string> m_requirementTexts = new Dictionary<string, string>();

    public class BuildHud
    {
        public readonly List<Piece> m_recentPieces = new List<Piece>();

        public void AddRecentPiece(Piece piece)
        {
            m_recentPieces.Remove(piece);
            m_recentPieces.Insert(0, piece);
        }
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InBuildUi() => Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();

    public void SetupPieceInfo(Piece piece)
    {
        m_requirementTexts.Clear();
        Player player = Player.m_localPlayer;
        if (piece == null || player == null) return;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            m_requirementTexts[name] = player.GetInventory().CountItems(name) + "/" + resource.m_amount;
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public Container m_currentContainer;
    /// <summary>The crafting panel: "have/need" per required item name.</summary>
    public readonly Dictionary<string, string> m_requirementTexts = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(Container container)
    {
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public bool SetupRequirement(Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req.m_resItem == null) return false;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        m_requirementTexts[name] = player.GetInventory().CountItems(name) + "/" + req.GetAmount(quality);
        return true;
    }

    /// <summary>The craft button: crafts the selected recipe at once.</summary>
    public void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirementItems(m_craftRecipe, false, 1, 1)) return;
        foreach (Piece.Requirement resource in m_craftRecipe.m_resources)
        {
            if (resource.m_resItem != null)
                player.GetInventory().RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(1), -1, true);
        }
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic;
    /// <summary>The text in the prompt's field, as the player types it.</summary>
    public string m_text;
    public int m_charLimit;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(string topic, string text, int charLimit)
    {
        m_topic = topic;
        m_text = text;
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>The player confirms: the typed text, cut to the limit, is handed on, then the prompt hides.</summary>
    public void OnEnter()
    {
        string text = m_text ?? "";
        setText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        Hide();
    }

    /// <summary>The player cancels: the prompt hides.</summary>
    public void OnCancel()
    {
        Hide();
    }

    public void setText(string text)
    {
        m_text = text;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
    }

    public void AddWord(string key, string value)
    {
        if (!m_languages.TryGetValue(m_language, out Dictionary<string, string> words))
            m_languages[m_language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    /// <summary>Replaces each $token that the selected language knows; others stay as they are.</summary>
    public string Localize(string text)
    {
        m_languages.TryGetValue(m_language, out Dictionary<string, string> words);
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", match =>
            words != null && words.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
    }
}
