// Stand-in for the game's own classes (the game is a host that can't be had here): the members src/
// calls, in the global namespace as in the game, doing the game's side plainly. The methods the
// plug-in patches are kept from inlining so that Harmony can patch them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_stamina = 300f;
    public float m_eitr = 300f;
    public float m_health = 100f;
    // Set by the host: states that hold an attack back.
    public bool m_dodging, m_staggering, m_knockedBack, m_cantMove, m_interior;
    /// <summary>The damage of each projectile launched, the pushback taken and the messages shown.</summary>
    public readonly List<float> m_projectiles = new();
    public float m_pushback;
    public readonly List<string> m_messages = new();
    public Rigidbody m_body = new();
    public ZSyncAnimation m_zanim = new();
    public SEMan m_seman = new();
    public float m_lastCombatTimer;

    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    /// <summary>Whether there is eitr enough; spending it is UseEitr's.</summary>
    public bool TryUseEitr(float amount) => m_eitr >= amount;
    public void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);
    public bool HaveHealth(float amount) => m_health >= amount;
    public void UseHealth(float amount) => m_health -= amount;
    public float GetHealth() => m_health;
    public bool InDodge() => m_dodging;
    public bool CanMove() => !m_cantMove;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsStaggering() => m_staggering;
    public bool InInterior() => m_interior;
    public ZDOID GetZDOID() => default;
    public void AddNoise(float range) { }
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);
}

public class Humanoid : Character
{
    /// <summary>What the character carries besides the weapon in hand: its ammo.</summary>
    public readonly List<ItemDrop.ItemData> m_inventory = new();
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public CharacterAnimEvent m_animEvent = new();
    public VisEquipment m_visEquipment = new();
    public Quaternion m_lookYaw;
    public float m_equipmentAttackStaminaModifier;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    /// <summary>True while an attack started with its animation (Attack.Start) runs.</summary>
    public bool InAttack() => m_currentAttack != null && m_currentAttack.m_animated && !m_currentAttack.m_attackDone;
    public Quaternion GetLookYaw() => m_lookYaw;
    public float GetSkillFactor(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level / 100f : 0f;
    public float GetEquipmentAttackStaminaModifier() => m_equipmentAttackStaminaModifier;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Pressed this step (cleared after it), and held.</summary>
    public bool m_attack, m_attackHold;
    public bool m_placeMode;
    public readonly List<MinorActionData> m_actionQueue = new();
    private ItemDrop.ItemData m_weaponLoaded;

    public class MinorActionData
    {
        public enum ActionType { Equip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
        /// <summary>Per second.</summary>
        public float m_staminaDrain, m_eitrDrain;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        PlayerAttackInput(dt);
        m_currentAttack?.Update(dt);
        if (m_actionQueue.Count > 0)
        {
            var action = m_actionQueue[0];
            UseStamina(action.m_staminaDrain * dt);
            UseEitr(action.m_eitrDrain * dt);
            action.m_time += dt;
            if (action.m_time + 0.0001f >= action.m_duration)
            {
                m_actionQueue.RemoveAt(0);
                if (action.m_type == MinorActionData.ActionType.Reload)
                    SetWeaponLoaded(action.m_item);
            }
        }
        m_attack = false;
    }

    /// <summary>
    /// The game's own attack input: an unloaded weapon that needs a reload gets one queued, else a
    /// press or a held button starts the weapon's attack with its animation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput(float dt)
    {
        var weapon = InPlaceMode() ? null : GetCurrentWeapon();
        if (weapon == null)
            return;
        if (weapon.m_shared.m_attack.m_requiresReload && m_weaponLoaded != weapon)
        {
            if (!InMinorAction())
                QueueReloadAction();
            return;
        }
        if (!(m_attack || m_attackHold) || InAttack())
            return;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, 0f, 1f))
            return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        if (attack.m_requiresReload)
            m_weaponLoaded = null;
    }

