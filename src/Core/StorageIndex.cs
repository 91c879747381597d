using System;
using System.Collections.Generic;

namespace BelviNo.Core
{
    /// <summary>Nearby <see cref="IStorageSource"/> candidates around a station plus a
    /// per-frame count cache. This class owns the distance pass, signature and bookkeeping.</summary>
    public sealed class StorageIndex
    {
        private readonly List<IStorageSource> _nearby = new List<IStorageSource>(32);
        private readonly List<float> _nearbyDistSq = new List<float>(32);
        private readonly Dictionary<CountKey, int> _counts = new Dictionary<CountKey, int>(64);

        private float _range = -1f;
        private double _lastRefresh = double.NegativeInfinity;
        private bool _dirty = true;
        /// <summary>
        /// int.MinValue means the signature has not yet been checked for any frame, so the next
        /// Count re-checks it.
        /// </summary>
        private int _signatureFrame = int.MinValue;

        /// <summary>Pull filter decision (container prefab, item prefab).</summary>
        public Func<string, string, bool> CanPull = (_, __) => true;

        public float RefreshInterval = 0.5f; // seconds
        public float MoveThreshold = 1f;     // metres the station must move before re-gathering

        public int RefreshCount { get; private set; }

        public IReadOnlyList<IStorageSource> Nearby => _nearby;

        public void Invalidate() => _dirty = true;

        /// <summary>Re-gathers the nearby list when it is stale: dirty, range changed,
        /// RefreshInterval elapsed, or the station moved MoveThreshold. Candidates are
        /// pre-gathered by the caller; only live, usable ones inside the range bucket in.</summary>
        public void Update(in Vec3 origin, float range, double now, IReadOnlyList<IStorageSource> candidates)
        {
            // The cached list is kept only while nothing is dirty, the range is within 0.001, the
            // interval has not passed and the station moved less than MoveThreshold; otherwise
            // everything is rebuilt.
            if (!_dirty && Math.Abs(range - _range) < 0.001f
                && now - _lastRefresh < RefreshInterval
                && origin.DistanceSq(in _origin) < MoveThreshold * MoveThreshold)
            {
                return;
            }
            Refresh(in origin, range, now, candidates);
        }

        private Vec3 _origin;

        private void Refresh(in Vec3 origin, float range, double now, IReadOnlyList<IStorageSource> candidates)
        {
            _nearby.Clear();
            _nearbyDistSq.Clear();
            // Counts are dropped with the list because they were summed over the old set of
            // sources.
            _counts.Clear();

            var rangeSq = range * range;
            for (int i = 0; i < candidates.Count; i++)
            {
                var s = candidates[i];
                if (s == null || !s.IsAlive) continue;
                var dSq = s.Position.DistanceSq(in origin);
                // Liveness is checked before reading Position, and usability only once the source
                // is in range.
                if (dSq > rangeSq || !s.IsUsable) continue;
                InsertSorted(s, dSq);
            }

            _origin = origin;
            _range = range;
            _lastRefresh = now;
            _dirty = false;
            _signature = ComputeSignature();
            _signatureFrame = int.MinValue; // validated on next use
            RefreshCount++;
        }

        private void InsertSorted(IStorageSource s, float d)
        {
            int i = _nearbyDistSq.Count;
            while (i > 0 && _nearbyDistSq[i - 1] > d) i--;
            _nearby.Insert(i, s);
            _nearbyDistSq.Insert(i, d);
        }

        /// <summary>FNV-1a over revision + position in the nearby list, order-sensitive.
        /// Allocation free: computed at most once per distinct frame.</summary>
        private ulong _signature;

        private ulong ComputeSignature()
        {
            const ulong offset = 14695981039346656037ul;
            const ulong prime = 1099511628211ul;
            var h = offset;
            for (int i = 0; i < _nearby.Count; i++)
            {
                var s = _nearby[i];
                unchecked
                {
                    // A source that has died hashes as uint.MaxValue, so losing a container
                    // changes the signature and clears counts.
                    var id = s.IsAlive ? s.Revision : uint.MaxValue;
                    h = (h ^ id) * prime;
                    // Mixing in the index makes the hash order-sensitive: the same revisions in a
                    // different order give a different signature.
                    h = (h ^ (uint)i) * prime;
                }
            }
            return h;
        }

        /// <summary>Cached counts stay valid until the signature moves, so validate it at most
        /// once per distinct frame and clear the cache when it changed.</summary>
        private void ValidateCounts(int frame)
        {
            // However many Count calls happen in one frame, the signature is hashed once.
            if (frame == _signatureFrame) return;
            _signatureFrame = frame;
            var now = ComputeSignature();
            if (now == _signature) return;
            _signature = now;
            _counts.Clear();
        }

        /// <summary>Per-frame cached count across nearby sources that CanPull accepts.</summary>
        public int Count(string itemName, string itemPrefab, int quality, int frame)
        {
            if (string.IsNullOrEmpty(itemName) || _nearby.Count == 0) return 0;
            ValidateCounts(frame);

            var key = new CountKey(itemName, quality);
            if (_counts.TryGetValue(key, out var cached)) return cached;

            int total = 0;
            for (int i = 0; i < _nearby.Count; i++)
            {
                var s = _nearby[i];
                // Count skips IsUsable and includes sources Take would skip, so a count can exceed
                // what Take returns.
                if (!s.IsAlive || !CanPull(s.PrefabName, itemPrefab)) continue;
                total += s.Count(itemName, quality);
            }
            _counts[key] = total;
            return total;
        }

        /// <summary>Nearest-first pull across live, usable sources with an exact quality match.</summary>
        public int Take(string itemName, string itemPrefab, int amount, int quality)
        {
            if (amount <= 0 || string.IsNullOrEmpty(itemName)) return 0;
            int taken = 0;
            for (int i = 0; i < _nearby.Count && taken < amount; i++)
            {
                var s = _nearby[i];
                if (!s.IsAlive || !s.IsUsable || !CanPull(s.PrefabName, itemPrefab)) continue;
                // Asks each source only for what is still missing; a source may give back less
                // than asked.
                var n = s.Take(itemName, amount - taken, quality);
                if (n > 0) taken += n;
            }
            // Counts are dropped right after taking, and the frame marker is reset so the next
            // Count re-checks the signature even within the same frame.
            _counts.Clear();
            _signatureFrame = int.MinValue; // validated on next use
            return taken;
        }

        private readonly struct CountKey : IEquatable<CountKey>
        {
            private readonly string _name;
            private readonly int _quality;
            public CountKey(string name, int quality)
            {
                _name = name;
                _quality = quality;
            }

            public bool Equals(CountKey o) => _quality == o._quality && string.Equals(_name, o._name, StringComparison.Ordinal);

            public override bool Equals(object obj) => obj is CountKey k && Equals(k);

            /// <summary>
            /// 397 is an odd multiplier that spreads the name hash before the quality is mixed in.
            /// </summary>
            public override int GetHashCode() => unchecked(StringComparer.Ordinal.GetHashCode(_name) * 397 ^ _quality);
        }
    }
}
