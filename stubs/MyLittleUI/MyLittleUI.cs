// Stand-in for the UI plug-in, which can't be had here. Not the real plug-in: it only adds the
// player's available amount of each required item to the crafting panel, through Inventory.CountItems.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace MyLittleUI
{
    [BepInPlugin("shudnal.MyLittleUI", "My Little UI", "1.0.0")]
    public class MyLittleUI : BaseUnityPlugin
    {
        /// <summary>The available amount the panel shows, per required item name.</summary>
        public static readonly Dictionary<string, int> AvailableAmounts = new Dictionary<string, int>();

        private Harmony m_harmony;

        private void Awake()
        {
            m_harmony = new Harmony("shudnal.MyLittleUI");
            m_harmony.PatchAll(typeof(MyLittleUI).Assembly);
        }

        private void OnDestroy()
        {
            m_harmony.UnpatchAll(m_harmony.Id);
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        public static class InventoryGui_SetupRequirement_AddAvailableAmount
        {
            public static void Postfix(Piece.Requirement req, Player player)
            {
                if (req == null || req.m_resItem == null || player == null) return;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                AvailableAmounts[name] = player.GetInventory().CountItems(name);
            }
        }
    }
}