    public bool InPlaceMode() => m_placeMode;
    public bool InMinorAction() => m_actionQueue.Count > 0;
    public void CancelReloadAction() => m_actionQueue.RemoveAll(action => action.m_type == MinorActionData.ActionType.Reload);
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel) => m_inventory.Contains(item);

    /// <summary>Queues a reload of the current weapon, lasting its loading time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        var weapon = GetCurrentWeapon();
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload,
            m_item = weapon,
            m_duration = weapon.GetWeaponLoadingTime(),
            m_staminaDrain = weapon.m_shared.m_attack.m_reloadStaminaDrain,
            m_eitrDrain = weapon.m_shared.m_attack.m_reloadEitrDrain
        });
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { None, Ammo, Consumable }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            /// <summary>A projectile's damage is the weapon's plus its ammo's.</summary>
            public float m_damage;
            public float m_durabilityDrain;
            public Attack m_attack;
            public EffectList m_startEffect = new();
        }

        public SharedData m_shared = new();
        public float m_durability;
        public int m_stack = 1;

        public bool HavePrimaryAttack() => m_shared.m_attack != null;
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;
        public float GetDrawEitrDrain() => m_shared.m_attack.m_drawEitrDrain;
    }
}

public class Attack
{
    private const float AnimationLength = 0.5f;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public float m_attackStamina, m_attackEitr, m_attackHealth;
    public bool m_attackHealthLowBlockUse;
    public bool m_requiresReload;
    public float m_reloadTime;
    /// <summary>Per second of reload or draw.</summary>
    public float m_reloadStaminaDrain, m_reloadEitrDrain, m_drawStaminaDrain, m_drawEitrDrain;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public bool m_loopingAttack, m_cantUseInDungeon, m_perBurstResourceUsage;
    public float m_attackStartNoise = 10f;
    public float m_damageMultiplier = 1f;
    public float m_recoilPushback;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public EffectList m_startEffect = new();
    public bool m_attackDone, m_projectileAttackStarted;
    public int m_projectileBurstsFired;
    internal bool m_animated;
    private float m_time;
    /// <summary>How far a bow was drawn, 0 to 1; its projectiles' damage scales with it.</summary>
    private float m_draw;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    public float GetAttackEitr() => GetAttackEitr(m_character, m_weapon);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    public float GetAttackHealth() => m_attackHealth;
    public Transform GetAttackOrigin() => m_character.transform;
    public void Stop() => m_attackDone = true;

    /// <summary>The attack with its animation: checks and spends its costs, takes ammo and fires.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_draw = attackDrawPercentage;
        float stamina = GetAttackStamina();
        float eitr = GetAttackEitr();
        float health = GetAttackHealth();
        if (!character.HaveStamina(stamina) || !character.TryUseEitr(eitr)
            || (m_attackHealthLowBlockUse && !character.HaveHealth(health)) || !Fire())
            return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        character.UseHealth(health);
        m_animated = true;
        return true;
    }

    /// <summary>Starts the attack with no animation (InAttack stays false): takes ammo and fires.</summary>
    public bool StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, float drawTime)
    {
        m_character = character;
        m_weapon = weapon;
        m_draw = drawTime;
        return Fire();
    }

    private bool Fire()
    {
        if (!string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType) && !UseAmmo(out _))
            return false;
        if (m_projectileBursts > 0)
            ProjectileAttackTriggered();
        return true;
    }

    /// <summary>Steps the attack: the other bursts leave one per burst interval, then it is done.</summary>
    internal void Update(float dt)
    {
        if (m_attackDone)
            return;
        m_time += dt;
        if (m_projectileBurstsFired < m_projectileBursts && m_time + 0.0001f >= m_projectileBurstsFired * m_burstInterval)
            ProjectileAttackTriggered();
        m_attackDone = m_projectileBurstsFired >= m_projectileBursts && (!m_animated || m_time >= AnimationLength);
    }

    /// <summary>Launches one burst: wears the weapon and pushes the shooter back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        m_projectileAttackStarted = true;
        m_projectileBurstsFired++;
        float ammoDamage = m_ammoItem != null ? m_ammoItem.m_shared.m_damage : 0f;
        m_character.m_projectiles.Add((m_weapon.m_shared.m_damage + ammoDamage) * m_damageMultiplier * (m_bowDraw ? m_draw : 1f));
        m_weapon.m_durability -= m_weapon.m_shared.m_durabilityDrain;
        m_character.m_pushback += m_recoilPushback;
    }

    /// <summary>Takes one from the stack FindAmmo finds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null)
            return false;
        m_ammoItem = ammoItem;
        if (--ammoItem.m_stack <= 0)
            m_character.m_inventory.Remove(ammoItem);
        return true;
    }

    /// <summary>The first item carried of the weapon's ammo type; null when there is none.</summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        return character.m_inventory.Find(item => item.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
    }

    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon) => FindAmmo(character, weapon) != null;
}

