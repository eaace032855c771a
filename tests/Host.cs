/*
 * Gives every test a process that looks freshly started: the plug-in's static registries and
 * caches are emptied by reflection, and settings go to a new temporary folder. Console output is
 * captured in Log, then any given plug-ins and this plug-in are created, followed by world
 * singletons and a local player. Dispose repeats the static resets, restores the console and
 * deletes the folder. Parallel test runs are disabled at assembly level because all of this state
 * is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SeldeNo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeNo.Tests;

/// <summary>
/// Does the host's part for one test, as the example does: a fresh process's static state, the
/// plug-in created on a GameObject with its settings in a folder of its own (after any other
/// plug-ins given), and a small world with a local player at the origin.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// A new GUID per host gives each test its own settings folder, so no saved config carries over
    /// to the next test.
    /// </summary>
    internal readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "seldeno-tests", Guid.NewGuid().ToString("N"));
    internal readonly StringWriter Log = new StringWriter();
    internal readonly Plugin Plugin;
    internal readonly Player Player;
    private readonly TextWriter _console = Console.Out;

    internal Host(string config = null, params Type[] pluginsFirst)
    {
        // The order matters. Statics are reset before anything reads them, and the config path and
        // optional file exist before the plug-in wakes and loads its settings. The console is
        // redirected before the plug-in starts, so its start-up messages land in Log.
        FreshProcess();
        Paths.ConfigPath = ConfigFolder;
        Directory.CreateDirectory(ConfigFolder);
        if (config != null) File.WriteAllText(ConfigPath, config);
        Console.SetOut(Log);
        // These plug-ins are added before the main one, so they wake first.
        foreach (Type plugin in pluginsFirst) new GameObject(plugin.Name).AddComponent(plugin);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        GameObject world = new GameObject("World");
        world.AddComponent<Game>();
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<Hud>();
        world.AddComponent<InventoryGui>();
        world.AddComponent<TextInput>();
        GameObject player = new GameObject("Player");
        player.AddComponent<ZNetView>();
        Player = player.AddComponent<Player>();
        Player.SetLocalPlayer();
    }

    internal string ConfigPath => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");
    internal Inventory Carried => Player.GetInventory();

    internal static GameObject Item(string prefab, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        GameObject go = new GameObject(prefab);
        go.SetActive(false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    internal static Piece.Requirement Needs(GameObject item, int amount)
    {
        return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };
    }

    /// <summary>A networked object of the game at a position, its ZDO text set before its components wake.</summary>
    internal static T Place<T>(string prefab, float x, float z, string text = null) where T : Component
    {
        GameObject go = new GameObject(prefab);
        go.transform.position = new Vector3(x, 0f, z);
        ZNetView view = go.AddComponent<ZNetView>();
        // Only set when given, so stations placed without text get no name from this call.
        if (text != null) view.GetZDO().Set(ZDOVars.s_text, text);
        return go.AddComponent<T>();
    }

    internal static Container Chest(string name, float x, float z, params (GameObject item, int amount)[] contents)
    {
        Container chest = Place<Container>("piece_chest_wood", x, z, name);
        foreach ((GameObject item, int amount) in contents) chest.GetInventory().AddItem(item, amount);
        return chest;
    }

    internal static CraftingStation Station(string name, float x, float z)
    {
        // For example, '$piece_workbench' becomes an object named piece_workbench, while m_name
        // keeps the '$' form used in route ids such as station:$piece_workbench.
        CraftingStation station = Place<CraftingStation>(name.TrimStart('$'), x, z);
        station.m_name = name;
        return station;
    }

    internal static void Step(int frames = 1, float seconds = 0.05f)
    {
        // Each frame advances 0.05 s by default, so Step(20) is one second of game time.
        for (int i = 0; i < frames; i++) HostLoop.Step(seconds);
    }

    internal static void Rename(Container chest, string name)
    {
        // Writes the same ZDO key that Place sets, so renaming needs no new chest.
        chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_text, name);
    }

    public void Dispose()
    {
        // Repeats the static resets so that a failing test leaves less behind, then restores the
        // console and removes the folder with its contents.
        HostLoop.Reset();
        Chainloader.PluginInfos.Clear();
        Console.SetOut(_console);
        Directory.Delete(ConfigFolder, true);
    }

    /// <summary>Static state a new game process starts without; the plug-in seeds it once per process.</summary>
    private static void FreshProcess()
    {
        HostLoop.Reset();
        Chainloader.PluginInfos.Clear();
        // Each of these is a private static collection. It is found by field name and emptied
        // through its own Clear method, whatever its collection type.
        foreach (string field in new[] { "Routes", "RouteOrder", "StationCache", "ToolCache" })
            Clear(typeof(RouteRegistry), field);
        Clear(typeof(SharedRouteRegistry), "Groups");
        Clear(typeof(MultiUserChestCompat), "Refunds");
        RangeProvider.Invalidate();
        RenameFallback.ResetDetection();
        Game.m_worldLevel = 0;
        // Every test starts as the server; the tests that need a client switch afterwards.
        ZNet.SetServer(true);
        MultiUserChest.ContainerHandler.OwnerResponds = true;
        MyLittleUI.MyLittleUI.AvailableAmounts.Clear();
    }

    private static void Clear(Type type, string field)
    {
        object collection = AccessTools.Field(type, field).GetValue(null);
        collection.GetType().GetMethod("Clear").Invoke(collection, null);
    }
}
