/*
 * Checks that crafting, building and loading stations draw items from chests named for their
 * route, after what the player carries. Each test places items, stations and named chests through
 * Host, then steps a few frames so the chests are registered. It then calls the game's own
 * requirement, crafting and loading methods and counts what each inventory has left.
 */
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class InventoryTests
{
    [Fact]
    public void CraftingUsesCarriedThenServingChestsInOrderWithinRange()
    {
        using Host host = new Host();
        GameObject wood = Host.Item("Wood", "$item_wood");
        GameObject club = Host.Item("Club", "$item_club");
        CraftingStation bench = Host.Station("$piece_workbench", 2f, 0f);
        // The workbench can use 10 wood: 2 carried and 4 in each 'Workbench' chest. The 'Forge'
        // chest serves another route, and the last chest lies 11 units from the bench, out of
        // range, so neither counts.
        Container near11 = Host.Chest("Workbench 11", 3f, 0f, (wood, 4));
        Container far9 = Host.Chest("Workbench 9", 8f, 0f, (wood, 4));
        Container forge = Host.Chest("Forge", 3f, 1f, (wood, 10));
        Container outOfRange = Host.Chest("Workbench", 13f, 0f, (wood, 10));
        host.Carried.AddItem(wood, 2);
        Host.Step(10);
        host.Player.SetCraftingStation(bench);
        Piece.Requirement wood8 = Host.Needs(wood, 8);
        Recipe recipe = new Recipe { m_item = club.GetComponent<ItemDrop>(), m_resources = new[] { wood8 } };
        // Needing 8 fits within the 10 available and needing 11 does not; the failed craft below
        // must take nothing.
        Recipe tooMuch = new Recipe { m_item = club.GetComponent<ItemDrop>(), m_resources = new[] { Host.Needs(wood, 11) } };

        Assert.True(host.Player.HaveRequirementItems(recipe, false, 1, 1));
        Assert.False(host.Player.HaveRequirementItems(tooMuch, false, 1, 1));
        InventoryGui.instance.SetupRequirement(wood8, host.Player, true, 1);
        // The label shows the total available over the amount needed.
        Assert.Equal("10/8", InventoryGui.instance.m_requirementTexts["$item_wood"]);
        Assert.NotNull(host.Player.GetFirstRequiredItem(host.Carried, recipe, 1, out int amount, out _));
        // The full 8 is reported even though only 2 are carried.
        Assert.Equal(8, amount);

        InventoryGui.instance.m_craftRecipe = tooMuch;
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal(2, host.Carried.CountItems("$item_wood"));
        InventoryGui.instance.m_craftRecipe = recipe;
        // Carried wood goes first (2). Then chests are used in natural number order, so 'Workbench
        // 9' comes before 'Workbench 11' even though it is farther: 9 gives all 4 and 11 gives the
        // last 2, keeping 2.
        InventoryGui.instance.OnCraftPressed();

        Assert.Equal(1, host.Carried.CountItems("$item_club"));
        Assert.Equal(0, host.Carried.CountItems("$item_wood"));
        Assert.Equal(0, far9.GetInventory().CountItems("$item_wood"));
        Assert.Equal(2, near11.GetInventory().CountItems("$item_wood"));
        Assert.Equal(10, forge.GetInventory().CountItems("$item_wood"));
        Assert.Equal(10, outOfRange.GetInventory().CountItems("$item_wood"));

        // With the plug-in disabled only carried wood counts, and none is left after the craft.
        ModConfig.Enabled.Value = false;
        InventoryGui.instance.SetupRequirement(wood8, host.Player, true, 1);
        Assert.Equal("0/8", InventoryGui.instance.m_requirementTexts["$item_wood"]);
    }

    [Fact]
    public void BuildingWithHammerPlacesPieceFromHammerChest()
    {
        using Host host = new Host();
        GameObject stone = Host.Item("Stone", "$item_stone");
        Piece wall = new GameObject("stone_wall").AddComponent<Piece>();
        wall.m_resources = new[] { Host.Needs(stone, 3) };
        GameObject hammer = Host.Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
        ItemDrop.ItemData tool = hammer.GetComponent<ItemDrop>().m_itemData;
        tool.m_shared.m_buildPieces = new PieceTable { m_pieces = { wall.gameObject } };
        Container chest = Host.Chest("Hammer", 3f, 2f, (stone, 5));
        Host.Step(5);

        // Until the hammer is held, the 'Hammer' chest's 5 stones do not count, and the player
        // carries none.
        Assert.False(host.Player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        host.Player.m_rightItem = tool;
        Assert.True(host.Player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        Hud.instance.SetupPieceInfo(wall);
        Assert.Equal("5/3", Hud.instance.m_requirementTexts["$item_stone"]);
        int pieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length;
        // Placing the wall must take its 3 stones from the chest, leaving 2, with no message
        // shown.
        host.Player.m_placePressed = true;
        Host.Step();

        Assert.Equal(pieces + 1, Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length);
        Assert.Equal(2, chest.GetInventory().CountItems("$item_stone"));
        Assert.Empty(host.Player.m_messages);
    }

    [Fact]
    public void ChestNamedForAModdedToolBeforeItIsFirstHeldServesItAfterTheReindex()
    {
        using Host host = new Host();
        GameObject clay = Host.Item("Clay", "$item_clay");
        Piece path = new GameObject("clay_path").AddComponent<Piece>();
        path.m_resources = new[] { Host.Needs(clay, 2) };
        ItemDrop.ItemData trowel = Host.Item("Trowel", "$item_trowel", ItemDrop.ItemData.ItemType.Tool).GetComponent<ItemDrop>().m_itemData;
        trowel.m_shared.m_buildPieces = new PieceTable { m_pieces = { path.gameObject } };
        Container chest = Host.Chest("Trowel", 3f, 2f, (clay, 6));
        Host.Step(5);

        host.Player.m_rightItem = trowel;
        // This first check while holding the trowel is not asserted; the chest named for the
        // trowel is expected to serve only after some frames pass.
        host.Player.HaveRequirements(path, Player.RequirementMode.CanBuild);
        Host.Step(5);
        Assert.True(host.Player.HaveRequirements(path, Player.RequirementMode.CanBuild));
        host.Player.m_placePressed = true;
        Host.Step();

        // The path's 2 clay come from the chest's 6, leaving 4.
        Assert.Equal(4, chest.GetInventory().CountItems("$item_clay"));
    }

    [Fact]
    public void StationsRefillFromTheirRouteAndSharedGroupChests()
    {
        using Host host = new Host();
        GameObject ore = Host.Item("CopperOre", "$item_copperore");
        GameObject coal = Host.Item("Coal", "$item_coal");
        GameObject stone = Host.Item("Stone", "$item_stone");
        GameObject bolt = Host.Item("TurretBolt", "$item_turretbolt", ItemDrop.ItemData.ItemType.Ammo);
        bolt.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_turretbolt";
        Smelter smelter = Host.Place<Smelter>("smelter", 2f, 0f);
        smelter.m_fuelItem = coal.GetComponent<ItemDrop>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>() });
        Turret turret = Host.Place<Turret>("piece_turret", -2f, 0f);
        Catapult catapult = Host.Place<Catapult>("catapult", 0f, 3f);
        catapult.m_loadableItems.Add(stone.GetComponent<ItemDrop>());
        Container ores = Host.Chest("Smelter", 4f, 0f, (ore, 3));
        // Coal sits in 'Smelting stores', a shared name that also serves the smelter, while the
        // other stations have chests named for them.
        Container coals = Host.Chest("Smelting stores", 4f, 2f, (coal, 3));
        Container ammo = Host.Chest("Ballista", -4f, 0f, (bolt, 2));
        Container stones = Host.Chest("Catapult", 0f, 5f, (stone, 2));
        Host.Step(10);

        // The player carries nothing, so each call must pull one item from its chest: ore 3 to 2,
        // coal 3 to 2, bolts 2 to 1 and stones 2 to 1.
        Assert.True(smelter.OnAddOre(null, host.Player, null));
        Assert.True(smelter.OnAddFuel(null, host.Player, null));
        Assert.True(turret.UseItem(host.Player, null));
        Assert.True(catapult.OnLoadPointUse(null, host.Player, null));

        Assert.Equal(new[] { "CopperOre" }, smelter.m_queue);
        Assert.Equal(2, ores.GetInventory().CountItems("$item_copperore"));
        Assert.Equal(1, smelter.m_fuel);
        Assert.Equal(2, coals.GetInventory().CountItems("$item_coal"));
        Assert.Equal(1, turret.m_ammo);
        Assert.Equal(1, ammo.GetInventory().CountItems("$item_turretbolt"));
        Assert.Equal("$item_stone", catapult.m_loadedItem);
        Assert.Equal(1, stones.GetInventory().CountItems("$item_stone"));

        // Once the ore chest is empty, adding ore fails with the no-processable-items message.
        ores.GetInventory().RemoveItem("$item_copperore", 2);
        Assert.False(smelter.OnAddOre(null, host.Player, null));
        Assert.Contains("$msg_noprocessableitems", host.Player.m_messages);
    }
}
