/*
 * Decides, when the local player presses an axe's combo attack, whether to play that family's
 * vanilla chop instead, and tracks the chop once it starts. Begin first screens the press, then
 * Decision rebuilds Attack.FireRay's ray geometry to sweep the swing for wood and creatures and
 * passes the results to TreeChopRule for a verdict. On a chop verdict Begin renames the primary
 * attack so StartAttack picks the vanilla swing, and the patched postfix or finalizer put the name
 * back. Started then records the chop, and Chopping, Bends and MoveStarted consult that record.
 * The last sweep's inputs and verdict stay in static fields and are reused while the player,
 * facing and look barely change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// All state is static, so there is only one pending rename, one recorded chop and one cached
    /// sweep at any time.
    /// </summary>
    internal static class TreeChop
    {
        /// <summary>
        /// Passed to TreeChopRule.Applies on every press; Begin sets it false when screening or
        /// deciding throws, and only Init sets it true.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// Counts the chops Started has recorded; nothing here resets it.
        /// </summary>
        internal static int ChopsStarted;
        /// <summary>
        /// Label of the latest fresh verdict, or of a reused verdict overturned by an approaching
        /// creature; a reuse that stands leaves it as it was.
        /// </summary>
        internal static string LastDecision = "none";

        /// <summary>
        /// Cache of the last full sweep: when it ran, the attack, chain level, chop and combo
        /// forwards, look, position and travel it used, with its verdict in lastPath. sweptPrimary
        /// starts null, so the first press can never reuse it.
        /// </summary>
        private static float sweptAt = -10f;
        private static Attack sweptPrimary;
        private static Vector3 sweptChop;
        private static Vector3 sweptCombo;
        private static Vector3 sweptLook;
        private static Vector3 sweptFrom;
        private static int sweptLevel;
        private static float sweptTravel;
        private static ChopPath lastPath = ChopPath.Unchanged;

        /// <summary>
        /// The chop Started last recorded and when it began; Chopping, Bends and MoveStarted
        /// compare the humanoid's attacks against it.
        /// </summary>
        private static float chopAt = -10f;
        private static Attack chop;
        private static Family chopFamily;
        private static bool chopBends;

        /// <summary>
        /// Verdict Begin leaves for Started. Every Begin and every Started resets it, so a verdict
        /// whose attack never started cannot reach a later swing.
        /// </summary>
        private static ChopPath pending = ChopPath.Unchanged;
        /// <summary>
        /// The attack whose name and chain levels Begin swapped, with the family and level count
        /// RestoreName needs to put them back; null while nothing is swapped.
        /// </summary>
        private static Attack renamed;
        private static Family renamedFamily;
        private static int renamedLevels;

        /// <summary>
        /// Minimum stamina WouldStart asks for when the attack costs stamina.
        /// </summary>
        private const float StaminaFloor = 0.1f;
        /// <summary>
        /// Amount taken off the player's capsule radius for the travel cast, which keeps the shrunk
        /// radius at 0.05 m or more.
        /// </summary>
        private const float CapsuleSkin = 0.02f;

        /// <summary>
        /// Reflected accessors bound in Init: the player's HaveQueuedChain for Refuses, and the
        /// private previous-attack and next-chain-level fields read by ChainLevelOf and
        /// MoveStarted.
        /// </summary>
        private static Func<Player, bool> haveQueuedChain;
        private static AccessTools.FieldRef<Humanoid, Attack> previousAttack;
        private static AccessTools.FieldRef<Attack, int> nextChainLevel;
        /// <summary>
        /// Sweep masks: with or without terrain according to the attack's m_hitTerrain, characters
        /// only for the widened casts, and solid layers for the travel capsule cast.
        /// </summary>
        private static int maskNoTerrain, maskTerrain, maskCharacters, maskSolid;

        /// <summary>
        /// Must run before any Begin. It throws when Refs.CurrentAttack or HaveQueuedChain is
        /// missing, which leaves Active false. Both StartAttack hooks call RestoreName: the postfix
        /// runs first among postfixes, and the finalizer runs even when StartAttack throws, so a
        /// renamed attack does not keep the vanilla name after that call.
        /// </summary>
        internal static void Init(Harmony harmony)
        {
            if (Refs.CurrentAttack == null)
            {
                throw new MissingFieldException("Humanoid", "m_currentAttack");
            }
            var method = AccessTools.Method(typeof(Player), "HaveQueuedChain");
            if (method == null)
            {
                throw new MissingMethodException("Player", "HaveQueuedChain");
            }
            // Bound once as a delegate so Refuses can call the private method on every press
            // without reflection.
            haveQueuedChain = AccessTools.MethodDelegate<Func<Player, bool>>(method, null, true);
            previousAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
            nextChainLevel = AccessTools.FieldRefAccess<Attack, int>("m_nextAttackChainLevel");

            maskNoTerrain = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            maskTerrain = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            maskCharacters = LayerMask.GetMask(
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            maskSolid = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");

            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) }), postfix: new HarmonyMethod(
                AccessTools.Method(typeof(TreeChop), nameof(RestoreNamePostfix))) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) }), finalizer:
                new HarmonyMethod(AccessTools.Method(typeof(TreeChop), nameof(RestoreNameFinalizer))));
            Active = true;
            Plugin.Log.LogInfo("Vanilla tree chop: on (every axe family plays its vanilla chop " +
                               "when the swing would hit wood and no creature, low wood " +
                               "within the look pitch included; dual axes from neutral).");
        }

        /// <summary>
        /// Returns true only when it has turned this press into the vanilla chop. The rename stays
        /// in place until the next RestoreName, which the StartAttack patches and the next Begin
        /// both perform.
        /// </summary>
        internal static bool Begin(Player p, ItemDrop.ItemData weapon, Family family, bool secondary)
        {
            // Undoes any rename an earlier Begin left when no StartAttack followed, before the
            // attack's name is read below.
            RestoreName();
            pending = ChopPath.Unchanged;
            var qualifies = TreeChopRule.Applies(Active, p != null && p == Player.m_localPlayer,
                secondary, family);
            if (!qualifies)
            {
                return false;
            }
            var primary = weapon?.m_shared?.m_attack;
            // The name test passes only while the attack carries its combo name, so the restore
            // above must come first; attack types other than horizontal and vertical never
            // qualify.
            if (primary == null || primary.m_attackAnimation != TreeChopRule.ComboAttack(family)
                || !IsMelee(primary))
            {
                return false;
            }
            var chopLevels = FamilyItems.VanillaChainLevels(weapon);
            ChopPath path;
            // Any exception from the checks or the geometry switches the feature off instead of
            // disturbing the attack; the press then plays the combo.
            try
            {
                if (!WouldStart(p, weapon, primary))
                {
                    return false;
                }
                path = Decision(p, weapon, primary, family, chopLevels);
            }
            catch (Exception e)
            {
                Active = false;
                Plugin.Log.LogError($"Vanilla tree chop failed ({e.GetType().Name}: {e.Message}); it is off, " +
                                    "every axe keeps its combo.");
                return false;
            }
            if (path == ChopPath.Unchanged)
            {
                return false;
            }
            pending = path;
            // StartAttack picks the swing by this name; its postfix and finalizer restore the name.
            renamed = primary;
            renamedFamily = family;
            // The combo's chain count is saved before the vanilla one replaces it, so the chop
            // chains through its own levels and the combo gets its count back afterwards.
            renamedLevels = primary.m_attackChainLevels;
            primary.m_attackChainLevels = chopLevels;
            primary.m_attackAnimation = TreeChopRule.VanillaAttack(family);
            return true;
        }

        internal static void RestoreNamePostfix()
        {
            RestoreName();
        }

        internal static void RestoreNameFinalizer()
        {
            RestoreName();
        }

        /// <summary>
        /// Runs at most once per rename: after the first call renamed is null, so the postfix and
        /// finalizer both firing on one StartAttack restore only once.
        /// </summary>
        private static void RestoreName()
        {
            if (renamed != null)
            {
                renamed.m_attackAnimation = TreeChopRule.ComboAttack(renamedFamily);
                renamed.m_attackChainLevels = renamedLevels;
                renamed = null;
            }
        }

        /// <summary>
        /// Takes Begin's verdict whatever attack started, so a stale verdict never carries over.
        /// Only an attack named as the family's chop is recorded, with its pitch limit rewritten by
        /// ChopPitch from that verdict and its bending from ChopBends.
        /// </summary>
        internal static void Started(Humanoid h, Attack started, Family family)
        {
            var path = pending;
            pending = ChopPath.Unchanged;
            if (h == null || started == null || !TreeChopRule.IsChop(family, started.m_attackAnimation))
            {
                return;
            }
            started.m_maxYAngle = TreeChopRule.ChopPitch(path, started.m_maxYAngle);
            chop = started;
            chopAt = Time.time;
            chopFamily = family;
            chopBends = TreeChopRule.ChopBends(path);
            ChopsStarted++;
            var state = h.GetComponent<ComboState>();
            if (state == null)
            {
                return;
            }
            // A combo's read window and its hit already past must not answer the chop's swing.
            HitTracking.End(state);
            state.Current = Move.None;
        }

        /// <summary>
        /// Acts only once the recorded chop has become the humanoid's previous attack; ResetsSpeed
        /// then decides whether the animator's current speed goes back to 1 through the sync
        /// component.
        /// </summary>
        internal static void MoveStarted(Humanoid h)
        {
            if (h == null || chop == null || previousAttack == null
                || previousAttack.Invoke(h) != chop)
            {
                return;
            }
            var sync = h.GetComponent<ZSyncAnimation>();
            var animator = sync != null && Refs.AnimatorOf != null
                ? Refs.AnimatorOf.Invoke(sync)
                : null;
            if (animator != null && TreeChopRule.ResetsSpeed(animator.speed))
            {
                sync.SetSpeed(1f);
            }
        }

        /// <summary>
        /// True while ChopPlays accepts the recorded chop from whether it is still the current
        /// attack, whether the humanoid is in an attack, the time since it began and the family's
        /// window.
        /// </summary>
        internal static bool Chopping(Humanoid h)
        {
            if (h == null || chop == null || Refs.CurrentAttack == null)
            {
                return false;
            }
            var attack = Refs.CurrentAttack.Invoke(h);
            return TreeChopRule.ChopPlays(attack != null && attack == chop, h.InAttack(),
                Time.time - chopAt, TreeChopRule.ChopWindow(chopFamily));
        }

        /// <summary>
        /// Only for the local player, only when the chop's verdict asked for bending, and only
        /// while that chop is current and in progress.
        /// </summary>
        internal static bool Bends(Humanoid h)
        {
            if (!chopBends || h == null || chop == null || h != Player.m_localPlayer
                || Refs.CurrentAttack == null)
            {
                return false;
            }
            return Refs.CurrentAttack.Invoke(h) == chop && h.InAttack();
        }

        private static bool IsMelee(Attack a)
        {
            return a.m_attackType == Attack.AttackType.Horizontal
                   || a.m_attackType == Attack.AttackType.Vertical;
        }

        /// <summary>
        /// Screens out the states this check treats as blocking an attack, so no sweep runs for a
        /// press that would not swing. An attack with m_attackStamina 0 passes whatever the
        /// stamina; one that costs stamina needs HaveStamina to accept the 0.1 floor.
        /// </summary>
        private static bool WouldStart(Player p, ItemDrop.ItemData weapon, Attack primary)
        {
            if (Refuses(p) || p.InDodge() || !p.CanMove() || p.IsKnockedBack() || p.IsStaggering()
                || p.InMinorAction() || !weapon.HavePrimaryAttack())
            {
                return false;
            }
            return primary.m_attackStamina <= 0 || p.HaveStamina(StaminaFloor);
        }

        /// <summary>
        /// True while the player is mid-attack with no chain queued; a null player or an unbound
        /// delegate never refuses.
        /// </summary>
        internal static bool Refuses(Player p)
        {
            return p != null && haveQueuedChain != null && p.InAttack() && !haveQueuedChain(p);
        }

        /// <summary>
        /// Reuses the cached verdict when the same attack and chain level are pressed and
        /// ReuseDecision accepts the elapsed time, the largest angular change and the distance
        /// moved; otherwise it sweeps afresh and refreshes the whole cache.
        /// </summary>
        private static ChopPath Decision(Player p, ItemDrop.ItemData weapon, Attack primary,
                                         Family family, int chopLevels)
        {
            // The chop's level is read under the vanilla name; the combo's facing uses the combo's
            // own level, mapped through ComboChainLevel.
            var level = ChainLevelOf(p, chopLevels, TreeChopRule.VanillaAttack(family));
            var chopFacing = StartFacing(p, level);
            var comboFacing = StartFacing(p, TreeChopRule.ComboChainLevel(family,
                ChainLevelOf(p, primary.m_attackChainLevels, TreeChopRule.ComboAttack(family))));
            var chopForward = chopFacing * Vector3.forward;
            var comboForward = comboFacing * Vector3.forward;
            var look = p.GetLookDir();
            var position = p.transform.position;
            // The largest of three angular changes since the cached sweep. If the chop forward
            // turned 3°, the combo forward 5° and the look 12°, gap is 12.
            var gap = Mathf.Max(Vector3.Angle(chopForward, sweptChop),
                      Mathf.Max(Vector3.Angle(comboForward, sweptCombo),
                                Vector3.Angle(look, sweptLook)));
            var reuse = primary == sweptPrimary && level == sweptLevel
                        && TreeChopRule.ReuseDecision(Time.time - sweptAt, gap,
                               Vector3.Distance(position, sweptFrom));
            var sweeps = new Sweeps
            {
                P = p,
                Weapon = weapon,
                Primary = primary,
                Family = family,
                Level = level,
                ChopFacing = chopFacing,
                ComboFacing = comboFacing,
                TravelMetres = reuse ? sweptTravel : TravelBeforeHit(p, family, level, chopForward),
            };
            if (reuse)
            {
                // A reused verdict can still be overturned by a creature that has closed in since.
                // The cache then holds Unchanged, so later reuses also play the combo until a
                // fresh sweep runs.
                if (TreeChopRule.RecheckReused(family, lastPath) && sweeps.CreatureApproaching())
                {
                    lastPath = ChopPath.Unchanged;
                    LastDecision = TreeChopRule.Label(family, ChopReason.CreatureApproaching);
                }
                return lastPath;
            }
            // Angle between the attack direction at the attack's own pitch limit and at
            // PitchedMaxYAngle. It is 0 when the look pitch lies within both limits, since each
            // rotation then reaches the aim fully.
            var flatReach = Vector3.Angle(AttackDir(chopForward, look, primary.m_maxYAngle),
                                          AttackDir(chopForward, look, TreeChopRule.PitchedMaxYAngle));
            // Evaluate receives the sweeps so it can run the flat, pitched and creature checks it
            // needs; positive travel tells it the body moves before the hit.
            var path = TreeChopRule.Evaluate(ref sweeps, sweeps.TravelMetres > 0f, flatReach,
                Quaternion.Angle(chopFacing, comboFacing), out var reason);
            LastDecision = TreeChopRule.Label(family, reason);
            sweptPrimary = primary;
            sweptLevel = level;
            sweptTravel = sweeps.TravelMetres;
            sweptAt = Time.time;
            sweptChop = chopForward;
            sweptCombo = comboForward;
            sweptLook = look;
            sweptFrom = position;
            lastPath = path;
            return path;
        }

        /// <summary>
        /// One press's inputs packed for TreeChopRule's checks. Flat and Pitched sweep from where
        /// the body will be after TravelMetres along the chop facing; the creature checks sweep
        /// from the press position, the combo one along the combo facing at AimMath.MaxPitch. Each
        /// sweep check returns false when the origin joint is missing, and the creature checks also
        /// need a creature in the tally.
        /// </summary>
        private struct Sweeps : TreeChopRule.IChopSweeps
        {
            public Player P;
            public ItemDrop.ItemData Weapon;
            public Attack Primary;
            public Family Family;
            public int Level;
            public Quaternion ChopFacing;
            public Quaternion ComboFacing;
            public float TravelMetres;

            /// <summary>
            /// Facing due north with 1.5 m of travel moves every sweep origin 1.5 m north.
            /// </summary>
            private Vector3 Shift => ChopFacing * Vector3.forward * TravelMetres;

            public bool Flat(out TreeChopRule.Tally tally)
            {
                tally = default;
                return Sweep(P, Weapon, Primary, ChopFacing, Primary.m_maxYAngle, Shift, ref tally);
            }

            public bool Pitched(out TreeChopRule.Tally tally)
            {
                tally = default;
                return Sweep(P, Weapon, Primary, ChopFacing, TreeChopRule.PitchedMaxYAngle, Shift, ref tally);
            }

            public bool CreatureAtPress()
            {
                var tally = new TreeChopRule.Tally();
                return Sweep(P, Weapon, Primary, ChopFacing, Primary.m_maxYAngle, Vector3.zero, ref tally)
                       && tally.Creature;
            }

            public bool CreatureInComboSwing()
            {
                var tally = new TreeChopRule.Tally();
                return Sweep(P, Weapon, Primary, ComboFacing, AimMath.MaxPitch, Vector3.zero, ref tally)
                       && tally.Creature;
            }

            public bool CreatureApproaching()
            {
                return TreeChop.CreatureApproaching(P, Weapon, Primary, Family, Level,
                    ChopFacing * Vector3.forward, ComboFacing * Vector3.forward, TravelMetres);
            }
        }

        /// <summary>
        /// How far the body moves forward before the hit: ChopTravel for the level, cut short by a
        /// capsule cast of the player's own collider against solid layers. Zero, negative or NaN
        /// travel gives 0.
        /// </summary>
        private static float TravelBeforeHit(Player p, Family family, int level, Vector3 forward)
        {
            var travel = TreeChopRule.ChopTravel(family, level);
            if (!(travel > 0))
            {
                return 0;
            }
            var capsule = p.GetCollider();
            if (capsule == null)
            {
                // Without a collider the full travel is assumed.
                return travel;
            }
            var tf = capsule.transform;
            var center = tf.TransformPoint(capsule.center);
            // With radius 0.4 and height 1.8 this casts a 0.38 m capsule between sphere centres
            // 0.5 m above and below the centre.
            var radius = Mathf.Max(0.05f, capsule.radius - CapsuleSkin);
            var half = tf.up * Mathf.Max(0, capsule.height * 0.5f - capsule.radius);
            var blocked = Physics.CapsuleCast(center + half, center - half, radius, forward, out var hit,
                travel, maskSolid, QueryTriggerInteraction.Ignore);
            return TreeChopRule.ClampTravel(travel, blocked, blocked ? hit.distance : 0f);
        }

        // A creature that closes on the swing's path before the hit lands and that the swing
        // would not pass through.
        private static bool CreatureApproaching(Player p, ItemDrop.ItemData weapon, Attack a,
                                                Family family, int level, Vector3 chopForward,
                                                Vector3 comboForward, float travel)
        {
            var position = p.transform.position;
            // The player's velocity is scaled by the attack's speed factor before it is projected
            // onto each creature's direction.
            var velocity = p.GetVelocity() * a.m_speedFactor;
            var delay = TreeChopRule.HitDelay(family, level);
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var other = all[i];
                if (other == null || other == p)
                {
                    continue;
                }
                var to = other.transform.position - position;
                var distance = to.magnitude;
                // A creature within 1 mm has no direction of its own, so the chop forward stands
                // in for it.
                var direction = distance > 0.001f ? to / distance : chopForward;
                var ai = other.GetBaseAI();
                // Approaches receives each side's speed along the line between them, the
                // creature's alertness and how far ahead it lies along both swings; a creature the
                // swing would pass through never counts.
                if (TreeChopRule.Approaches(other.IsDead(), distance, other.GetRadius(),
                        Vector3.Dot(velocity, direction), Vector3.Dot(other.GetVelocity(), direction), ai != null && ai.IsAlerted(), Vector3.Dot(to, chopForward), Vector3.Dot(to, comboForward), a.m_attackRange, travel, delay)
                    && !PassesThrough(p, weapon, a, other))
                {
                    return true;
                }
            }
            return false;
        }

        // ----- Facing -----

        private static Quaternion StartFacing(Player p, int level)
        {
            var move = p.GetMoveDir();
            // Facing chooses among look yaw, move direction and body rotation from the chain
            // level, the player's look-direction setting and whether there is any move input.
            var facing = TreeChopRule.Facing(level, p.AttackTowardsPlayerLookDir,
                move.sqrMagnitude > 0);
            switch (facing)
            {
                case SwingFacing.LookYaw:
                    return p.GetLookYaw();
                case SwingFacing.MoveDir:
                    return Quaternion.LookRotation(move);
                default:
                    return p.transform.rotation;
            }
        }

        // ----- Sweep -----
        // Attack.FireRay's geometry turned to the given facing: the facing, yaw clamp, aim and
        // joint move together. It returns false where the joint the cast originates at is not
        // found on this body, so the check falls through untouched.
        private static bool Sweep(Player p, ItemDrop.ItemData weapon, Attack a, Quaternion facing,
                                  float maxYAngle, Vector3 shift, ref TreeChopRule.Tally tally)
        {
            if (!OriginJoint(p, a, facing, out var joint))
            {
                return false;
            }
            var forward = facing * Vector3.forward;
            var attackDir = AttackDir(forward, p.GetAimDir(joint), maxYAngle);
            // Putting the direction in the facing's frame lets each bend turn it about the
            // facing's own axes before it is turned back to world space.
            var localDir = Quaternion.Inverse(facing) * attackDir;
            var origin = joint + shift + Vector3.up * a.m_attackHeight
                         + facing * Vector3.right * a.m_attackOffset;
            var halfAngle = a.m_attackAngle / 2f;
            var mask = a.m_hitTerrain ? maskTerrain : maskNoTerrain;
            // Rays every 4° from -half to +half. m_attackAngle 90 gives 23 rays at -45, -41 … 43,
            // because the next step, 47, overshoots.
            for (var angle = -halfAngle; angle <= halfAngle; angle += 4f)
            {
                // Horizontal swings fan in yaw and vertical swings in pitch; any other type
                // repeats one unbent ray.
                var bend = a.m_attackType == Attack.AttackType.Horizontal
                    ? Quaternion.Euler(0f, -angle, 0f)
                    : a.m_attackType == Attack.AttackType.Vertical
                        ? Quaternion.Euler(angle, 0f, 0f)
                        : Quaternion.identity;
                var dir = facing * (bend * localDir);
                Cast(a, origin, dir, mask);
                // All rays add into the one tally the caller passed.
                Resolve(p, weapon, a, origin, dir, attackDir, ref tally);
            }
            return true;
        }

        // FireRay's attackDir: the aim's pitch over the facing, clamped to maxYAngle degrees.
        private static Vector3 AttackDir(Vector3 forward, Vector3 aim, float maxYAngle)
        {
            // Keeping the aim's height but taking the facing's horizontal part gives the aim's
            // pitch over the facing; RotateTowards then turns at most maxYAngle degrees toward it.
            // Forward (0,0,1) with aim (0,-1,1) pitches 45° down, and maxYAngle 10 yields a
            // direction 10° below the horizon.
            aim.x = forward.x;
            aim.z = forward.z;
            aim.Normalize();
            return Vector3.RotateTowards(forward, aim, Mathf.Deg2Rad * maxYAngle, 10f);
        }

        // The chain level the press would start for the attack of this name.
        private static int ChainLevelOf(Player p, int chainLevels, string name)
        {
            // The current attack, or else the previous one, counts only when its name matches; its
            // next chain level and the time since the last attack go to ChainLevel.
            var body = Refs.CurrentAttack.Invoke(p) ?? previousAttack.Invoke(p);
            var match = body != null && body.m_attackAnimation == name;
            return TreeChopRule.ChainLevel(chainLevels, match,
                match ? nextChainLevel.Invoke(body) : 0, p.GetTimeSinceLastAttack());
        }

        // The cast source turned to the facing; false where the origin joint is not found.
        private static bool OriginJoint(Player p, Attack a, Quaternion facing, out Vector3 joint)
        {
            var tf = p.transform;
            // With no joint named, the cast starts at the body's position and always succeeds.
            joint = tf.position;
            if (string.IsNullOrEmpty(a.m_attackOriginJoint))
            {
                return true;
            }
            var visual = p.GetVisual();
            var eye = visual != null
                ? Utils.FindChild(visual.transform, a.m_attackOriginJoint, default(Utils.IterativeSearchType))
                : null;
            if (eye == null)
            {
                return false;
            }
            // The joint's offset is taken into the body's local frame and then turned by facing,
            // giving where the joint would be if the body faced that way.
            joint = tf.position + facing * (Quaternion.Inverse(tf.rotation) * (eye.position - tf.position));
            return true;
        }

        /// <summary>
        /// Scratch buffers shared by every cast. Each non-alloc cast overwrites castHits, so
        /// AddHits copies its hits into rayHits before the next cast runs; rayHits starts sized for
        /// three casts of 50.
        /// </summary>
        private static readonly RaycastHit[] castHits = new RaycastHit[50];
        private static readonly List<RaycastHit> rayHits = new List<RaycastHit>(150);
        private static readonly IComparer<RaycastHit> byDistance = new ByDistance();

        private sealed class ByDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit x, RaycastHit y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }

        /// <summary>
        /// Rebuilds the attack's hit casts along one ray into rayHits. A ray width gives a sphere
        /// cast whose range is shortened by the width, plus wider character-only casts at the
        /// character heights when those are set; the second height is cast only when it differs
        /// from the first.
        /// </summary>
        private static void Cast(Attack a, Vector3 origin, Vector3 dir, int mask)
        {
            rayHits.Clear();
            if (a.m_attackRayWidth > 0)
            {
                AddHits(Physics.SphereCastNonAlloc(origin, a.m_attackRayWidth, dir, castHits,
                    Mathf.Max(0, a.m_attackRange - a.m_attackRayWidth), mask,
                    QueryTriggerInteraction.Ignore));
                if (a.m_attackRayWidthCharExtra > 0 || a.m_attackHeightChar1 != 0)
                {
                    var wide = a.m_attackRayWidth + a.m_attackRayWidthCharExtra;
                    var range = Mathf.Max(0, a.m_attackRange - wide);
                    AddHits(Physics.SphereCastNonAlloc(origin + Vector3.up * a.m_attackHeightChar1,
                        wide, dir, castHits, range, maskCharacters, QueryTriggerInteraction.Ignore));
                    if (a.m_attackHeightChar2 != a.m_attackHeightChar1)
                    {
                        AddHits(Physics.SphereCastNonAlloc(origin + Vector3.up * a.m_attackHeightChar2,
                            wide, dir, castHits, range, maskCharacters, QueryTriggerInteraction.Ignore));
                    }
                }
            }
            else
            {
                // Zero or negative width falls back to a thin raycast over the full range.
                AddHits(Physics.RaycastNonAlloc(origin, dir, castHits, a.m_attackRange, mask,
                    QueryTriggerInteraction.Ignore));
            }
            // Resolve reads the hits in this order, nearest first.
            rayHits.Sort(byDistance);
        }

        private static void AddHits(int count)
        {
            for (var i = 0; i < count; i++)
            {
                rayHits.Add(castHits[i]);
            }
        }

        private static void Resolve(Player p, ItemDrop.ItemData weapon, Attack a,
                                    Vector3 origin, Vector3 dir, Vector3 attackDir,
                                    ref TreeChopRule.Tally tally)
        {
            var tamedOnly = weapon.m_shared.m_tamedOnly;
            // Stops at the first hit for which AddHit reports the ray finished; each hit goes to
            // it with the weapon's tamed-only flag and the attack's hit-through-walls flag.
            for (var i = 0; i < rayHits.Count; i++)
            {
                if (TreeChopRule.AddHit(ref tally, Read(p, weapon, a, origin, dir, attackDir, rayHits[i]),
                        tamedOnly, a.m_hitThroughWalls))
                {
                    return;
                }
            }
        }

        private static TreeChopRule.RayHit Read(Player p, ItemDrop.ItemData weapon, Attack a,
                                                Vector3 origin, Vector3 dir, Vector3 attackDir,
                                                RaycastHit hit)
        {
            var r = new TreeChopRule.RayHit();
            var self = p.gameObject;
            // The player's own collider is flagged and read no further.
            r.Self = hit.collider.gameObject == self;
            if (r.Self)
            {
                return r;
            }
            // Attack.FireRay's point resolution for a hit that starts inside the collider.
            var point = hit.point;
            // A cast that starts inside a collider reports a zero point with the normal facing
            // back along the ray. The point is then estimated: the ray's far end for mesh
            // colliders, otherwise the collider's closest point to the origin.
            if (hit.normal == -dir && hit.point == Vector3.zero)
            {
                point = hit.collider is MeshCollider
                    ? origin + dir * a.m_attackRange
                    : hit.collider.ClosestPoint(origin);
            }
            // For swings narrower than 180°, a point level with or behind the origin along
            // attackDir does not count.
            r.BehindSwing = a.m_attackAngle < 180f && Vector3.Dot(point - origin, attackDir) <= 0f;
            if (r.BehindSwing)
            {
                return r;
            }
            // Self is checked again on the object the collider resolves to.
            var go = Projectile.FindHitObject(hit.collider);
            r.Self = go == self;
            if (r.Self)
            {
                return r;
            }
            var cart = go.GetComponent<Vagon>();
            // A cart attached to this player is skipped.
            r.AttachedCart = cart != null && cart.IsAttached(p);
            if (r.AttachedCart)
            {
                return r;
            }
            var character = go.GetComponent<Character>();
            r.Character = character != null;
            // Characters are judged only by whether the swing passes through them, everything else
            // only by whether it is wood.
            if (r.Character)
            {
                r.PassedThrough = PassesThrough(p, weapon, a, character);
            }
            else
            {
                r.Tree = IsWood(go);
            }
            return r;
        }

        // Attack.FireRay's pass-through answer for a character the chop sweep reaches.
        private static bool PassesThrough(Player p, ItemDrop.ItemData weapon, Attack a, Character c)
        {
            var ai = c.GetBaseAI();
            // A creature counts as an enemy by faction, or when it has an AI that can be
            // aggravated and the attacker is a player.
            var enemy = BaseAI.IsEnemy(p, c) || (ai != null && ai.IsAggravatable() && p.IsPlayer());
            return TreeChopRule.PassesThrough(p.IsPlayer(), p.IsTamed(), a.m_hitFriendly, p.IsPVPEnabled(),
                weapon.m_shared.m_tamedOnly, enemy, c.IsTamed());
        }

        private static bool IsWood(GameObject go)
        {
            // Wood means an IDestructible whose type flags include Tree; an object without one is
            // never wood.
            var destructible = go.GetComponent<IDestructible>();
            return destructible != null &&
                   (destructible.GetDestructibleType() & DestructibleType.Tree) != 0;
        }
    }
}
