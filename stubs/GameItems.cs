// Stand-in for the host: the game's item, piece and prefab data that BelviNo reads, and the
// inventory it patches, with the plainest bodies that let the plug-in run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Torch, Trophy, Fish,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_food;
            public float m_foodStamina;
            public Skills.SkillType m_skillType;
            public PieceTable? m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after every change the inventory makes to its items.</summary>
    public Action? m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// This stub always appends the item as a new stack and has no capacity. In Valheim, AddItem
    /// merges into matching stacks, can refuse when there is no room, and returns whether the item
    /// was added.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        m_onChanged?.Invoke();
    }

    public int CountItems(string name, int quality = -1) =>
        Matching(name, quality).Sum(item => item.m_stack);

    public bool HaveItem(string name) => Matching(name, -1).Any();

    /// <summary>Removes up to amount from the matching stacks; what it doesn't hold stays missing.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in Matching(name, itemQuality).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack == 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality) =>
        m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality));
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A craftable item and what it costs.</summary>
public class Recipe
{
    public ItemDrop? m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
}

public class Pickable : MonoBehaviour
{
    public int m_amount = 1;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop? m_from;
        public ItemDrop? m_to;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject? GetItemPrefab(string name) => m_items.FirstOrDefault(go => Utils.GetPrefabName(go) == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject? GetPrefab(string name) => m_prefabs.FirstOrDefault(go => Utils.GetPrefabName(go) == name);
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Unarmed, Pickaxes, Crossbows,
    }
}

public static class Utils
{
    /// <summary>The object's name without the `(Clone)` an instance gets.</summary>
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? go.name.Substring(0, clone) : go.name;
    }
}
