/*
 * Calls the plug-in's static rule helpers directly with hand-picked inputs, without a player,
 * database or frame loop. That is why the class does not derive from HostTest and never starts
 * Host. Each fact covers one group of helpers and checks branches by their outputs: combo
 * stepping, family naming, dual move timing and clip checks, input queuing, exit tails, trigger
 * hygiene, aim and the raider twist, and pose sampling. Event times are written as frame numbers
 * at 60 per second through Ev.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>The pure rules the features rest on, each branch as its comments say.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Turns a frame number at 60 per second into a named event time; frame 23 gives about
        /// 0.3833 s.
        /// </summary>
        private static KeyValuePair<string, float> Ev(string name, int frame) => new KeyValuePair<string, float>(name, frame / 60f);

        [Fact]
        public void TheComboGraphStepsChainsAndFinishers()
        {
            // Without the chain flag, L2 with Primary returns to L1; with it, L2 goes on to L3.
            Assert.Equal(Move.L1, ComboGraph.Next(Move.L2, Press.Primary, false));
            Assert.Equal(Move.L3, ComboGraph.Next(Move.L2, Press.Primary, true));
            // Special from L2 leads to S2, while from H3 it loops back to H1.
            Assert.Equal(Move.S2, ComboGraph.Next(Move.L2, Press.Special, true));
            Assert.Equal(Move.H1, ComboGraph.Next(Move.H3, Press.Special, true));
            // From L1, Special leads to H1 even without the flag.
            Assert.Equal(Move.H1, ComboGraph.Next(Move.L1, Press.Special, false));
            // L3 chains at the chain point only when the optional third argument is true; S1 with
            // Special does not chain.
            Assert.False(ComboGraph.ChainsAtChainPoint(Move.L3, Press.Primary));
            Assert.True(ComboGraph.ChainsAtChainPoint(Move.L3, Press.Primary, true));
            Assert.False(ComboGraph.ChainsAtChainPoint(Move.S1, Press.Special));
            // The dual graph stops the primary chain at L3, while Special continues to S3.
            Assert.Equal(Move.None, ComboGraph.DualNext(Move.L3, Press.Primary));
            Assert.Equal(Move.S3, ComboGraph.DualNext(Move.L3, Press.Special));
        }

        [Fact]
        public void FamiliesNameAndParseTheirTriggersAndClips()
        {
            // comboaxe_dual1 parses to Dual and L2, and comboaxe_exec_s2 to Exec and S2; the
            // unknown suffix x fails.
            Assert.True(Families.ParseTrigger("comboaxe_dual1", out var f, out var m));
            Assert.Equal((Family.Dual, Move.L2), (f, m));
            Assert.True(Families.ParseTrigger("comboaxe_exec_s2", out f, out m));
            Assert.Equal((Family.Exec, Move.S2), (f, m));
            Assert.False(Families.ParseTrigger("comboaxe_raider_x", out _, out _));
            // Raider has no special trigger for L2, so null comes back.
            Assert.Null(Families.SpecialTrigger(Family.Raider, Move.L2));
            // The Raider clip name takes the Torch suffix, while Exec's S2 keeps its plain name
            // for the same variant.
            Assert.Equal("RaiderS2_Torch", Families.ClipName(Family.Raider, Move.S2, Variant.Torch));
            Assert.Equal("ExecS2", Families.ClipName(Family.Exec, Move.S2, Variant.Torch));
            // Knife JumpAttack counts as a dual-only host clip; Sword-Attack-R4 does not.
            Assert.True(Families.IsDualOnlyHostClip("Knife JumpAttack"));
            Assert.False(Families.IsDualOnlyHostClip("Sword-Attack-R4"));
            // Exec H2 has a damage value of 2.7 and Raider S1 has 1.7.
            Assert.Equal((2.7f, 1.7f), (Families.Damage(Family.Exec, Move.H2), Families.Damage(Family.Raider, Move.S1)));
            Assert.Equal(0.9f, Families.DualHostExit(Move.S2));
            // SetKey compares Exec's Shield and Torch variants as equal.
            Assert.Equal(new SetKey(Family.Exec, Variant.Shield), new SetKey(Family.Exec, Variant.Torch));
        }

        [Fact]
        public void DualMovesTimeTheirRows()
        {
            // With 10 as the second argument, L1 spans 48 frames and S1 spans 78.
            Assert.Equal(48, DualMoves.ClipFrames(Move.L1, 10));
            Assert.Equal(78, DualMoves.ClipFrames(Move.S1, 10));
            Assert.Equal(0.675f, DualMoves.Written(Move.L3, 0), 4);
            // L1 stamina from a base of 24 is 13.5, which is 0.5625 of the base.
            Assert.Equal(13.5f, DualMoves.Stamina(Move.L1, 24f), 4);
            // Hit stop for 0.05 and 0.02 is 0.06, not the plain sum of 0.07.
            Assert.Equal(0.06f, DualMoves.GameHitStop(0.05f, 0.02f), 4);
            Assert.Equal(Move.H2, DualMoves.MoveOfClip("DualH2"));
            // Move.None has no frame row, so Frames throws.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => DualMoves.Frames(Move.None));
            // L1 still accepts input just under frame 26 but not at frame 38; S1 accepts nothing
            // at 0.5 s.
            Assert.True(DualMoves.Accepts(Move.L1, 26 / 60f - 0.00005f));
            Assert.False(DualMoves.Accepts(Move.L1, 38 / 60f));
            Assert.False(DualMoves.Accepts(Move.S1, 0.5f));
        }

        [Fact]
        public void DualRulesCheckImportedClips()
        {
            // A passing L1 event set; the Footstep at frame 40 is tolerated.
            var good = new List<KeyValuePair<string, float>> { Ev("OnAttackTrigger", 23), Ev("Chain", 32), Ev("Stop", 6), Ev("Footstep", 40) };
            // A 50-frame clip with a 12-frame exit tail passes and leaves why null; the same
            // events with a 28-frame tail fail with a message naming the tail.
            Assert.True(DualRules.CheckMoveClip(Move.L1, 50 / 60f, good, 12, out var why));
            Assert.Null(why);
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, good, 28, out why));
            Assert.Contains("exit tail of 28 frames", why);
            // S1 with no events is rejected as a terminal move.
            Assert.False(DualRules.CheckMoveClip(Move.S1, 78 / 60f, new List<KeyValuePair<string, float>>(), 3, out why));
            Assert.Contains("terminal move", why);
            // Length depends on the tail: 50 frames pass with tail 12, but 48, the ClipFrames
            // value for 10 above, fails.
            Assert.False(DualRules.CheckMoveClip(Move.L1, 48 / 60f, good, 12, out why));
            Assert.Contains("length", why);
            // An extra Hit event is rejected by name.
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, new List<KeyValuePair<string, float>>(good) { Ev("Hit", 20) }, 12, out why));
            Assert.Contains("event Hit", why);
            // An OnAttackTrigger at frame 40 lies past the move's end, whereas the Footstep at the
            // same frame passed.
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, new List<KeyValuePair<string, float>> { Ev("OnAttackTrigger", 23), Ev("Chain", 32), Ev("Stop", 6), Ev("OnAttackTrigger", 40) }, 12, out why));
            Assert.Contains("after the move's end", why);
            // Moving the first OnAttackTrigger from frame 23 to 25 fails, and the message refers
            // to it as OnAttackTrigger 0.
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, new List<KeyValuePair<string, float>> { Ev("OnAttackTrigger", 25), Ev("Chain", 32), Ev("Stop", 6) }, 12, out why));
            Assert.Contains("OnAttackTrigger 0", why);
            // Leaving out Chain, or in the next case Stop, fails with a message asking for exactly
            // one of it.
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, new List<KeyValuePair<string, float>> { Ev("OnAttackTrigger", 23), Ev("Stop", 6) }, 12, out why));
            Assert.Contains("needs one Chain", why);
            Assert.False(DualRules.CheckMoveClip(Move.L1, 50 / 60f, new List<KeyValuePair<string, float>> { Ev("OnAttackTrigger", 23), Ev("Chain", 32) }, 12, out why));
            Assert.Contains("needs one Stop", why);
            // An idle clip not imported as a loop fails; a looping idle that carries a Chain event
            // also fails.
            Assert.False(DualRules.CheckIdleClip(2.4f, false, null, out why));
            Assert.Contains("not imported as a loop", why);
            Assert.False(DualRules.CheckIdleClip(2.4f, true, new List<KeyValuePair<string, float>> { Ev("Chain", 3) }, out why));
        }

        [Fact]
        public void DualRulesComputeGainShakeAndGrip()
        {
            // Root correction is about 0.819 for 0.02 and exactly 1 for 0.
            Assert.Equal(0.819f, DualRules.RootCorrection(0.02f), 3);
            Assert.Equal(1f, DualRules.RootCorrection(0f));
            // Shake offset is 0 for NaN and for 0.12, but nonzero for 0.02.
            Assert.Equal(0f, DualRules.ShakeOffset(float.NaN));
            Assert.Equal(0f, DualRules.ShakeOffset(0.12f));
            Assert.NotEqual(0f, DualRules.ShakeOffset(0.02f));
            // AxeBerzerkr grips 0.09 from the butt; an unknown name falls back to 0.12.
            Assert.Equal(0.09f, DualRules.GripFromButt("AxeBerzerkr"), 4);
            Assert.Equal(0.12f, DualRules.GripFromButt("Unknown"), 4);
            // 39 frames at 60 fps are accepted for a 38/60-second clip, one more than the exact
            // count.
            Assert.True(DualRules.FrameCountOk(38 / 60f, 60f, 39));
            // Equal inputs of 0.1 give axis 1 with sign +1.
            DualRules.Convention(0.1f, 0.1f, 0.1f, out int axis, out _, out float sign);
            Assert.Equal((1, 1f), (axis, sign));
        }

        [Fact]
        public void DualInputQueuesInTheAcceptWindowAndFiresAtTheChainPoint()
        {
            // 0.2 s falls before L1's accept window and 0.45 s falls inside it.
            float early = 0.2f, window = 0.45f;
            // An early press returns null, so nothing is queued.
            Assert.Null(DualInput.Step(null, Move.L1, early, true, false, false, false));
            // Inside the window, with the first two flags set, Special is queued.
            Assert.Equal(Press.Special, DualInput.Step(null, Move.L1, window, true, true, false, false));
            // A Primary already queued is kept when no new press arrives.
            Assert.Equal(Press.Primary, DualInput.Step(Press.Primary, Move.L1, window, false, false, false, true));
            Assert.Equal(Press.Special, DualInput.Step(null, Move.L1, window, false, false, true, true));
            // H1 at frame 60 queues nothing.
            Assert.Null(DualInput.Step(null, Move.H1, 60 / 60f, true, false, false, false));
            // A queued Primary fires at 0.45 s only when the last flag is true, and at 0.54 s
            // without it; during L3 at 0.8 s it does not fire even with the flag.
            Assert.False(DualInput.FiresNow(Press.Primary, Move.L1, window, false));
            Assert.True(DualInput.FiresNow(Press.Primary, Move.L1, window, true));
            Assert.True(DualInput.FiresNow(Press.Primary, Move.L1, 0.54f, false));
            Assert.False(DualInput.FiresNow(Press.Primary, Move.L3, 0.8f, true));
            // Special during L1 at 0.7 s leads to H1, matching ComboGraph's L1 with Special.
            Assert.Equal(Move.H1, DualInput.NextMove(Move.L1, 0.7f, Press.Special));
        }

        [Fact]
        public void DualExitTailsAndClocks()
        {
            // 0.7 s is frame 42, between L1's frame 38 and the 50 frames a 12-frame tail gives;
            // with no tail, or at 0.84 s (frame 50.4), L1 is not in its tail.
            Assert.True(DualExit.InTail(Move.L1, 0.7f, 12));
            Assert.False(DualExit.InTail(Move.L1, 0.7f, 0));
            Assert.False(DualExit.InTail(Move.L1, 0.84f, 12));
            // All flags true start a fresh move, all false keep playing the tail, and the fourth
            // flag alone cuts it.
            Assert.Equal(DualExit.TailStep.FreshMove, DualExit.Step(true, true, true, true, true));
            Assert.Equal(DualExit.TailStep.Play, DualExit.Step(false, false, false, false, false));
            Assert.Equal(DualExit.TailStep.Cut, DualExit.Step(false, false, false, true, false));
            // A cut with true does not cross-fade.
            Assert.False(DualExit.CutCrossFades(true));
            // With all three names equal and the flag set, the clock comes from the next state;
            // with a different second name and no flag, there is no clock.
            Assert.Equal(DualExit.ClockSource.Next, DualExit.ClockFrom("DualL1", "DualL1", "DualL1", true));
            Assert.Equal(DualExit.ClockSource.None, DualExit.ClockFrom("DualL1", "DualL2", "DualL1", false));
            // H1 may restart over its own tail at 72/60 s; L2 may not at 44/60 s.
            Assert.True(DualExit.FreshOverOwnTail(Move.H1, Move.H1, 72 / 60f));
            Assert.False(DualExit.FreshOverOwnTail(Move.L2, Move.L2, 44 / 60f));
            // S1 may not be cut remotely at 2 s.
            Assert.False(DualExit.RemoteCutAllowed(Move.S1, 2f));
            // Pins the Animator hash of the MovementState name, so any change to the name fails
            // here.
            Assert.Equal(3885065915u, (uint)Animator.StringToHash(DualExit.MovementState));
        }

        [Fact]
        public void TriggerHygieneKeepsRemoteTriggersFreshAndOfOneCombo()
        {
            // H1 starts a fresh trigger and L2 does not; with true, pending triggers are not
            // tracked.
            Assert.True(TriggerHygiene.StartsFresh(Move.H1));
            Assert.False(TriggerHygiene.StartsFresh(Move.L2));
            Assert.False(TriggerHygiene.TracksPending(true));
            // A trigger aged 0.5 s counts as stale only when the flag is set.
            Assert.True(TriggerHygiene.IsStale(0.5f, true));
            Assert.False(TriggerHygiene.IsStale(0.5f, false));
            // Trigger 1 under combo 2 is an orphan only when the flag is true.
            Assert.False(TriggerHygiene.IsOrphan(1, 2, false));
            Assert.True(TriggerHygiene.IsOrphan(1, 2, true));
        }

        [Fact]
        public void AimAndRaiderTwistFollowTheirComments()
        {
            // Pitch maps 0.5 to 20 degrees and -2 to -35 degrees.
            Assert.Equal(20f, AimMath.Pitch(0.5f), 3);
            Assert.Equal(-35f, AimMath.Pitch(-2f), 3);
            // Blend is 1 at 0 when the flag is true, and 0 at 0.5 when it is false.
            Assert.Equal(1f, AimMath.Blend(0f, true, 0.125f), 4);
            Assert.Equal(0f, AimMath.Blend(0.5f, false, 1f));
            // Syncing happens for 0.4 against 0 but not against 0.9.
            Assert.True(AimMath.ShouldSync(0.4f, 0f));
            Assert.False(AimMath.ShouldSync(0.4f, 0.9f));
            Assert.True(RaiderReturn.TryParseClip("RaiderS2_Torch", out var m));
            Assert.Equal(Move.S2, m);
            // An unknown variant, Cape, and a name with no move letter both fail to parse.
            Assert.False(RaiderReturn.TryParseClip("RaiderS2_Cape", out _));
            Assert.False(RaiderReturn.TryParseClip("Raider12", out _));
            // No twist at 0.9 s into the 1.3-second S2; at its end with weight 0.5 the angle is
            // half of -124.6, which is -62.3 degrees.
            Assert.Equal(0f, RaiderReturn.AngleDeg(Move.S2, 0.9f, 1.3f, 1f));
            Assert.Equal(-124.6f * 0.5f, RaiderReturn.AngleDeg(Move.S2, 1.3f, 1.3f, 0.5f), 3);
        }

        [Fact]
        public void PosesAreSampledBetweenKeysThroughTheirAnchors()
        {
            // The right hand stays at the origin while the left hand is raised to y = 10.
            var right = new GameObject("R").transform;
            var left = new GameObject("L").transform;
            left.position = new Vector3(0f, 10f, 0f);
            var frames = new AxeMotionFrame[20];
            // Key i sits at x = i; keys from 16 on use anchor 1, and earlier keys use anchor 0.
            for (int i = 0; i < frames.Length; i++) frames[i] = new AxeMotionFrame { position = new Vector3(i, 0f, 0f), rotation = Quaternion.identity, anchor = i >= 16 ? 1 : 0 };
            var clip = new AxeMotionClip { sampleRate = 30f, frames = frames };
            // At 30 samples per second, 0.51 s is frame 15.3, 0.3 of the way from key 15 on the
            // right hand at (15, 0, 0) to key 16 on the raised left hand at (16, 10, 0), which
            // gives (15.3, 3, 0).
            Assert.True(AxePoseSampling.TrySample(clip, 0.51f, right, left, out var p, out _, out var state));
            Assert.True((p - new Vector3(15.3f, 3f, 0f)).magnitude < 1e-4f);
            // The state returned is the earlier key, frame 15.
            Assert.Same(frames[15], state);
            // A right-hand track keeps the keys authored on the left bone.
            Assert.True(AxePoseSampling.TrySample(new AxeMotionTrack { anchor = 0, frames = frames }.AsClip(clip), 0.51f, right, left, out p, out _, out _));
            // The track with anchor 0 gives the same (15.3, 3, 0).
            Assert.True((p - new Vector3(15.3f, 3f, 0f)).magnitude < 1e-4f);
            // With no left hand, sampling fails even at time 0, where only key 0 with anchor 0 is
            // involved.
            Assert.False(AxePoseSampling.TrySample(clip, 0f, right, null, out _, out _, out _));
            // This class has no Keep, so the transforms made here are destroyed by hand.
            Object.Destroy(right.gameObject);
            Object.Destroy(left.gameObject);
        }
    }
}
