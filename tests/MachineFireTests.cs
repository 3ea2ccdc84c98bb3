/*
 * Checks machine fire through the plug-in's patches. A spawned player holds or clicks the trigger
 * for a number of 0.02 s steps, and the tests read the resulting projectile damage, stamina, eitr,
 * ammo, durability, messages and log lines. Each test loads the plug-in with the config overrides
 * it lists, so FireInterval 0.1, BowFireInterval 0.2 and StaffFireInterval 0.3 apply unless
 * changed. A step with hold: false releases the trigger, and pressing again starts a new burst
 * whose first shot fires at once.
 */
using System;
using System.Linq;
using Xunit;

namespace MachineArbalest.Tests
{
    /// <summary>Machine fire from the held or toggled trigger, run through the plug-in's patches.</summary>
    public class MachineFireTests : PluginTest
    {
        [Fact]
        public void Crossbow_FiresEveryFireIntervalWithoutReloading_ChargesAttackPlusReload_StopsOnRelease()
        {
            Load();
            var player = Spawn("arbalest");
            // 50 steps are one second, so shots at 0, 0.1 … 0.9 s make ten, with no reload action
            // between them.
            Run(player, 50);
            Assert.Equal(10, player.m_projectiles.Count);
            Assert.False(player.InMinorAction());
            // Each shot: 2 for the attack and 5 a second over the 2 s reload it skips.
            Assert.Equal(300f - 10 * 12f, player.m_stamina, 3);
            // Each shot uses one bolt: 100 − 10 = 90 left in the single inventory stack.
            Assert.Equal(90, player.m_inventory.Single().m_stack);

            // Once released, the trigger fires nothing over the next 21 steps.
            Run(player, 1, hold: false);
            Run(player, 20, hold: false);
            Assert.Equal(10, player.m_projectiles.Count);
        }

        [Fact]
        public void Bow_FiresEveryBowFireIntervalAtFullDraw_ChargesAFullDrawAtTheSkill()
        {
            Load();
            var player = Spawn("bow");
            // Five shots at 0, 0.2 … 0.8 s, each doing the full-draw damage of 50.
            Run(player, 50);
            // At skill 50 a full draw takes 1.2 s at 10 stamina a second.
            Assert.Equal(Enumerable.Repeat(50f, 5), player.m_projectiles);
            Assert.Equal(300f - 5 * 12f, player.m_stamina, 3);
        }

        [Fact]
        public void Staff_CastsEveryStaffFireIntervalForEitr_AndTooLittleEitrHoldsTheCastUntilThereIsEnough()
        {
            Load();
            var player = Spawn("staff");
            // Casts at 0, 0.3, 0.6 and 0.9 s, the last volley done by 1.1 s.
            Run(player, 55);
            Assert.Equal(4 * 3, player.m_projectiles.Count);
            // Each cast costs ten eitr: 300 − 4 × 10 = 260.
            Assert.Equal(260f, player.m_eitr, 3);

            Run(player, 1, hold: false);
            // With 5 eitr the cast waits instead of ending the burst. Once eitr is 100, the next
            // step casts and adds the volley's first projectile.
            player.m_eitr = 5f;
            Run(player, 20);
            Assert.Equal(12, player.m_projectiles.Count);
            player.m_eitr = 100f;
            Run(player, 1);
            Assert.Equal(13, player.m_projectiles.Count);
        }

        [Fact]
        public void Toggle_AClickStartsAndAClickStops_AMenuOrAnotherWeaponStopsIt()
        {
            Load("General.RequireHold = false");
            var player = Spawn("arbalest");
            // With RequireHold off, a click toggles fire, so the steps run with the button up.
            Click(player);
            Run(player, 20, hold: false);
            Assert.Equal(5, player.m_projectiles.Count);
            Click(player);
            Run(player, 20, hold: false);
            Assert.Equal(5, player.m_projectiles.Count);

            Click(player);
            // The toggled fire gets one shot, then the menu stops it, and it does not resume after
            // the menu closes.
            Menu.s_visible = true;
            Run(player, 10, hold: false);
            Menu.s_visible = false;
            Run(player, 20, hold: false);
            Assert.Equal(6, player.m_projectiles.Count);

            Click(player);
            // Swapping in a new arbalest item counts as another weapon and likewise stops the fire
            // after one shot.
            player.m_rightItem = StandInItems.Create("arbalest");
            Run(player, 20, hold: false);
            Assert.Equal(7, player.m_projectiles.Count);
        }

