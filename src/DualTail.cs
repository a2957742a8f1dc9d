/*
 * Keeps a per-move exit tail length and cuts a playing tail by crossfading layer 0 to the Movement
 * state. SetExits fills the table that ExitFrames, Describe and TailPlaying read. For the local
 * player, AfterAttackInput cuts on movement, block or dodge input, and JumpPrefix forces a jump
 * made during the tail. Cut then stops the attack, records it and sets the "comboaxe_dual_tailcut"
 * trigger. CutRemote does the same crossfade on its own for a ZSyncAnimation's animator. The
 * fields jumpedFor and jumpedAt let AfterAttackInput skip a cut right after a jump, and cutFor and
 * cutAt let JumpPrefix force a jump right after a cut.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// The runtime side of the no-input exit tail: the frames a linking move's clip carries
    /// after the move's own end, cut short by movement, block, dodge or jump input.
    /// </summary>
    internal static class DualTail
    {
        /// <summary>
        /// One slot per move, read by (int)m - 1 like the rows in DualMoves; all zero until
        /// SetExits runs.
        /// </summary>
        private static readonly int[] exits = new int[9];

        internal static void SetExits(int[] frames)
        {
            for (int i = 0; i < exits.Length; ++i)
                exits[i] = frames != null && i < frames.Length ? frames[i] : 0;
            Plugin.Log.LogInfo("Dual no-input exit tails (60 fps frames, cancelled by any input): " + Describe());
        }

        internal static int ExitFrames(Move m)
        {
            // Gives 0 for None or any move outside L1..H3 instead of throwing.
            return (int)m < (int)Move.L1 || (int)m > (int)Move.H3 ? 0 : exits[(int)m - 1];
        }

        internal static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Move m in Families.Moves)
            {
                if (!DualMoves.HasExitTail(m)) continue;
                // For example, 12 frames print as 0.200 s.
                sb.Append(string.Format("{0} {1} ({2:0.000} s); ", m, ExitFrames(m), DualMoves.ExitLength(ExitFrames(m))));
            }
            return sb.Append("S1-S3 and H3 none.").ToString();
        }

        private static bool TailPlaying(Player p, out Attack attack, out Move move, out float time)
        {
            var snap = DualCombo.Running(p);
            attack = snap.Attack;
            move = snap.Move;
            time = snap.Time;
            // The outs are filled even when this returns false; the tail test uses the move's own
            // exit frame count.
            return move != Move.None && DualExit.InTail(snap.Move, snap.Time, ExitFrames(snap.Move));
        }

        /// <summary>
        /// Starts far in the past so the 0.1 s window in JumpPrefix cannot match before the first
        /// cut.
        /// </summary>
        private static float cutAt = -10f;

        /// <summary>
        /// After an attack press on the current move, cuts its exit tail when DualExit.Step says
        /// the movement, block or dodge input ends it.
        /// </summary>
        internal static void AfterAttackInput(Player p, Attack tail, Move m, float time)
        {
            if (p == null || tail == null || Refs.CurrentAttack == null)
                return;
            Attack now = Refs.CurrentAttack.Invoke(p);
            // Only the same attack, still running, may be cut.
            if (now != tail || tail.IsDone()) return;

            // A jump in the same press already ended the tail (JumpPrefix); no cut then.
            if (jumpedFor == tail && Time.time - jumpedAt < 0.5f * Time.fixedDeltaTime)
                return;

            bool moving = DualExit.IsMoveInput(p.GetMoveDir().magnitude);
            bool block = Refs.Blocking != null && Refs.Blocking.Invoke(p);
            bool dodge = Refs.QueuedDodge != null && Refs.QueuedDodge.Invoke(p) > 0f;
            // Cuts only when Step returns Cut; the first and last arguments are false on this
            // path.
            if (DualExit.Step(false, moving, block, dodge, false) != DualExit.TailStep.Cut)
                return;

            // The logged reason is the first true input in the order movement, block, dodge.
            Cut(p, tail, m, time, moving ? "movement" : block ? "block" : "dodge");
        }

        private static float jumpedAt = -10f;
        private static Attack jumpedFor;
        private static bool warnedNoState;

        /// <summary>
        /// A jump of the local player during the exit tail is forced and ends the tail; a jump
        /// within 0.1 s of a cut on the same attack is forced too.
        /// </summary>
        internal static void JumpPrefix(Character __instance, ref bool force)
        {
            // Only unforced jumps of the local player are handled; the Player cast below relies on
            // that equality check.
            if (force || __instance == null || __instance != Player.m_localPlayer || Refs.CurrentAttack == null)
                return;
            Player p = (Player)__instance;
            Attack attack;
            Move m;
            float t;
            if (TailPlaying(p, out attack, out m, out t))
            {
                // Forcing the jump ends the tail. The recorded attack and time make
                // AfterAttackInput skip its own cut for the same press.
                force = true;
                jumpedFor = attack;
                jumpedAt = Time.time;
                Plugin.Log.LogDebug(string.Format("[Dual] {0} exit tail ended by a jump at t={1:0.000}", m, t));
                return;
            }
            Attack now = Refs.CurrentAttack.Invoke(p);
            // After a cut, a jump on the same attack within 0.1 s is forced as well.
            if (now != null && now == cutFor && Time.time - cutAt <= DualExit.CutSettleSeconds)
                force = true;
        }

        private static Attack cutFor;

        private static void Cut(Player p, Attack attack, Move m, float time, string why)
        {
            Animator anim = DualCombo.AnimatorOf(p);
            // Does nothing mid-transition or when layer 0 no longer plays this move's clip, so the
            // attack is stopped only when the crossfade happens.
            if (anim == null || anim.IsInTransition(0) || DualCombo.CurrentClip(anim) != Families.ClipName(Family.Dual, m, Variant.Shield))
                return;
            if (!HasMovementState(anim)) return;
            // Crossfades to Movement over 0.2 s of fixed time on layer 0.
            anim.CrossFadeInFixedTime(MovementState, DualExit.CutFadeSeconds, 0);
            attack.Stop();
            // Recorded for the 0.1 s jump window in JumpPrefix.
            cutFor = attack;
            cutAt = Time.time;
            // Remotes cut their own copy of the tail on this trigger.
            ZSyncAnimation z = p.GetComponent<ZSyncAnimation>();
            if (z != null) z.SetTrigger(DualExit.CutTrigger);
            Plugin.Log.LogDebug(string.Format("[Dual] {0} exit tail cut at t={1:0.000} of {2:0.000} s ({3})",
                m, time, DualMoves.ClipLength(m, ExitFrames(m)), why));
        }

        private static bool HasMovementState(Animator anim)
        {
            if (anim.HasState(0, MovementState)) return true;
            // warnedNoState makes the warning appear only once, while the missing state keeps
            // blocking every cut.
            if (!warnedNoState)
            {
                warnedNoState = true;
                Plugin.Log.LogWarning("No 'Base Layer.Movement' state in the player animator: Dual exit tails play out instead of being cut.");
            }
            return false;
        }

        internal static void CutRemote(ZSyncAnimation z)
        {
            Animator anim = z != null && Refs.AnimatorOf != null ? Refs.AnimatorOf.Invoke(z) : null;
            if (anim == null || anim.IsInTransition(0))
                return;
            // The move is found from the clip name, since no attack object is available here;
            // nothing is stopped and no trigger is sent.
            Move m = DualMoves.MoveOfClip(DualCombo.CurrentClip(anim));
            if (m == Move.None || !DualExit.RemoteCutAllowed(m, DualCombo.Seconds(anim.GetCurrentAnimatorStateInfo(0))))
                return;
            if (!HasMovementState(anim)) return;
            anim.CrossFadeInFixedTime(MovementState, DualExit.CutFadeSeconds, 0);
        }

        private static readonly int MovementState = Animator.StringToHash(DualExit.MovementState);

        internal static bool FreshOverOwnTail(Animator anim, Move move)
        {
            // Passes the move as both arguments along with the time of its own clip; a null
            // animator gives false.
            return anim != null && DualExit.FreshOverOwnTail(move, move,
                DualCombo.ClipTime(anim, Families.ClipName(Family.Dual, move, Variant.Shield)));
        }
    }
}
