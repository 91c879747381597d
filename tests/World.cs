using BelviNo;
using BelviNo.Core;
using BelviNo.Integration;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

// The mod's state is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviNo.Tests;

/// <summary>A stand-in world for one test: config folder, item data, a local player and a crafting
/// screen; Load adds Plugin to a GameObject as BepInEx does. Console output is kept in Log.</summary>
internal sealed class World : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();
    private readonly List<GameObject> _objects = new();

    public readonly string ConfigDir = Directory.CreateTempSubdirectory("belvino").FullName;
    public readonly ObjectDB Db;
    public readonly Player Player;
    public readonly InventoryGui Gui;
    public readonly ItemDrop Wood;
    public GameObject? Host;

    public World()
    {
        Console.SetOut(_output);
        Paths.ConfigPath = ConfigDir;
        Runtime.ToggledOff = false;
        Db = Add("ObjectDB").AddComponent<ObjectDB>();
        Player = Add("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Gui = Add("InventoryGui").AddComponent<InventoryGui>();
        Wood = Item("Wood", "$item_wood");
    }

    public string Log => _output.ToString();

    public GameObject Add(string name, float x = 0f)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, 0f);
        _objects.Add(go);
        return go;
    }

    public ItemDrop Item(string prefab, string name, ItemType type = ItemType.Material)
    {
        var drop = Add(prefab).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type };
        Db.m_items.Add(drop.gameObject);
        return drop;
    }

    public static ItemDrop.ItemData Stack(ItemDrop item, int count, int quality = 1) =>
        new() { m_shared = item.m_itemData.m_shared, m_stack = count, m_quality = quality };

    public static Piece.Requirement[] Needs(ItemDrop item, int amount) =>
        new[] { new Piece.Requirement { m_resItem = item, m_amount = amount } };

    public Recipe Recipe(ItemDrop item, int amount) => new() { m_item = item, m_resources = Needs(item, amount) };

    /// <summary>A player-built chest (creator set) with its own network view.</summary>
    public Container Chest(float x, params ItemDrop.ItemData[] items) => Chest("piece_chest_wood", x, Player.GetPlayerID(), items);

    public Container Chest(string prefab, float x, long creator, params ItemDrop.ItemData[] items)
    {
        var go = Add(prefab + "(Clone)", x);
        var zdo = go.AddComponent<ZNetView>().GetZDO();
        if (creator != 0) zdo.Set("creator", creator);
        var chest = go.AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }

    public void WriteConfig(string fileName, string text) => File.WriteAllText(Path.Combine(ConfigDir, fileName), text);

    public Plugin Load()
    {
        Host = Add("BepInEx_Manager");
        return Host.AddComponent<Plugin>();
    }

    /// <summary>One frame: time moves on, the keys go down, then the plug-in's Update.</summary>
    public void Frame(params KeyCode[] keys)
    {
        UnityEngine.Time.NextFrame(1f);
        foreach (var key in keys) Input.PressKey(key);
        Host!.SendMessage("Update");
    }

    /// <summary>Plays frames until the condition holds (file events arrive on another thread).</summary>
    public bool FrameUntil(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
            Frame();
        }
        return condition();
    }

    /// <summary>The slot text that SetupRequirement leaves for this requirement.</summary>
    public string SlotText(Piece.Requirement[] req)
    {
        var slot = Add("slot");
        var amount = Add("res_amount");
        amount.transform.parent = slot.transform;
        var text = amount.AddComponent<Text>();
        Gui.SetupRequirement(slot.transform, req[0], Player, true, 1);
        return text.text;
    }

    public int Carried(ItemDrop item) => Player.GetInventory().CountItems(item.m_itemData.m_shared.m_name);

    public static int Held(Container chest, ItemDrop item) => chest.GetInventory().CountItems(item.m_itemData.m_shared.m_name);

    public void Dispose()
    {
        foreach (var go in _objects) UnityEngine.Object.Destroy(go);
        ContainerRegistry.Clear();
        Runtime.Settings = new ModSettings();
        Player.m_localPlayer = null;
        Console.SetOut(_console);
        Directory.Delete(ConfigDir, true);
    }
}
