#nullable enable

namespace BelviNo.Core
{
    /// <summary>Minimal value-type position so the core stays free of UnityEngine.</summary>
    public readonly struct Vec3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Squared distance; callers compare against squared range so no sqrt is needed in the hot path.</summary>
        public float DistanceSq(in Vec3 o)
        {
            float dx = X - o.X;
            float dy = Y - o.Y;
            float dz = Z - o.Z;
            // For example points 3 apart on X and 4 apart on Z give 25, which is compared against
            // the squared range; 5 would be the real distance.
            return dx * dx + dy * dy + dz * dz;
        }

        public override string ToString() => $"({X:0.0}, {Y:0.0}, {Z:0.0})";
    }
}
