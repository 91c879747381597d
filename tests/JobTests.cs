/*
 * Runs one end-to-end test per job, loading Plugin onto a GameObject as the host does. Each test
 * drives the plugin through settings and rules files written into the World's temporary config
 * folder, through simulated frames, and through the game's own affordability, crafting and
 * placement calls. Assertions read the console log, Runtime's settings and rules, chest
 * inventories and requirement slot text. Files a test needs are written before Load, except where
 * a test checks live reloading.
 */
using BelviNo.Core;
using BelviNo.Integration;
using HarmonyLib;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BelviNo.Tests;

/// <summary>One test a job of ../shared/JOBS.md, each through Plugin loaded as the host loads it.</summary>
public class JobTests
{
    /// <summary>
    /// These are the settings and rules file names that the plugin reads from the config folder.
    /// </summary>
    private const string Cfg = "examplemodder.belvino.cfg";
    private const string Rules = "examplemodder.BelviNo.yml";

    [Fact]
    public void J1_Load_BindsLoadsRulesAndAppliesEveryPatchGroup()
    {
        using var w = new World();
        // The config folder starts empty, so a default rules file must exist after loading.
        w.Load();
        Assert.Contains("[Info   :BelviNo] BelviNo 0.3.2 loaded (9/9 patch groups active).", w.Log);
        Assert.StartsWith("# BelviNo rules", File.ReadAllText(Path.Combine(w.ConfigDir, Rules)));
    }

    [Fact]
    public void J2_Settings_AreHeldToTheirRangesAndReloadedLive()
    {
        using var w = new World();
        // Range 500 and RefreshInterval 0.01 are outside their ranges and must be held at 100 and
        // 0.1.
        w.WriteConfig(Cfg, "[1 - General]\nRange = 500\n[3 - Performance]\nRefreshInterval = 0.01\n[4 - UI]\nShowAvailableAmount = false\n");
        var plugin = w.Load();
        w.Chest(3f, World.Stack(w.Wood, 5));
        Assert.Equal(100f, Runtime.Settings.Range);
        Assert.Equal(0.1f, Runtime.Settings.RefreshInterval);
        Assert.False(Runtime.Settings.ShowAvailableInUi);
        // Turning off the available amount only hides it in the UI; the chest's 5 wood still
        // counts.
        Assert.True(w.Player.HaveRequirementItems(w.Recipe(w.Wood, 5), false, 1));

        w.WriteConfig(Cfg, "[1 - General]\nEnabled = false\nRange = 12.5\n");
        // Reload must apply Enabled = false and Range 12.5 at once. The chest at 3 lies inside
        // 12.5, so the failed check shows that pulling is off, not that the chest is out of range.
        plugin.Config.Reload();
        Assert.Equal(12.5f, Runtime.Settings.Range);
        Assert.False(w.Player.HaveRequirementItems(w.Recipe(w.Wood, 5), false, 1));
    }

    [Fact]
    public void J3_LegacySettings_AreCopiedToTheNewNameAndUsed()
    {
        using var w = new World();
        // Only the legacy settings file exists, so Load copies it under the new name and reads
        // Range 35 from it.
        w.WriteConfig("examplemodder.craftystorage.cfg", "[1 - General]\nRange = 35\n");
        w.Load();
        Assert.True(File.Exists(Path.Combine(w.ConfigDir, Cfg)));
        Assert.Equal(35f, Runtime.Settings.Range);
        Assert.Contains("Imported settings from examplemodder.craftystorage.cfg.", w.Log);
    }

    [Fact]
    public void J4_LegacyRulesFile_IsImportedParsedAndItsWarningsLogged()
    {
        using var w = new World();
        w.WriteConfig("examplemodder.CraftyStorage.yml", "groups:\n  Valuables: [Coins]\npiece_chest_wood:\n  exclude: [Valuables]\n  color: red\n");
        w.Load();
        Assert.Contains("Imported your existing rules from examplemodder.CraftyStorage.yml.", w.Log);
        // The warning names the new rules file, which shows that the imported text is parsed from
        // there.
        Assert.Contains("[Warning:BelviNo] examplemodder.BelviNo.yml: 'piece_chest_wood': unknown field 'color'", w.Log);
        Assert.Contains("Rules loaded: 1 container rule(s), 1 custom group(s).", w.Log);
        Assert.False(Runtime.Rules.CanPull("piece_chest_wood", "Coins"));
    }

