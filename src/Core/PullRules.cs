/*
 * Turns a YAML document into per-container-prefab item filters and answers whether a container may
 * supply a given item. The top-level "groups" key maps group names to item lists. Every other
 * top-level key names a container prefab with optional exclude and includeOverride lists. CanPull
 * memoizes each container/item decision, and SetPredefinedGroups clears that memo. Schema problems
 * are collected in Warnings, but MiniYaml syntax errors still throw.
 */
using System;
using System.Collections.Generic;

namespace BelviNo.Core
{
    /// <summary>Exclusion/allow filter for which stored items each container feeds.
    /// Groups are plain lists of item prefab names.</summary>
    public sealed class PullRules
    {
        /// <summary>
        /// Both lists may hold item prefab names or group names, and they are resolved by Matches.
        /// </summary>
        private sealed class ContainerRule
        {
            public readonly List<string> Exclude = new List<string>();
            public readonly List<string> IncludeOverride = new List<string>();
        }

        /// <summary>
        /// These are the groups declared under the YAML "groups" key.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _groups =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        private readonly Dictionary<string, ContainerRule> _containers =
            new Dictionary<string, ContainerRule>(StringComparer.Ordinal);

        /// <summary>
        /// Maps container prefab to item prefab to the cached decision. Entries exist only for
        /// containers that have a rule.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, bool>> _memo =
            new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);

        /// <summary>Externally supplied named groups; replacing them clears the rule memo.</summary>
        private Dictionary<string, HashSet<string>> _predefined =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Holds non-fatal schema problems found while loading. The offending part is skipped or
        /// left empty.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        public int ContainerRuleCount => _containers.Count;
        public int GroupCount => _groups.Count;

        public static PullRules Empty() => new PullRules();

        public static PullRules FromYaml(string yaml)
        {
            var rules = new PullRules();
            var root = MiniYaml.Parse(yaml);
            foreach (var kv in root)
            {
                if (kv.Key == "groups")
                {
                    // An empty "groups:" parses as null and is skipped without a warning.
                    if (!(kv.Value is Dictionary<string, object> gm))
                    {
                        if (kv.Value != null) rules.Warnings.Add("'groups' should be a mapping of group name -> list");
                        continue;
                    }
                    foreach (var gkv in gm)
                    {
                        var set = new HashSet<string>(StringComparer.Ordinal);
                        // A group whose value is not a list still registers, as an empty set. A
                        // single scalar value is rejected here, whereas container fields accept
                        // one.
                        if (gkv.Value is List<string> gl) foreach (var v in gl) set.Add(v);
                        else if (gkv.Value != null) rules.Warnings.Add("group '" + gkv.Key + "' should be a list of item prefab names");
                        rules._groups[gkv.Key] = set;
                    }
                    continue;
                }
                // Every non-groups key gets a rule, even when its value is null. Such an empty
                // rule allows every item, but its decisions are still memoized.
                var rule = new ContainerRule();
                if (kv.Value is Dictionary<string, object> cm)
                {
                    foreach (var ckv in cm)
                    {
                        List<string> list;
                        if (ckv.Key == "exclude") list = rule.Exclude;
                        else if (ckv.Key == "includeOverride") list = rule.IncludeOverride;
                        else { rules.Warnings.Add("'" + kv.Key + "': unknown field '" + ckv.Key + "' (expected exclude / includeOverride)"); continue; }
                        // A scalar becomes a one-entry list and null adds nothing. A nested
                        // mapping is dropped without a warning.
                        if (ckv.Value is List<string> l) list.AddRange(l);
                        else if (ckv.Value is string s) list.Add(s);
                    }
                }
                else if (kv.Value != null)
                {
                    rules.Warnings.Add("'" + kv.Key + "' should contain exclude / includeOverride lists");
                }
                rules._containers[kv.Key] = rule;
            }
            return rules;
        }

        /// <summary>Replaces the externally supplied named groups and clears cached decisions.</summary>
        public void SetPredefinedGroups(Dictionary<string, HashSet<string>> groups)
        {
            // Passing null resets to no predefined groups.
            _predefined = groups ?? new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Cached decisions may depend on the old groups, so all of them are discarded.
            _memo.Clear();
        }

        /// <summary>includeOverride wins over exclude; an entry is an item prefab name or the
        /// name of a group (declared in the rules or supplied externally).
        /// Containers without a rule keep the plain "pull what fits" default.</summary>
        public bool CanPull(string containerPrefab, string itemPrefab)
        {
            if (containerPrefab == null || itemPrefab == null) return true;
            // Containers without a rule are allowed and are never memoized.
            if (!_containers.TryGetValue(containerPrefab, out var rule)) return true;
            if (!_memo.TryGetValue(containerPrefab, out var cache))
            {
                cache = new Dictionary<string, bool>(StringComparer.Ordinal);
                _memo[containerPrefab] = cache;
            }
            if (cache.TryGetValue(itemPrefab, out var cached)) return cached;
            // Example: with group Metals = {Iron, Copper}, exclude [Metals] and includeOverride
            // [Iron], Iron gives true via the override. Copper gives false via the exclusion, and
            // Wood gives true by default.
            var allowed = Evaluate(rule, itemPrefab);
            cache[itemPrefab] = allowed;
            return allowed;
        }

        private bool Evaluate(ContainerRule rule, string itemPrefab)
        {
            foreach (var e in rule.IncludeOverride)
                if (Matches(e, itemPrefab)) return true;
            foreach (var e in rule.Exclude)
                if (Matches(e, itemPrefab)) return false;
            return true;
        }

        private bool Matches(string entry, string itemPrefab)
        {
            if (string.Equals(entry, itemPrefab, StringComparison.Ordinal)) return true;
            if (_groups.TryGetValue(entry, out var set) && set.Contains(itemPrefab)) return true;
            // Rule groups and predefined groups are both checked. A name defined in both matches
            // if either set contains the item, so the rule group never hides the predefined one.
            if (_predefined.TryGetValue(entry, out var pset) && pset.Contains(itemPrefab)) return true;
            return false;
        }
    }
}
