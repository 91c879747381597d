namespace BelviNo.Core
{
    /// <summary>Re-entrancy counters shared by the plugin and the Harmony patches.
    /// Main-thread only, no locks. Augmenting holds while Augment is entered and
    /// Suppress is not.</summary>
    public static class Scope
    {
        public static int Augment;
        public static int Suppress;
        public static int Consume;
        /// <summary>
        /// Suppress wins over any Augment depth: one Suppress turns augmenting off, however deep
        /// Augment is nested.
        /// </summary>
        public static bool Augmenting => Augment > 0 && Suppress == 0;
        public static bool Consuming => Consume > 0;

        public static void Reset()
        {
            Augment = 0;
            Suppress = 0;
            Consume = 0;
        }

        public static void Exit(ref int counter)
        {
            // Never goes below zero, so an unmatched exit after Reset cannot leave a counter
            // negative.
            if (counter > 0) counter--;
        }
    }
}
