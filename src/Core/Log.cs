#nullable enable
using System;

namespace BelviNo.Core
{
    /// <summary>Minimal logging surface so the core stays free of BepInEx. The defaults are no-ops until assigned.</summary>
    public static class Log
    {
        /// <summary>
        /// No-op defaults let core code log safely before a host assigns real sinks.
        /// </summary>
        public static Action<string> Info = _ => { };
        public static Action<string> Warn = _ => { };
        public static Action<string> Error = _ => { };
        public static Action<string> Debug = _ => { };
    }
}
