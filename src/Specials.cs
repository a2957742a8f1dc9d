/*
 * Harmony patches on the local player's attack start and chain query that turn weapon-family
 * attacks into combo moves. The prefix picks the next move from ComboGraph, renames the shared
 * secondary attack's animation to that move's trigger, and for raiders copies in the primary's hit
 * data. The finalizer restores all of this on every exit. The postfix reads the started attack
 * back into a move and sets its damage. Dual weapons and tree chopping are handed to DualCombo and
 * TreeChop at each step.
 */
namespace ComboAxe;

using HarmonyLib;
using UnityEngine;

// chain decision, hit data swap, and accounting for the special attacks of each family
internal static class Specials
{
    // how long after a special ends a new special press still chains from it
    internal const float ChainWindow = 0.25f;

    /// <summary>
    /// Carries the shared attack's pre-swap values from the prefix to the finalizer through
    /// Harmony's __state.
    /// </summary>
    internal sealed class SpecialState
    {
        public Attack Shared;
        public bool Renamed;
        public string Animation;
        public HitData Saved;
        /// <summary>
        /// The finalizer writes stamina back only when this has a value.
        /// </summary>
        public float? Stamina;
    }

    // every hit-related attack field, saved from and restored to an attack so two moves don't share them
    internal sealed class HitData
    {
        Attack.AttackType type;
        bool hitTerrain;
        bool lowerDamagePerHit;
        bool hitThroughWalls;
        bool multiHit;
        bool pickaxeSpecial;
        bool harvest;
        float range;
        float height;
        float heightChar1;
        float heightChar2;
        float offset;
        float angle;
        float rayWidth;
        float rayWidthCharExtra;
        float maxYAngle;
        float spawnOnHitChance;
        string originJoint;
        Attack.HitPointType hitPointType;
        DestructibleType resetChainIfHit;
        GameObject spawnOnTrigger;
        GameObject spawnOnHit;
        GameObject projectile;


        internal HitData() { }

        /// <summary>
        /// Copies every hit field of one attack. Paired with ApplyTo, it moves a whole hit profile
        /// between attacks and later restores it.
        /// </summary>
        internal static HitData Of(Attack a) => new HitData
        {
            type = a.m_attackType,
            hitTerrain = a.m_hitTerrain,
            lowerDamagePerHit = a.m_lowerDamagePerHit,
            hitThroughWalls = a.m_hitThroughWalls,
            multiHit = a.m_multiHit,
            pickaxeSpecial = a.m_pickaxeSpecial,
            harvest = a.m_harvest,
            range = a.m_attackRange,
            height = a.m_attackHeight,
            heightChar1 = a.m_attackHeightChar1,
            heightChar2 = a.m_attackHeightChar2,
            offset = a.m_attackOffset,
            angle = a.m_attackAngle,
            rayWidth = a.m_attackRayWidth,
            rayWidthCharExtra = a.m_attackRayWidthCharExtra,
            maxYAngle = a.m_maxYAngle,
            spawnOnHitChance = a.m_spawnOnHitChance,
            originJoint = a.m_attackOriginJoint,
            hitPointType = a.m_hitPointtype,
            resetChainIfHit = a.m_resetChainIfHit,
            spawnOnTrigger = a.m_spawnOnTrigger,
            spawnOnHit = a.m_spawnOnHit,
            projectile = a.m_attackProjectile,
        };

        internal void ApplyTo(Attack a)
        {
            a.m_attackType = type;
            a.m_hitTerrain = hitTerrain;
            a.m_lowerDamagePerHit = lowerDamagePerHit;
            a.m_hitThroughWalls = hitThroughWalls;
            a.m_multiHit = multiHit;
            a.m_pickaxeSpecial = pickaxeSpecial;
            a.m_harvest = harvest;
            a.m_attackRange = range;
            a.m_attackHeight = height;
            a.m_attackHeightChar1 = heightChar1;
            a.m_attackHeightChar2 = heightChar2;
            a.m_attackOffset = offset;
            a.m_attackAngle = angle;
            a.m_attackRayWidth = rayWidth;
            a.m_attackRayWidthCharExtra = rayWidthCharExtra;
            a.m_maxYAngle = maxYAngle;
            a.m_spawnOnHitChance = spawnOnHitChance;
            a.m_attackOriginJoint = originJoint;
            a.m_hitPointtype = hitPointType;
            a.m_resetChainIfHit = resetChainIfHit;
            a.m_spawnOnTrigger = spawnOnTrigger;
            a.m_spawnOnHit = spawnOnHit;
            a.m_attackProjectile = projectile;
        }
    }

