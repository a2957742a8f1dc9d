/*
 * The rules of the vanilla tree chop, kept free of Unity so they stay testable. TreeChop gathers what the
 * game shows (the sweeps of the swing, the creatures around, the chain state) and asks these rules whether a
 * primary press plays the family's vanilla chop instead of its combo. Evaluate runs the sweeps in a fixed
 * order: the flat sweep first (no joint, a creature, or wood decide at once), then the pitched sweep for low
 * wood, then the three creature checks that can still refuse a chop.
 */
using System;

namespace ComboAxe
{
    /// <summary>How a press plays: its combo unchanged, or the vanilla chop, flat or with the look's pitch.</summary>
    public enum ChopPath { Unchanged, Flat, Pitched }

    /// <summary>Why the last decision went the way it did; TreeChop.LastDecision shows it.</summary>
    public enum ChopReason
    {
        NoOriginJoint,
        CreatureInSwing,
        NoWood,
        Wood,
        LowWood,
        CreatureAtPress,
        CreatureInComboSwing,
        CreatureApproaching
    }

    /// <summary>Which way a swing starting now faces.</summary>
    public enum SwingFacing { LookYaw, MoveDir, Body }

    /// <summary>
    /// Whether a primary press whose swing would hit wood and no creature plays the family's vanilla chop, and the
    /// numbers that decision rests on.
    /// </summary>
    public static class TreeChopRule
    {
        /// <summary>A press this soon after the last attack of the same name continues its chain (the game's rule).</summary>
        public const float ChainSeconds = 0.2f;
        /// <summary>The max Y angle a pitched chop opens to.</summary>
        public const float PitchedMaxYAngle = 40f;
        /// <summary>Pitch, in degrees, the look must reach below the weapon's own clamp for the pitched sweep.</summary>
        public const float MinPitchGain = 0.5f;
        /// <summary>Degrees the chop's facing may differ from the combo's before the combo swing is checked too.</summary>
        public const float FacingTolerance = 5f;
        /// <summary>A decision stands for a press this soon after it ...</summary>
        public const float ReuseSeconds = 0.35f;
        /// <summary>... turned by less than this many degrees ...</summary>
        public const float ReuseTurnDegrees = 10f;
        /// <summary>... and moved by less than this many metres.</summary>
        public const float ReuseMetres = 0.3f;

        // Metres the body travels before the chop's hit, per family and chain level.
        private static readonly float[] RaiderTravel = { 0.3f, 0.3f, 0.5f };
        private static readonly float[] ExecTravel = { 0.4f, 0.4f, 0.7f };
        private static readonly float[] DualTravel = { 0.3f, 0.4f, 0.6f };
        // Seconds from the press to the chop's hit, per family and chain level.
        private static readonly float[] RaiderHitDelay = { 0.35f, 0.35f, 0.45f };
        private static readonly float[] ExecHitDelay = { 0.55f, 0.55f, 0.7f };
        private static readonly float[] DualHitDelay = { 0.3f, 0.35f, 0.5f };
        // Seconds a started chop counts as playing, per family.
        private const float RaiderChopWindow = 1.2f;
        private const float ExecChopWindow = 1.6f;
        private const float DualChopWindow = 1.4f;

        /// <summary>The sweeps of one press: each returns false where the attack's origin joint is not found.</summary>
        public interface IChopSweeps
        {
            bool Flat(out Tally tally);
            bool Pitched(out Tally tally);
            bool CreatureAtPress();
            bool CreatureInComboSwing();
            bool CreatureApproaching();
        }

        /// <summary>What the rays of a sweep met.</summary>
        public struct Tally
        {
            public bool Creature;
            public bool Wood;
        }

        /// <summary>One ray hit as the sweep read it.</summary>
        public struct RayHit
        {
            public bool Self;
            public bool BehindSwing;
            public bool AttachedCart;
            public bool Character;
            public bool PassedThrough;
            public bool Tree;
        }

        /// <summary>The feature is on, the press is the local player's, and it is a primary press.</summary>
        public static bool Applies(bool active, bool localPlayer, bool secondary, Family family)
        {
            return active && localPlayer && !secondary;
        }

        public static string ComboAttack(Family f)
        {
            return Families.AttackName(f);
        }