/// <summary>The game's items as stand-in data: the weapons the example and the tests hold, and their ammo.</summary>
public static class StandInItems
{
    public static readonly string[] Weapons = { "arbalest", "crossbow", "bow", "staff", "bloodstaff", "club" };

    /// <summary>A new weapon of that name, or null for a name it doesn't know.</summary>
    public static ItemDrop.ItemData Create(string weapon)
    {
        switch (weapon)
        {
            case "arbalest":
                return Weapon("$item_crossbow_arbalest", Skills.SkillType.Crossbows, "$ammo_bolts", 80f, new Attack
                    { m_requiresReload = true, m_reloadTime = 2f, m_reloadStaminaDrain = 5f, m_attackStamina = 2f, m_recoilPushback = 10f });
            case "crossbow":
                return Weapon("$item_crossbow_light", Skills.SkillType.Crossbows, "$ammo_bolts", 50f, new Attack
                    { m_requiresReload = true, m_reloadTime = 1f, m_reloadStaminaDrain = 5f, m_recoilPushback = 5f });
            case "bow":
                return Weapon("$item_bow", Skills.SkillType.Bows, "$ammo_arrows", 30f, new Attack
                    { m_bowDraw = true, m_drawDurationMin = 2f, m_drawStaminaDrain = 10f });
            case "staff":
                return Weapon("$item_staff_fireball", Skills.SkillType.ElementalMagic, "", 40f, new Attack
                    { m_attackEitr = 10f, m_projectileBursts = 3, m_burstInterval = 0.1f });
            case "bloodstaff":
                return Weapon("$item_staff_blood", Skills.SkillType.BloodMagic, "", 10f, new Attack { m_attackEitr = 20f });
            case "club":
                return Weapon("$item_club", Skills.SkillType.Clubs, "", 15f, new Attack { m_attackStamina = 6f, m_projectileBursts = 0 });
            default:
                return null;
        }
    }

    /// <summary>A stack of the weapon's ammo, or null for a weapon that takes none.</summary>
    public static ItemDrop.ItemData Ammo(ItemDrop.ItemData weapon, int stack)
    {
        string type = weapon.m_shared.m_ammoType;
        if (type == "")
            return null;
        var ammo = new ItemDrop.ItemData { m_stack = stack };
        ammo.m_shared.m_name = type == "$ammo_bolts" ? "$item_bolt" : "$item_arrow";
        ammo.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        ammo.m_shared.m_ammoType = type;
        ammo.m_shared.m_damage = type == "$ammo_bolts" ? 40f : 20f;
        return ammo;
    }

    private static ItemDrop.ItemData Weapon(string name, Skills.SkillType skill, string ammoType, float damage, Attack attack)
    {
        var weapon = new ItemDrop.ItemData { m_durability = 200f };
        weapon.m_shared.m_name = name;
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_ammoType = ammoType;
        weapon.m_shared.m_damage = damage;
        weapon.m_shared.m_durabilityDrain = 1f;
        weapon.m_shared.m_attack = attack;
        return weapon;
    }
}

public class Skills
{
    public enum SkillType { None, Clubs, Bows, Crossbows, ElementalMagic, BloodMagic }
}

/// <summary>Status effects; the stand-in's characters have none, so usage is left as it is.</summary>
public class SEMan
{
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero) { }
}

/// <summary>Visual and sound effects: nothing is rendered here.</summary>
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID spawnedBy) { }
}

public struct ZDOID { }
public class ZSyncAnimation { }
public class CharacterAnimEvent { }
public class VisEquipment { }

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

// The game's menus: each a plain open flag the host sets, closed by default.
public class Hud
{
    public static Hud instance = new();
    public static bool s_pieceSelectionVisible, s_radial;
    public int m_staminaFlashes, m_healthFlashes;

    public void StaminaBarEmptyFlash() => m_staminaFlashes++;
    public void FlashHealthBar() => m_healthFlashes++;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
    public static bool InRadial() => s_radial;
}

public class Chat
{
    public static Chat instance = new();
    public bool m_focus;

    public bool HasFocus() => m_focus;
}

public static class GameCamera
{
    public static bool s_freeFly;
    public static bool InFreeFly() => s_freeFly;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class InventoryGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Minimap
{
    public static bool s_open, s_textInput;
    public static bool IsOpen() => s_open;
    public static bool InTextInput() => s_textInput;
}