    // a queued special chains only at the current animation's chain point, and only where the combo graph allows it
    internal static void HaveQueuedChainPostfix(Player __instance, ref bool __result)
    {
        // Only the local player is changed, and without the current-attack field the original
        // answer stands.
        if (__instance != Player.m_localPlayer || Refs.CurrentAttack == null) { return; }

        ComboState state = __instance.GetComponent<ComboState>();
        Family? family = FamilyItems.FamilyOf(__instance.GetCurrentWeapon());

        // a chop step answers only to the secondary queue, at the chain point
        if (family.HasValue && TreeChop.Chopping(__instance)
            && Refs.QueuedSecond != null && Refs.QueuedSecond(__instance) > 0f)
        {
            // The chop check comes before the dual dispatch, so a dual-weapon chop step also
            // follows the secondary-queue rule.
            __result = Refs.ChainPointReached(__instance);
            return;
        }

        // Dual weapons always take DualCombo's answer, which is given the original result to build
        // on.
        if (family == Family.Dual) { __result = DualCombo.HaveQueuedChain(__instance, __result); return; }

        // only while one of our own moves is running
        if (state == null || !state.Running || family == null) { return; }
        // Outside a move of our own, the game's own answer is kept unchanged.
        if (Refs.CurrentAttack(__instance) == null) { return; }

        // a queued special chains at the chain point if the graph allows it from the current move
        if (Refs.QueuedSecond != null && Refs.QueuedSecond(__instance) > 0f)
        {
            // This overrides the game's answer only when a special is queued. A queued primary
            // keeps the original result.
            __result = Refs.ChainPointReached(__instance)
                && ComboGraph.ChainsAtChainPoint(state.Current, Press.Special);
        }
    }

    // picks the special move a press starts and swaps the secondary attack's animation (and, for raiders, its hit data)
    internal static bool StartAttackPrefix(Humanoid __instance, bool secondaryAttack, out SpecialState __state)
    {
        __state = null;
        // Returning true lets the original StartAttack run unchanged, and a null __state makes the
        // finalizer skip restoration.
        if (__instance != Player.m_localPlayer) { return true; }

        ItemDrop.ItemData item = __instance.GetCurrentWeapon();
        Family? family = FamilyItems.FamilyOf(item);
        if (family == null) { return true; }

        ComboState state = __instance.GetComponent<ComboState>();
        Player player = __instance as Player;

        // dual weapons: while chopping, a primary with a special pending, or any press the chop refuses, is blocked;
        // a neutral primary may start a chop, everything else goes to the dual combo
        if (family.Value == Family.Dual)
        {
            // Returning false skips the original start entirely, so the press is refused.
            if (player != null && TreeChop.Chopping(player)
                && ((!secondaryAttack && SpecialPending(player)) || TreeChop.Refuses(player))) { return false; }
            if (!secondaryAttack && player != null && !SpecialPending(player)
                && DualCombo.Neutral(player, state) && TreeChop.Begin(player, item, family.Value, secondaryAttack))
            { return true; }
            return DualCombo.StartAttackPrefix(__instance, secondaryAttack, item, state, out __state);
        }

        if (!secondaryAttack)
        {
            // a special already buffered must not be outraced by a primary
            if (player != null && SpecialPending(player)) { return false; }
            // A non-dual primary only gives TreeChop a chance to begin and never changes the
            // attack.
            if (player != null) { TreeChop.Begin(player, item, family.Value, secondaryAttack); }
            return true;
        }

        // a special press in the same moment the current move started is refused
        if (state != null && state.Running && state.StartedAt >= Time.time) { return false; }

        Attack shared = item.m_shared?.m_secondaryAttack;
        if (shared == null) { return true; }

        Move cur = state != null ? state.Current : Move.None;
        // Example: a move that ended at 10.0 s still chains from a press at 10.2 s (0.2 is within
        // 0.25), but not from one at 10.3 s. With no ComboState, the current move is None
        // and nothing chains.
        bool chaining = state != null && (state.Running || Time.time - state.EndedAt <= ChainWindow);
        Move next = ComboGraph.Next(cur, Press.Special, chaining);

        // The original animation is saved before any change, so the finalizer can undo the rename
        // even if StartAttack throws.
        __state = new SpecialState { Shared = shared, Renamed = true, Animation = shared.m_attackAnimation };

        // a raider special swings with the primary attack's hit data; the secondary's own is restored by the finalizer
        Attack primary = item.m_shared.m_attack;
        if (family.Value == Family.Raider && primary != null)
        {
            // The secondary's own hit data is saved before the primary's overwrites it, because
            // the two share no fields afterwards.
            __state.Saved = HitData.Of(shared);
            HitData.Of(primary).ApplyTo(shared);
        }

        // The original StartAttack runs with this renamed animation, which is how the chosen
        // move's clip gets played.
        shared.m_attackAnimation = Families.SpecialTrigger(family.Value, next);

        return true;
    }