        public static string VanillaAttack(Family f)
        {
            switch (f)
            {
                case Family.Raider:
                    return Families.RaiderAttack;
                case Family.Exec:
                    return Families.ExecAttack;
                case Family.Dual:
                    return Families.DualAttack;
                default:
                    throw new ArgumentOutOfRangeException(nameof(f), f, null);
            }
        }

        /// <summary>A started attack is the chop when it carries the family's vanilla name.</summary>
        public static bool IsChop(Family f, string attackAnimation)
        {
            return attackAnimation == VanillaAttack(f);
        }

        /// <summary>The game's chain rule: the previous attack of the same name, pressed soon after it, continues at its
        /// next level; anything else starts at 0.</summary>
        public static int ChainLevel(int chainLevels, bool sameName, int nextLevel, float timeSinceLastAttack)
        {
            return chainLevels > 1 && sameName && timeSinceLastAttack < ChainSeconds && nextLevel < chainLevels ? nextLevel : 0;
        }

        /// <summary>The level the combo's own swing starts at: dual axes always start from neutral.</summary>
        public static int ComboChainLevel(Family f, int level)
        {
            return f == Family.Dual ? 0 : level;
        }

        /// <summary>Look yaw when the game turns attacks to the look, else the move direction while moving, else the
        /// body.</summary>
        public static SwingFacing Facing(int level, bool towardsLook, bool moving)
        {
            if (towardsLook) return SwingFacing.LookYaw;
            return moving ? SwingFacing.MoveDir : SwingFacing.Body;
        }

        /// <summary>
        /// The path a press takes. No origin joint or a creature in the flat sweep: unchanged; wood in it: a chop;
        /// else, where the look reaches lower than the weapon's clamp, wood and no creature in the pitched sweep: a
        /// pitched chop. A chop is still refused when the body travels before the hit and a creature stands in reach
        /// at the press, when the combo would face another way and hit a creature, or when a creature approaches.
        /// </summary>
        public static ChopPath Evaluate<TSweeps>(ref TSweeps sweeps, bool travels, float flatReach, float facingTurn, out ChopReason reason)
            where TSweeps : IChopSweeps
        {
            if (!sweeps.Flat(out Tally flat))
            {
                reason = ChopReason.NoOriginJoint;
                return ChopPath.Unchanged;
            }
            if (flat.Creature)
            {
                reason = ChopReason.CreatureInSwing;
                return ChopPath.Unchanged;
            }
            ChopPath path;
            if (flat.Wood)
            {
                path = ChopPath.Flat;
                reason = ChopReason.Wood;
            }
            else if (flatReach > MinPitchGain && sweeps.Pitched(out Tally pitched) && pitched.Wood && !pitched.Creature)
            {
                path = ChopPath.Pitched;
                reason = ChopReason.LowWood;
            }
            else
            {
                reason = ChopReason.NoWood;
                return ChopPath.Unchanged;
            }
            if (travels && sweeps.CreatureAtPress())
            {
                reason = ChopReason.CreatureAtPress;
                return ChopPath.Unchanged;
            }
            if (facingTurn > FacingTolerance && sweeps.CreatureInComboSwing())
            {
                reason = ChopReason.CreatureInComboSwing;
                return ChopPath.Unchanged;
            }
            if (sweeps.CreatureApproaching())
            {
                reason = ChopReason.CreatureApproaching;
                return ChopPath.Unchanged;
            }
            return path;
        }

        /// <summary>A pitched chop opens the max Y angle to 40; any other keeps it.</summary>
        public static float ChopPitch(ChopPath path, float maxYAngle)
        {
            return path == ChopPath.Pitched ? Math.Max(maxYAngle, PitchedMaxYAngle) : maxYAngle;
        }

        /// <summary>The aim layer bends with a pitched chop.</summary>
        public static bool ChopBends(ChopPath path)
        {
            return path == ChopPath.Pitched;
        }

