using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BelviNo.Core;

namespace BelviNo.Integration;

/// <summary>Registry of container sources. Populated lazily: a Harmony postfix on
/// Container.Awake adds components as the game instantiates them. Entries hold a
/// Unity reference, so destroyed objects are evicted via the == null check.</summary>
public static class ContainerRegistry
{
    static readonly List<IStorageSource> s_sources = new(256);
    /// <summary>
    /// Uses reference identity so a destroyed container can still be found and removed.
    /// </summary>
    static readonly Dictionary<Container, ContainerSource> s_byContainer = new(256, RefComparer.Instance);

    public static IReadOnlyList<IStorageSource> Sources => s_sources;
    public static int Count => s_sources.Count;

    public static void Register(Container c)
    {
        // Awake can fire for the same instance more than once; duplicates are ignored.
        if (c == null || s_byContainer.ContainsKey(c)) return;
        var src = new ContainerSource(c);
        s_byContainer[c] = src;
        s_sources.Add(src);
    }

    public static void Compact()
    {
        // In-place compaction keeps survivors in order without allocating a new list.
        int w = 0;
        for (int r = 0; r < s_sources.Count; r++)
        {
            var src = (ContainerSource)s_sources[r];
            // Unity's overloaded == on a destroyed UnityEngine.Object returns true
            // even though the managed wrapper is still alive. That is exactly the
            // case we want to evict here.
            if (src.Container == null) { s_byContainer.Remove(src.Container); continue; }
            s_sources[w++] = src;
        }
        // Drops the leftover tail slots after survivors are moved forward.
        if (w < s_sources.Count) s_sources.RemoveRange(w, s_sources.Count - w);
    }

    public static void Clear()
    {
        s_sources.Clear();
        s_byContainer.Clear();
    }

    /// <summary>Reference equality without invoking Unity's overloaded ==, which lies about
    /// destroyed objects. Destroyed wrappers must stay distinguishable for eviction.</summary>
    sealed class RefComparer : IEqualityComparer<Container>
    {
        public static readonly RefComparer Instance = new();
        public bool Equals(Container? a, Container? b) => ReferenceEquals(a, b);
        /// <summary>
        /// Identity hash, consistent with ReferenceEquals and unaffected by the object being
        /// destroyed.
        /// </summary>
        public int GetHashCode(Container c) => RuntimeHelpers.GetHashCode(c);
    }
}
