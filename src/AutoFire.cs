using UnityEngine;

namespace Calvezo.MachineArbalest
{
    /// <summary>
    /// The machine-gun logic itself: while the primary attack is held (or toggled on), fire a complete
    /// attack on a weapon-specific timer, each one re-evaluated from scratch.
    ///
    /// Crossbows skip their reload and bows fire as if fully drawn; the skipped reload or draw is
    /// charged on every shot instead (see GetCycleCost). With UseVanillaReload, crossbows keep the
    /// game's own reload and only the trigger handling is changed.
    ///
    /// Shot gating follows what the game checks before an attack: no attack or dodge in progress,
    /// able to move, not knocked back, not staggering, no minor action (equip/reload/eat), no
    /// previous volley still firing, enough stamina and eitr, and ammo available.
    /// </summary>
    internal static class AutoFire
    {
        /// <summary>
        /// Real input saved before it is overridden for one call and put back by AfterAttackInput;
        /// Active false means nothing was changed and nothing is restored.
        /// </summary>
        internal struct InputOverride
        {
            public bool Active;
            public bool Attack;
            public bool AttackHold;
        }

        /// <summary>
        /// Outcome of one attempt; only OutOfAmmo ends the burst, Blocked just retries on the next
        /// physics step.
        /// </summary>
        private enum ShotResult
        {
            Fired,
            Blocked,   // condition not met right now (stamina, in the middle of something); retry next step
            OutOfAmmo, // nothing to shoot
        }

        // Tolerance for float rounding of the fixed time, so a due shot fires on this step
        // instead of slipping to the next one.
        private const float TimeEpsilon = 0.0001f;

        /// <summary>
        /// All state belongs to one local player and one weapon; ResetState runs whenever either
        /// changes, so a toggle or latch never carries over to another weapon.
        /// </summary>
        private static Player s_player;
        private static ItemDrop.ItemData s_weapon;
        private static bool s_firing;
        private static bool s_latchedUntilRelease; // RequireHold: a refused shot waits for release
        private static bool s_toggledOn;           // RequireHold off: click toggled on
        /// <summary>
        /// In Time.fixedTime seconds; compared against the fixed time of the current step.
        /// </summary>
        private static float s_nextShotTime;
        private static int s_burstShots;

        /// <summary>
        /// Returns whether the game's own attack input should run. False only in machine mode,
        /// where this class starts the shots itself.
        /// </summary>
        internal static bool BeforeAttackInput(Player player, out InputOverride inputOverride)
        {
            inputOverride = default;

            // In build mode there is no weapon, so nothing is affected and the state is cleared
            // below.
            var weapon = player.InPlaceMode() ? null : player.GetCurrentWeapon();
            bool affected = WeaponRules.IsAffected(weapon);

            if (player == Player.m_localPlayer)
            {
                Diag.Log("weapon", weapon == null
                    ? "Weapon: none"
                    : $"Weapon: {weapon.m_shared.m_name} (skill {weapon.m_shared.m_skillType}) "
                        + $"[attack stamina/eitr {weapon.m_shared.m_attack.m_attackStamina}/{weapon.m_shared.m_attack.m_attackEitr}, "
                        + $"reload drain {weapon.m_shared.m_attack.m_reloadStaminaDrain}/{weapon.m_shared.m_attack.m_reloadEitrDrain} per s, "
                        + $"draw drain {weapon.m_shared.m_attack.m_drawStaminaDrain}/{weapon.m_shared.m_attack.m_drawEitrDrain} per s] -> "
                        + (affected ? "affected" : "ignored (see the Weapons toggles and OnlyArbalest)"));
            }

            // Remote players and unaffected weapons get the game's own handling; clearing the
            // state here means switching back later starts with no latch or toggle left over.
            if (player != Player.m_localPlayer || !affected)
            {
                ResetState(null, null);
                return true;
            }

            if (player != s_player || weapon != s_weapon)
            {
                ResetState(player, weapon);
            }

            // Read before m_attack may be overwritten further down in toggle mode.
            bool wasAttacking = player.m_attack;
            bool wantFire = ReadTrigger(player);
            Diag.Log("trigger",
                $"Trigger: held={player.m_attackHold} want={wantFire} latched={s_latchedUntilRelease} "
                + "mode=" + (WeaponRules.UsesVanillaReload(weapon) ? "vanilla-reload" : "machine"));

            if (WeaponRules.UsesVanillaReload(weapon))
            {
                // Vanilla mode: the game's own reload paces the shots. In toggle mode the toggled
                // state is fed in as a held button for this call; the real input is restored in
                // AfterAttackInput.
                s_firing = false;
                // With RequireHold on, the input is left untouched and the game's own hold-to-fire
                // applies.
                if (!MachineArbalestPlugin.RequireHold.Value)
                {
                    inputOverride = new InputOverride
                    {
                        Active = true,
                        Attack = player.m_attack,
                        AttackHold = player.m_attackHold
                    };

                    player.m_attackHold = wantFire;
                    // The click that toggled firing off must not fire a shot itself.
                    if (!wantFire && wasAttacking)
                        player.m_attack = false;
                    // With no ammo the toggle is switched off and the held button is withdrawn, so
                    // the game does not attempt a shot this call.
                    if (wantFire && !HasAmmo(player, weapon))
                    {
                        StopFiring(player, weapon);
                        player.m_attackHold = false;
                    }
                }
                return true;
            }

            // Returning false skips the game's attack input for this call, so it neither starts
            // its own attack nor queues a reload.
            MachineTick(player, weapon, wantFire);
            return false;
        }

