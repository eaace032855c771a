/*
 * Checks that chest keywords set on the server reach clients. A client then sorts chests by the
 * server's lists and ignores its own edits until KeywordSync.Reset returns it to local settings.
 */
using BepInEx.Configuration;
using Xunit;

namespace SeldeNo.Tests;

public class KeywordSyncTests
{
    [Fact]
    public void ClientRoutesByServerKeywordsUntilReset()
    {
        using Host host = new Host();
        ConfigEntry<string> smelter2 = RouteRegistry.Get("refill:smelter").KeywordEntries[1];
        smelter2.Value = "Ore Box";
        ZNet.SetServer(false);
        smelter2.Value = "Crucible";
        Container oreBox = Host.Chest("Ore Box", 2f, 0f);
        Container crucible = Host.Chest("Crucible", 3f, 0f);
        // Before any frame the client still uses its own edit; after some frames the server's list
        // replaces it.
        Assert.Equal("refill:smelter", ContainerRegistry.GetAssignedRouteId(crucible));
        Host.Step(5);

        Assert.Equal("refill:smelter", ContainerRegistry.GetAssignedRouteId(oreBox));
        Assert.Null(ContainerRegistry.GetAssignedRouteId(crucible));
        KeywordSync.Reset();
        Assert.Equal("refill:smelter", RouteRegistry.ClassifyTitle("Crucible"));
        Assert.Null(RouteRegistry.ClassifyTitle("Ore Box"));
    }

    [Fact]
    public void JoiningClientGetsListsAtOnceAndOnlyTheServerSends()
    {
        using Host host = new Host();
        ConfigEntry<string> smelter2 = RouteRegistry.Get("refill:smelter").KeywordEntries[1];
        smelter2.Value = "Ore Box";
        Host.Step();
        // A peer that joins while this process is the server gets the lists at once, and the
        // client's later local edit to 'Ingots' changes nothing.
        ZNet.instance.OnNewConnection(new ZNetPeer(7L));
        ZNet.SetServer(false);
        smelter2.Value = "Ingots";
        Host.Step();
        Assert.Equal("refill:smelter", RouteRegistry.ClassifyTitle("Ore Box"));
        Assert.Null(RouteRegistry.ClassifyTitle("Ingots"));

        // An edit made as the server is picked up by the client on its next frame.
        ZNet.SetServer(true);
        smelter2.Value = "Crucible";
        ZNet.SetServer(false);
        Host.Step();
        Assert.Equal("refill:smelter", RouteRegistry.ClassifyTitle("Crucible"));
        Assert.Null(RouteRegistry.ClassifyTitle("Ore Box"));
    }
}
