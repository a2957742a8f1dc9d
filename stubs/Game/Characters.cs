// Stand-in of the game's characters: Character (health, damage, freeze frames, jumping, plain movement),
// Humanoid (equipment, attacks: StartAttack builds the attack from the item and starts it), Player (input,
// the attack queue and chain answer, look and aim), BaseAI (friend or foe) and CharacterAnimEvent (the
// animation events of the character's animator).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_speed = 4f;
    public bool m_tamed;
    public Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected internal Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected bool m_blocking;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_currentVel;
    private Vector3 m_rootMotion;
    private float m_freezeTimer;
    private float m_airTimer;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = m_animator != null ? m_animator.GetComponent<CharacterAnimEvent>() : null;
        m_collider = GetComponent<CapsuleCollider>();
        m_visual = m_animator != null ? m_animator.gameObject : null;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_freezeTimer > 0f && (m_freezeTimer -= dt) <= 0f && m_zanim != null) m_zanim.SetSpeed(1f);
        if (m_airTimer > 0f) m_airTimer -= dt;
        if (m_animator != null) AddRootMotion(m_animator.velocity * dt);
        UpdateBodyFriction();
        m_currentVel = m_moveDir * (m_speed * MoveFactor()) + m_rootMotion / dt;
        transform.position += m_currentVel * dt;
        m_rootMotion = Vector3.zero;
    }

    protected virtual float MoveFactor() => 1f;

    /// <summary>The animator's root motion for this step, moved with the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRootMotion(Vector3 vel) => m_rootMotion += vel;

    /// <summary>Standing still on the ground holds fast; moving or in the air slides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBodyFriction()
    {
        if (m_collider == null) return;
        var material = m_collider.material;
        material.staticFriction = material.dynamicFriction = IsOnGround() && m_moveDir.magnitude < 0.1f ? 1f : 0f;
        material.frictionCombine = PhysicsMaterialCombine.Average;
    }

    /// <summary>Stops the animation for a moment after a hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        m_freezeTimer = duration;
        if (m_zanim != null) m_zanim.SetSpeed(0f);
    }

    /// <summary>Not in the air and not in an attack, unless forced; a forced jump ends the attack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || InAttack())) return;
        OnJump();
        m_airTimer = 0.6f;
    }

    protected virtual void OnJump() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>Takes the hit off the health and shows the health actually lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // The triggerEffects argument is ignored here, and mod only reaches the damage text; the
        // game plays hit effects when triggerEffects is set.
        float lost = Mathf.Min(hit.GetTotalDamage(), m_health);
        m_health -= lost;
        // The attacker is always passed as null in this stub, while the game passes the character
        // that dealt the hit.
        m_onDamaged?.Invoke(lost, null);
        if (showDamageText && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, lost, IsPlayer());
    }

    public bool IsDead() => m_health <= 0f;
    public bool IsOnGround() => m_airTimer <= 0f;
    public bool IsTamed() => m_tamed;
    public bool IsPlayer() => this is Player;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool InAttack() => false;
    /// <summary>
    /// Fixed false in this stub, as are IsKnockedBack and IsStaggering, so StartAttack is never
    /// refused on their account; the game's character reports its actual dodge, knockback and
    /// stagger state.
    /// </summary>
    public bool InDodge() => false;
    public bool CanMove() => !IsStaggering();
    public bool IsKnockedBack() => false;
    /// <summary>
    /// Because this is fixed false, CanMove is always true in this stub, whereas in the game a
    /// staggering character cannot move.
    /// </summary>
    public bool IsStaggering() => false;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetMoveDir() => m_moveDir;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public GameObject GetVisual() => m_visual;
    public CapsuleCollider GetCollider() => m_collider;
    public virtual bool HaveStamina(float amount) => true;
    public virtual void UseStamina(float amount) { }
}

