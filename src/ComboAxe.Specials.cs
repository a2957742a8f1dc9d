using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>Special hits (secondary attack) of the combo weapons: they follow the combo graph like the light
    /// and heavy attacks.</summary>
    internal static class Specials
    {
        /// <summary>Time after a move ended in which a special still follows it.</summary>
        internal const float ChainWindow = 0.25f;

        /// <summary>While a combo runs, a queued special only chains at the chain point and where the graph allows it.</summary>
        internal static void HaveQueuedChainPostfix(Player __instance, ref bool __result)
        {
            // Only the local player is handled, and a missing CurrentAttack field leaves the
            // vanilla result untouched.
            if (__instance != Player.m_localPlayer || Refs.CurrentAttack == null) { return; }
            ComboState state = __instance.GetComponent<ComboState>();
            if (state == null || !state.Running
                || !FamilyItems.FamilyOf(__instance.GetCurrentWeapon()).HasValue) { return; }
            if (Refs.CurrentAttack(__instance) == null) { return; }
            // Only a queued special is overridden; any other queued chain keeps the game's own
            // answer.
            if (Refs.QueuedSecond != null && Refs.QueuedSecond(__instance) > 0f)
            {
                __result = Refs.ChainPointReached(__instance) && ComboGraph.ChainsAtChainPoint(state.Current, Press.Special);
            }
        }

        /// <summary>A special with a combo weapon plays the graph's next move: the secondary attack's animation is
        /// switched to that move's trigger, and for axes it takes the primary attack's hit values. The finalizer
        /// restores both.</summary>
        internal static bool StartAttackPrefix(Humanoid __instance, bool secondaryAttack, out SpecialState __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer) { return true; }
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            Family? family = FamilyItems.FamilyOf(weapon);
            if (!family.HasValue) { return true; }
            ComboState state = __instance.GetComponent<ComboState>();

            if (!secondaryAttack)
            {
                // A primary attack does not start while a special is queued or held.
                Player player = __instance as Player;
                // A non-player humanoid is never blocked here.
                return player == null || !SpecialPending(player);
            }
            // A move that already started this frame is not started again.
            if (state != null && state.Running && state.StartedAt >= Time.time) { return false; }

            Attack sec = weapon.m_shared?.m_secondaryAttack;
            if (sec == null) { return true; }
            Move current = state != null ? (Move)state.Current : Move.None;
            // A special still continues the combo within ChainWindow (0.25 s) after the last move
            // ended, e.g. ended at 10.0, pressed at 10.2: follow.
            bool follow = state != null && (state.Running || Time.time - state.EndedAt <= ChainWindow);
            Move next = ComboGraph.Next(current, Press.Special, follow);

            // The original animation is saved before anything on the shared Attack is changed,
            // because this Attack belongs to the item's shared data and the finalizer must restore
            // it.
            __state = new SpecialState { Animation = sec.m_attackAnimation };
            Attack prim = weapon.m_shared.m_attack;
            if (family == Family.Raider && prim != null)
            {
                __state.Saved = HitData.Of(sec);
                // Axes copy the primary attack's hit shape onto the secondary one only for this
                // call; Saved holds the originals for the finalizer.
                HitData.Of(prim).ApplyTo(sec);
            }
            sec.m_attackAnimation = Families.SpecialTrigger(family.Value, next);
            return true;
        }

        /// <summary>True while a special is queued or held - a primary attack must not start over it.</summary>
        private static bool SpecialPending(Player p)
        {
            return (Refs.QueuedSecond != null && Refs.QueuedSecond(p) > 0f)
                || (Refs.SecondaryHold != null && Refs.SecondaryHold(p));
        }

        internal static void StartAttackFinalizer(Humanoid __instance, SpecialState __state)
        {
            if (__state == null) { return; }
            // The weapon is read again; if it changed during the call, its secondary attack is the
            // one that gets restored.
            Attack sec = __instance.GetCurrentWeapon()?.m_shared?.m_secondaryAttack;
            if (sec == null) { return; }
            sec.m_attackAnimation = __state.Animation;
            if (__state.Saved != null) { __state.Saved.ApplyTo(sec); }
        }

        /// <summary>Sets the damage multiplier of a started combo move.</summary>
        internal static void StartAttackPostfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || Refs.CurrentAttack == null) { return; }
            Attack attack = Refs.CurrentAttack(__instance);
            Family? family = FamilyItems.FamilyOf(__instance.GetCurrentWeapon());
            if (attack == null || !family.HasValue) { return; }
            Move move = MoveOf(attack, family.Value, secondaryAttack);
            if (move == Move.None) { return; }
            // Only the move's multiplier applies; setting the last-chain multiplier to 1 keeps the
            // game from stacking its own chain bonus on top.
            attack.m_damageMultiplier = Families.Damage(family.Value, move);
            attack.m_lastChainDamageMultiplier = 1f;
        }

        /// <summary>The move a started attack resolved to - None if it is not a move of this family's combo.</summary>
        private static Move MoveOf(Attack a, Family family, bool secondary)
        {
            if (!secondary)
            {
                if (a.m_attackAnimation != Families.AttackName(family)) { return Move.None; }
                int chain = Refs.ChainLevel != null ? Refs.ChainLevel(a) : 0;
                // Chain level 0, 1 and 2 map to L1, L2 and L3; higher levels stay at L3.
                return Move.L1 + Mathf.Clamp(chain, 0, 2);
            }
            // A trigger from the other family resolves to None, so no damage is set for it.
            if (!Families.ParseTrigger(a.m_attackAnimation, out Family f, out Move m) || f != family) { return Move.None; }
            return m;
        }

        /// <summary>The secondary attack's original animation, plus (axes) its original hit values so they can be
        /// restored.</summary>
        internal sealed class SpecialState
        {
            public string Animation;
            public HitData Saved;
        }

        /// <summary>The Attack values that define a hit.</summary>
        internal sealed class HitData
        {
            private Attack.AttackType type;
            private bool hitTerrain, lowerDamagePerHit, hitThroughWalls, multiHit, pickaxeSpecial, harvest;
            private float range, height, heightChar1, heightChar2, offset, angle, rayWidth, rayWidthCharExtra, maxYAngle;
            private float spawnOnHitChance;
            private string originJoint;
            private Attack.HitPointType hitPointType;
            private DestructibleType resetChainIfHit;
            private GameObject spawnOnTrigger, spawnOnHit, projectile;

            internal static HitData Of(Attack a)
            {
                return new HitData
                {
                    type = a.m_attackType, hitTerrain = a.m_hitTerrain, lowerDamagePerHit = a.m_lowerDamagePerHit,
                    hitThroughWalls = a.m_hitThroughWalls, multiHit = a.m_multiHit, pickaxeSpecial = a.m_pickaxeSpecial,
                    harvest = a.m_harvest, range = a.m_attackRange, height = a.m_attackHeight,
                    heightChar1 = a.m_attackHeightChar1, heightChar2 = a.m_attackHeightChar2,
                    offset = a.m_attackOffset, angle = a.m_attackAngle, rayWidth = a.m_attackRayWidth,
                    rayWidthCharExtra = a.m_attackRayWidthCharExtra, maxYAngle = a.m_maxYAngle,
                    spawnOnHitChance = a.m_spawnOnHitChance, originJoint = a.m_attackOriginJoint,
                    hitPointType = a.m_hitPointtype, resetChainIfHit = a.m_resetChainIfHit,
                    spawnOnTrigger = a.m_spawnOnTrigger, spawnOnHit = a.m_spawnOnHit, projectile = a.m_attackProjectile
                };
            }

            internal void ApplyTo(Attack a)
            {
                a.m_attackType = type; a.m_hitTerrain = hitTerrain; a.m_lowerDamagePerHit = lowerDamagePerHit;
                a.m_hitThroughWalls = hitThroughWalls; a.m_multiHit = multiHit; a.m_pickaxeSpecial = pickaxeSpecial;
                a.m_harvest = harvest; a.m_attackRange = range; a.m_attackHeight = height;
                a.m_attackHeightChar1 = heightChar1; a.m_attackHeightChar2 = heightChar2;
                a.m_attackOffset = offset; a.m_attackAngle = angle; a.m_attackRayWidth = rayWidth;
                a.m_attackRayWidthCharExtra = rayWidthCharExtra; a.m_maxYAngle = maxYAngle;
                a.m_spawnOnHitChance = spawnOnHitChance; a.m_attackOriginJoint = originJoint;
                a.m_hitPointtype = hitPointType; a.m_resetChainIfHit = resetChainIfHit;
                a.m_spawnOnTrigger = spawnOnTrigger; a.m_spawnOnHit = spawnOnHit; a.m_attackProjectile = projectile;
            }
        }
    }
}