    // a special queued or held that the next primary must not outrace
    private static bool SpecialPending(Player p)
        => (Refs.QueuedSecond != null && Refs.QueuedSecond(p) > 0f)
        || (Refs.SecondaryHold != null && Refs.SecondaryHold(p));

    // restores the secondary attack's animation, hit data and stamina the prefix changed, on every exit
    internal static void StartAttackFinalizer(Humanoid __instance, SpecialState __state)
    {
        // This is called first on every exit, including the early returns and the dual path that
        // produced no state.
        DualCombo.EndStart();

        if (__state == null) { return; }
        Attack shared = __state.Shared;
        if (shared == null) { return; }
        if (__state.Renamed) { shared.m_attackAnimation = __state.Animation; }
        // Harmony runs finalizers after the postfix, so the postfix still sees the swapped values.
        __state.Saved?.ApplyTo(shared);
        if (__state.Stamina.HasValue) { shared.m_attackStamina = __state.Stamina.Value; }
    }

    internal static void StartAttackPostfix(Humanoid __instance, bool secondaryAttack, bool __result)
    {
        if (!__result || __instance != Player.m_localPlayer || Refs.CurrentAttack == null) { return; }
        Attack a = Refs.CurrentAttack(__instance);
        Family? family = FamilyItems.FamilyOf(__instance.GetCurrentWeapon());
        if (a == null || family == null) { return; }

        // The move is read back from the started attack, not taken from the prefix, so it matches
        // what actually started.
        Move move = MoveOf(a, family.Value, secondaryAttack);
        if (move == Move.None)
        {
            // an attack that is not one of our moves
            if (!secondaryAttack) { TreeChop.Started(__instance, a, family.Value); }
            return;
        }
        TreeChop.MoveStarted(__instance);

        // A fixed 40 degree vertical limit is applied to every recognized move. Raider and
        // battleaxe moves reset the last-chain multiplier; a dual move keeps the game's own, which
        // DualMoves.Written divides out.
        a.m_damageMultiplier = Families.Damage(family.Value, move);
        if (family.Value != Family.Dual) { a.m_lastChainDamageMultiplier = 1f; }
        a.m_maxYAngle = AimMath.MaxPitch;

        if (family.Value != Family.Dual) { return; }
        DualCombo.Started(__instance, a, move);
    }

    // whether the humanoid is in one of its own weapon family's moves
    internal static bool InOwnMove(Humanoid h) => OwnMove(h, out _) != Move.None;

    // the bend's two callers, one rule: a chop or a move whose aim bends
    internal static bool BendsNow(Humanoid h)
    {
        if (TreeChop.Bends(h)) { return true; }
        Move move = OwnMove(h, out Family family);
        return move != Move.None && Families.AimBends(family, move);
    }

    // the current attack's move; family is the wielded item's regardless
    private static Move OwnMove(Humanoid h, out Family family)
    {
        family = default;
        if (h == null || !h.InAttack() || Refs.CurrentAttack == null) { return Move.None; }

        Attack a = Refs.CurrentAttack(h);
        Family? f = FamilyItems.FamilyOf(h.GetCurrentWeapon());
        if (a == null || f == null) { return Move.None; }
        family = f.Value;
        // A running attack whose animation differs from the family's primary name is treated as a
        // special.
        return MoveOf(a, family, a.m_attackAnimation != Families.AttackName(family));
    }

    // a special's move comes from its trigger name; a primary's from the attack's chain level
    private static Move MoveOf(Attack a, Family family, bool secondary)
    {
        if (secondary)
        {
            // A trigger that names another family's move yields None, so a weapon swap cannot
            // credit the wrong family.
            return Families.ParseTrigger(a.m_attackAnimation, out Family f, out Move sm) && f == family
                ? sm
                : Move.None;
        }
        // A primary whose animation is not the family's own primary attack name is not one of our
        // moves.
        if (a.m_attackAnimation != Families.AttackName(family)) { return Move.None; }

        int step = Refs.ChainLevel != null ? Refs.ChainLevel(a) : 0;
        // chain steps 0..2 map to the first three moves
        return (Move)(1 + Mathf.Clamp(step, 0, 2));
    }
}