        /// <summary>
        /// Runs after the game's attack input; puts back the button state swapped in for toggle
        /// mode.
        /// </summary>
        internal static void AfterAttackInput(Player player, InputOverride inputOverride)
        {
            if (!inputOverride.Active)
                return;

            player.m_attack = inputOverride.Attack;
            player.m_attackHold = inputOverride.AttackHold;
        }

        /// <summary>
        /// RequireHold true (default): press to fire, release to stop, even mid-burst.
        /// RequireHold false: a click toggles firing on and off; it also stops on its own when the
        /// weapon changes, when a bolt is wanted but there is none, the player dies, or any menu opens.
        /// </summary>
        private static bool ReadTrigger(Player player)
        {
            if (MachineArbalestPlugin.RequireHold.Value)
            {
                s_toggledOn = false;
                if (!player.m_attackHold)
                {
                    s_latchedUntilRelease = false;
                    return false;
                }
                // After StopFiring the latch keeps a held button from firing until it is released
                // once.
                return !s_latchedUntilRelease;
            }

            // m_attack is set for a button press.
            if (player.m_attack)
                s_toggledOn = !s_toggledOn;
            // Opening any listed menu switches the toggle off; it does not come back on when the
            // menu closes.
            if (s_toggledOn && IsUiOpen())
                s_toggledOn = false;
            return s_toggledOn;
        }

        // ---------------------------------------------------------------- firing

        private static void MachineTick(Player player, ItemDrop.ItemData weapon, bool wantFire)
        {
            // Machine mode never reloads between shots: keep a crossbow loaded.
            KeepLoaded(player, weapon);

            // Release ends the burst; the shot schedule is restarted when the next burst begins.
            if (!wantFire)
            {
                if (s_firing)
                {
                    Diag.Log("burst", $"Burst ended: {s_burstShots} shots");
                    Diag.Forget("shot");
                }
                s_firing = false;
                return;
            }

            float now = Time.fixedTime;

            // The first shot of a burst is due immediately.
            if (!s_firing)
            {
                s_burstShots = 0;
                Diag.Forget("burst");
                s_firing = true;
                s_nextShotTime = now;
            }

            // Shots are evaluated once per physics step (FixedUpdate, ~0.02 s), so
            // fire intervals below that resolution fire on consecutive steps rather than every tick.
            if (now + TimeEpsilon < s_nextShotTime)
                return;

            var result = TryFireShot(player, weapon, out string blockedBy);
            Diag.Log("shot", result == ShotResult.Blocked ? "Shot blocked: " + blockedBy : $"Shot: {result}");
            switch (result)
            {
                case ShotResult.Fired:
                    s_burstShots++;
                    // Stepping from the scheduled time, not from now, keeps the average rate
                    // despite 0.02 s steps: with 0.03 s, shots are due at 0, 0.03, 0.06, 0.09 and
                    // fire at 0, 0.04, 0.06, 0.10. Max with now stops a backlog of catch-up shots.
                    s_nextShotTime = Mathf.Max(s_nextShotTime + WeaponRules.FireInterval(weapon), now);
                    break;
                case ShotResult.Blocked:
                    // Try again next physics step.
                    s_nextShotTime = now;
                    break;
                case ShotResult.OutOfAmmo:
                    StopFiring(player, weapon);
                    break;
            }
        }

        /// <summary>
        /// Keep a reloading weapon loaded while it is being fired: drop any queued reload action and mark
        /// the weapon as loaded, since machine mode does not reload between shots.
        /// </summary>
        private static void KeepLoaded(Player player, ItemDrop.ItemData weapon)
        {
            if (!weapon.m_shared.m_attack.m_requiresReload)
                return;

            player.CancelReloadAction();
            player.SetWeaponLoaded(weapon);
        }

