/*
 * Tests the plug-in's start-up, its watching of its config file and its unload, through the
 * PluginTest helpers, checking the log, the rewritten config file and the damage of the
 * projectiles a spawned player fires. In the staff test, 55 steps span 1.1 s, so each Run step is
 * 0.02 s and Run(player, 50) holds the trigger for one second, while Frames lets the given seconds
 * pass.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MachineArbalest.Tests
{
    /// <summary>Load, live reload of the config file, and unload.</summary>
    public class LoadTests : PluginTest
    {
        /// <summary>
        /// These are the setting lines a first start writes, in bind order. The file is compared as
        /// an ordered sequence, so a setting bound in another order, or a new setting, fails the
        /// check.
        /// </summary>
        private static readonly string[] Defaults =
        {
            "Enabled = True", "FireInterval = 0.1", "BowFireInterval = 0.2", "StaffFireInterval = 0.3", "RequireHold = True",
            "StaminaCostMultiplier = 1", "EitrCostMultiplier = 1", "AmmoCostMultiplier = 1", "DamageMultiplier = 1",
            "RecoilMultiplier = 1", "DurabilityMultiplier = 1", "Crossbows = True", "Bows = True", "ElementalStaffs = True",
            "OnlyArbalest = False", "UseVanillaReload = False", "DebugLogging = False"
        };

        [Fact]
        public void Load_PatchesSevenMethods_WritesEverySetting_KeepsFileValues_ClampsOutOfRange()
        {
            // 0.5 is kept, but 500 lies above DamageMultiplier's range and comes back as 100.
            Load("General.FireInterval = 0.5", "Balance.DamageMultiplier = 500");

            // Each of the seven patch lines names a Player or Attack method, and the log source
            // Gatling is the plug-in's BepInPlugin name.
            Assert.Equal(7, LogCount(@"\[Info:Gatling\] Patched (Player|Attack)\.\w+"));
            Assert.Equal(1, LogCount(@"\[Info:Gatling\] Gatling 2\.0\.0 loaded\."));
            // Description comments start with a semicolon and section headers hold no " = ", so
            // only setting lines remain.
            var lines = File.ReadAllLines(ConfigPath).Where(line => !line.StartsWith(";") && line.Contains(" = ")).ToArray();
            Assert.Equal(Defaults.Select(line => line.Replace("FireInterval = 0.1", "FireInterval = 0.5")
                .Replace("DamageMultiplier = 1", "DamageMultiplier = 100")), lines);

            // In force: two shots in a second, each at 100 times the bolt and arbalest's 120.
            var player = Spawn("arbalest");
            Run(player, 50);
            Assert.Equal(new[] { 12000f, 12000f }, player.m_projectiles);
        }

        [Fact]
        public void LiveReload_AppliesAnEditOnceAfterTheDelay_AndKeepsValuesWhileTheFileIsMissing()
        {
            Load();
            var player = Spawn("arbalest");
            string text = File.ReadAllText(ConfigPath);
            // Two writes back to back should produce a single reload that applies only the last
            // value, 3.
            File.WriteAllText(ConfigPath, text.Replace("DamageMultiplier = 1", "DamageMultiplier = 2"));
            File.WriteAllText(ConfigPath, text.Replace("DamageMultiplier = 1", "DamageMultiplier = 3"));
            // At 0.2 s the reload is not due yet, so the next shot still does the default 120.
            Frames(0.2);
            Run(player, 1);
            // Releasing and pressing again starts a new burst, whose first shot fires at once, now
            // at 3 × 120 = 360.
            Frames(0.9);
            Run(player, 1, hold: false);
            Run(player, 1);
            Assert.Equal(new[] { 120f, 360f }, player.m_projectiles);
            Assert.Equal(1, LogCount("Configuration reloaded from disk."));

            // An editor replacing the file: written, then briefly gone when the reload comes.
            File.WriteAllText(ConfigPath, text);
            File.Delete(ConfigPath);
            // The reload that comes with the file gone must keep 360 in force, log no reload and
            // give no busy warning.
            Frames(0.8);
            Run(player, 1, hold: false);
            Run(player, 1);
            Assert.Equal(360f, player.m_projectiles.Last());
            Assert.Equal(1, LogCount("Configuration reloaded from disk."));
            Assert.Equal(0, LogCount("Config file busy"));
        }

        [Fact]
        public void LiveReload_RetriesABusyFile_AndReportsABadValueWithoutRetrying()
        {
            Load();
            var player = Spawn("arbalest");
            string text = File.ReadAllText(ConfigPath);
            // FileShare.None locks the file against readers while it is being written, so a reload
            // in that time must warn once and retry.
            using (var editor = new FileStream(ConfigPath, FileMode.Truncate, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(text.Replace("DamageMultiplier = 1", "DamageMultiplier = 2"));
                editor.Write(bytes, 0, bytes.Length);
                editor.Flush();
                Frames(1.2);
                Assert.Equal(1, LogCount(@"\[Warning:Gatling\] Config file busy, will retry"));
            }
            // After the lock is released, the retry applies 2, giving 2 × 120 = 240.
            Frames(0.7);
            Run(player, 1);
            Assert.Equal(240f, player.m_projectiles.Last());

            // "lots" cannot convert to the setting's type. In 1.5 s there must be exactly one
            // error and still only one successful reload, so the bad value is not retried.
            File.WriteAllText(ConfigPath, text.Replace("DamageMultiplier = 1", "DamageMultiplier = lots"));
            Frames(1.5);
            Assert.Equal(1, LogCount(@"\[Error:Gatling\] Failed to reload configuration"));
            Assert.Equal(1, LogCount("Configuration reloaded from disk."));
        }

        [Fact]
        public void Unload_RemovesEveryPatch_AndTheGameGetsItsOwnResultAgain()
        {
            var plugin = Load("Balance.StaminaCostMultiplier = 2");
            var player = Spawn("arbalest");
            // The clone is given the player and its weapon before GetAttackStamina is called on
            // it. With StaminaCostMultiplier 2, the patched result of 4 is twice the game's 2.
            var attack = player.m_rightItem.m_shared.m_attack.Clone();
            attack.m_character = player;
            attack.m_weapon = player.m_rightItem;
            Assert.Equal(4f, attack.GetAttackStamina());

            // Destroying the plug-in component unloads it; afterwards no patched method may keep
            // any patch owner.
            UnityEngine.Object.Destroy(plugin);

            Assert.Equal(2f, attack.GetAttackStamina());
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
        }
    }
}
