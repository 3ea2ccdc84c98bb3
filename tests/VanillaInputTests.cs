using Xunit;

namespace MachineArbalest.Tests
{
    /// <summary>Where the plug-in leaves the game's own attack input and reload running.</summary>
    public class VanillaInputTests : PluginTest
    {
        [Fact]
        public void VanillaReload_Held_FiresReloadsAndFiresAgain_WithTheMultipliersOnceAShot()
        {
            Load("Weapons.UseVanillaReload = true", "Balance.DamageMultiplier = 2", "Balance.RecoilMultiplier = 0.5",
                "Balance.StaminaCostMultiplier = 0.5");
            var player = Spawn("arbalest");
            // A 2 s reload, a shot on step 101, a 2 s reload, a shot on step 202.
            Run(player, 202);
            Assert.Equal(new[] { 240f, 240f }, player.m_projectiles);
            Assert.Equal(10f, player.m_pushback, 3);
            // Each reload drains 5 a second for 2 s, each attack 2; both halved.
            Assert.Equal(300f - 2 * (5f + 1f), player.m_stamina, 2);
        }

        [Fact]
        public void VanillaReload_Toggle_ClicksFeedTheHeldButton_TheStoppingClickDoesNotFire_NoAmmoTurnsItOff()
        {
            Load("Weapons.UseVanillaReload = true", "General.RequireHold = false");
            var player = Spawn("arbalest");
            player.SetWeaponLoaded(player.m_rightItem);
            Click(player);
            // The shot, a 2 s reload, a shot, and the next reload under way.
            Run(player, 130, hold: false);
            Assert.Equal(2, player.m_projectiles.Count);

            player.CancelReloadAction();
            player.SetWeaponLoaded(player.m_rightItem);
            Click(player);
            Run(player, 10, hold: false);
            Assert.Equal(2, player.m_projectiles.Count);

            var bolts = player.m_inventory[0];
            player.m_inventory.Clear();
            Click(player);
            Assert.Equal(new[] { "$msg_outof $ammo_bolts" }, player.m_messages);
            player.m_inventory.Add(bolts);
            Run(player, 10, hold: false);
            Assert.Equal(2, player.m_projectiles.Count);
        }

        [Fact]
        public void UnaffectedWeapons_AttackAsTheGameDoes_WithNoMultiplier()
        {
            Load("Balance.StaminaCostMultiplier = 2", "Balance.EitrCostMultiplier = 2", "Balance.DamageMultiplier = 2");
            var swinger = Spawn("club");
            Run(swinger, 1);
            Assert.Equal(294f, swinger.m_stamina, 3);
            Assert.True(swinger.InAttack());

            var caster = Spawn("bloodstaff");
            Run(caster, 1);
            Assert.Equal(280f, caster.m_eitr, 3);
            Assert.Equal(new[] { 10f }, caster.m_projectiles);
        }
    }
}