        private static ShotResult TryFireShot(Player player, ItemDrop.ItemData weapon, out string blockedBy)
        {
            // Checked in this order; the first match is the reason reported.
            blockedBy = player.InAttack() ? "attack animation"
                : player.InDodge() ? "dodging"
                : !player.CanMove() ? "can't move"
                : player.IsKnockedBack() ? "knocked back"
                : player.IsStaggering() ? "staggering"
                : player.InMinorAction() ? "minor action (equip/reload/eat animation)"
                : !weapon.HavePrimaryAttack() ? "weapon has no primary attack"
                : VolleyInProgress(player) ? "previous volley still firing"
                : null;
            if (blockedBy != null)
                return ShotResult.Blocked;

            // Clone so the per-shot state on the weapon's own Attack object is not shared between shots.
            var attack = weapon.m_shared.m_attack.Clone();
            attack.m_character = player;
            attack.m_weapon = weapon;
            // The clone fires one complete attack per timer tick, without a reload after it or a
            // continuing loop.
            attack.m_requiresReload = false;
            attack.m_loopingAttack = false;

            // Applied to the clone, so the weapon's own Attack keeps its base values.
            WeaponRules.ApplyMultipliers(attack);

            if (attack.m_cantUseInDungeon && player.InInterior())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                blockedBy = "can't use in dungeon";
                return ShotResult.Blocked;
            }

            float attackStamina = attack.GetAttackStamina();
            float attackEitr = attack.GetAttackEitr();
            // The skipped reload or draw is charged on top of the attack itself.
            GetCycleCost(player, weapon, out float cycleStamina, out float cycleEitr);
            float attackPlusCycleStamina = attackStamina + cycleStamina;
            float attackPlusCycleEitr = attackEitr + cycleEitr;

            // A zero cost skips the check. Stamina is only checked here and spent after the attack
            // starts. Coming before the ammo check, low stamina retries instead of ending the
            // burst.
            if (attackPlusCycleStamina > 0f && !player.HaveStamina(attackPlusCycleStamina + 0.1f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                blockedBy = $"not enough stamina (needs {attackPlusCycleStamina:0.#})";
                return ShotResult.Blocked;
            }

            if (!HasAmmo(player, weapon))
                return ShotResult.OutOfAmmo;

            // After the ammo check, so an empty quiver ends the burst even when eitr is short.
            if (!player.TryUseEitr(attackPlusCycleEitr))
            {
                blockedBy = "not enough eitr";
                return ShotResult.Blocked;
            }

            float healthUsage = attack.GetAttackHealth();
            // Low health only flashes the bar; it does not block the shot.
            if (healthUsage > 0f && attack.m_attackHealthLowBlockUse && !player.HaveHealth(healthUsage + 0.1f))
            {
                Hud.instance?.FlashHealthBar();
            }

            // Equipped before the attack starts, so the shot uses this ammo.
            Attack.EquipAmmoItem(player, weapon);

            // The shot leaves in the look direction without waiting for the character to turn.
            player.transform.rotation = player.GetLookYaw();
            player.m_body.rotation = player.transform.rotation;

            // Stop the previous attack before replacing it, so it does not keep running.
            Attack previous = player.m_currentAttack;
            if (previous != null)
            {
                previous.Stop();
                player.m_previousAttack = previous;
            }

            player.m_currentAttack = attack;
            player.m_currentAttackIsSecondary = false;
            player.m_lastCombatTimer = 0f;

            // The clone fires through the player's own animation hooks.
            attack.m_zanim = player.m_zanim;
            attack.m_animEvent = player.m_animEvent;

            // Draw time 1 is a full draw, so bow shots always come out at full draw.
            float drawTime = attack.m_bowDraw ? 1f : 0f;
            attack.StartWithoutAnimation(player, player.m_body, player.m_visEquipment, weapon, drawTime);

            // The cycle cost is always charged here; the attack's own cost only when it is not
            // charged per burst.
            bool chargeAttackCost = !attack.m_perBurstResourceUsage;
            player.UseStamina(cycleStamina + (chargeAttackCost ? attackStamina : 0f));
            player.UseEitr(cycleEitr + (chargeAttackCost ? attackEitr : 0f));
            if (chargeAttackCost)
                player.UseHealth(Mathf.Min(player.GetHealth() - 1f, healthUsage));
            Diag.Log("cost", $"Shot cost: stamina {attackStamina:0.##} attack + {cycleStamina:0.##} reload/draw, "
                + $"eitr {attackEitr:0.##} attack + {cycleEitr:0.##} reload/draw");

            Transform origin = attack.GetAttackOrigin();
            weapon.m_shared.m_startEffect.Create(origin.position, player.transform.rotation,
                origin, 1f, -1, player.GetZDOID());
            attack.m_startEffect.Create(origin.position, player.transform.rotation,
                origin, 1f, -1, player.GetZDOID());
            player.AddNoise(attack.m_attackStartNoise);
            return ShotResult.Fired;
        }