    [Fact]
    public void J5_RulesSavedWhileRunning_AreLoadedAtTheNextUpdate_AndABrokenFileKeepsThem()
    {
        using var w = new World();
        w.Load();
        w.WriteConfig(Rules, "piece_chest_wood:\n  exclude: [Wood]\n");
        // File events arrive on another thread and the reload happens in Update, so frames are
        // played until the new exclusion takes effect.
        Assert.True(w.FrameUntil(() => !Runtime.Rules.CanPull("piece_chest_wood", "Wood")));

        // A tab in the indentation makes the file unreadable. The error is logged, and the earlier
        // Wood exclusion must still apply.
        w.WriteConfig(Rules, "piece_chest_wood:\n\texclude: [Wood]\n");
        Assert.True(w.FrameUntil(() => w.Log.Contains("[Error  :BelviNo] Could not read examplemodder.BelviNo.yml, keeping previous rules: line 2: tabs")));
        Assert.False(Runtime.Rules.CanPull("piece_chest_wood", "Wood"));
    }

    [Fact]
    public void J6_Containers_RegisterOnce_AndDestroyedOnesDropAtTheNextRefresh()
    {
        using var w = new World();
        w.Load();
        var chest = w.Chest(2f);
        w.Chest(4f);
        // Calling Awake a second time on the same chest must not register it twice, so the two
        // chests give a count of 2.
        typeof(Container).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(chest, null);
        Assert.Equal(2, ContainerRegistry.Count);

        UnityEngine.Object.Destroy(chest.gameObject);
        w.Frame();
        // Destroyed chests are dropped on a refresh, and this affordability check triggers that
        // refresh after the frame.
        w.Player.HaveRequirementItems(w.Recipe(w.Wood, 1), false, 1);
        Assert.Equal(1, ContainerRegistry.Count);
    }

    [Fact]
    public void J7_Affordability_CountsChestsOnlyForTheLocalPlayersChecks()
    {
        using var w = new World();
        w.Load();
        var stone = w.Item("Stone", "$item_stone");
        var wall = w.Recipe(stone, 1);
        w.Db.m_recipes.Add(wall);
        w.Player.GetInventory().AddItem(World.Stack(w.Wood, 2));
        w.Chest(3f, World.Stack(w.Wood, 5), World.Stack(stone, 1));

        // The player carries 2 wood and the chest holds 5, so 7 is affordable and 8 is not.
        Assert.True(w.Player.HaveRequirementItems(w.Recipe(w.Wood, 7), false, 1));
        Assert.False(w.Player.HaveRequirementItems(w.Recipe(w.Wood, 8), false, 1));
        // The stone exists only in the chest, yet the wall is affordable. Carried then shows that
        // checking removed nothing.
        Assert.True(w.Player.HaveRequirements(wall, true, 1));
        Assert.Equal(2, w.Carried(w.Wood));

        w.Player.UpdateKnownRecipesList();
        // Recipe discovery must not count chest items, so the wall stays unknown even though it is
        // affordable.
        Assert.False(w.Player.IsRecipeKnown(wall));
        var other = w.Add("Other").AddComponent<Player>();
        other.GetInventory().AddItem(World.Stack(w.Wood, 2));
        // A player who is not the local one gets no chest items, so 2 carried wood cannot cover 3.
        Assert.False(other.HaveRequirementItems(w.Recipe(w.Wood, 3), false, 1));
    }