        [Fact]
        public void OutOfAmmo_EndsTheBurstWithAMessage_AndAHeldButtonMustBeReleased()
        {
            Load();
            var player = Spawn("crossbow", ammo: 3);
            // Three bolts give three shots, and then the burst ends with the out-of-ammo message.
            Run(player, 30);
            Assert.Equal(3, player.m_projectiles.Count);
            Assert.Equal(new[] { "$msg_outof $ammo_bolts" }, player.m_messages);

            // New ammo is not used while the button stays down; only a release and a new press
            // fires again.
            player.m_inventory.Add(StandInItems.Ammo(player.m_rightItem, 5));
            Run(player, 10);
            Assert.Equal(3, player.m_projectiles.Count);
            Run(player, 1, hold: false);
            Run(player, 1);
            Assert.Equal(4, player.m_projectiles.Count);
        }

        /// <summary>
        /// machineFire means shots came within two steps with no attack animation and no reload
        /// action. A bloodstaff is not an elemental staff here, even with ElementalStaffs on.
        /// </summary>
        [Theory]
        [InlineData("General.Enabled = false", "arbalest", false)]
        [InlineData("Weapons.Crossbows = false", "crossbow", false)]
        [InlineData("Weapons.OnlyArbalest = true", "crossbow", false)]
        [InlineData("Weapons.OnlyArbalest = true", "arbalest", true)]
        [InlineData("Weapons.Bows = false", "bow", false)]
        [InlineData("Weapons.ElementalStaffs = false", "staff", false)]
        [InlineData("Weapons.ElementalStaffs = true", "bloodstaff", false)]
        public void WhichWeapons_FollowTheSwitches(string setting, string weapon, bool machineFire)
        {
            Load(setting);
            var player = Spawn(weapon);
            Run(player, 2);
            // The game's own input reloads first or starts the attack with its animation.
            Assert.Equal(machineFire, player.m_projectiles.Count > 0 && !player.InAttack() && !player.InMinorAction());
        }

        [Fact]
        public void BuildModeAndOtherPlayers_GetTheGamesOwnHandling()
        {
            Load("Balance.DamageMultiplier = 2");
            var builder = Spawn("arbalest");
            // In place mode the local player fires nothing and starts no reload.
            builder.m_placeMode = true;
            var other = Spawn("arbalest", local: false);
            Run(builder, 1);
            // 110 steps are 2.2 s. DamageMultiplier 2 would give 240, so 120 shows that the
            // non-local player was left to the game.
            Run(other, 110);
            Assert.Empty(builder.m_projectiles);
            Assert.False(builder.InMinorAction());
            // Reloaded for 2 s by the game, then one shot at the game's own damage.
            Assert.Equal(new[] { 120f }, other.m_projectiles);
        }

        [Fact]
        public void Multipliers_ApplyToEachShot()
        {
            // Against the defaults: 2 × 120 = 240 damage, 0.5 × 12 = 6 stamina per shot, and ten
            // shots at 0.1 ammo cost one bolt, leaving 99 of 100. The staff's cast costs 2 × 10 =
            // 20 eitr, taking 300 to 280.
            Load("Balance.StaminaCostMultiplier = 0.5", "Balance.EitrCostMultiplier = 2", "Balance.AmmoCostMultiplier = 0.1",
                "Balance.DamageMultiplier = 2", "Balance.RecoilMultiplier = 0.5", "Balance.DurabilityMultiplier = 0.1");
            var player = Spawn("arbalest");
            Run(player, 50);
            Assert.Equal(Enumerable.Repeat(240f, 10), player.m_projectiles);
            Assert.Equal(99, player.m_inventory.Single().m_stack);
            Assert.Equal(300f - 10 * 6f, player.m_stamina, 3);
            Assert.Equal(50f, player.m_pushback, 3);
            Assert.Equal(199f, player.m_rightItem.m_durability, 3);

            var caster = Spawn("staff");
            Run(caster, 1);
            Assert.Equal(280f, caster.m_eitr, 3);
        }

