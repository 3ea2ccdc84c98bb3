/*
 * Registers the mod's settings with the BepInEx config, applies every Harmony patch in this
 * assembly and reloads the config file live whenever it changes on disk. A FileSystemWatcher
 * raises events on a background thread that only set a volatile flag. Update, on the main thread,
 * turns that flag into a deadline half a second away, and each further event pushes the deadline
 * back, so one reload runs once writes stop. ReloadConfigFromDisk calls Config.Reload with saving
 * suspended, and an IOException schedules another attempt. OnDestroy disposes the watcher and
 * removes the patches.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Calvezo.MachineArbalest
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    public sealed class MachineArbalestPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.calvezo.machinearbalest";
        public const string Name = "Gatling";
        public const string Version = "2.0.0";

        /// <summary>
        /// Static so that code without a plugin instance, such as Diag, can write to the BepInEx
        /// log; it is set first thing in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static entries that AutoFire, WeaponRules and the patches read through .Value on every
        /// call, so values changed by Config.Reload take effect on the next frame without
        /// rebinding.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> FireInterval;
        internal static ConfigEntry<float> BowFireInterval;
        internal static ConfigEntry<float> StaffFireInterval;
        internal static ConfigEntry<bool> RequireHold;
        internal static ConfigEntry<float> StaminaCostMultiplier;
        internal static ConfigEntry<float> EitrCostMultiplier;
        internal static ConfigEntry<float> AmmoCostMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<bool> Crossbows;
        internal static ConfigEntry<bool> Bows;
        internal static ConfigEntry<bool> ElementalStaffs;
        internal static ConfigEntry<bool> OnlyArbalest;
        internal static ConfigEntry<float> RecoilMultiplier;
        internal static ConfigEntry<float> DurabilityMultiplier;
        internal static ConfigEntry<bool> UseVanillaReload;
        internal static ConfigEntry<bool> DebugLogging;

        // The config file may be written in several steps; wait for the changes to settle, then read once.
        private const float ConfigReloadDelay = 0.5f;
        private HarmonyLib.Harmony _harmony;
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Written on the watcher's thread and read on the main thread in Update.
        /// </summary>
        private volatile bool _configFileChanged;
        /// <summary>
        /// Limits the "busy" warning to one per busy period; it is cleared again by a successful
        /// reload.
        /// </summary>
        private bool _configLockedLogged;
        /// <summary>
        /// A realtimeSinceStartup deadline for the next reload; a negative value means none is
        /// pending.
        /// </summary>
        private float _configReloadAt = -1f;

        private void Awake()
        {
            Log = Logger;

            // Read in WeaponRules.IsAffected. When false, no weapon counts as affected, so every
            // patch falls through to the game's behaviour.
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the mod changes nothing.");
            // The range keeps the interval at 0.01 or more, so pacing always advances. For
            // example, 0.1 at a 0.02 s step means a shot every fifth step, because the next shot
            // time is max(previous + 0.1, now).
            FireInterval = Config.Bind("General", "FireInterval", 0.1f,
                new ConfigDescription("Crossbows: seconds between automatic shots (0.10 = 10 shots/second). Ignored when UseVanillaReload is true. " +
                                      "Shots are evaluated once per physics step (~0.02s), so values below that fire once per step (~50/s).",
                    new AcceptableValueRange<float>(0.01f, 10f)));
            BowFireInterval = Config.Bind("General", "BowFireInterval", 0.2f,
                new ConfigDescription("Bows: seconds between automatic shots (0.20 = 5 arrows/second). Every arrow flies as if fully drawn.",
                    new AcceptableValueRange<float>(0.01f, 10f)));
            StaffFireInterval = Config.Bind("General", "StaffFireInterval", 0.3f,
                new ConfigDescription("Elemental staffs (Dundr, Staff of Embers, Staff of Frost, Staff of Fracturing): seconds between automatic casts (0.30 = about 3/second). Each cast costs eitr; see EitrCostMultiplier.",
                    new AcceptableValueRange<float>(0.01f, 10f)));
            RequireHold = Config.Bind("General", "RequireHold", true,
                "true: fire only while primary attack is held; releasing stops immediately. false: " +
                "a click toggles automatic fire on/off (also stops on weapon change, no bolts, death, or opening any menu).");
            StaminaCostMultiplier = Config.Bind("Balance", "StaminaCostMultiplier", 1f,
                new ConfigDescription("Multiplier on the stamina each shot costs. Auto-fire skips the reload (crossbows) and the draw (bows), " +
                                      "so each shot is charged what that reload or draw would have cost, plus the attack itself. 1 = vanilla, 0.5 = half, 0 = free.",
                    new AcceptableValueRange<float>(0f, 10f)));
            EitrCostMultiplier = Config.Bind("Balance", "EitrCostMultiplier", 1f,
                new ConfigDescription("Multiplier on the eitr each shot costs (staffs), including any reload or draw eitr a weapon uses. 1 = vanilla, 0.5 = half, 0 = free.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Capped at 1 because the UseAmmo patch treats 1 or more as vanilla. Below 1, the
            // fraction owed builds up per shot: at 0.25 a bolt is used on every fourth shot.
            AmmoCostMultiplier = Config.Bind("Balance", "AmmoCostMultiplier", 1f,
                new ConfigDescription("Bolts/arrows used per shot. 1 = vanilla (one per shot), 0.1 = one every 10 shots, 0 = never used up " +
                                      "(you still need at least one in your inventory; its type still sets the damage and effects).",
                    new AcceptableValueRange<float>(0f, 1f)));
            DamageMultiplier = Config.Bind("Balance", "DamageMultiplier", 1f,
                new ConfigDescription("Multiplier on projectile damage. 1 = unchanged.",
                    new AcceptableValueRange<float>(0f, 100f)));
            RecoilMultiplier = Config.Bind("Balance", "RecoilMultiplier", 1f,
                new ConfigDescription("Multiplier on the pushback the shooter receives per shot. 1 = vanilla, 0 = none.",
                    new AcceptableValueRange<float>(0f, 10f)));
            DurabilityMultiplier = Config.Bind("Balance", "DurabilityMultiplier", 1f,
                new ConfigDescription("Multiplier on weapon durability lost per shot. 1 = vanilla, " +
                                      "0.1 = a tenth (offsets a 10x fire rate), 0 = no wear.",
                    new AcceptableValueRange<float>(0f, 10f)));
            Crossbows = Config.Bind("Weapons", "Crossbows", true,
                "Automatic fire for crossbows (Arbalest, Ripper, gold crossbows, modded ones). See also OnlyArbalest.");
            Bows = Config.Bind("Weapons", "Bows", true,
                "Automatic fire for bows. Arrows fly as if fully drawn, and each one costs the stamina of a full draw.");
            ElementalStaffs = Config.Bind("Weapons", "ElementalStaffs", true,
                "Automatic fire for elemental magic staffs (Dundr, Staff of Embers, Staff of Frost, " +
                "Staff of Fracturing). Blood magic staffs (summons, shields) are never affected.");
            // Compared against the weapon's name token in WeaponRules, so a crossbow that reuses
            // that token also matches.
            OnlyArbalest = Config.Bind("Weapons", "OnlyArbalest", false,
                "Crossbows only. false: every crossbow (every weapon using the Crossbows skill) is affected. " +
                "true: only the vanilla Arbalest.");
            UseVanillaReload = Config.Bind("Weapons", "UseVanillaReload", false,
                "Crossbows only (bows and staffs always use machine mode). false: machine-gun mode, shots are " +
                "paced by FireInterval and no reload occurs. true: the normal reload (including FastArbalest's) " +
                "paces the shots; holding still auto-fires and the multipliers above still apply.");
            DebugLogging = Config.Bind("Diagnostics", "DebugLogging", false,
                "Write what the mod sees (equipped weapon, trigger state, why a shot was or wasn't fired) to " +
                "LogOutput.log. Only logs when something changes.");

            // The Harmony id is the plugin Guid, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id.
            _harmony = new HarmonyLib.Harmony(Guid);
            // Picks up every [HarmonyPatch] class in this assembly, including all those in
            // Patches.cs.
            _harmony.PatchAll(typeof(MachineArbalestPlugin).Assembly);
            foreach (var method in _harmony.GetPatchedMethods())
            {
                Log.LogInfo("Patched " + method.DeclaringType?.Name + "." + method.Name);
            }

            WatchConfigFile();
            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Uses realtimeSinceStartup, so the reload delay still elapses while the game is paused or
        /// time is scaled.
        /// </summary>
        private void Update()
        {
            if (_configFileChanged)
            {
                _configFileChanged = false;
                // Each new event restarts the wait. A burst of writes therefore gives one reload,
                // 0.5 s after the last event Update sees.
                _configReloadAt = Time.realtimeSinceStartup + ConfigReloadDelay;
            }

            if (_configReloadAt >= 0f && Time.realtimeSinceStartup >= _configReloadAt)
            {
                // Cleared before the reload so that a failed reload can set a new deadline inside
                // ReloadConfigFromDisk.
                _configReloadAt = -1f;
                ReloadConfigFromDisk();
            }
        }

        private void OnDestroy()
        {
            _configWatcher?.Dispose();
            _harmony?.UnpatchSelf();
        }

        private void WatchConfigFile()
        {
            string path = Config.ConfigFilePath;
            // Watches only this file name in the config directory. Created and Renamed events also
            // catch editors that save by replacing the file.
            _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false
            };
            _configWatcher.Changed += OnConfigFileEvent;
            _configWatcher.Created += OnConfigFileEvent;
            _configWatcher.Renamed += OnConfigFileEvent;
            _configWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            _configFileChanged = true; // main thread picks it up, Unity objects stay off the watcher thread
        }

        private void ReloadConfigFromDisk()
        {
            // The file can be briefly absent while an editor replaces it; keep the in-memory values.
            if (!File.Exists(Config.ConfigFilePath))
                return;

            // Reload() replaces the in-memory contents from disk, and the binding's config-changed
            // event is what applies values live (no game restart). SaveOnConfigSet must be off for
            // the duration, otherwise every Reload also writes the file back and re-triggers this
            // watcher — and any in-flight user edit would be overwritten by the mod.
            bool saveOnSetWas = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Fires the config's change events, which updates the values that every .Value
                // read sees.
                Config.Reload();
                _configLockedLogged = false;
                Log.LogInfo("Configuration reloaded from disk.");
            }
            catch (IOException e)
            {
                // Editor still writing; try again after the delay.
                if (!_configLockedLogged)
                {
                    _configLockedLogged = true;
                    Log.LogWarning("Config file busy, will retry: " + e.Message);
                }
                // Schedules a retry, which Update will run once this time passes.
                _configReloadAt = Time.realtimeSinceStartup + ConfigReloadDelay;
            }
            catch (Exception e)
            {
                Log.LogError("Failed to reload configuration: " + e.Message);
            }
            finally
            {
                // Runs even when Reload throws, so the earlier save setting is always restored.
                Config.SaveOnConfigSet = saveOnSetWas;
            }
        }
    }
}