    [Fact]
    public void J8_Eligibility_SkipsEveryChestThePlayerMayNotUse()
    {
        using var w = new World();
        w.WriteConfig(Cfg, "[2 - Containers]\nIncludeShipsAndCarts = false\n");
        w.Load();
        long me = w.Player.GetPlayerID();
        w.Chest(2f, World.Stack(w.Wood, 1));
        w.Chest(30f, World.Stack(w.Wood, 2));
        w.Chest("piece_chest_wood", 2f, 0, World.Stack(w.Wood, 4));
        var ship = w.Add("Karve(Clone)", 2f);
        ship.AddComponent<ZNetView>().GetZDO().Set("creator", me);
        var hold = w.Add("Container", 2f);
        hold.transform.parent = ship.transform;
        hold.AddComponent<Container>().GetInventory().AddItem(World.Stack(w.Wood, 8));
        w.Chest(2f, World.Stack(w.Wood, 16)).SetInUse(true);
        w.Chest("piece_chest_private", 2f, me + 1, World.Stack(w.Wood, 32)).m_private = true;
        w.Add("guard_stone", -5f).AddComponent<PrivateArea>().m_radius = 1f;
        w.Chest(-5f, World.Stack(w.Wood, 64));
        var grave = w.Add("Player_tombstone(Clone)", 2f);
        grave.AddComponent<ZNetView>().GetZDO().Set("creator", me);
        grave.AddComponent<TombStone>();
        grave.AddComponent<Container>().GetInventory().AddItem(World.Stack(w.Wood, 128));
        var mine = w.Chest(2f, World.Stack(w.Wood, 256));
        w.Gui.Show(mine);

        // Each chest holds a distinct power of two, so the total shows which chests were counted:
        // 257 is 1 + 256, the first chest plus the one open in the GUI. The others are expected to
        // be skipped: the chest at 30, the one with no creator, the ship's hold, the chest in use,
        // another player's private chest, the chest inside the guard stone's radius and the
        // tombstone.
        Assert.Equal("257/1", w.SlotText(World.Needs(w.Wood, 1)));
    }

    [Fact]
    public void J9_Consumption_TakesWhatWasLackedFromTheNearestChestsFirst()
    {
        using var w = new World();
        w.Load();
        w.Player.GetInventory().AddItem(World.Stack(w.Wood, 1));
        // The near chest holds 27 in stacks of 20, 2 and 5 and is not owned locally; the far chest
        // holds 10.
        var near = w.Chest(3f, World.Stack(w.Wood, 20), World.Stack(w.Wood, 2), World.Stack(w.Wood, 5));
        var view = near.GetComponent<ZNetView>()!;
        view.m_isOwner = false;
        var far = w.Chest(9f, World.Stack(w.Wood, 10));
        var club = w.Item("Club", "$item_club", ItemType.OneHandedWeapon);
        w.Gui.m_craftRecipe = new Recipe { m_item = club, m_resources = World.Needs(w.Wood, 10) };

        // The club needs 10. The player gives 1, and the 9 lacking come from the near chest,
        // smallest stacks first: 2, then 5, then 2 from the 20, leaving 18. The chest's view
        // becomes owned, and its saved items string records the 18.
        w.Gui.DoCrafting(w.Player);
        Assert.Equal(1, w.Carried(club));
        Assert.Equal(0, w.Carried(w.Wood));
        Assert.True(view.IsOwner());
        Assert.Equal("$item_wood,18,1", view.GetZDO().GetString("items"));
        Assert.Equal(10, World.Held(far, w.Wood));

        var wall = w.Add("wood_wall").AddComponent<Piece>();
        wall.m_resources = World.Needs(w.Wood, 20);
        // The wall needs 20: all 18 come from the near chest, then 2 from the far one, leaving 8.
        Assert.True(w.Player.TryPlacePiece(wall));
        Assert.Equal(0, World.Held(near, w.Wood));
        Assert.Equal(8, World.Held(far, w.Wood));

        // Only the far chest's 8 remain against the 10 lacking, so the shortfall is logged as a
        // warning.
        w.Player.ConsumeResources(World.Needs(w.Wood, 10), 0);
        Assert.Contains("[Warning:BelviNo] Could only provide 8/10 of $item_wood from nearby containers", w.Log);
    }

