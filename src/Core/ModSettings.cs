/*
 * Holds the user-tunable options as public fields with defaults: a 20-unit range, player-built
 * storage only, vehicles included, wards respected, containers in use skipped, and half-second
 * refresh.
 */
namespace BelviNo.Core
{
    /// <summary>All user-facing tuning. Plain class kept free of UnityEngine/BepInEx references.</summary>
    public sealed class ModSettings
    {
        public bool Enabled = true;
        public float Range = 20f;
        public bool OnlyPlayerBuilt = true;
        public bool IncludeVehicles = true;
        public bool RespectWards = true;
        public bool SkipContainersInUse = true;
        public bool DebugLogging;
        public bool TakeOwnership = true;
        public float RefreshInterval = 0.5f;
        public bool ShowAvailableInUi = true;
    }
}
