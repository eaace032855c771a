/*
 * Checks how chests join routes by name and which chests a route's match returns. Serving asks the
 * registry for the chests matching a route definition within a range of 10, in the registry's own
 * order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class RegistryTests
{
    private static List<Container> Serving(string routeId, float range = 10f)
    {
        return ContainerRegistry.GetMatching(new RouteContext { Definition = RouteRegistry.Get(routeId), Range = range }).ToList();
    }

    [Fact]
    public void ChestsJoinRoutesByNameAndMoveWhenRenamed()
    {
        using Host host = new Host();
        Container forge = Host.Chest("Forge 2", 2f, 0f);
        Container smelting = Host.Chest("Smelting stores", 3f, 0f);
        Container crafting = Host.Chest("Crafting", 4f, 0f);
        Host.Step(5);

        // A trailing number does not change the route, so 'Forge 2' joins the forge. 'Smelting
        // stores' serves two refill routes, and 'Crafting' serves several stations but not the
        // cauldron.
        Assert.Equal("station:$piece_forge", ContainerRegistry.GetAssignedRouteId(forge));
        Assert.Equal(new[] { "refill:blastfurnace", "refill:smelter" }, ContainerRegistry.GetAssignedRouteIds(smelting).OrderBy(id => id));
        HashSet<string> crafts = ContainerRegistry.GetAssignedRouteIds(crafting);
        Assert.Contains("station:$piece_workbench", crafts);
        Assert.Contains("station:$piece_blackforge", crafts);
        Assert.DoesNotContain("station:$piece_cauldron", crafts);
        Assert.Equal(new[] { crafting }, Serving("station:$piece_artisanstation"));

        // Writing the raw 'text' key renames the chest too, and queries see the new name without
        // stepping a frame.
        forge.GetComponent<ZNetView>().GetZDO().Set("text", "Cauldron");
        Assert.Equal(new[] { forge }, Serving("station:$piece_cauldron"));
        Host.Rename(forge, "Blast Furnace");
        Assert.Empty(Serving("station:$piece_cauldron"));
        Assert.Equal(new[] { forge, smelting }, Serving("refill:blastfurnace"));
    }

    [Fact]
    public void OnlyUsableChestsInRangeMatchInNaturalOrderThenDistance()
    {
        using Host host = new Host();
        Container eleven = Host.Chest("Smelter 11", 1f, 0f);
        Container nineFar = Host.Chest("Smelter 9", 6f, 0f);
        Container nineNear = Host.Chest("Smelter 9", 2f, 0f);
        Container high = Host.Chest("Smelter 10", 3f, 0f);
        Container plain = Host.Chest("Smelter", 5f, 0f);
        high.transform.position = new Vector3(3f, 40f, 0f);
        Host.Chest("Smelter", 11f, 0f);
        Host.Chest("Smelter", -3f, 0f).gameObject.AddComponent<PrivateArea>().m_radius = 1f;
        Container privateChest = Host.Chest("Smelter", 0f, 3f);
        privateChest.m_privacy = Container.PrivacySetting.Private;
        Container inUse = Host.Chest("Smelter", 0f, -3f);
        inUse.GetComponent<ZNetView>().GetZDO().SetOwner(12345L);
        inUse.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
        Host.Step(10);

        // Unnumbered names come first, then 9, 10 and 11 by number rather than by text, with the
        // two '9' chests nearest first (2 before 6). 'Smelter 10', raised 40 units, still matches.
        // Left out are the chest 11 units away, the one with a PrivateArea of radius 1, the
        // private chest and the one in use by another owner.
        Assert.Equal(new[] { plain, nineNear, nineFar, high, eleven }, Serving("refill:smelter"));

        Object.Destroy(nineFar.gameObject);
        Assert.Equal(new[] { plain, nineNear, high, eleven }, Serving("refill:smelter"));
        // A destroyed chest drops out, and after the network shuts down nothing matches.
        ZNet.instance.Shutdown();
        Assert.Empty(Serving("refill:smelter"));
    }

    [Fact]
    public void DuplicateKeywordsAreClearedAtStartAndOnChangeAndForgingMoves()
    {
        // 'Anvil' and 'anvil' collide across a station and a tool, so matching ignores case: the
        // station keeps the alias, and the tool's entry is cleared and logged. The shared group
        // gains only 'Bellows', since 'crafting' duplicates its own keyword and the third entry is
        // empty, and 'Forging 1' is no longer written to the file.
        string config = "[Station Keywords]\nForge 3 = Anvil\n\n[Tool Keywords]\nHammer 3 = anvil\n\n" +
                        "[Shared Keywords]\nForging 1 = Bellows\nForging 2 = crafting\nForging 3 = \n";
        using Host host = new Host(config);
        Assert.Equal("Anvil", RouteRegistry.Get("station:$piece_forge").KeywordEntries[2].Value);
        Assert.Equal("", RouteRegistry.Get("tool:Hammer").KeywordEntries[2].Value);
        Assert.Contains("Chest alias 'anvil' was configured for both 'Forge' and 'Hammer'", host.Log.ToString());
        SharedRouteGroup crafting = SharedRouteRegistry.All.Single(group => group.Id == "crafting");
        Assert.Equal(new[] { "Crafting", "Forging", "Bellows" }, crafting.Keywords);
        Assert.DoesNotContain("Forging 1", File.ReadAllText(host.ConfigPath));

        Container chest = Host.Chest("Kiln of Hoes", 2f, 0f);
        Host.Step(3);
        // The chest's name first places it on the charcoal kiln route.
        Assert.Equal("refill:charcoalkiln", ContainerRegistry.GetAssignedRouteId(chest));
        RouteDefinition hoe = RouteRegistry.Get("tool:Hoe");
        // A keyword that another route already owns is refused at once: the entry reads empty
        // right after it is set.
        hoe.KeywordEntries[2].Value = "Anvil";
        Assert.Equal("", hoe.KeywordEntries[2].Value);
        Assert.Contains("Chest alias 'Anvil' already belongs to 'Forge'. Cleared duplicate from 'Hoe'.", host.Log.ToString());
        // Using the chest's full name as a Hoe keyword moves the chest to the Hoe after a few
        // frames.
        hoe.KeywordEntries[2].Value = "Kiln of Hoes";
        Host.Step(3);
        Assert.Equal("tool:Hoe", ContainerRegistry.GetAssignedRouteId(chest));
    }
}