public class Humanoid : Character
{
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected VisEquipment m_visEquipment;
    private float m_lastAttackEnd = -10f;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (!m_currentAttack.IsDone()) return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_lastAttackEnd = Time.time;
    }

    protected override float MoveFactor() => InAttack() ? m_currentAttack.m_speedFactor : 1f;

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    /// <summary>
    /// Fixed false in this stub, unlike the game's humanoid, which reports when a minor action is
    /// playing.
    /// </summary>
    public bool InMinorAction() => false;
    public float GetTimeSinceLastAttack() => InAttack() ? 0f : Time.time - m_lastAttackEnd;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    protected virtual bool HaveQueuedChain() => false;
    protected virtual Quaternion AttackFacing() => transform.rotation;

    protected override void OnJump() => m_currentAttack?.Stop();

    /// <summary>One-handed weapons go to the right hand, shields and torches to the left, two-handed weapons take
    /// both hands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch) m_leftItem = item;
        else
        {
            m_rightItem = item;
            if (item.IsTwoHanded()) m_leftItem = null;
        }
        if (m_leftItem != null && m_rightItem != null && m_rightItem.IsTwoHanded()) m_rightItem = null;
        SetupVisEquipment();
        return true;
    }

    private void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
    }

    /// <summary>Refused mid-attack unless a chain is queued; otherwise the current weapon's attack is copied, the body
    /// turns to the attack's facing and the copy starts after the attack before it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && !HaveQueuedChain()) return false;
        if (InDodge() || !CanMove() || IsKnockedBack() || IsStaggering() || InMinorAction()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack())) return false;
        float since = GetTimeSinceLastAttack();
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        transform.rotation = AttackFacing();
        if (!attack.Start(this, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, since)) return false;
        m_currentAttack = attack;
        return true;
    }

    internal void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    internal void CommitAttack()
    {
        if (m_currentAttack != null) m_currentAttack.m_speedFactor = 0f;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private const float QueueTime = 0.5f;

    public float m_stamina = 100f;
    public bool m_pvp;
    private bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    private float m_queuedAttackTimer, m_queuedSecondAttackTimer, m_queuedDodgeTimer;

    /// <summary>The game's setting that turns each attack to where the player looks.</summary>
    public bool AttackTowardsPlayerLookDir { get; set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>This frame's input: presses last one frame, holds until the next call.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool jump, bool dodge)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block;
        if (dodge) m_queuedDodgeTimer = QueueTime;
        if (jump) Jump();
    }

    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview.IsOwner()) UpdateAttack(Time.fixedDeltaTime);
    }

    private void LateUpdate()
    {
        m_attack = false;
        m_secondaryAttack = false;
    }

    /// <summary>Presses and holds queue their attack; a queued attack starts when nothing runs or a chain is due.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttack(float dt)
    {
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        m_queuedDodgeTimer -= dt;
        if (m_attack || m_attackHold) m_queuedAttackTimer = QueueTime;
        if (m_secondaryAttack || m_secondaryAttackHold) m_queuedSecondAttackTimer = QueueTime;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    /// <summary>A queued attack while the current one has reached its chain point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool HaveQueuedChain()
        => (m_queuedAttackTimer > 0f || m_queuedSecondAttackTimer > 0f) && m_currentAttack != null && m_animEvent != null && m_animEvent.CanChain();

    protected override Quaternion AttackFacing()
    {
        if (AttackTowardsPlayerLookDir) return GetLookYaw();
        return m_moveDir.sqrMagnitude > 0f ? Quaternion.LookRotation(m_moveDir) : transform.rotation;
    }

    public Quaternion GetLookYaw() => Quaternion.Euler(0f, Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg, 0f);
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public override bool IsPVPEnabled() => m_pvp;
    public override bool HaveStamina(float amount) => m_stamina >= amount;
    public override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public bool m_aggravatable;

    public bool IsAlerted() => m_alerted;
    public bool IsAggravatable() => m_aggravatable;

    /// <summary>Different factions are foes, except that players and tamed creatures side together.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool aFriend = a.IsPlayer() || a.IsTamed(), bFriend = b.IsPlayer() || b.IsTamed();
        // Two players are never foes here, whatever IsPVPEnabled returns; in the game, players who
        // both have PVP on are foes.
        if (aFriend && bFriend) return false;
        return aFriend != bFriend || a.m_faction != b.m_faction;
    }
}

/// <summary>Sits beside the character's animator and receives its clips' events.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private bool m_chain;

    private void Awake() => m_character = GetComponentInParent<Character>();

    private void OnAttackTrigger() => (m_character as Humanoid)?.OnAttackTrigger();
    private void Chain() => m_chain = true;
    /// <summary>The commit frame: the swing stops carrying the body forward.</summary>
    private void Stop() => (m_character as Humanoid)?.CommitAttack();
    public bool CanChain() => m_chain;
    public void ResetChain() => m_chain = false;
}
