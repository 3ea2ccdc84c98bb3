/*
 * Classifies a weapon by its skill type alone and decides from the config toggles whether
 * auto-fire handles it, which interval paces its shots and how its damage and recoil are scaled.
 * AutoFire calls IsAffected for the local player's input, while the combat patches go through
 * AppliesTo, which adds the local-player check.
 */
namespace Calvezo.MachineArbalest
{
    /// <summary>Which weapons auto-fire affects, and their fire rate. One place, shared by input handling and combat patches.</summary>
    internal static class WeaponRules
    {
        internal enum Category { None, Crossbow, Bow, Staff }

        private const string ArbalestToken = "$item_crossbow_arbalest";

        public static Category GetCategory(ItemDrop.ItemData weapon)
        {
            // Null, which AutoFire passes while the player is in place mode, counts as no
            // category.
            if (weapon == null)
                return Category.None;
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Crossbows: return Category.Crossbow;
                case Skills.SkillType.Bows: return Category.Bow;
                case Skills.SkillType.ElementalMagic: return Category.Staff;
            }
            return Category.None;
        }

        public static bool IsAffected(ItemDrop.ItemData weapon)
        {
            if (weapon == null || !MachineArbalestPlugin.Enabled.Value)
                return false;
            switch (GetCategory(weapon))
            {
                case Category.Crossbow:
                    return MachineArbalestPlugin.Crossbows.Value
                           && (!MachineArbalestPlugin.OnlyArbalest.Value || weapon.m_shared.m_name == ArbalestToken);
                case Category.Bow:
                    return MachineArbalestPlugin.Bows.Value;
                case Category.Staff:
                    return MachineArbalestPlugin.ElementalStaffs.Value;
                default:
                    return false;
            }
        }

        public static bool AppliesTo(Character character, ItemDrop.ItemData weapon)
        {
            // Limits the combat patches to the local player, so other characters using the same
            // weapons keep their game values.
            return character != null && character == Player.m_localPlayer && IsAffected(weapon);
        }

        /// <summary>True when a crossbow keeps the game's own reload (UseVanillaReload).</summary>
        public static bool UsesVanillaReload(ItemDrop.ItemData weapon)
        {
            return MachineArbalestPlugin.UseVanillaReload.Value && GetCategory(weapon) == Category.Crossbow;
        }

        public static float FireInterval(ItemDrop.ItemData weapon)
        {
            switch (GetCategory(weapon))
            {
                case Category.Bow:
                    return MachineArbalestPlugin.BowFireInterval.Value;
                case Category.Staff:
                    return MachineArbalestPlugin.StaffFireInterval.Value;
                // Category.None also lands here, although AutoFire only asks for the interval of
                // weapons that are affected.
                default:
                    // Crossbows.
                    return MachineArbalestPlugin.FireInterval.Value;
            }
        }

        public static void ApplyMultipliers(Attack attack)
        {
            // Multiplies in place, so applying it twice to one Attack compounds the effect.
            // AutoFire applies it to a fresh clone for each shot.
            attack.m_damageMultiplier *= MachineArbalestPlugin.DamageMultiplier.Value;
            attack.m_recoilPushback *= MachineArbalestPlugin.RecoilMultiplier.Value;
        }
    }
}
