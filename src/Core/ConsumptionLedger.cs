#nullable enable
using System.Collections.Generic;

namespace BelviNo.Core
{
    /// <summary>Records per item what one pull session was short and what was provided, so unsatisfied entries
    /// can be reported once at the end.</summary>
    public sealed class ConsumptionLedger
    {
        public struct Entry
        {
            public string Item;
            public int Shortfall;
            public int Provided;
        }

        public readonly List<Entry> Entries = new List<Entry>();

        public void Begin() => Entries.Clear();

        public void Record(string item, int shortfall, int provided) =>
            Entries.Add(new Entry { Item = item, Shortfall = shortfall, Provided = provided });

        public IEnumerable<Entry> Unsatisfied()
        {
            // Lazy: entries are filtered only while enumerated, so a Begin during enumeration
            // makes the enumeration throw.
            foreach (var e in Entries)
                if (e.Provided < e.Shortfall) yield return e;
        }
    }
}