        /// <summary>
        /// Stamina and eitr each shot pays for the cycle auto-fire skips: the reload of weapons that
        /// require one (loading time times the reload drain) and a full draw for bows at the character's
        /// current skill. Both are scaled by the cost multipliers.
        /// </summary>
        private static void GetCycleCost(Player player, ItemDrop.ItemData weapon, out float stamina, out float eitr)
        {
            var attack = weapon.m_shared.m_attack;
            stamina = 0f;
            eitr = 0f;

            if (attack.m_requiresReload)
            {
                float loadingTime = weapon.GetWeaponLoadingTime();
                // Negative drains are clamped to 0, so they never refund a shot.
                stamina += Mathf.Max(0f, attack.m_reloadStaminaDrain) * loadingTime;
                eitr += Mathf.Max(0f, attack.m_reloadEitrDrain) * loadingTime;
            }

            if (attack.m_bowDraw)
            {
                float skill = player.GetSkillFactor(weapon.m_shared.m_skillType);
                float drawTime = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skill);
                float drawStamina = weapon.GetDrawStaminaDrain() * drawTime;
                // The modifier is a fraction of the base: -0.2 leaves 80 % of the draw stamina.
                drawStamina += drawStamina * player.GetEquipmentAttackStaminaModifier();
                player.m_seman.ModifyAttackStaminaUsage(drawStamina, ref drawStamina, true);
                stamina += drawStamina;
                eitr += weapon.GetDrawEitrDrain() * drawTime;
            }

            // The attack's own cost is scaled separately by the GetAttackStamina and GetAttackEitr
            // patches, so only the cycle cost is multiplied here.
            stamina *= MachineArbalestPlugin.StaminaCostMultiplier.Value;
            eitr *= MachineArbalestPlugin.EitrCostMultiplier.Value;
        }

        /// <summary>
        /// A burst can outlast the fire interval, so the previous volley may still be firing when the next
        /// shot is due. Let it finish first; the next shot goes out as soon as it does.
        /// </summary>
        private static bool VolleyInProgress(Player player)
        {
            var attack = player.m_currentAttack;
            // Only a projectile attack with bursts still to fire counts; a finished or
            // non-projectile attack never blocks.
            return attack != null && !attack.m_attackDone && attack.m_projectileAttackStarted
                                  && attack.m_projectileBurstsFired < attack.m_projectileBursts;
        }

        private static bool HasAmmo(Player player, ItemDrop.ItemData weapon)
        {
            // Weapons with no ammo type, such as staffs, always count as having ammo.
            if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
                return true;

            var ammo = Attack.FindAmmo(player, weapon);
            if (ammo == null)
                return false;
            // Consumable ammo must also be consumable right now.
            return ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || player.CanConsumeItem(ammo, false);
        }

        /// <summary>
        /// Ends a burst for lack of ammo in either trigger mode; the latch makes a held button wait
        /// for a release before trying again.
        /// </summary>
        private static void StopFiring(Player player, ItemDrop.ItemData weapon)
        {
            s_firing = false;
            s_toggledOn = false;
            s_latchedUntilRelease = true;
            player.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
        }

        /// <summary>
        /// s_burstShots is not cleared here; it restarts with each burst.
        /// </summary>
        private static void ResetState(Player player, ItemDrop.ItemData weapon)
        {
            s_player = player;
            s_weapon = weapon;
            s_firing = false;
            s_latchedUntilRelease = false;
            s_toggledOn = false;
            s_nextShotTime = 0f;
        }

        /// <summary>Free-fly camera, chat, Esc menu, console, text input, map, inventory, store, build menu or radial menu.</summary>
        private static bool IsUiOpen()
        {
            // A null chat instance counts as not focused.
            return GameCamera.InFreeFly() || Chat.instance?.HasFocus() == true
                || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
                || Minimap.InTextInput() || Minimap.IsOpen()
                || InventoryGui.IsVisible() || StoreGui.IsVisible()
                || Hud.IsPieceSelectionVisible() || Hud.InRadial();
        }
    }
}
