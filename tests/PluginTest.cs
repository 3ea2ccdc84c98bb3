using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Calvezo.MachineArbalest;
using UnityEngine;
using Xunit;

// The plug-in's settings and patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MachineArbalest.Tests
{
    /// <summary>
    /// Each test works in a folder of its own, loads the plug-in as BepInEx does (settings written to
    /// its config file first, as a user sets them), drives the game stand-in, and destroys all it made.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
        private readonly List<UnityEngine.Object> _made = new();

        protected PluginTest()
        {
            Directory.SetCurrentDirectory(_directory);
        }

        protected static string ConfigPath => Path.GetFullPath("BepInEx/config/" + MachineArbalestPlugin.Guid + ".cfg");

        protected static int LogCount(string pattern) => Regex.Matches(File.ReadAllText("BepInEx/LogOutput.log"), pattern).Count;

        /// <summary>Writes "Section.Key = value" settings to the config file, then loads the plug-in.</summary>
        protected MachineArbalestPlugin Load(params string[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, settings.Select(setting => setting.Split('.', 2)).GroupBy(parts => parts[0])
                .SelectMany(section => section.Select(parts => parts[1]).Prepend($"[{section.Key}]")));
            var plugin = new GameObject("BepInEx_Manager").AddComponent<MachineArbalestPlugin>();
            _made.Add(plugin);
            return plugin;
        }

        /// <summary>A player holding a new weapon of that name, with a stack of its ammo; the local one by default.</summary>
        protected Player Spawn(string weapon, int ammo = 100, bool local = true)
        {
            var player = new GameObject("Player").AddComponent<Player>();
            _made.Add(player);
            if (local)
                Player.m_localPlayer = player;
            player.m_rightItem = StandInItems.Create(weapon);
            player.m_skillLevels[Skills.SkillType.Bows] = 50f;
            if (ammo > 0 && StandInItems.Ammo(player.m_rightItem, ammo) is { } stack)
                player.m_inventory.Add(stack);
            return player;
        }

        /// <summary>Physics steps with a frame each; held, the attack is pressed on the first step that holds it.</summary>
        protected static void Run(Player player, int steps, bool hold = true)
        {
            for (int i = 0; i < steps; i++)
            {
                player.m_attack = hold && !player.m_attackHold;
                player.m_attackHold = hold;
                Engine.FixedStep();
                Engine.Frame();
            }
        }

        /// <summary>A press and release of the attack in one step.</summary>
        protected static void Click(Player player)
        {
            player.m_attack = true;
            player.m_attackHold = true;
            Engine.FixedStep();
            Engine.Frame();
            player.m_attackHold = false;
        }

        /// <summary>Frames for that many seconds of real time, as the plug-in's config reload counts it.</summary>
        protected static void Frames(double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                Engine.Frame();
                Thread.Sleep(20);
            } while (DateTime.UtcNow < end);
        }

        public void Dispose()
        {
            foreach (var made in _made)
                UnityEngine.Object.Destroy(made);
            Player.m_localPlayer = null;
            Menu.s_visible = false;
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_directory, true);
        }
    }
}
