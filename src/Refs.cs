/*
 * Resolves private game fields into Harmony field-ref delegates that the rest of the mod uses to
 * read and write them. Every delegate is null until Init runs and stays null if its field is not
 * found. Each caller checks for null before invoking, so only the feature that needs a missing
 * field stops working.
 */
namespace ComboAxe;

using System;
using HarmonyLib;
using UnityEngine;

// private fields the mod reads and writes, resolved once by Init(). A field that cannot be
// resolved is logged and left null, so one rename cannot cut every feature at once; the
// feature that needs a missing field is off and says so in the log, the others keep working.
internal static class Refs
{
    internal static AccessTools.FieldRef<Humanoid, Attack> CurrentAttack;
    internal static AccessTools.FieldRef<ZSyncAnimation, Animator> AnimatorOf;
    internal static AccessTools.FieldRef<Player, float> QueuedAttack;
    internal static AccessTools.FieldRef<Player, float> QueuedSecond;
    internal static AccessTools.FieldRef<Player, bool> SecondaryHold;
    internal static AccessTools.FieldRef<Attack, int> ChainLevel;
    internal static AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent;

    // the equipped items' hashes and the right-hand item's instance
    internal static AccessTools.FieldRef<VisEquipment, int> LeftItemHash;
    internal static AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstance;
    internal static AccessTools.FieldRef<VisEquipment, int> RightItemHash;

    // the attack's owner and the player's attack input flags
    internal static AccessTools.FieldRef<Attack, Humanoid> AttackCharacter;
    internal static AccessTools.FieldRef<Player, bool> AttackPress;
    internal static AccessTools.FieldRef<Player, bool> AttackHold;
    internal static AccessTools.FieldRef<Player, bool> SecondaryPress;

    // the body's own capsule collider
    internal static AccessTools.FieldRef<Character, CapsuleCollider> BodyCollider;

    // GameCamera's camera shake switch
    internal static AccessTools.FieldRef<GameCamera, bool> CameraShakeEnabled;

    // Character.m_blocking
    internal static AccessTools.FieldRef<Character, bool> Blocking;

    // a queued dodge press
    internal static AccessTools.FieldRef<Player, float> QueuedDodge;

    /// <summary>
    /// Init must run before any feature reads these fields. Until then every delegate is null and
    /// the null-checking callers simply do nothing.
    /// </summary>
    internal static void Init()
    {
        CurrentAttack = Get<Humanoid, Attack>("m_currentAttack");
        AnimatorOf = Get<ZSyncAnimation, Animator>("m_animator");
        QueuedAttack = Get<Player, float>("m_queuedAttackTimer");
        QueuedSecond = Get<Player, float>("m_queuedSecondAttackTimer");
        SecondaryHold = Get<Player, bool>("m_secondaryAttackHold");
        ChainLevel = Get<Attack, int>("m_currentAttackCainLevel");
        AnimEvent = Get<Character, CharacterAnimEvent>("m_animEvent");
        LeftItemHash = Get<VisEquipment, int>("m_currentLeftItemHash");
        RightItemInstance = Get<VisEquipment, GameObject>("m_rightItemInstance");
        RightItemHash = Get<VisEquipment, int>("m_currentRightItemHash");
        AttackCharacter = Get<Attack, Humanoid>("m_character");
        AttackPress = Get<Player, bool>("m_attack");
        AttackHold = Get<Player, bool>("m_attackHold");
        SecondaryPress = Get<Player, bool>("m_secondaryAttack");
        BodyCollider = Get<Character, CapsuleCollider>("m_collider");
        CameraShakeEnabled = Get<GameCamera, bool>("m_cameraShakeEnabled");
        Blocking = Get<Character, bool>("m_blocking");
        QueuedDodge = Get<Player, float>("m_queuedDodgeTimer");
    }

    // whether the character's animation has reached its chain point; false when the
    // anim event field or component is missing
    internal static bool ChainPointReached(Character c)
    {
        // A missing delegate and a character with no anim event component both yield false, never
        // an exception.
        CharacterAnimEvent ev = AnimEvent != null ? AnimEvent(c) : null;
        return ev != null && ev.CanChain();
    }

    private static AccessTools.FieldRef<T, F> Get<T, F>(string field) where T : class
    {
        try
        {
            // FieldRefAccess throws when the field is missing or has another type. The catch turns
            // that into a logged error and a null delegate.
            return AccessTools.FieldRefAccess<T, F>(field);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Field {typeof(T).Name}.{field} not found ({ex.GetType().Name}); the feature that needs it is off.");
            return null;
        }
    }
}
