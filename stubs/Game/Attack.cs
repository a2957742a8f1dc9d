// Stand-in of the game's attack: Attack (its chain rule and trigger on Start, a plain melee hit on the
// OnAttackTrigger event, done once its animator state is left), HitData with its damage types, DamageText
// (keeps the numbers it would draw), and the destructible types that tell wood from other objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
}

/// <summary>A destructible object of the world: a tree, a rock, a log.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public DestructibleType GetDestructibleType() => m_destructibleType;
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>What a character takes: every type but chop and pickaxe, which only work on wood and rock.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;

    /// <summary>Stand-in record: each number shown, in order.</summary>
    public readonly List<float> m_shown = new List<float>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) => m_shown.Add(dmg);
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public enum HitPointType { Closest, Average, First }

    /// <summary>A press this soon after the last attack with the same animation continues its chain.</summary>
    private const float ChainTime = 0.2f;
    private const float NeverPlayed = 1.5f;
    private static readonly int MovementState = Animator.StringToHash("Base Layer.Movement");

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackChainLevels = 1;
    public float m_attackStamina = 10f;
    public float m_speedFactor = 0.2f;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_attackUseAdrenaline;
    public bool m_hitFriendly;
    public bool m_hitTerrain = true;
    public bool m_lowerDamagePerHit = true;
    public bool m_hitThroughWalls;
    public bool m_multiHit = true;
    public bool m_pickaxeSpecial;
    public bool m_harvest;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public float m_spawnOnHitChance;
    public string m_attackOriginJoint = "";
    public HitPointType m_hitPointtype;
    public DestructibleType m_resetChainIfHit;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public GameObject m_attackProjectile;

    private int m_currentAttackCainLevel;
    private int m_nextAttackChainLevel;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Animator m_animator;
    private float m_time;
    private int m_pressedIn, m_state;
    private bool m_stopped, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Spends the stamina, sets the chain level (the same animation soon after the last attack continues
    /// its chain) and sends the animation's trigger, with the level digit when the attack chains.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina)) return false;
        character.UseStamina(m_attackStamina);
        m_character = character;
        m_weapon = weapon;
        m_animator = character.m_animator;
        m_pressedIn = m_animator != null ? m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash : 0;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < ChainTime)
            m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
        m_nextAttackChainLevel = m_currentAttackCainLevel + 1 < m_attackChainLevels ? m_currentAttackCainLevel + 1 : 0;
        animEvent?.ResetChain();
        zanim.SetTrigger(m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation);
        return true;
    }

    /// <summary>Follows the animator: the attack is done once the state it started has been left, or when no state
    /// ever started for it.</summary>
    internal void Update(float dt)
    {
        m_time += dt;
        if (m_done || m_animator == null) return;
        var now = m_animator.IsInTransition(0) ? m_animator.GetNextAnimatorStateInfo(0) : m_animator.GetCurrentAnimatorStateInfo(0);
        if (m_state == 0)
        {
            if (now.fullPathHash != m_pressedIn && now.fullPathHash != MovementState) m_state = now.fullPathHash;
            else if (m_time > NeverPlayed) m_done = true;
            return;
        }
        bool playing = m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash == m_state
            || m_animator.IsInTransition(0) && m_animator.GetNextAnimatorStateInfo(0).fullPathHash == m_state;
        if (!playing) m_done = true;
    }

    public bool IsDone() => m_stopped || m_done;

    public void Stop() => m_stopped = true;

    /// <summary>The hit: every character in front within the range and angle that is a foe (or any character, for an
    /// attack that hits friends) takes the weapon's damage times the multipliers; a hit freezes the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null || m_stopped) return;
        Vector3 from = m_character.transform.position;
        Vector3 forward = m_character.transform.forward;
        bool hit = false;
        float multiplier = m_damageMultiplier;
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1) multiplier *= m_lastChainDamageMultiplier;
        foreach (var other in Character.GetAllCharacters().ToArray())
        {
            if (other == m_character || other.IsDead()) continue;
            Vector3 to = other.transform.position - from;
            to.y = 0f;
            if (to.magnitude > m_attackRange + other.GetRadius() || Vector3.Angle(forward, to) > m_attackAngle * 0.5f) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, other)) continue;
            var data = new HitData { m_damage = m_weapon.m_shared.m_damages, m_attacker = m_character.GetZDOID(), m_point = other.transform.position + Vector3.up, m_dir = to.normalized };
            data.m_damage.Modify(multiplier);
            other.Damage(data);
            hit = true;
        }
        if (hit) m_character.FreezeFrame(0.15f);
    }
}
