namespace BelviNo.Core
{
    /// <summary>Engine-free abstraction over a nearby storage. The Unity-facing
    /// implementation lives in the plugin.</summary>
    public interface IStorageSource
    {
        bool IsAlive { get; }
        /// <summary>
        /// Take needs both IsAlive and IsUsable to be true; Count checks only IsAlive.
        /// </summary>
        bool IsUsable { get; }
        /// <summary>World position of the storage.</summary>
        Vec3 Position { get; }
        /// <summary>Prefab name used by the pull filter.</summary>
        string PrefabName { get; }
        /// <summary>Content-change revision for cache invalidation.</summary>
        uint Revision { get; }
        int Count(string itemName, int quality);
        /// <summary>
        /// Returns how many items were actually removed, between zero and amount.
        /// </summary>
        int Take(string itemName, int amount, int quality);
    }
}
