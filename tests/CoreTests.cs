/*
 * Unit tests for the engine-free rules in BelviNo.Core. They cover the MiniYaml parser and its
 * line-numbered errors, and PullRules deciding per chest prefab which items may be pulled. They
 * also cover StorageIndex choosing, counting and taking from nearby sources, plus the Scope
 * counters and the ConsumptionLedger. A small Source class stands in for a chest on the x axis, so
 * that distance, usability, item count and revision can be set directly.
 */
using BelviNo.Core;

namespace BelviNo.Tests;

/// <summary>The engine-free rules the jobs rest on.</summary>
public class CoreTests
{
    [Fact]
    public void MiniYaml_ReadsNestedMapsListsCommentsQuotesCrlfAndBom()
    {
        // One input exercises a leading BOM, CRLF endings, a trailing comment, and '#' inside a
        // bare item and a quoted item. It also covers a flow list and a quoted key containing ":
        // ".
        var root = MiniYaml.Parse("\uFEFFgroups: # comment\r\n  Gems:\r\n  - item#2\r\n  - 'a # b'\r\n  Flow: [x, \"y\"]\r\n\"key: q\":\r\n    exclude:\r\n      - z\r\n");
        var groups = (Dictionary<string, object>)root["groups"];
        Assert.Equal(new[] { "item#2", "a # b" }, (List<string>)groups["Gems"]);
        Assert.Equal(new[] { "x", "y" }, (List<string>)groups["Flow"]);
        Assert.Equal(new[] { "z" }, (List<string>)((Dictionary<string, object>)root["key: q"])["exclude"]);
    }

    [Theory]
    [InlineData("a:\n\tb: 1", "line 2: tabs are not allowed for indentation")]
    [InlineData("a:\n  b: 1\n c: 2", "line 3: unexpected indentation")]
    [InlineData("a: 1\n- b", "line 2: list item without a parent key")]
    [InlineData("a:\n  b: [x, y", "line 2: unterminated flow list")]
    public void MiniYaml_ReportsErrorsWithTheirLineNumbers(string yaml, string message)
    {
        Assert.Equal(message, Assert.Throws<MiniYaml.YamlException>(() => MiniYaml.Parse(yaml)).Message);
    }

    [Fact]
    public void PullRules_IncludeOverrideWinsOverExclude_WithItemsAndCustomGroups()
    {
        // Ruby is excluded through the Gems group and Wood directly. Coins sits in Gems too, but
        // includeOverride lets it through. Stone is unlisted, and other_chest has no rules.
        var rules = PullRules.FromYaml("groups:\n  Gems: [Ruby, Coins]\nchest:\n  exclude: [Gems, Wood]\n  includeOverride: [Coins]\n");
        Assert.False(rules.CanPull("chest", "Ruby"));
        Assert.False(rules.CanPull("chest", "Wood"));
        Assert.True(rules.CanPull("chest", "Coins"));
        Assert.True(rules.CanPull("chest", "Stone"));
        Assert.True(rules.CanPull("other_chest", "Wood"));
    }

    [Fact]
    public void PullRules_SetPredefinedGroups_DropsCachedDecisions()
    {
        var rules = PullRules.FromYaml("chest:\n  exclude: [Food]\n");
        Assert.True(rules.CanPull("chest", "Bread"));
        // Food is unknown at first, so the exclude matches nothing and Bread passes. Once Food is
        // defined, the earlier answer for Bread must not be reused.
        rules.SetPredefinedGroups(new Dictionary<string, HashSet<string>> { ["Food"] = new() { "Bread" } });
        Assert.False(rules.CanPull("chest", "Bread"));
    }

    [Fact]
    public void PullRules_WarnAboutUnknownFieldsBadGroupsAndBadContainerValues()
    {
        // Each of the three problems appears as one warning, in file order: a group that is not a
        // list, a misspelled field, and a container given a plain value.
        var rules = PullRules.FromYaml("groups:\n  Gems: Ruby\nchest:\n  exlude: [Wood]\nbox: Wood\n");
        Assert.Equal(new[]
        {
            "group 'Gems' should be a list of item prefab names",
            "'chest': unknown field 'exlude' (expected exclude / includeOverride)",
            "'box' should contain exclude / includeOverride lists",
        }, rules.Warnings);
        Assert.Equal("'groups' should be a mapping of group name -> list", PullRules.FromYaml("groups: [a]").Warnings.Single());
    }