        [Fact]
        public void BlockedShots_WaitWithoutEndingTheBurst()
        {
            Load("General.StaffFireInterval = 0.1");
            var player = Spawn("arbalest");
            var attack = player.m_rightItem.m_shared.m_attack;
            // Each pair sets and lifts one block: dodging, staggering, a queued minor action,
            // stamina below a shot's cost, and a weapon barred in dungeons used while inside.
            var blocks = new (Action block, Action unblock)[]
            {
                (() => player.m_dodging = true, () => player.m_dodging = false),
                (() => player.m_staggering = true, () => player.m_staggering = false),
                (() => player.m_actionQueue.Add(new Player.MinorActionData { m_duration = 5f }), () => player.m_actionQueue.Clear()),
                (() => player.m_stamina = 5f, () => player.m_stamina = 300f),
                (() => attack.m_cantUseInDungeon = player.m_interior = true, () => player.m_interior = false),
            };
            // Stamina flashes are counted from here, and at least one must follow.
            int flashes = Hud.instance.m_staminaFlashes;
            Run(player, 1);
            // Each block must hold fire for ten steps without ending the burst, because a single
            // step after unblocking has to fire the next shot.
            foreach (var (block, unblock) in blocks)
            {
                int shots = player.m_projectiles.Count;
                block();
                Run(player, 10);
                Assert.Equal(shots, player.m_projectiles.Count);
                unblock();
                Run(player, 1);
                Assert.Equal(shots + 1, player.m_projectiles.Count);
            }
            // One shot before the loop plus one per block.
            Assert.Equal(blocks.Length + 1, player.m_projectiles.Count);
            Assert.True(Hud.instance.m_staminaFlashes > flashes);
            Assert.Contains("$msg_blocked", player.m_messages);

            // A staff's three-burst volley lasts 0.2 s; the cast due at 0.1 s waits for it.
            var caster = Spawn("staff");
            // Ten steps are 0.2 s, enough for the first volley's three projectiles; one more step
            // starts the cast that was waiting.
            Run(caster, 10);
            Assert.Equal(3, caster.m_projectiles.Count);
            Run(caster, 1);
            Assert.Equal(4, caster.m_projectiles.Count);
        }

        [Fact]
        public void DebugLogging_LogsWeaponTriggerShotsAndBlocks_OncePerChange()
        {
            Load("Diagnostics.DebugLogging = true");
            var player = Spawn("arbalest");
            // 20 held steps fire at 0, 0.1, 0.2 and 0.3 s, and the five dodging steps that follow
            // fire nothing.
            Run(player, 20);
            player.m_dodging = true;
            Run(player, 5);
            player.m_dodging = false;
            Run(player, 1, hold: false);
            Run(player, 1);

            // Each kind of line is logged on a change, not on every step: the weapon once, a held
            // trigger at each of the two presses, the block once across five dodging steps, and
            // the burst's end once, at the release.
            Assert.Equal(1, LogCount(@"Weapon: \$item_crossbow_arbalest \(skill Crossbows\) .* -> affected"));
            Assert.Equal(2, LogCount("Trigger: held=True want=True latched=False mode=machine"));
            Assert.Equal(1, LogCount("Trigger: held=False"));
            // Once a burst: the next burst's first shot logs again.
            Assert.Equal(2, LogCount("Shot: Fired"));
            Assert.Equal(1, LogCount("Shot blocked: dodging"));
            Assert.Equal(1, LogCount("Burst ended: 4 shots"));
        }
    }
}
