#nullable enable
using BelviNo.Core;

namespace BelviNo.Integration
{
    /// <summary>Process-wide state of the mod. One pull session runs at a time because the game itself is single-threaded.</summary>
    public static class Runtime
    {
        public static ModSettings Settings = new ModSettings();
        public static readonly StorageIndex Index = new StorageIndex();
        public static readonly ConsumptionLedger Ledger = new ConsumptionLedger();
        public static PullRules Rules = PullRules.Empty();

        static Runtime()
        {
            // Looks up Rules on each call, so rules swapped in by SetRules take effect without
            // rewiring the index.
            Index.CanPull = (container, item) => Rules.CanPull(container, item);
        }

        /// <summary>User toggle at runtime (temp-disable) without touching saved settings.</summary>
        public static bool ToggledOff;
        public static bool Active =>
            Settings.Enabled && !ToggledOff && Player.m_localPlayer != null;

        public static void SetRules(PullRules? rules)
        {
            // A null argument installs the empty rule set, so Rules is never null.
            Rules = rules ?? PullRules.Empty();
            // Resetting the catalog forces EnsureBuilt to push the predefined groups into the new
            // rules on the next refresh.
            ItemCatalog.Reset();
            Index.Invalidate();
        }

        /// <summary>True when the inventory is the local player's (Inventory is also used for containers and corpses).</summary>
        public static bool IsLocalPlayerInventory(Inventory inv) =>
            Player.m_localPlayer != null && inv != null && ReferenceEquals(Player.m_localPlayer.GetInventory(), inv);

        /// <summary>Brings the nearby-storage index up to date.</summary>
        public static void EnsureFresh()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Must run before Index.Update so the rules hold current groups when containers are
            // filtered.
            ItemCatalog.EnsureBuilt(Rules);
            Index.RefreshInterval = Settings.RefreshInterval;
            var p = player.transform.position;
            int beforeRefreshes = Index.RefreshCount;
            Index.Update(new Vec3(p.x, p.y, p.z), Settings.Range, UnityEngine.Time.time, ContainerRegistry.Sources);
            // A change in RefreshCount shows that Update actually rescanned rather than reusing
            // its cached result.
            if (Index.RefreshCount != beforeRefreshes)
            {
                // Prune the registry once per index refresh.
                ContainerRegistry.Compact();
                if (Settings.DebugLogging) Log.Debug($"Nearby storages: {Index.Nearby.Count} (of {ContainerRegistry.Count} loaded)");
            }
        }

        /// <summary>Sum of matching items in nearby storages.</summary>
        public static int CountNearby(string itemName, int quality = -1)
        {
            if (!Active) return 0;
            EnsureFresh();
            // The frame count is passed so the index can reuse work within one frame.
            return Index.Count(itemName, ItemCatalog.PrefabFor(itemName), quality, UnityEngine.Time.frameCount);
        }

        /// <summary>Takes up to <paramref name="amount"/> items from nearby storages. Returns how many were taken.</summary>
        public static int TakeNearby(string itemName, int amount, int quality)
        {
            if (!Active || amount <= 0) return 0;
            EnsureFresh();
            return Index.Take(itemName, ItemCatalog.PrefabFor(itemName), amount, quality);
        }

        public static int CountInInventory(Inventory inv, string itemName, int quality = -1)
        {
            if (inv == null) return 0;
            var items = inv.GetAllItems();
            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it?.m_shared == null || it.m_shared.m_name != itemName) continue;
                if (quality >= 0 && it.m_quality != quality) continue;
                total += it.m_stack;
            }
            return total;
        }
    }
}
