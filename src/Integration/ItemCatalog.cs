#nullable enable
using System;
using System.Collections.Generic;
using HarmonyLib;
using BelviNo.Core;

namespace BelviNo.Integration
{
    /// <summary>Name/group derivation that needs ObjectDB/ZNetScene — must run on the main thread after the game has
    /// loaded its prefabs. Rebuilt whenever the ObjectDB instance or its item count changes.</summary>
    public static class ItemCatalog
    {
        private static readonly Dictionary<string, string> s_prefabByName = new Dictionary<string, string>(StringComparer.Ordinal);
        private static ObjectDB? s_builtFor;
        private static int s_builtCount = -1;

        /// <summary>Rebuilds the name map and the predefined groups when the ObjectDB instance or its item count
        /// changed. Returns true when the map was just rebuilt.</summary>
        public static bool EnsureBuilt(PullRules rules)
        {
            var db = ObjectDB.instance;
            if (db == null) return false;
            // Rebuilt when the instance or its item count changes; a same-size swap of items in
            // the same ObjectDB goes unnoticed.
            if (db == s_builtFor && db.m_items.Count == s_builtCount) return false;
            s_prefabByName.Clear();
            foreach (var go in db.m_items)
            {
                if (go == null) continue;
                var name = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                // The first prefab found for a shared name wins; later duplicates keep that
                // earlier mapping.
                if (!string.IsNullOrEmpty(name) && !s_prefabByName.ContainsKey(name!))
                    s_prefabByName[name!] = Utils.GetPrefabName(go);
            }
            s_builtFor = db;
            s_builtCount = db.m_items.Count;
            // Group failures are only logged, so the name map stays usable even when group
            // building throws.
            try { rules?.SetPredefinedGroups(BuildGroups(db)); }
            catch (Exception e) { Log.Warn("Could not build predefined groups: " + e.Message); }
            return true;
        }

        public static string PrefabFor(string sharedName) =>
            sharedName != null && s_prefabByName.TryGetValue(sharedName, out var prefab) ? prefab : sharedName;

        public static void Reset()
        {
            s_prefabByName.Clear();
            s_builtFor = null;
            s_builtCount = -1;
        }

        private static readonly string[] s_bossTrophies =
            { "eikthyr", "elder", "bonemass", "dragonqueen", "goblinking", "seekerqueen" };

        /// <summary>Prefab-name group memberships derived from the item data: item attributes for most,
        /// Smelter conversion data for ores/metals/woods. Empty groups are fine: rules referring to absent
        /// groups simply don't match.</summary>
        private static Dictionary<string, HashSet<string>> BuildGroups(ObjectDB db)
        {
            var groups = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            void Add(string g, string prefab)
            {
                if (!groups.TryGetValue(g, out var set)) groups[g] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(prefab);
            }

            // Smelter recipe data, readable without component init. Inputs and outputs are grouped by
            // association instead of by prefab name, so modded ores and products of modded furnaces are
            // grouped the same way as vanilla items.
            var oreSet = new HashSet<string>(StringComparer.Ordinal);
            var metalSet = new HashSet<string>(StringComparer.Ordinal);
            // Elderbark is added by hand because the kiln conversions read below only supply the
            // other wood inputs.
            var woodSet = new HashSet<string>(StringComparer.Ordinal) { "$item_elderbark" };
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (var id in new[] { "smelter", "blastfurnace", "charcoal_kiln" })
                {
                    var smelter = scene.GetPrefab(id)?.GetComponent<Smelter>();
                    if (smelter?.m_conversion == null) continue;
                    foreach (var c in smelter.m_conversion)
                    {
                        var from = c?.m_from?.m_itemData?.m_shared?.m_name;
                        var to = c?.m_to?.m_itemData?.m_shared?.m_name;
                        // Kiln inputs count as wood; its output is not recorded as a metal.
                        if (id == "charcoal_kiln")
                        {
                            if (from != null) woodSet.Add(from);
                        }
                        else
                        {
                            if (from != null) oreSet.Add(from);
                            if (to != null) metalSet.Add(to);
                        }
                    }
                }
            }

            foreach (var go in db.m_items)
            {
                if (go == null) continue;
                var sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (sh == null) continue;
                string prefab = Utils.GetPrefabName(go);
                Add("All", prefab);

                // Food/potion split from the item data: food carries stamina, potions don't.
                if (sh.m_food > 0f && sh.m_foodStamina > 0f) Add("Food", prefab);
                else if (sh.m_food > 0f && sh.m_foodStamina == 0f) Add("Potion", prefab);
                if (sh.m_itemType == ItemDrop.ItemData.ItemType.Fish) Add("Fish", prefab);

                switch (sh.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Material:
                        // Only Material items can land in Ores, Metals or Woods, even when another
                        // item type appears in a conversion.
                        if (oreSet.Contains(sh.m_name)) Add("Ores", prefab);
                        if (metalSet.Contains(sh.m_name)) Add("Metals", prefab);
                        if (woodSet.Contains(sh.m_name)) Add("Woods", prefab);
                        break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Bow:
                        // Weapons whose skill has no group, such as unarmed, join no weapon group.
                        string? skillGroup = SkillGroup(sh.m_skillType);
                        if (skillGroup != null) Add(skillGroup, prefab);
                        break;
                    case ItemDrop.ItemData.ItemType.Trophy:
                        bool boss = false;
                        foreach (var k in s_bossTrophies)
                            if (sh.m_name.EndsWith(k, StringComparison.OrdinalIgnoreCase)) { boss = true; break; }
                        Add(boss ? "Boss Trophy" : "Trophy", prefab);
                        break;
                    case ItemDrop.ItemData.ItemType.Torch:
                        Add("Equipment", prefab);
                        break;
                    default:
                        break;
                }
            }

            AddCropsAndSeeds(db, Add);
            return groups;
        }

        /// <summary>Cultivator pieces with a single resource: that resource counts as a crop when the first grown
        /// pickable yields more than one, otherwise as a seed.</summary>
        private static void AddCropsAndSeeds(ObjectDB db, Action<string, string> add)
        {
            var pieces = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces;
            if (pieces == null) return;
            foreach (var go in pieces)
            {
                var p = go != null ? go.GetComponent<Piece>() : null;
                // Pieces costing more than one resource are skipped, since the planted item could
                // not be told apart.
                if (p?.m_resources == null || p.m_resources.Length != 1) continue;
                var crop = p.m_resources[0].m_resItem;
                if (crop == null) continue;
                var first = go.GetComponent<Plant>()?.m_grownPrefabs;
                // Only the first grown prefab is read; plants without a Pickable there add
                // nothing.
                var pickable = first != null && first.Length > 0 && first[0] != null ? first[0].GetComponent<Pickable>() : null;
                if (pickable == null) continue;
                // Groups hold the crop's prefab name, matching the prefab keys used by the other
                // groups.
                add(pickable.m_amount > 1 ? "Crops" : "Seeds", Utils.GetPrefabName(crop.gameObject));
            }
        }

        private static string? SkillGroup(Skills.SkillType t) => t switch
        {
            Skills.SkillType.Swords => "Swords",
            Skills.SkillType.Bows => "Bows",
            Skills.SkillType.Crossbows => "Crossbows",
            Skills.SkillType.Axes => "Axes",
            Skills.SkillType.Clubs => "Clubs",
            Skills.SkillType.Knives => "Knives",
            Skills.SkillType.Pickaxes => "Pickaxes",
            Skills.SkillType.Polearms => "Polearms",
            Skills.SkillType.Spears => "Spears",
            _ => null,
        };
    }
}
