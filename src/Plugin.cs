/*
 * Wires the mod into the game. It routes the Log hooks to the plugin logger and copies an old
 * config file into place before binding settings. It then binds the config entries, mirrors them
 * into Runtime.Settings, loads the YAML pull rules, watches that file and applies the Harmony
 * patch groups. The file watcher only flags rule reloads; Update performs them and also handles
 * the optional on/off hotkey. OnDestroy disposes the watcher, removes the patches and resets the
 * scope counters.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BelviNo.Core;
using BelviNo.Integration;
using BelviNo.Patches;
using UnityEngine;

namespace BelviNo;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("valheim.exe")]
[BepInProcess("valheim")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "examplemodder.belvino";
    public const string Name = "BelviNo";
    public const string Version = "0.3.2";

    private const string RulesFileName = "examplemodder.BelviNo.yml";
    private static readonly string[] LegacyRulesFileNames = { "examplemodder.CraftyStorage.yml" };
    private const string LegacyConfigFileName = "examplemodder.craftystorage.cfg";

    private string RulesPath => Path.Combine(Paths.ConfigPath, RulesFileName);

    private Harmony? _harmony;
    private FileSystemWatcher? _watcher;
    private volatile bool _rulesDirty;

    private ConfigEntry<bool> _enabled = null!;
    private ConfigEntry<float> _range = null!;
    private ConfigEntry<KeyboardShortcut> _toggleKey = null!;
    private ConfigEntry<bool> _onlyPlayerBuilt = null!;
    private ConfigEntry<bool> _includeVehicles = null!;
    private ConfigEntry<bool> _respectWards = null!;
    private ConfigEntry<bool> _skipInUse = null!;
    private ConfigEntry<bool> _takeOwnership = null!;
    private ConfigEntry<float> _refreshInterval = null!;
    private ConfigEntry<bool> _showAvailable = null!;
    private ConfigEntry<bool> _debug = null!;

    private void Awake()
    {
        Log.Info = Logger.LogInfo;
        Log.Warn = Logger.LogWarning;
        Log.Error = Logger.LogError;
        // The DebugLogging setting is read on every call, so toggling it takes effect without
        // rebinding the delegate.
        Log.Debug = s => { if (Runtime.Settings.DebugLogging) Logger.LogInfo("[debug] " + s); };

        // Migration must run before BindConfig so the bound entries read values from the copied
        // file rather than their defaults.
        MigrateLegacyConfig();
        BindConfig();
        LoadRules();
        WatchRules();

        // Guid doubles as the Harmony id, which UnpatchSelf in OnDestroy uses to remove only these
        // patches.
        _harmony = new Harmony(Guid);
        int patched = PatchInstaller.Apply(_harmony);
        Logger.LogInfo($"{Name} {Version} loaded ({patched}/{PatchInstaller.PatchTypes.Length} patch groups active).");
    }

    private void MigrateLegacyConfig()
    {
        try
        {
            string old = Path.Combine(Paths.ConfigPath, LegacyConfigFileName);
            // Copies only when the current config file is absent, so existing settings are not
            // overwritten; Config.Reload then loads the copied values.
            if (File.Exists(old) && !File.Exists(Config.ConfigFilePath))
            {
                File.Copy(old, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo($"Imported settings from {LegacyConfigFileName}.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not import " + LegacyConfigFileName + ": " + ex.Message);
        }
    }

    private void BindConfig()
    {
        _enabled = Config.Bind("1 - General", "Enabled", true, "Master switch.");
        // Values outside 1 to 100 meters are clamped by the acceptable range.
        _range = Config.Bind("1 - General", "Range", 20f, new ConfigDescription(
            "Maximum distance (meters) from the player to containers used for crafting/building.",
            new AcceptableValueRange<float>(1f, 100f)));
        _toggleKey = Config.Bind("1 - General", "ToggleKey", KeyboardShortcut.Empty,
            "Optional hotkey to turn pulling from containers on/off in game.");

        _onlyPlayerBuilt = Config.Bind("2 - Containers", "OnlyPlayerBuilt", true,
            "Ignore containers that were not built by a player (dungeon/treasure chests).");
        _includeVehicles = Config.Bind("2 - Containers", "IncludeShipsAndCarts", true,
            "Also use containers on ships and carts.");
        _respectWards = Config.Bind("2 - Containers", "RespectWards", true,
            "Skip containers inside wards you don't have access to.");
        _skipInUse = Config.Bind("2 - Containers", "SkipContainersInUse", true,
            "Skip containers currently opened by another player (recommended for multiplayer).");
        _takeOwnership = Config.Bind("2 - Containers", "TakeNetworkOwnership", true,
            "Take network ownership of a container before removing items (required for correct multiplayer sync; disable only to debug).");

        _refreshInterval = Config.Bind("3 - Performance", "RefreshInterval", 0.5f, new ConfigDescription(
            "Seconds between rescans of nearby containers while standing still. Item counts update instantly regardless.",
            new AcceptableValueRange<float>(0.1f, 5f)));

        _showAvailable = Config.Bind("4 - UI", "ShowAvailableAmount", true,
            "Show 'available/required' on requirement slots when containers contribute.");

        _debug = Config.Bind("5 - Debug", "DebugLogging", false,
            "Verbose logging to BepInEx/LogOutput.log.");

        // Applied once at bind time and again on any setting change. Each call copies all values
        // into Runtime.Settings and invalidates the container index, so range or filter changes
        // take effect on the next scan.
        ApplyConfig();
        Config.SettingChanged += (_, _) => ApplyConfig();
    }

    private void ApplyConfig()
    {
        var s = Runtime.Settings;
        s.Enabled = _enabled.Value;
        s.Range = _range.Value;
        s.OnlyPlayerBuilt = _onlyPlayerBuilt.Value;
        s.IncludeVehicles = _includeVehicles.Value;
        s.RespectWards = _respectWards.Value;
        s.SkipContainersInUse = _skipInUse.Value;
        s.TakeOwnership = _takeOwnership.Value;
        s.RefreshInterval = _refreshInterval.Value;
        s.ShowAvailableInUi = _showAvailable.Value;
        s.DebugLogging = _debug.Value;
        Runtime.Index.Invalidate();
    }

    /// <summary>
    /// Written only when neither the rules file nor an older-named one exists; every line is a YAML
    /// comment, so it acts as a template.
    /// </summary>
    private const string DefaultRules = """
# BelviNo rules: per-container restrictions for pulling items.
# Changes are picked up live while the game is running.
#
# groups: reusable lists of ITEM PREFAB names (case sensitive).
# <container prefab>:
#   exclude:          items or groups that must NOT be pulled from this container type
#   includeOverride:  items or groups that are always allowed (wins over exclude)
#
# Predefined groups: All, Food, Potion, Fish, Swords, Bows, Crossbows, Axes, Clubs, Knives,
# Pickaxes, Polearms, Spears, Equipment, Trophy, Boss Trophy, Crops, Seeds, Ores, Metals, Woods.
#
# Example:
# groups:
#   Valuables:
#     - Coins
#     - Ruby
# piece_chest_private:
#   exclude:
#     - All
# piece_chest_wood:
#   exclude:
#     - Valuables
#   includeOverride:
#     - Coins

""";

    private void LoadRules()
    {
        try
        {
            // The first older-named file found is copied and the search stops; if none exists, the
            // default template is written.
            if (!File.Exists(RulesPath))
            {
                string? migratedFrom = null;
                foreach (string legacy in LegacyRulesFileNames)
                {
                    string from = Path.Combine(Paths.ConfigPath, legacy);
                    if (File.Exists(from))
                    {
                        File.Copy(from, RulesPath);
                        migratedFrom = legacy;
                        break;
                    }
                }
                if (migratedFrom != null)
                    Logger.LogInfo("Imported your existing rules from " + migratedFrom + ".");
                else
                    File.WriteAllText(RulesPath, DefaultRules);
            }
            string text = File.ReadAllText(RulesPath);
            PullRules rules = PullRules.FromYaml(text);
            foreach (string w in rules.Warnings)
                Logger.LogWarning($"examplemodder.BelviNo.yml: {w}");
            // Reached only after parsing succeeds, so an exception while reading or parsing leaves
            // the previously set rules in place.
            Runtime.SetRules(rules);
            Logger.LogInfo($"Rules loaded: {rules.ContainerRuleCount} container rule(s), {rules.GroupCount} custom group(s).");
        }
        catch (Exception ex)
        {
            // Keep last known good rules rather than losing them to a typo.
            Logger.LogError("Could not read examplemodder.BelviNo.yml, keeping previous rules: " + ex.Message);
        }
    }

    private void WatchRules()
    {
        try
        {
            // The filter restricts events to the rules file name inside the config folder.
            _watcher = new FileSystemWatcher(Paths.ConfigPath, RulesFileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Watcher events arrive on a thread-pool thread, so they only set the volatile flag,
            // and the reload happens on the main thread in Update.
            FileSystemEventHandler h = (_, _) => _rulesDirty = true;
            _watcher.Changed += h;
            _watcher.Created += h;
            // Renamed needs a RenamedEventHandler, so it cannot share h.
            _watcher.Renamed += (_, _) => _rulesDirty = true;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Live reload of examplemodder.BelviNo.yml unavailable: " + ex.Message);
        }
    }

    private void Update()
    {
        if (_rulesDirty)
        {
            // Cleared before loading, so a change that lands during LoadRules sets it again and
            // triggers another reload on the next frame.
            _rulesDirty = false;
            LoadRules();
        }

        // An empty shortcut has MainKey None, so without a configured key the toggle is never
        // checked.
        if (_toggleKey.Value.MainKey != KeyCode.None && _toggleKey.Value.IsDown())
        {
            Runtime.ToggledOff = !Runtime.ToggledOff;
            // Invalidates the index so it is rebuilt after the toggle flips.
            Runtime.Index.Invalidate();
            var p = Player.m_localPlayer;
            // No message is shown when there is no local player, as in the main menu.
            if (p != null)
                p.Message(MessageHud.MessageType.Center,
                    Runtime.ToggledOff ? "Crafting from containers: OFF" : "Crafting from containers: ON");
        }
    }

    private void OnDestroy()
    {
        _watcher?.Dispose();
        _harmony?.UnpatchSelf();
        // Resets the scope counters last, after the patches that change them have been removed.
        Scope.Reset();
    }
}
