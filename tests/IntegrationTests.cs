/*
 * Checks the two parts that connect the pull rules to game objects: ContainerSource, which counts
 * and removes items from one chest's inventory, and ItemCatalog, which sorts the item database
 * into the predefined groups. Each test builds its own World, whose disposal clears the container
 * registry and resets the settings for the next test.
 */
using BelviNo.Core;
using BelviNo.Integration;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BelviNo.Tests;

/// <summary>The parts that join the rules to the game: chests as storage sources, groups from item data.</summary>
public class IntegrationTests
{
    [Fact]
    public void ContainerSource_TakesSmallestStacksFirstAtTheAskedQuality()
    {
        using var w = new World();
        // The stacks are 20, 4 at quality 2, 2 and 5. Counting at any quality (-1) gives 31, and
        // counting at quality 2 gives only the 4.
        var chest = w.Chest(2f, World.Stack(w.Wood, 20), World.Stack(w.Wood, 4, quality: 2), World.Stack(w.Wood, 2), World.Stack(w.Wood, 5));
        var source = new ContainerSource(chest);
        Assert.Equal(31, source.Count("$item_wood", -1));
        Assert.Equal(4, source.Count("$item_wood", 2));

        // Taking 8 at quality 1 empties the 2 stack, then the 5 stack, and takes the last 1 from
        // the 20, which leaves 19. The quality 2 stack is untouched, and emptied stacks leave the
        // inventory.
        Assert.Equal(8, source.Take("$item_wood", 8, 1));
        Assert.Equal(new[] { (19, 1), (4, 2) }, chest.GetInventory().GetAllItems().Select(i => (i.m_stack, i.m_quality)));
    }

    [Fact]
    public void ContainerSource_TakesNothingFromAChestNotOwned_WhenTakeNetworkOwnershipIsOff()
    {
        using var w = new World();
        var chest = w.Chest(2f, World.Stack(w.Wood, 5));
        // With the chest's network view not owned and TakeOwnership off, Take must return 0 and
        // leave all 5 in the chest.
        chest.GetComponent<ZNetView>()!.m_isOwner = false;
        Runtime.Settings.TakeOwnership = false;
        Assert.Equal(0, new ContainerSource(chest).Take("$item_wood", 3, -1));
        Assert.Equal(5, World.Held(chest, w.Wood));
    }

    [Fact]
    public void ItemCatalog_BuildsThePredefinedGroupsFromItemData()
    {
        using var w = new World();
        // Registers an item whose display name is "$item_" plus the lower-cased prefab name, then
        // lets the caller fill in its shared data.
        ItemDrop Item(string prefab, ItemType type, Action<ItemDrop.ItemData.SharedData>? set = null)
        {
            var item = w.Item(prefab, "$item_" + prefab.ToLowerInvariant(), type);
            set?.Invoke(item.m_itemData.m_shared);
            return item;
        }
        // Bread sets both food and stamina and is expected in Food. MeadHealth sets only food and
        // is expected in Potion.
        Item("Bread", ItemType.Consumable, s => { s.m_food = 30; s.m_foodStamina = 20; });
        Item("MeadHealth", ItemType.Consumable, s => s.m_food = 10);
        Item("Sword", ItemType.OneHandedWeapon, s => s.m_skillType = Skills.SkillType.Swords);
        Item("Atgeir", ItemType.TwoHandedWeapon, s => s.m_skillType = Skills.SkillType.Polearms);
        // Fists use the Unarmed skill, so they must land in neither Swords nor Polearms.
        Item("Fists", ItemType.OneHandedWeapon, s => s.m_skillType = Skills.SkillType.Unarmed);
        Item("Trophy_Eikthyr", ItemType.Trophy);
        Item("TrophyBoar", ItemType.Trophy);
        Item("Torch", ItemType.Torch);
        var ore = Item("CopperOre", ItemType.Material);
        var metal = Item("Copper", ItemType.Material);
        var coal = Item("Coal", ItemType.Material);
        var carrot = Item("Carrot", ItemType.Material);
        var seeds = Item("CarrotSeeds", ItemType.Material);

        // CopperOre, Copper and Wood differ from the other materials only through these smelter
        // and kiln conversions. The kiln's Coal output is still expected outside Metals.
        var scene = w.Add("ZNetScene").AddComponent<ZNetScene>();
        var smelter = w.Add("smelter").AddComponent<Smelter>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = metal });
        var kiln = w.Add("charcoal_kiln").AddComponent<Smelter>();
        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = w.Wood, m_to = coal });
        scene.m_prefabs.AddRange(new[] { smelter.gameObject, kiln.gameObject });

        // Builds a plant piece that costs one of the resource and grows into a pickable giving the
        // yield. The carrot sown with 3 is expected in Crops, and its seeds sown with 1 are
        // expected in Seeds.
        GameObject Sow(ItemDrop resource, int yield)
        {
            var plant = w.Add("sapling").AddComponent<Plant>();
            plant.gameObject.AddComponent<Piece>().m_resources = World.Needs(resource, 1);
            var grown = w.Add("pickable");
            grown.AddComponent<Pickable>().m_amount = yield;
            plant.m_grownPrefabs = new[] { grown };
            return plant.gameObject;
        }
        var table = new PieceTable { m_pieces = { Sow(carrot, 3), Sow(seeds, 1) } };
        Item("Cultivator", ItemType.None, s => s.m_buildPieces = table);

        string[] groups = { "All", "Food", "Potion", "Swords", "Polearms", "Trophy", "Boss Trophy", "Equipment", "Ores", "Metals", "Woods", "Crops", "Seeds" };
        // Each group gets a container rule keyed by its own name that excludes that group. A
        // prefab that this rule refuses is therefore a member, and Members reads membership back
        // that way.
        Runtime.SetRules(PullRules.FromYaml(string.Concat(groups.Select(g => $"{g}:\n  exclude: [{g}]\n"))));
        Assert.True(ItemCatalog.EnsureBuilt(Runtime.Rules));
        string Members(string group) =>
            string.Join(" ", w.Db.m_items.Select(go => go.name).Where(prefab => !Runtime.Rules.CanPull(group, prefab)));

        // All must hold every registered item.
        Assert.Equal(w.Db.m_items.Count, Members("All").Split(' ').Length);
        Assert.Equal("Bread", Members("Food"));
        Assert.Equal("MeadHealth", Members("Potion"));
        Assert.Equal("Sword", Members("Swords"));
        Assert.Equal("Atgeir", Members("Polearms"));
        Assert.Equal("TrophyBoar", Members("Trophy"));
        Assert.Equal("Trophy_Eikthyr", Members("Boss Trophy"));
        Assert.Equal("Torch", Members("Equipment"));
        Assert.Equal("CopperOre", Members("Ores"));
        Assert.Equal("Copper", Members("Metals"));
        Assert.Equal("Wood", Members("Woods"));
        Assert.Equal("Carrot", Members("Crops"));
        Assert.Equal("CarrotSeeds", Members("Seeds"));
    }
}
