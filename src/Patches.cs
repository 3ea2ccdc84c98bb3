using HarmonyLib;
using UnityEngine;

namespace Calvezo.MachineArbalest
{
    // Takes over the local player's attack input for affected weapons.
    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    internal static class Player_PlayerAttackInput_Patch
    {
        /// <summary>
        /// __state is handed by Harmony to the Postfix; it still runs when this returns false, but
        /// Active is false then and it changes nothing.
        /// </summary>
        private static bool Prefix(Player __instance, out AutoFire.InputOverride __state)
        {
            return AutoFire.BeforeAttackInput(__instance, out __state);
        }

        private static void Postfix(Player __instance, AutoFire.InputOverride __state)
        {
            AutoFire.AfterAttackInput(__instance, __state);
        }
    }

    // Attack.Start applies the damage and recoil multipliers to attacks the game starts itself.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class Attack_Start_Patch
    {
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            // AppliesTo rather than IsAffected: only the local player's attacks are changed.
            if (WeaponRules.AppliesTo(character, weapon))
                WeaponRules.ApplyMultipliers(__instance);
        }
    }

    // Scale the attack's own stamina and eitr costs for affected weapons.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    internal static class Attack_GetAttackStamina_Patch
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            // Zero costs stay zero, and remote players and unaffected weapons are left alone.
            if (__result > 0f && WeaponRules.AppliesTo(__instance.m_character, __instance.m_weapon))
                __result *= MachineArbalestPlugin.StaminaCostMultiplier.Value;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr),
        new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class Attack_GetAttackEitr_Patch
    {
        private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            if (__result > 0f && WeaponRules.AppliesTo(character, weapon))
                __result *= MachineArbalestPlugin.EitrCostMultiplier.Value;
        }
    }

    // The reload action queued after a shot costs stamina/eitr; scale that too.
    [HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
    internal static class Player_QueueReloadAction_Patch
    {
        private static void Prefix(Player __instance, out int __state)
        {
            // Queue length before the call; only an action added by this call is scaled.
            __state = __instance.m_actionQueue.Count;
        }

        private static void Postfix(Player __instance, int __state)
        {
            var queue = __instance.m_actionQueue;
            if (queue.Count <= __state)
                return;
            var item = queue[queue.Count - 1];
            if (item.m_type != Player.MinorActionData.ActionType.Reload
                || !WeaponRules.AppliesTo(__instance, item.m_item))
                return;
            item.m_staminaDrain *= MachineArbalestPlugin.StaminaCostMultiplier.Value;
            item.m_eitrDrain *= MachineArbalestPlugin.EitrCostMultiplier.Value;
        }
    }

    // DurabilityMultiplier: measure the durability a projectile trigger used and scale it.
    [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
    internal static class Attack_ProjectileAttackTriggered_Patch
    {
        private static void Prefix(Attack __instance, out float __state)
        {
            // Durability before the trigger; 0 without a weapon, which the Postfix then skips.
            __state = __instance.m_weapon != null ? __instance.m_weapon.m_durability : 0f;
        }

        private static void Postfix(Attack __instance, float __state)
        {
            var weapon = __instance.m_weapon;
            if (weapon == null || !WeaponRules.AppliesTo(__instance.m_character, weapon))
                return;

            float used = __state - weapon.m_durability;
            if (used <= 0f)
                return; // no durability was used by this call

            // Clamp at zero durability, unless the vanilla drain already took it below that.
            float remaining = __state - used * MachineArbalestPlugin.DurabilityMultiplier.Value;
            float minDurability = Mathf.Min(weapon.m_durability, 0f);
            weapon.m_durability = Mathf.Max(remaining, minDurability);
        }
    }

    // AmmoCostMultiplier: 0.1 means one bolt in every 10 shots is actually consumed. The fraction
    // owed accumulates per shot; a bolt is used once it reaches a whole one.
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    internal static class Attack_UseAmmo_Patch
    {
        /// <summary>
        /// Shared by all affected weapons and kept across bursts.
        /// </summary>
        private static float s_owed;

        private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            var weapon = __instance.m_weapon;
            float multiplier = MachineArbalestPlugin.AmmoCostMultiplier.Value;
            if (multiplier >= 1f || weapon == null || string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)
                || !WeaponRules.AppliesTo(__instance.m_character, weapon))
            {
                return true;
            }
            var ammo = Attack.FindAmmo(__instance.m_character, weapon);
            if (ammo == null || ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                // No ammo found, or consumable ammo: leave it to the game.
                return true;
            }

            s_owed += multiplier;
            // Tolerance for float sums: ten additions of 0.1f can land just under 1 and would
            // otherwise skip a bolt.
            if (s_owed >= 0.9999f)
            {
                // Keeps the remainder, clamped at 0.
                s_owed = Mathf.Max(0f, s_owed - 1f);
                Diag.Log("ammo", $"Ammo: {ammo.m_shared.m_name} used (AmmoCostMultiplier {multiplier:0.###})");
                return true;
            }

            Diag.Log("ammo", $"Ammo: {ammo.m_shared.m_name} free shot (AmmoCostMultiplier {multiplier:0.###})");
            // A free shot still records this ammo, so it sets the projectile and damage without
            // being removed.
            __instance.m_ammoItem = ammo;
            ammoItem = ammo;
            __result = true;
            return false;
        }
    }
}
