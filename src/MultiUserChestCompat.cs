/*
 * Intercepts the local player's piece placement so that, when chest routing is active and a route
 * is found, the piece's resource demands are prepared first and the real placement is deferred.
 * The prefix snapshots the ghost pose and held tool, asks MultiUserChestCompat to prepare the
 * demands, and attaches a guard, a finisher and a missing-items callback to the pending action.
 * CompleteBuild later repeats the game's post-placement bookkeeping inside build routing, and the
 * reflection helpers reach private Player members it needs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SeldeNo
{
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class MucBuildActionPatch
    {
        /// <summary>
        /// Private Player members reached by reflection; each may resolve to null, and every use
        /// below checks for that before reading, writing or invoking.
        /// </summary>
        private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo LastToolUseField = AccessTools.Field(typeof(Player), "m_lastToolUseTime");
        private static readonly FieldInfo BuildRemoveDebtField = AccessTools.Field(typeof(Player), "m_buildRemoveDebt");
        private static readonly MethodInfo GetBuildStaminaMethod = AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly MethodInfo GetPlaceDurabilityMethod = AccessTools.Method(typeof(Player), "GetPlaceDurability", new[] { typeof(ItemDrop.ItemData) });

        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // While Executing is set, placements take the normal game path instead of being routed
            // again.
            if (!MultiUserChestCompat.Active || MultiUserChestCompat.Executing)
                return true;
            // While Busy, the attempt is refused outright and reports failure to the caller.
            if (MultiUserChestCompat.Busy)
            {
                __result = false;
                return false;
            }
            // Only the local player paying real costs is routed; cheats, the piece's free-build
            // global key or a missing zone system fall back to vanilla placement.
            if (__instance == null || __instance != Player.m_localPlayer || piece == null || __instance.NoCostCheat() || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return true;
            GameObject ghost = PlacementGhostField != null ? PlacementGhostField.GetValue(__instance) as GameObject : null;
            if (ghost == null)
                return true;
            ItemDrop.ItemData tool = __instance.RightItem;
            if (tool == null || tool.m_shared == null || tool.m_shared.m_buildPieces == null)
                return true;

            // Pose captured now so the guard can tell whether the ghost moved before the deferred
            // placement runs.
            Vector3 position = ghost.transform.position;
            Quaternion rotation = ghost.transform.rotation;
            // Build routing is entered only for the route lookup and always exited in finally,
            // even on the early return.
            RoutingContext.EnterBuild();
            RouteContext route;
            try
            {
                if (!RoutingContext.TryGet(out route))
                    return true;
            }
            finally { RoutingContext.ExitBuild(); }

            // Demands for one placement of the piece's resource list.
            List<MultiUserChestCompat.Demand> demands = MucActionPreflight.RequirementDemands(piece.m_resources, 0, 1, null);
            MultiUserChestCompat.PendingAction pending = MultiUserChestCompat.Prepare(route, demands);
            // Nothing to prepare means the game can place the piece directly.
            if (pending == null)
                return true;
            // Rejects the deferred placement if the player died, left place mode, or changed piece
            // or tool, or if the ghost moved 0.1 units or more (squared distance 0.01) or turned 1
            // degree or more; it then requires build stamina.
            Func<bool> guard = () => {
                if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead() || !__instance.InPlaceMode() || __instance.GetSelectedPiece() != piece || __instance.RightItem != tool)
                    return false;
                GameObject current = PlacementGhostField != null ? PlacementGhostField.GetValue(__instance) as GameObject : null;
                if (current == null || (current.transform.position - position).sqrMagnitude >= 0.01f || Quaternion.Angle(current.transform.rotation, rotation) >= 1f)
                    return false;
                return __instance.HaveStamina(GetBuildStamina(__instance));
            };
            Action finish = () => CompleteBuild(__instance, piece, tool);
            MultiUserChestCompat.Attach(pending, guard, finish, () => MucActionPreflight.Missing(__instance));
            // Reports no placement now; the piece is placed later by the finish action.
            __result = false;
            return false;
        }

        private static void CompleteBuild(Player player, Piece piece, ItemDrop.ItemData tool)
        {
            if (player == null || piece == null || tool == null)
                return;
            RoutingContext.EnterBuild();
            try
            {
                // Requirements are checked again inside build routing right before placing; on
                // failure the missing-items message is shown and nothing is spent.
                if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                {
                    MucActionPreflight.Missing(player);
                    return;
                }
                if (!player.TryPlacePiece(piece))
                    return;
                if (Hud.instance != null && Hud.instance.m_buildUi != null)
                    Hud.instance.m_buildUi.AddRecentPiece(piece);
                if (LastToolUseField != null)
                    LastToolUseField.SetValue(player, Time.time);
                // Resources are consumed here only when the free-build key is unset.
                if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                    player.ConsumeResources(piece.m_resources, 0, -1, 1);
                player.UseStamina(GetBuildStamina(player));
                PieceTable pieceTable = tool.m_shared.m_buildPieces;
                if (pieceTable != null && pieceTable.m_skill != Skills.SkillType.None)
                {
                    if (pieceTable.m_skill == Skills.SkillType.Crafting)
                        Game.instance.IncrementPlayerStat(PlayerStatType.BuildToolCraft, 1f);
                    // Each point of remove debt absorbs one placement's skill gain: with debt 2
                    // this placement lowers it to 1 and raises no skill.
                    int debt = BuildRemoveDebtField != null ? (int)BuildRemoveDebtField.GetValue(player) : 0;
                    if (debt > 0)
                    {
                        BuildRemoveDebtField.SetValue(player, debt - 1);
                    }
                    else
                    {
                        player.RaiseSkill(pieceTable.m_skill, 1f);
                        if (pieceTable.m_skill == Skills.SkillType.Crafting)
                            Game.instance.IncrementPlayerStat(PlayerStatType.ToolBuild, 1f);
                    }
                }
                if (tool.m_shared.m_useDurability)
                    tool.m_durability -= GetPlaceDurability(player, tool) * Game.m_durabilityRate;
                tool.m_shared.m_buildEffect.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            }
            finally { RoutingContext.ExitBuild(); }
        }

        /// <summary>
        /// Returns 0 when the method was not found or its result is not a float.
        /// </summary>
        private static float GetBuildStamina(Player player)
        {
            if (player == null || GetBuildStaminaMethod == null)
                return 0f;
            object value = GetBuildStaminaMethod.Invoke(player, null);
            return value is float ? (float)value : 0f;
        }

        private static float GetPlaceDurability(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || GetPlaceDurabilityMethod == null)
                return 0f;
            object value = GetPlaceDurabilityMethod.Invoke(player, new object[] { item });
            return value is float ? (float)value : 0f;
        }
    }

    /// <summary>
    /// Exception that carries a PendingAction to whichever handler catches it.
    /// </summary>
    internal sealed class MucPendingException : Exception
    {
        internal readonly MultiUserChestCompat.PendingAction Pending;

        internal MucPendingException(MultiUserChestCompat.PendingAction pending)
        {
            Pending = pending;
        }
    }
}