        /// <summary>
        /// Folds one ray hit into the tally and says whether the ray ends there. Self, hits behind the swing and an
        /// attached cart are passed over; a character is a creature unless the swing passes through it; wood marks
        /// the tally (not for a weapon that only hits tamed creatures); anything else ends the ray unless the attack
        /// hits through walls.
        /// </summary>
        public static bool AddHit(ref Tally tally, RayHit hit, bool tamedOnly, bool hitThroughWalls)
        {
            if (hit.Self || hit.BehindSwing || hit.AttachedCart) return false;
            if (hit.Character)
            {
                if (!hit.PassedThrough) tally.Creature = true;
                return false;
            }
            if (hit.Tree)
            {
                if (!tamedOnly) tally.Wood = true;
                return false;
            }
            return !hitThroughWalls;
        }

        /// <summary>
        /// The game's friend-or-foe answer: whether the swing passes through a character. A weapon for tamed
        /// creatures only passes through every other; foes and attacks that hit friends too are struck; a tamed
        /// attacker passes through its friends; players with PvP on strike friends that are not tamed.
        /// </summary>
        public static bool PassesThrough(bool attackerIsPlayer, bool attackerTamed, bool hitFriendly, bool attackerPvp,
            bool tamedOnly, bool enemy, bool targetTamed)
        {
            if (tamedOnly) return !targetTamed;
            if (enemy || hitFriendly) return false;
            if (attackerTamed) return true;
            return !(attackerIsPlayer && attackerPvp && !targetTamed);
        }

        /// <summary>
        /// A living creature ahead of the chop or of the combo whose gap closes, within the hit delay, to the attack's
        /// reach plus the travel. Closing counts the player's own speed toward it, and the creature's own only when
        /// it is alerted.
        /// </summary>
        public static bool Approaches(bool dead, float distance, float radius, float ownToward, float otherAway, bool alerted,
            float aheadOfChop, float aheadOfCombo, float range, float travel, float hitDelay)
        {
            if (dead || (aheadOfChop <= 0f && aheadOfCombo <= 0f)) return false;
            float closing = ownToward - (alerted ? otherAway : 0f);
            if (!(closing > 0f)) return false;
            return distance - radius - closing * hitDelay <= range + travel;
        }

        public static float ChopTravel(Family f, int level)
        {
            return PerLevel(f == Family.Raider ? RaiderTravel : f == Family.Exec ? ExecTravel : DualTravel, level);
        }

        public static float HitDelay(Family f, int level)
        {
            return PerLevel(f == Family.Raider ? RaiderHitDelay : f == Family.Exec ? ExecHitDelay : DualHitDelay, level);
        }

        public static float ChopWindow(Family f)
        {
            return f == Family.Raider ? RaiderChopWindow : f == Family.Exec ? ExecChopWindow : DualChopWindow;
        }

        private static float PerLevel(float[] table, int level)
        {
            return table[Math.Max(0, Math.Min(table.Length - 1, level))];
        }

        /// <summary>A travel blocked by a wall ends at the wall.</summary>
        public static float ClampTravel(float travel, bool blocked, float hitDistance)
        {
            return blocked ? Math.Max(0f, Math.Min(travel, hitDistance)) : travel;
        }

        /// <summary>The last decision stands for a press soon after it that turned and moved little.</summary>
        public static bool ReuseDecision(float age, float turnDegrees, float movedMetres)
        {
            return age < ReuseSeconds && turnDegrees < ReuseTurnDegrees && movedMetres < ReuseMetres;
        }

        /// <summary>A reused chop is checked again for approaching creatures; a reused combo is not.</summary>
        public static bool RecheckReused(Family f, ChopPath last)
        {
            return last != ChopPath.Unchanged;
        }

        /// <summary>An animator speed the chop left off 1.</summary>
        public static bool ResetsSpeed(float speed)
        {
            return speed != 1f;
        }

        /// <summary>The chop is the current attack, still in attack, inside its window.</summary>
        public static bool ChopPlays(bool isCurrent, bool inAttack, float sinceChop, float window)
        {
            return isCurrent && inAttack && sinceChop <= window;
        }

        /// <summary>No dual move running, nothing pending, none started this frame.</summary>
        public static bool DualNeutral(bool moveRunning, bool pressPending, bool startedThisFrame)
        {
            return !moveRunning && !pressPending && !startedThisFrame;
        }

        /// <summary>"family: reason", as TreeChop.LastDecision shows it.</summary>
        public static string Label(Family f, ChopReason reason)
        {
            return f + ": " + reason;
        }
    }
}
