// The host's part and no more: loads Plugin as BepInEx does (onto a GameObject, which calls its
// Awake) into a small world built on the stand-in in stubs/, then plays a few frames.
using BelviNo;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

// The config folder comes from the first argument, or "config" under the working directory. It
// must be set before Plugin is added, because BaseUnityPlugin builds its .cfg path from it in its
// constructor.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
Directory.CreateDirectory(Paths.ConfigPath);

var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
// Each item is also put into db.m_items, where ObjectDB.GetItemPrefab finds it by prefab name.
ItemDrop Item(string prefab, string name, ItemType type)
{
    var go = new GameObject(prefab);
    var drop = go.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type };
    db.m_items.Add(go);
    return drop;
}
// A stack shares the prefab's SharedData, so inventories match it by m_shared.m_name.
ItemDrop.ItemData Stack(ItemDrop item, int count) => new() { m_shared = item.m_itemData.m_shared, m_stack = count };

var wood = Item("Wood", "$item_wood", ItemType.Material);
var stone = Item("Stone", "$item_stone", ItemType.Material);
var club = Item("Club", "$item_club", ItemType.OneHandedWeapon);
club.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
// The club costs 4 wood and the player holds 2. The wall costs 6 stone and the player holds 1.
// Neither can be paid from the player's inventory alone.
var recipe = new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } } };
db.m_recipes.Add(recipe);
var wall = new GameObject("stone_wall").AddComponent<Piece>();
wall.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 6 } };

var player = new GameObject("Player").AddComponent<Player>();
// This is set before the plug-in loads, so anything that reads the local player during Awake
// already finds it.
Player.m_localPlayer = player;
player.GetInventory().AddItem(Stack(wood, 2));
player.GetInventory().AddItem(Stack(stone, 1));
var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
gui.m_craftRecipe = recipe;

var host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();

// The world loads after the plug-ins, as in the game.
Container Chest(string prefab, float x, params ItemDrop.ItemData[] items)
{
    // The "(Clone)" suffix marks a spawned instance, and Utils.GetPrefabName cuts it back to
    // "piece_chest_wood" or "piece_chest".
    var go = new GameObject(prefab + "(Clone)");
    go.transform.position = new Vector3(x, 0f, 0f);
    // ZNetView goes on first because Container's Awake fetches it with GetComponentInParent. The
    // creator written into its ZDO is the id that Container.CheckAccess compares.
    go.AddComponent<ZNetView>().GetZDO().Set("creator", player.GetPlayerID());
    var chest = go.AddComponent<Container>();
    foreach (var item in items) chest.GetInventory().AddItem(item);
    return chest;
}
var chests = new[]
{
    Chest("piece_chest_wood", 3f, Stack(wood, 5), Stack(stone, 2)),
    Chest("piece_chest", 8f, Stack(stone, 10)),
    Chest("piece_chest_wood", 50f, Stack(wood, 20), Stack(stone, 20)),
};

void Frame()
{
    // Each frame moves Time on by 0.1 seconds, then calls Update on every component of the host.
    Time.NextFrame(0.1f);
    host.SendMessage("Update");
}
string Items(Inventory inv) =>
    string.Join(", ", inv.GetAllItems().Select(i => $"{i.m_stack}x {i.m_shared.m_name}"));
void Show(string when)
{
    Console.WriteLine($"-- {when}");
    Console.WriteLine($"   player: {Items(player.GetInventory())}");
    foreach (var c in chests) Console.WriteLine($"   {c.name} at {c.transform.position}: {Items(c.GetInventory())}");
}

Frame();
Show("before");
// SetupRequirement looks up the child named res_amount with Transform.Find and writes the required
// amount into its Text.
var slot = new GameObject("slot");
var amount = new GameObject("res_amount");
amount.transform.parent = slot.transform;
var text = amount.AddComponent<Text>();
foreach (var req in recipe.m_resources.Concat(wall.m_resources))
{
    gui.SetupRequirement(slot.transform, req, player, true, 1);
    Console.WriteLine($"slot {req.m_resItem!.m_itemData.m_shared.m_name}: {text.text}");
}

Frame();
gui.DoCrafting(player);
Show("after crafting a club (4 wood)");
Frame();
Console.WriteLine($"placed stone wall: {player.TryPlacePiece(wall)}");
Show("after building a stone wall (6 stone)");

Frame();
// Destroying the host calls OnDestroy on each of its components.
UnityEngine.Object.Destroy(host);
