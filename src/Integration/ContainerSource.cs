#nullable enable
using System;
using System.Collections.Generic;
using BelviNo.Core;

namespace BelviNo.Integration
{
    /// <summary>IStorageSource adapter over a Valheim <see cref="Container"/>. Revision is
    /// ZDO.DataRevision (the game's own change counter); Take goes through the server path:
    /// ClaimOwnership if needed, Container.Load, Inventory.RemoveItem, Container.Save — so
    /// chests stay coherent for the other players and the server.</summary>
    public sealed class ContainerSource : IStorageSource
    {
        private static readonly Action<Container>? s_save = Reflect.InstanceAction<Container>("Save");
        private static readonly Action<Container>? s_load = Reflect.InstanceAction<Container>("Load");
        private static readonly Func<Container, long, bool>? s_checkAccess = Reflect.InstanceFunc<Container, long, bool>("CheckAccess");
        private static readonly Func<InventoryGui, Container?>? s_currentContainer =
            Reflect.FieldGetter<InventoryGui, Container?>("m_currentContainer");
        /// <summary>
        /// Shared buffer reused by every Take call; it is cleared before and after use, so calls
        /// must not overlap or nest.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> s_scratch = new List<ItemDrop.ItemData>(16);

        /// <summary>Settings accessor; defaults to <see cref="Runtime.Settings"/>.</summary>
        public static Func<ModSettings> SettingsProvider = () => Runtime.Settings;

        private readonly Container _container;
        private ZNetView? _nview;
        private string? _prefabName;
        private readonly bool _isTombstone;

        public ContainerSource(Container container)
        {
            _container = container;
            // Tombstones are detected once here and never become usable, so a corpse's items are
            // never pulled.
            _isTombstone = container.GetComponent<TombStone>() != null;
        }

        public Container Container => _container;

        private ZNetView? NView
        {
            get
            {
                // Looked up in the parent chain because vehicle containers carry no ZNetView of
                // their own; the result is cached after the first non-null lookup.
                if (_nview == null && _container != null)
                    _nview = _container.GetComponentInParent<ZNetView>();
                return _nview;
            }
        }

        /// <summary>Movable containers (e.g. ships) have no ZNetView of their own; their inventory is
        /// synced with the parent object, so ownership claiming must happen on that object instead.</summary>
        public bool IsVehicle => _container != null && _container.GetComponent<ZNetView>() == null;

        /// <summary>
        /// Requires a valid ZNetView and an inventory; every member that dereferences NView relies
        /// on this check first.
        /// </summary>
        public bool IsAlive => _container != null && NView != null && NView!.IsValid() && _container.GetInventory() != null;

        /// <summary>Per-frame gate for containers already in the cache. A container the local player
        /// has open is not skipped for being in use.</summary>
        public bool IsUsable
        {
            get
            {
                if (!IsAlive || _isTombstone) return false;
                var s = SettingsProvider();
                var zdo = NView!.GetZDO();
                // A zero "creator" marks a chest with no builder recorded, which this setting
                // excludes.
                if (s.OnlyPlayerBuilt && zdo.GetLong("creator", 0L) == 0L) return false;
                if (!s.IncludeVehicles && IsVehicle) return false;

                // The in-use check is lifted while the local player has this container open.
                bool openByMe = s.SkipContainersInUse && IsOpenByLocalPlayer();
                if (s.SkipContainersInUse && !openByMe && (zdo.GetInt("InUse", 0) == 1 || _container.IsInUse()))
                    return false;

                var local = Player.m_localPlayer;
                // With no local player the access check runs against ID 0.
                long playerID = local != null ? local.GetPlayerID() : 0L;
                // If CheckAccess could not be resolved in this game build, every chest is treated
                // as inaccessible rather than open to all.
                if (s_checkAccess == null || !s_checkAccess(_container, playerID)) return false;
                // Wards the local player isn't permitted in block the chest.
                if (s.RespectWards && !PrivateArea.CheckAccess(_container.transform.position, 0f, false, false))
                    return false;
                return true;
            }
        }

        /// <summary>True while this chest's UI is open locally — covers containers holding a persistent
        /// busy/in-use flag.</summary>
        private bool IsOpenByLocalPlayer()
        {
            var inv = InventoryGui.instance;
            // Compared by reference, so only this exact Container instance counts as open.
            return inv != null && s_currentContainer != null && s_currentContainer(inv) == _container;
        }

        public Vec3 Position
        {
            get
            {
                var p = _container.transform.position;
                return new Vec3(p.x, p.y, p.z);
            }
        }

        /// <summary>
        /// Resolved once and cached, since the prefab name of a given object does not change.
        /// </summary>
        public string PrefabName => _prefabName ?? (_prefabName = Utils.GetPrefabName(_container.gameObject));

        public uint Revision
        {
            get
            {
                var nv = NView;
                // A missing or invalid view reports revision 0 instead of throwing.
                return nv != null && nv.IsValid() ? nv.GetZDO().DataRevision : 0u;
            }
        }

        public int Count(string itemName, int quality)
        {
            var inv = _container.GetInventory();
            if (inv == null) return 0;
            var items = inv.GetAllItems();
            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it?.m_shared == null || it.m_shared.m_name != itemName) continue;
                // A negative quality matches every quality level; for example quality -1 sums
                // stacks of quality 1, 2 and 3 together.
                if (quality >= 0 && it.m_quality != quality) continue;
                total += it.m_stack;
            }
            return total;
        }

        public int Take(string itemName, int amount, int quality)
        {
            if (amount <= 0 || !IsAlive) return 0;
            var nv = NView!;

            // Only the owner may write the chest's inventory; without ownership the removal would
            // not reach the ZDO, so nothing is taken.
            if (!nv.IsOwner())
            {
                if (!SettingsProvider().TakeOwnership) return 0;
                nv.ClaimOwnership();
                // Ownership may not transfer immediately; if it did not, nothing is taken on this
                // call.
                if (!nv.IsOwner()) return 0;
                try { s_load?.Invoke(_container); } // refresh from ZDO so stale caches can't desync the save
                catch (Exception e) { Log.Debug("Container.Load failed: " + e.Message); }
            }

            var inv = _container.GetInventory();
            if (inv == null) return 0;

            // Matches are copied out first because RemoveItem changes the inventory list while it
            // is being walked.
            s_scratch.Clear();
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it?.m_shared == null || it.m_shared.m_name != itemName) continue;
                if (quality >= 0 && it.m_quality != quality) continue;
                s_scratch.Add(it);
            }
            s_scratch.Sort((a, b) => a.m_stack.CompareTo(b.m_stack)); // smallest stacks first: clears clutter, keeps big stacks intact

            int taken = 0;
            for (int i = 0; i < s_scratch.Count && taken < amount; i++)
            {
                var it = s_scratch[i];
                // Takes only what is still needed; for example stacks 3, 5 and 20 with amount 10
                // take 3, then 5, then 2 from the 20-stack.
                int take = Math.Min(it.m_stack, amount - taken);
                if (take > 0 && inv.RemoveItem(it, take)) taken += take;
            }
            s_scratch.Clear();

            // Saved only when something was removed, so an empty pull never rewrites the chest's
            // data.
            if (taken > 0)
            {
                try { s_save?.Invoke(_container); }
                catch (Exception e) { Log.Debug("Container.Save failed: " + e.Message); }
                Log.Debug($"Took {taken}x {itemName} from {PrefabName} at {Position}");
            }
            return taken;
        }
    }
}