    [Fact]
    public void J10_PullRules_FilterWhatEachChestPrefabFeeds()
    {
        using var w = new World();
        var coins = w.Item("Coins", "$item_coins");
        var club = w.Item("Club", "$item_club", ItemType.OneHandedWeapon);
        club.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
        // Wood chests exclude everything except the Valuables group, which holds Coins.
        // piece_chest excludes Clubs, and the club was given the Clubs skill type for that group.
        w.WriteConfig(Rules, "groups:\n  Valuables: [Coins]\npiece_chest_wood:\n  exclude: [All]\n  includeOverride: [Valuables]\npiece_chest:\n  exclude: [Clubs]\n");
        w.Load();
        w.Chest(2f, World.Stack(w.Wood, 5), World.Stack(coins, 3));
        w.Chest("piece_chest", 2f, w.Player.GetPlayerID(), World.Stack(w.Wood, 7), World.Stack(club, 1));

        // Wood comes only from piece_chest (7), coins only from the wood chest (3), and the club
        // from neither, so its slot shows just the required 1.
        Assert.Equal("7/1", w.SlotText(World.Needs(w.Wood, 1)));
        Assert.Equal("3/1", w.SlotText(World.Needs(coins, 1)));
        Assert.Equal("1", w.SlotText(World.Needs(club, 1)));
    }

    [Fact]
    public void J11_SlotText_ShowsAvailableOverRequiredWhenChestsContribute()
    {
        using var w = new World();
        var plugin = w.Load();
        var stone = w.Item("Stone", "$item_stone");
        w.Player.GetInventory().AddItem(World.Stack(w.Wood, 2));
        w.Chest(3f, World.Stack(w.Wood, 5));
        // 2 carried plus 5 in the chest show as 7/4. Stone is held nowhere, so only the required 4
        // shows.
        Assert.Equal("7/4", w.SlotText(World.Needs(w.Wood, 4)));
        Assert.Equal("4", w.SlotText(World.Needs(stone, 4)));

        w.WriteConfig(Cfg, "[4 - UI]\nShowAvailableAmount = false\n");
        plugin.Config.Reload();
        Assert.Equal("4", w.SlotText(World.Needs(w.Wood, 4)));
    }

    [Fact]
    public void J12_ToggleKey_FlipsPullingOffAndOn()
    {
        using var w = new World();
        w.WriteConfig(Cfg, "[1 - General]\nToggleKey = F7\n");
        w.Load();
        w.Chest(3f, World.Stack(w.Wood, 5));
        var recipe = w.Recipe(w.Wood, 5);

        // Each frame with F7 down flips pulling and shows a center message.
        w.Frame(KeyCode.F7);
        Assert.Contains("[Center message] Crafting from containers: OFF", w.Log);
        Assert.False(w.Player.HaveRequirementItems(recipe, false, 1));
        w.Frame(KeyCode.F7);
        Assert.Contains("[Center message] Crafting from containers: ON", w.Log);
        Assert.True(w.Player.HaveRequirementItems(recipe, false, 1));
    }

    [Fact]
    public void J13_DebugLogging_TellsWhatWasTakenAndWhatIsNearby()
    {
        using var w = new World();
        w.WriteConfig(Cfg, "[5 - Debug]\nDebugLogging = true\n");
        w.Load();
        w.Chest(3f, World.Stack(w.Wood, 5));
        // The player carries no wood, so all 3 come from the chest at x = 3, and the log names its
        // prefab and position.
        w.Player.ConsumeResources(World.Needs(w.Wood, 3), 0);
        Assert.Contains("[Info   :BelviNo] [debug] Nearby storages: 1 (of 1 loaded)", w.Log);
        Assert.Contains("[Info   :BelviNo] [debug] Took 3x $item_wood from piece_chest_wood at (3.0, 0.0, 0.0)", w.Log);
    }

    [Fact]
    public void J14_Unload_RemovesThePatchesAndResetsTheScopes()
    {
        using var w = new World();
        w.Load();
        w.Chest(3f, World.Stack(w.Wood, 5));
        Scope.Augment = 2;
        // Destroying the host object unloads the plugin. The Augment scope returns to 0, the
        // Harmony patches under Plugin.Guid are gone, and the chest no longer counts.
        UnityEngine.Object.Destroy(w.Host!);
        Assert.Equal(0, Scope.Augment);
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.False(w.Player.HaveRequirementItems(w.Recipe(w.Wood, 1), false, 1));
    }
}
