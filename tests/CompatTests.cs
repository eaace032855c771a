using System.Linq;
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class CompatTests
{
    private static readonly System.Type Muc = typeof(MultiUserChestPlugin);

    /// <summary>Another player has the chest open: its net view is owned elsewhere and in use.</summary>
    private static Container OpenElsewhere(Container chest)
    {
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(ZNet.GetUID() + 1);
        zdo.Set(ZDOVars.s_inUse, 1);
        return chest;
    }

    private static (Smelter smelter, Container chest) SmelterWithOreElsewhere()
    {
        GameObject ore = Host.Item("CopperOre", "$item_copperore");
        Smelter smelter = Host.Place<Smelter>("smelter", 2f, 0f);
        smelter.m_fuelItem = Host.Item("Coal", "$item_coal").GetComponent<ItemDrop>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = Host.Item("Copper", "$item_copper").GetComponent<ItemDrop>() });
        Container chest = OpenElsewhere(Host.Chest("Smelter", 3f, 0f, (ore, 5)));
        Host.Step(3);
        return (smelter, chest);
    }

    private static Container HammerWithStoneElsewhere(Player player)
    {
        GameObject stone = Host.Item("Stone", "$item_stone");
        GameObject prefab = new GameObject("stone_wall");
        prefab.AddComponent<Piece>().m_resources = new[] { Host.Needs(stone, 2) };
        GameObject hammer = Host.Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
        ItemDrop.ItemData tool = hammer.GetComponent<ItemDrop>().m_itemData;
        tool.m_shared.m_buildPieces = new PieceTable { m_pieces = { prefab } };
        player.m_rightItem = tool;
        Container chest = OpenElsewhere(Host.Chest("Hammer", 1f, 1f, (stone, 5)));
        Host.Step(3);
        return chest;
    }

    /// <summary>
    /// Only clones are counted: a placed piece is instantiated and its name ends in (Clone), while
    /// the prefab built in HammerWithStoneElsewhere is named stone_wall.
    /// </summary>
    private static int Placed() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(piece => piece.name.EndsWith("(Clone)"));

    private static int Ore(Inventory inventory) => inventory.CountItems("$item_copperore");

    [Fact]
    public void RefillFromAChestOpenElsewhereIsRequestedReplayedAndLeftoversGoBack()
    {
        using Host host = new Host(null, Muc);
        var (smelter, chest) = SmelterWithOreElsewhere();

        // The first call returns false and changes nothing. The ore arrives only after the next
        // step: the queue gets CopperOre and the chest goes from 5 to 4.
        Assert.False(smelter.OnAddOre(null, host.Player, null));
        Assert.Empty(smelter.m_queue);
        Assert.Equal(5, Ore(chest.GetInventory()));
        Host.Step();
        Assert.Equal(new[] { "CopperOre" }, smelter.m_queue);
        Assert.Equal(4, Ore(chest.GetInventory()));
        Assert.Equal(0, Ore(host.Carried));
        Assert.Contains("$msg_added $item_copperore", host.Player.m_messages);
        // The chest is still owned by the other peer, so the refill took ore without claiming the
        // chest.
        Assert.Equal(ZNet.GetUID() + 1, chest.GetComponent<ZNetView>().GetZDO().GetOwner());

        OpenElsewhere(chest);
        smelter.m_maxOre = 2;
        Assert.False(smelter.OnAddOre(null, host.Player, null));
        // This fills the queue to its new limit of 2 before the reply lands, so the replayed add
        // fails with $msg_itsfull. The ore taken out (chest 4 to 3) comes back within three steps
        // (3 to 4) and never stays in the carried inventory.
        smelter.m_queue.Add("CopperOre");
        Host.Step();
        Assert.Equal(2, smelter.m_queue.Count);
        Assert.Contains("$msg_itsfull", host.Player.m_messages);
        Assert.Equal(3, Ore(chest.GetInventory()));
        Host.Step(3);
        Assert.Equal(4, Ore(chest.GetInventory()));
        Assert.Equal(0, Ore(host.Carried));

        smelter.m_queue.Clear();
        // An item handed over directly from the chest still goes through the request: the call
        // returns false, and after one step the queue holds one ore and the chest goes from 4 to
        // 3.
        Assert.False(smelter.OnAddOre(null, host.Player, chest.GetInventory().GetAllItems()[0]));
        Host.Step();
        Assert.Single(smelter.m_queue);
        Assert.Equal(3, Ore(chest.GetInventory()));
    }

    [Fact]
    public void RefillRequestThatOutlastsEightSecondsFailsAndLosesNothingWhenItsReplyComesLate()
    {
        using Host host = new Host(null, Muc);
        var (smelter, chest) = SmelterWithOreElsewhere();
        ContainerHandler.OwnerResponds = false;

        smelter.OnAddOre(null, host.Player, null);
        // 15 steps of 0.5 reach 7.5, still inside the eight-second limit, so no failure yet. Two
        // more steps reach 8.5, and then $msg_missingrequirement appears with nothing moved.
        Host.Step(15, 0.5f);
        Assert.DoesNotContain("$msg_missingrequirement", host.Player.m_messages);
        Host.Step(2, 0.5f);
        Assert.Contains("$msg_missingrequirement", host.Player.m_messages);
        Assert.Empty(smelter.m_queue);
        Assert.Equal(5, Ore(chest.GetInventory()));
        Assert.Equal(0, Ore(host.Carried));

        // Checks how the plug-in under test works alongside the multi-user chest plug-in and a UI
        // plug-in, running on the stubbed game. A chest whose net view is owned by another peer
        // and flagged in use stands for a chest another player has open. With MultiUserChestPlugin
        // loaded, a smelter refill or a hammer placement that needs such a chest fails at first
        // and succeeds on a later step. Leftovers go back to the chest and nothing stays in the
        // carried inventory. A request left unanswered fails after about eight seconds and loses
        // nothing, even when the reply arrives afterwards. Without that plug-in, the chest is
        // passed over.
        ContainerHandler.OwnerResponds = true;
        // The late reply still takes one ore (5 to 4). Because the request has already failed,
        // that ore is back within three steps (4 to 5).
        Host.Step();
        Assert.Equal(4, Ore(chest.GetInventory()));
        Host.Step(3);
        Assert.Equal(5, Ore(chest.GetInventory()));
        Assert.Equal(0, Ore(host.Carried));
    }

    [Fact]
    public void BuildingFromAChestOpenElsewhereIsDeferredThenPlacedAndASecondPlacementIsRefused()
    {
        using Host host = new Host(null, Muc);
        Container chest = HammerWithStoneElsewhere(host.Player);
        ContainerHandler.OwnerResponds = false;

        // Two presses while the owner is silent place nothing and take no stone.
        host.Player.m_placePressed = true;
        Host.Step();
        Assert.Equal(0, Placed());
        host.Player.m_placePressed = true;
        Host.Step();
        Assert.Equal(0, Placed());
        Assert.Equal(5, chest.GetInventory().CountItems("$item_stone"));

        ContainerHandler.OwnerResponds = true;
        // Once replies resume, only one piece is placed despite the two presses, and its cost of 2
        // stone takes the chest from 5 to 3.
        Host.Step(3);
        Assert.Equal(1, Placed());
        Assert.Equal(3, chest.GetInventory().CountItems("$item_stone"));
        Assert.Equal(0, host.Carried.CountItems("$item_stone"));
        Assert.DoesNotContain("$msg_missingrequirement", host.Player.m_messages);

        OpenElsewhere(chest);
        ContainerHandler.OwnerResponds = false;
        host.Player.m_placePressed = true;
        Host.Step();
        // The player is moved between the press and the reply, and the deferred placement is
        // expected to be refused: the piece count stays 1, the stone stays 3 and
        // $msg_missingrequirement is shown.
        host.Player.transform.position = new Vector3(0f, 0f, 1f);
        Host.Step();
        ContainerHandler.OwnerResponds = true;
        Host.Step(3);
        Assert.Equal(1, Placed());
        Assert.Contains("$msg_missingrequirement", host.Player.m_messages);
        Assert.Equal(3, chest.GetInventory().CountItems("$item_stone"));
    }

    [Fact]
    public void WithoutTheMultiUserChestPluginAChestOpenElsewhereIsPassedOver()
    {
        using Host host = new Host();
        var (smelter, chest) = SmelterWithOreElsewhere();
        HammerWithStoneElsewhere(host.Player);

        Assert.False(smelter.OnAddOre(null, host.Player, null));
        Assert.Contains("$msg_noprocessableitems", host.Player.m_messages);
        host.Player.m_placePressed = true;
        Host.Step(3);
        Assert.Equal(0, Placed());
        Assert.Contains("$msg_missingrequirement", host.Player.m_messages);
        Assert.Equal(5, Ore(chest.GetInventory()));
    }

    [Fact]
    public void UiPluginCountsStationChestsInItsAvailableAmountAndTurnsTheRenameFallbackOff()
    {
        // The fallback is active with no UI plug-in, and it is expected to be off once MyLittleUI
        // is loaded.
        using (new Host()) Assert.True(RenameFallback.Active);
        using Host host = new Host(null, typeof(MyLittleUI.MyLittleUI));
        GameObject wood = Host.Item("Wood", "$item_wood");
        CraftingStation workbench = Host.Station("$piece_workbench", 2f, 0f);
        Host.Chest("Workbench", 3f, 0f, (wood, 7));
        host.Carried.AddItem(wood, 2);
        Host.Step(3);

        host.Player.SetCraftingStation(workbench);
        InventoryGui.instance.SetupRequirement(Host.Needs(wood, 4), host.Player, true, 1);
        // 7 wood in the chest by the workbench plus 2 carried gives 9.
        Assert.Equal(9, MyLittleUI.MyLittleUI.AvailableAmounts["$item_wood"]);
        Assert.False(RenameFallback.Active);
    }
}
