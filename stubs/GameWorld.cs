// Stand-in for the host: the game's player, chests, network objects, wards and crafting screen
// that BelviNo reads and patches, with the plainest bodies that let the plug-in run outside the
// game. One process plays the local player; there is no network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;

    public long m_playerID = 1;
    private readonly Inventory m_inventory = new Inventory();
    private readonly HashSet<Recipe> m_knownRecipes = new HashSet<Recipe>();

    public Inventory GetInventory() => m_inventory;

    public long GetPlayerID() => m_playerID;

    public bool IsRecipeKnown(Recipe recipe) => m_knownRecipes.Contains(recipe);

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);

    public bool HaveRequirements(Piece piece) => piece.m_resources.All(HaveAmount);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel) =>
        HaveRequirementItems(recipe, discover, qualityLevel);

    /// <summary>To discover a recipe it is enough to hold each material; to make it, the amounts count.</summary>
    public bool HaveRequirementItems(Recipe recipe, bool discover, int qualityLevel) =>
        recipe.m_resources.All(r => discover ? m_inventory.HaveItem(NameOf(r)) : HaveAmount(r));

    /// <summary>Learns every recipe whose materials the player has found.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (var recipe in ObjectDB.instance!.m_recipes)
            if (HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(recipe);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (var r in requirements)
            m_inventory.RemoveItem(NameOf(r), r.m_amount, itemQuality);
    }

    /// <summary>Places the piece if the player can pay for it.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece)) return false;
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    private bool HaveAmount(Piece.Requirement r) => m_inventory.CountItems(NameOf(r)) >= r.m_amount;

    private static string NameOf(Piece.Requirement r) => r.m_resItem!.m_itemData.m_shared.m_name;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;

    public Recipe? m_craftRecipe;
    private Container? m_currentContainer;

    private void Awake() => instance = this;

    /// <summary>The local player opens the chest.</summary>
    public void Show(Container container)
    {
        m_currentContainer = container;
        container.SetInUse(true);
    }

    /// <summary>Writes the required amount into the slot's `res_amount` text; true when the player has it.</summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        var text = elementRoot.Find("res_amount")?.GetComponent<Text>();
        if (text != null) text.text = req.m_amount.ToString(CultureInfo.InvariantCulture);
        return player.GetInventory().CountItems(req.m_resItem!.m_itemData.m_shared.m_name) >= req.m_amount;
    }

    /// <summary>Crafts the selected recipe if the player can pay for it, adding the product.</summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        var product = m_craftRecipe.m_item!.m_itemData.Clone();
        product.m_stack = m_craftRecipe.m_amount;
        player.GetInventory().AddItem(product);
    }
}

public class Container : MonoBehaviour
{
    /// <summary>A private chest opens only for its creator.</summary>
    public bool m_private;
    private Inventory m_inventory = null!;
    private ZNetView m_nview = null!;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>()!;
        m_inventory = new Inventory { m_onChanged = Save };
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview.GetZDO().GetInt("InUse") == 1;

    public void SetInUse(bool inUse) => m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);

    public bool CheckAccess(long playerID) => !m_private || m_nview.GetZDO().GetLong("creator") == playerID;

    /// <summary>Writes the items into the ZDO as `name,stack,quality` lines.</summary>
    private void Save() =>
        m_nview.GetZDO().Set("items", string.Join("\n", m_inventory.GetAllItems().Select(i => $"{i.m_shared.m_name},{i.m_stack},{i.m_quality}")));

    /// <summary>Reads the items back from the ZDO, their data looked up in the ObjectDB.</summary>
    private void Load()
    {
        string data = m_nview.GetZDO().GetString("items");
        var items = m_inventory.GetAllItems();
        items.Clear();
        foreach (string line in data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split(',');
            var shared = ObjectDB.instance!.m_items.Select(go => go.GetComponent<ItemDrop>()!.m_itemData.m_shared).First(s => s.m_name == f[0]);
            items.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = int.Parse(f[1]), m_quality = int.Parse(f[2]) });
        }
    }
}

public class TombStone : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
    /// <summary>False while another peer owns the object.</summary>
    public bool m_isOwner = true;
    private ZDO? m_zdo;

    private void Awake() => m_zdo = new ZDO();

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo!;

    public bool IsOwner() => m_isOwner;

    public void ClaimOwnership() => m_isOwner = true;
}

/// <summary>An object's synced data; every Set bumps DataRevision.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public uint DataRevision { get; private set; }

    public void Set(string name, object value)
    {
        m_values[name] = value;
        DataRevision++;
    }

    public long GetLong(string name, long defaultValue = 0) =>
        m_values.TryGetValue(name, out var v) ? Convert.ToInt64(v) : defaultValue;

    public int GetInt(string name, int defaultValue = 0) =>
        m_values.TryGetValue(name, out var v) ? Convert.ToInt32(v) : defaultValue;

    public string GetString(string name, string defaultValue = "") =>
        m_values.TryGetValue(name, out var v) ? (string)v : defaultValue;
}

/// <summary>A ward: inside its radius only the permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public List<long> m_permitted = new List<long>();

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.m_permitted.Contains(id));
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    /// <summary>Shows the message on the console, where the player reads it here.</summary>
    public static void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type} message] {text}");
}
