using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// Drives two-axe combo chains. While a dual-axe move runs, the local player's button
    /// state is hidden from the game and fed through <see cref="DualInput"/>; the press it
    /// keeps pending only starts the next move once its window fires.
    /// </summary>
    internal static class DualCombo
    {
        /// <summary>
        /// Written into the game's queued-attack timers on every frame a move runs, so it only
        /// needs to stay positive for one frame. HaveQueuedChain reads any value above 0 as queued.
        /// </summary>
        const float QueueSeconds = 0.5f;

        /// <summary>
        /// Null means no press waits. A press is valid only for the attack stored in pendingFor.
        /// </summary>
        static Press? pending;               // who starts the next move, when it fires
        static Attack pendingFor;            // the attack the pending press belongs to

        internal struct Clock
        {
            public Attack Attack;
            public Move Move;
            public float Time;
            public bool Ended;
        }

        /// <summary>
        /// Shared buffer, refilled by each GetCurrent/GetNext clip-info call, so read it right
        /// after filling.
        /// </summary>
        static readonly List<AnimatorClipInfo> infos = new List<AnimatorClipInfo>(4);

        /// <summary>The dual-axe move running right now, and where it is.</summary>
        internal static Clock Running(Player p)
        {
            var c = new Clock { Move = Move.None };
            if (p == null || Refs.CurrentAttack == null || !p.InAttack()) return c;

            var attack = Refs.CurrentAttack(p);
            var m = HitTracking.DualMoveOf(attack);
            if (m == Move.None || attack.IsDone()) return c;

            c.Attack = attack;
            c.Move = m;
            // The clock is always read from the Shield-variant clip name of the move.
            c.Time = ClipTime(AnimatorOf(p), Families.ClipName(Family.Dual, m, Variant.Shield));
            c.Ended = DualMoves.Ended(m, c.Time);
            return c;
        }

        /// <summary>Seconds into <paramref name="clip"/>, honouring an in-flight transition.</summary>
        internal static float ClipTime(Animator a, string clip)
        {
            if (a == null) return 0f;

            bool transitioning = a.IsInTransition(0);
            string next = null;
            if (transitioning)
            {
                // The next clip's name must be taken before the buffer is refilled with the
                // current clips below.
                a.GetNextAnimatorClipInfo(0, infos);
                next = TopClip(infos);
            }
            a.GetCurrentAnimatorClipInfo(0, infos);

            // None, when the clip is neither the incoming clip nor the top current clip, reads as
            // time 0.
            switch (DualExit.ClockFrom(clip, TopClip(infos), next, transitioning))
            {
                case DualExit.ClockSource.Next:
                    return Seconds(a.GetNextAnimatorStateInfo(0));
                case DualExit.ClockSource.Current:
                    return Seconds(a.GetCurrentAnimatorStateInfo(0));
                default:
                    return 0f;
            }
        }

        /// <summary>The clip with the highest weight in the current layer-0 state.</summary>
        internal static string CurrentClip(Animator a)
        {
            if (a == null) return null;
            a.GetCurrentAnimatorClipInfo(0, infos);
            return TopClip(infos);
        }

        static string TopClip(List<AnimatorClipInfo> list)
        {
            AnimationClip best = null;
            float blend = -1f;
            foreach (var info in list)
                if (info.clip != null && info.weight > blend)
                {
                    best = info.clip;
                    blend = info.weight;
                }
            return best != null ? best.name : null;
        }

        internal static float Seconds(AnimatorStateInfo s)
        {
            // Negative normalized time is clamped to 0. Past the end it keeps growing: 1.2 of a
            // 1.5 s state gives 1.8 s, which lets exit tails be compared against the clip length.
            return Mathf.Max(0f, s.normalizedTime) * s.length;
        }

        static Player animFor;
        static Animator anim;

        internal static Animator AnimatorOf(Player p)
        {
            // The cache is reset when the player changes or the cached Animator has been
            // destroyed.
            if (animFor == p && anim != null) return anim;
            var sync = p.GetComponent<ZSyncAnimation>();
            anim = sync != null && Refs.AnimatorOf != null ? Refs.AnimatorOf(sync) : null;
            animFor = p;
            return anim;
        }

        /// <summary>The families' input fields and methods bind or not together.</summary>
        static bool InputRefsBound
        {
            get
            {
                // If any one of these is unbound, the whole dual path stands down and the game's
                // own input and answers apply.
                return Refs.AttackPress != null && Refs.AttackHold != null &&
                       Refs.SecondaryPress != null && Refs.SecondaryHold != null &&
                       Refs.QueuedAttack != null && Refs.QueuedSecond != null &&
                       Refs.CurrentAttack != null;
            }
        }

        // -------------------------------------------------------------------
        // Player.UpdateAttack
        // -------------------------------------------------------------------
        internal struct InputState
        {
            public bool Hidden;
            public bool Attack, AttackHold, Secondary, SecondaryHold;
            public Attack Tail;          // the move whose exit tail is running
            public Move TailMove;
            public float TailTime;
        }

        /// <summary>Runs the input/chain logic for one UpdateAttack frame.</summary>
        internal static void AttackInputPrefix(Player __instance, out InputState __state)
        {
            __state = default(InputState);
            // Only the local player's input is rewritten.
            if (__instance != Player.m_localPlayer || !InputRefsBound) return;

            var family = FamilyItems.FamilyOf(__instance.GetCurrentWeapon());
            if (family != Family.Dual)
            {
                // Leaving dual axes drops any pending press.
                pending = null;
                pendingFor = null;
                return;
            }

            var c = Running(__instance);
            if (c.Move == Move.None || c.Ended)
            {
                if (pending != null)
                {
                    Plugin.Log.LogDebug($"[Dual] pending {pending} discarded: the move ended");
                    // Clears the timers this prefix armed earlier, so the discarded press cannot
                    // start an attack through the game's own queue.
                    Refs.QueuedAttack(__instance) = 0f;
                    Refs.QueuedSecond(__instance) = 0f;
                }
                pending = null;
                pendingFor = null;

                // A finished move still in its exit tail is handed to the finalizer.
                if (c.Move != Move.None && DualExit.InTail(c.Move, c.Time,
                        DualTail.ExitFrames(c.Move)))
                {
                    __state.Tail = c.Attack;
                    __state.TailMove = c.Move;
                    __state.TailTime = c.Time;
                }
                return;
            }

            if (pendingFor != c.Attack)       // a stale press never fires a later move
            {
                pending = null;
                pendingFor = c.Attack;
            }

            // The real buttons are saved before being hidden; Hidden tells the finalizer to
            // restore them.
            __state = new InputState
            {
                Hidden = true,
                Attack = Refs.AttackPress(__instance),
                AttackHold = Refs.AttackHold(__instance),
                Secondary = Refs.SecondaryPress(__instance),
                SecondaryHold = Refs.SecondaryHold(__instance)
            };

            var was = pending;
            pending = DualInput.Step(pending, c.Move, c.Time,
                __state.Attack, __state.Secondary,
                __state.AttackHold, __state.SecondaryHold);
            if (pending != was)
                Plugin.Log.LogDebug($"[Dual] {c.Move} t={c.Time:0.000}: pending {pending?.ToString() ?? "none"}");

            // With the raw buttons cleared, UpdateAttack can only start or queue through the
            // timers set below, driven by the pending press.
            Refs.AttackPress(__instance) = false;
            Refs.AttackHold(__instance) = false;
            Refs.SecondaryPress(__instance) = false;
            Refs.SecondaryHold(__instance) = false;

            // At most one timer is armed, matching the pending press; the other is zeroed each
            // frame.
            Refs.QueuedAttack(__instance) = pending == Press.Primary ? QueueSeconds : 0f;
            Refs.QueuedSecond(__instance) = pending == Press.Special ? QueueSeconds : 0f;
        }

        /// <summary>
        /// Lets an exit tail react to this frame's input, then puts the hidden input
        /// fields back.
        /// </summary>
        internal static void AttackInputFinalizer(Player __instance, InputState __state)
        {
            if (__state.Tail != null)
                DualTail.AfterAttackInput(__instance, __state.Tail, __state.TailMove, __state.TailTime);

            // Tail and Hidden are never both set, so restoring applies only to frames where input
            // was hidden.
            if (!__state.Hidden || !InputRefsBound)
                return;
            Refs.AttackPress(__instance) = __state.Attack;
            Refs.AttackHold(__instance) = __state.AttackHold;
            Refs.SecondaryPress(__instance) = __state.Secondary;
            Refs.SecondaryHold(__instance) = __state.SecondaryHold;
        }

        /// <summary>
        /// Whether a dual-axe chain is queued right now. Outside a dual-axe move the
        /// vanilla answer stands; after a move ended any queued or held button counts;
        /// while it runs, only the pending press for this attack whose window fires now.
        /// </summary>
        internal static bool HaveQueuedChain(Player p, bool vanilla)
        {
            if (!InputRefsBound)
                return vanilla;

            var c = Running(p);
            if (c.Move == Move.None)
                return vanilla;

            if (c.Ended)
                return Refs.QueuedAttack(p) > 0f || Refs.QueuedSecond(p) > 0f
                    || Refs.AttackHold(p) || Refs.SecondaryHold(p);

            return pendingFor == c.Attack && DualInput.FiresNow(pending, c.Move, c.Time,
                Refs.ChainPointReached(p));
        }

        /// <summary>
        /// The stance between two dual-axe moves: no move running, nothing pending, and no
        /// move started this frame.
        /// </summary>
        internal static bool Neutral(Player p, ComboState st)
        {
            var c = Running(p);
            return TreeChopRule.DualNeutral(
                c.Move != Move.None && !c.Ended, pending != null,
                st != null && st.Running && st.StartedAt >= Time.time);
        }

        static Move wantStart = Move.None;

        // -------------------------------------------------------------------
        // Humanoid.StartAttack
        // -------------------------------------------------------------------

        internal static bool StartAttackPrefix(Humanoid h, bool secondary,
            ItemDrop.ItemData weapon, ComboState st, out Specials.SpecialState state)
        {
            state = null;
            // Cleared on every call, so a refused or passed-through start leaves no chosen move
            // behind.
            wantStart = Move.None;
            var p = h as Player;
            if (p == null || !InputRefsBound) return true;

            // A move that started this frame is not restarted.
            if (st != null && st.Running && st.StartedAt >= Time.time) return false;

            var press = secondary ? Press.Special : Press.Primary;
            var c = Running(p);
            bool running = c.Move != Move.None && !c.Ended;

            if (running)
            {
                // While a move runs, only the pending press for it may start the next one,
                // and only once its window fires.
                if (pending != press || pendingFor != c.Attack ||
                    !DualInput.FiresNow(pending, c.Move, c.Time, Refs.ChainPointReached(p)))
                    return false;
            }

            // With no move running, the press picks the chain's opening move from None.
            var move = DualInput.NextMove(running ? c.Move : Move.None, c.Time, press);
            if (move == Move.None) return false;

            // Not on the ground: no secondary move.
            if (secondary && !h.IsOnGround())
                return false;

            var axe = weapon != null ? weapon.m_shared?.m_attack : null;
            var attack = secondary ? (weapon != null ? weapon.m_shared?.m_secondaryAttack : null) : axe;
            // Without both attack definitions, the game's own start proceeds with no state and no
            // chosen move.
            if (axe == null || attack == null) return true;

            // The original stamina, and for a secondary also the animation name and hit data, are
            // kept here before being overwritten on the shared attack.
            state = new Specials.SpecialState { Shared = attack, Stamina = attack.m_attackStamina };
            float axeStamina = axe.m_attackStamina;

            if (secondary)
            {
                state.Renamed = true;
                state.Animation = attack.m_attackAnimation;
                state.Saved = Specials.HitData.Of(attack);
                // A secondary move hits with the primary axe's hit data and plays the move's own
                // trigger.
                Specials.HitData.Of(axe).ApplyTo(attack);
                attack.m_attackAnimation = Families.SpecialTrigger(Family.Dual, move);
            }
            // Stamina for either button is derived from the primary axe's stamina.
            attack.m_attackStamina = DualMoves.Stamina(move, axeStamina);
            wantStart = move;
            return true;
        }

        /// <summary>Forgets the move chosen by the last StartAttack.</summary>
        internal static void EndStart()
        {
            wantStart = Move.None;
        }

        // -------------------------------------------------------------------
        // Attack.Start  - chain entry picked by the buttons
        // -------------------------------------------------------------------
        internal static void AttackStartPrefix(Attack __instance,
            ref Attack previousAttack, ref float timeSinceLastAttack)
        {
            var m = wantStart;
            // Only moves up to L3 in enum order set a chain level; later moves keep the game's
            // chain.
            if (m == Move.None || m > Move.L3 || __instance == null) return;
            if (Refs.ChainLevel == null) return;
            if (__instance.m_attackAnimation != Families.AttackName(Family.Dual)) return;

            // Clearing the previous attack and its elapsed time stops the chain level being worked
            // out from the last swing. The level then comes only from the chosen move.
            previousAttack = null;
            timeSinceLastAttack = 0f;
            Refs.ChainLevel(__instance) = DualMoves.LevelOf(m);
        }

        /// <summary>Records the decision that just produced an attack instance.</summary>
        internal static void Started(Humanoid h, Attack started, Move m)
        {
            // The recorded move is m, even when it differs from the input's choice.
            if (wantStart != Move.None && m != wantStart)
                Plugin.Log.LogWarning($"[Dual] started {m}, the input chose {wantStart}");

            started.m_speedFactor = 0f;

            HitTracking.RegisterDual(started, m);

            // The decision is spent; what was pending never carries over to the next attack.
            pending = null;
            pendingFor = null;

            Plugin.Log.LogDebug($"[Dual] {m} started (stamina {started.m_attackStamina:0.##}, " +
                $"first event x{started.m_damageMultiplier:0.####})");
        }
    }

    /// <summary>When the exit tail of a dual-axe move may stop.</summary>
    public static class DualExit
    {
        /// <summary>Sticks under this magnitude do not count as movement input.</summary>
        public const float MoveInputThreshold = 0.1f;

        /// <summary>The animator state that keeps walking while a tail runs out.</summary>
        public const string MovementState = "Base Layer.Movement";

        /// <summary><see cref="MovementState"/> as the animator hashes it.</summary>
        public const uint MovementStateHash = 3885065915U;

        /// <summary>Cross-fade for a cut-short tail.</summary>
        public const float CutFadeSeconds = 0.2f;

        /// <summary>The trigger that cuts a tail.</summary>
        public const string CutTrigger = "comboaxe_dual_tailcut";

        /// <summary>The time left for a cut trigger to settle.</summary>
        public const float CutSettleSeconds = 0.1f;

        /// <summary>
        /// Whether the exit tail is still running clip frames at <paramref name="clipTime"/>:
        /// the move has ended and the time is still inside the clip with its exit frames.
        /// </summary>
        public static bool InTail(Move m, float clipTime, int exitFrames)
        {
            // No exit frames means no tail. The 0.0001 s slack keeps the last frame inside the
            // tail despite float error.
            return exitFrames > 0 && DualMoves.HasExitTail(m) &&
                   DualMoves.Ended(m, clipTime) &&
                   clipTime < DualMoves.ClipLength(m, exitFrames) + DualMoves.TimeEpsilon;
        }

        /// <summary>Whether a movement stick is held (enough to cut the exit tail).</summary>
        public static bool IsMoveInput(float moveDirMagnitude)
        {
            return moveDirMagnitude > MoveInputThreshold;
        }

        /// <summary>What a dual-axe exit tail does with the frames that follow it.</summary>
        public enum TailStep
        {
            /// <summary>Nothing acted: play on to the clip's end.</summary>
            Play,
            /// <summary>The player asked for a new move: it starts and overrides the tail.</summary>
            FreshMove,
            /// <summary>A movement input, block, dodge or jump: the tail is cut.</summary>
            Cut
        }

        /// <summary>One frame of the tail's logic. A fresh move wins over everything else.</summary>
        public static TailStep Step(bool freshMoveStarted,
            bool moveInput, bool blockInput, bool dodgeQueued, bool jumpInput)
        {
            if (freshMoveStarted) return TailStep.FreshMove;
            // Any one of the four inputs cuts the tail. With none of them, the clip plays on.
            if (!(moveInput || blockInput || dodgeQueued || jumpInput)) return TailStep.Play;
            return TailStep.Cut;
        }

        /// <summary>Whether a cut settles through a short cross-fade (not for a jump).</summary>
        public static bool CutCrossFades(bool jumpInput)
        {
            // A jump cuts at once, without the CutFadeSeconds cross-fade.
            return !jumpInput;
        }

        /// <summary>
        /// A fresh trigger for the same move while that move's own exit tail is running.
        /// </summary>
        public static bool FreshOverOwnTail(Move running, Move fresh, float runningClipTime)
        {
            return fresh == running && TriggerHygiene.StartsFresh(fresh) &&
                   DualMoves.Ended(running, runningClipTime);
        }

        /// <summary>
        /// Whether a remote cut may end the tail of <paramref name="m"/>: the move has an
        /// exit tail and its accept time has been reached.
        /// </summary>
        public static bool RemoteCutAllowed(Move m, float clipTime)
        {
            // The same 0.0001 s slack lets a clock landing just short of the accept time still
            // count.
            return DualMoves.HasExitTail(m) &&
                   clipTime >= DualMoves.AcceptTime(m) - DualMoves.TimeEpsilon;
        }

        /// <summary>Which frame of the animator clock a clip's time is read from.</summary>
        public enum ClockSource
        {
            None,
            /// <summary>The outgoing clip: still the top layer-0 state.</summary>
            Current,
            /// <summary>The incoming clip of a transition.</summary>
            Next,
        }

        /// <summary>
        /// Where a clip's time lives on a layer-0 animator clock, given both top clips and
        /// whether a transition is running.
        /// </summary>
        public static ClockSource ClockFrom(string clip, string currentClip, string nextClip,
            bool inTransition)
        {
            if (clip == null) return ClockSource.None;
            // During a transition the incoming clip wins, even when the same clip is also the
            // current one.
            if (inTransition && nextClip == clip) return ClockSource.Next;
            return currentClip == clip ? ClockSource.Current : ClockSource.None;
        }
    }
}
