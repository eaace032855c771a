/*
 * Converts piece requirements into item-name and amount demands added to a caller's list, and
 * shows the missing-requirement message at the center of a player's screen.
 */
using System.Collections.Generic;

namespace SeldeNo
{
    /// <summary>
    /// Turns an action's requirements into multi-user chest demands before the action runs, and
    /// tells the player when the gathered materials fall short.
    /// </summary>
    internal static class MucActionPreflight
    {
        internal static List<MultiUserChestCompat.Demand> RequirementDemands(Piece.Requirement[] requirements, int quality, int multiplier, List<MultiUserChestCompat.Demand> demands)
        {
            // A null list starts a new one; otherwise demands are appended, so several requirement
            // sets can share one list.
            demands ??= new List<MultiUserChestCompat.Demand>();
            if (requirements == null) return demands;
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null) continue;
                // For example, an amount of 5 at this quality with multiplier 3 gives a demand of
                // 15.
                int amount = requirement.GetAmount(quality) * multiplier;
                // Zero or negative amounts add nothing, so multiplier 0 yields no demands.
                if (amount <= 0) continue;
                demands.Add(new MultiUserChestCompat.Demand
                {
                    Name = requirement.m_resItem.m_itemData.m_shared.m_name,
                    Amount = amount
                });
            }
            return demands;
        }

        internal static void Missing(Player player)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        }
    }
}
