// The host's part, and no more: BepInEx creates the plug-in on a GameObject with its settings in a
// folder of their own, then the game builds a small world, steps frames and has the player craft
// one club at a workbench with wood the player lacks kept in a nearby chest named "Workbench".
using System;
using System.IO;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "seldeno-example", "config");
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
new GameObject("BepInEx_Manager").AddComponent<SeldeNo.Plugin>();

GameObject world = new GameObject("World");
world.AddComponent<Game>();
world.AddComponent<ZNet>();
world.AddComponent<InventoryGui>();

GameObject woodPrefab = new GameObject("Wood");
woodPrefab.SetActive(false);
ItemDrop wood = woodPrefab.AddComponent<ItemDrop>();
wood.m_itemData.m_shared.m_name = "$item_wood";
GameObject clubPrefab = new GameObject("Club");
clubPrefab.SetActive(false);
ItemDrop club = clubPrefab.AddComponent<ItemDrop>();
club.m_itemData.m_shared.m_name = "$item_club";

GameObject playerObject = new GameObject("Player");
playerObject.AddComponent<ZNetView>();
Player player = playerObject.AddComponent<Player>();
player.SetLocalPlayer();
player.GetInventory().AddItem(woodPrefab, 2);

GameObject bench = new GameObject("piece_workbench");
bench.transform.position = new Vector3(2f, 0f, 0f);
bench.AddComponent<ZNetView>();
CraftingStation workbench = bench.AddComponent<CraftingStation>();
workbench.m_name = "$piece_workbench";

GameObject chestObject = new GameObject("piece_chest_wood");
chestObject.transform.position = new Vector3(5f, 0f, 3f);
chestObject.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_text, "Workbench");
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem(woodPrefab, 10);

for (int i = 0; i < 20; i++) HostLoop.Step(0.05f);

Recipe recipe = new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5 } } };
player.SetCraftingStation(workbench);
InventoryGui.instance.m_craftRecipe = recipe;

void Show(string when) => Console.WriteLine($"{when}: player wood {player.GetInventory().CountItems("$item_wood")}, " +
    $"player clubs {player.GetInventory().CountItems("$item_club")}, chest wood {chest.GetInventory().CountItems("$item_wood")}");
Show("Before crafting");
InventoryGui.instance.OnCraftPressed();
HostLoop.Step(0.05f);
Show("After crafting");
HostLoop.Reset();