    private sealed class Source(float x, int items) : IStorageSource
    {
        public int Items = items;
        public bool IsAlive => true;
        public bool IsUsable { get; set; } = true;
        public Vec3 Position => new(x, 0f, 0f);
        public string PrefabName => "chest";
        public uint Revision { get; set; }
        public int Count(string itemName, int quality) => Items;

        public int Take(string itemName, int amount, int quality)
        {
            int n = Math.Min(Items, amount);
            Items -= n;
            return n;
        }
    }

    [Fact]
    public void StorageIndex_TakesNearestFirst_AndCountsASourceThatTakeNowSkips()
    {
        var far = new Source(10f, 5);
        var near = new Source(2f, 3);
        var mid = new Source(5f, 4);
        var index = new StorageIndex();
        // All three sources lie within range 20 of the origin. Mid is made unusable only after
        // this gather.
        index.Update(new Vec3(0f, 0f, 0f), 20f, 0, new[] { far, near, mid });
        mid.IsUsable = false;

        // The count still includes mid: 5 + 3 + 4 = 12.
        Assert.Equal(12, index.Count("w", "w", -1, 1));
        // Six are taken nearest first while mid is skipped. That is 3 from near (x=2) and 3 from
        // far (x=10), leaving far with 2.
        Assert.Equal(6, index.Take("w", "w", 6, -1));
        Assert.Equal((0, 4, 2), (near.Items, mid.Items, far.Items));
    }

    [Fact]
    public void StorageIndex_RegathersWhenDirtyRangeChangedIntervalPassedOrMoved()
    {
        var index = new StorageIndex { RefreshInterval = 1f };
        var sources = new[] { new Source(2f, 1) };
        var here = new Vec3(0f, 0f, 0f);
        // The first update gathers (1). The next one, moved 0.5 and only 0.5 s later, does not.
        // The later updates gather after Invalidate (2), after range 20 becomes 10 (3), once 1 s
        // has passed since the last gather (4), and after moving 1 unit (5).
        index.Update(here, 20f, 0, sources);
        index.Update(new Vec3(0.5f, 0f, 0f), 20f, 0.5, sources);
        Assert.Equal(1, index.RefreshCount);
        index.Invalidate();
        index.Update(here, 20f, 0.5, sources);
        index.Update(here, 10f, 0.5, sources);
        index.Update(here, 10f, 1.5, sources);
        index.Update(new Vec3(1f, 0f, 0f), 10f, 1.5, sources);
        Assert.Equal(5, index.RefreshCount);
    }

    [Fact]
    public void StorageIndex_DropsCachedCountsWhenARevisionChanges()
    {
        var chest = new Source(2f, 3);
        var index = new StorageIndex();
        index.Update(new Vec3(0f, 0f, 0f), 20f, 0, new[] { chest });
        // The last argument changes between calls, yet the cached 3 is kept while Revision stays
        // the same. Bumping Revision makes the index read the new 10.
        Assert.Equal(3, index.Count("w", "w", -1, 1));
        chest.Items = 10;
        Assert.Equal(3, index.Count("w", "w", -1, 2));
        chest.Revision++;
        Assert.Equal(10, index.Count("w", "w", -1, 3));
    }

    [Fact]
    public void Scope_SuppressWinsOverAnyAugmentDepth_AndExitStopsAtZero()
    {
        Scope.Reset();
        // Any positive Suppress turns Augmenting off, however deep Augment is. Reset clears both
        // counters, so the static state does not leak into other tests.
        Scope.Augment = 3;
        Scope.Suppress = 1;
        Assert.False(Scope.Augmenting);
        Scope.Exit(ref Scope.Suppress);
        // The second Exit finds Suppress already at 0 and leaves it there instead of going to -1.
        Scope.Exit(ref Scope.Suppress);
        Assert.Equal(0, Scope.Suppress);
        Assert.True(Scope.Augmenting);
        Scope.Reset();
    }

    [Fact]
    public void ConsumptionLedger_ReportsOnlyUnsatisfiedEntries()
    {
        var ledger = new ConsumptionLedger();
        // Wood records 3 and 3, while stone records 4 and 1. Only stone, whose numbers differ, is
        // reported. Begin then starts an empty ledger.
        ledger.Record("wood", 3, 3);
        ledger.Record("stone", 4, 1);
        Assert.Equal("stone", ledger.Unsatisfied().Single().Item);
        ledger.Begin();
        Assert.Empty(ledger.Unsatisfied());
    }
}
