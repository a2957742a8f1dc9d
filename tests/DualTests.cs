/*
 * Exercises the dual-axe set on the local player holding "AxeBerzerkr". The checks cover the
 * load-time log lines and the ImpactShake setting, and chaining moves by pressing at DualMoves
 * accept times. They also cover the damage each move lands, per-event multipliers and cone, the
 * camera kick, and movement cutting an exit tail on the local and remote copies. The last test
 * covers the rigid proxies that replace the skinned axes while the DualGrip component is enabled.
 */
using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>The dual-axe (Berserker) set, joined because the tests set Plugin.DualEnabled before the load.</summary>
    public class DualTests : HostTest
    {
        private static Move MoveOf(Player p) => HitTracking.DualMoveOf(Current(p));
        /// <summary>
        /// The clip name is "Dual" plus the move's name, so Move.L1 reads the "DualL1" clip.
        /// </summary>
        private static float ClipTime(Player p, Move m) => DualCombo.ClipTime(AnimatorOf(p), "Dual" + m);

        [Fact]
        public void TheDualSetLoadsItsMotionAndSetting()
        {
            Assert.Contains("Loaded rigid dual-axe motion for 10 clips (2 tracks each) at 30 Hz, idle sockets from DualIdle.", Host.Log);
            Assert.Contains("Dual no-input exit tails (60 fps frames, cancelled by any input): L1 12 (0.200 s)", Host.Log);
            Assert.True(Plugin.ImpactShake.Value);
            // The stub config writer lowercases values, so the bound true is written as
            // "ImpactShake = true" in the plug-in's .cfg.
            Assert.Contains("ImpactShake = true", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "ixtavio.comboaxe.cfg")));
        }

        [Fact]
        public void APrimaryInTheAcceptWindowChainsAtTheChainPointAndAnEarlyOneIsDropped()
        {
            var p = LocalPlayer("AxeBerzerkr");
            Scene.Press(p, false);
            RunUntil(() => ClipTime(p, Move.L1) > 0.1f);
            Assert.Equal(Move.L1, MoveOf(p));
            Assert.Equal("DualL1", ClipOf(AnimatorOf(p)));
            // This press comes at a clip time just past 0.1 s, before L1's accept time, and is
            // expected to be dropped. Only the press after the accept time chains.
            Scene.Press(p, false);
            RunUntil(() => ClipTime(p, Move.L1) >= DualMoves.AcceptTime(Move.L1));
            Scene.Press(p, false);
            // Right after the accepted press the move is still L1, because the switch to L2 waits
            // for the chain point.
            Assert.Equal(Move.L1, MoveOf(p));
            RunUntil(() => MoveOf(p) == Move.L2);
            Assert.Equal(1, Refs.ChainLevel(Current(p)));
            Frames.Run(0.15f);
            Assert.Equal("DualL2", ClipOf(AnimatorOf(p)));
            RunUntil(() => ClipTime(p, Move.L2) >= DualMoves.AcceptTime(Move.L2));
            Scene.Press(p, true);
            RunUntil(() => MoveOf(p) == Move.S2);
            // The secondary press becomes S2 no earlier than 0.02 s before L2's chain time.
            Assert.True(ClipTime(p, Move.L2) >= DualMoves.ChainTime(Move.L2) - 0.02f);
        }

        [Fact]
        public void EachMoveOfAPrimaryChainLandsItsTotalOnACreature()
        {
            var p = LocalPlayer("AxeBerzerkr");
            var boar = Keep(Scene.Creature("Boar", new Vector3(0f, 0f, 1.2f)));
            boar.m_health = 1000f;
            var landed = new float[3];
            // Damage is summed per move by its enum value minus one, so the three slots collect
            // L1, L2 and the move numbered 3.
            boar.m_onDamaged = (lost, attacker) => landed[(int)MoveOf(p) - 1] += lost;
            Scene.Press(p, false);
            foreach (Move m in new[] { Move.L1, Move.L2 })
            {
                RunUntil(() => ClipTime(p, m) >= DualMoves.AcceptTime(m));
                Scene.Press(p, false);
            }
            RunUntil(() => !p.InAttack());
            // The chain must land 22, 23 and 27 in turn, each within 0.01.
            Assert.Equal(new[] { 22f, 23f, 27f }, landed, (a, b) => Math.Abs(a - b) < 0.01f);
        }

        [Fact]
        public void EachHitEventGetsItsWrittenMultiplierAndTheCone()
        {
            var p = LocalPlayer("AxeBerzerkr");
            var shared = Scene.Item("AxeBerzerkr").m_shared.m_attack;
            float angle = shared.m_attackAngle;
            // The shared attack is widened to 150 degrees. The finally block puts the angle back
            // so later tests see the item unchanged.
            shared.m_attackAngle = 150f;
            try
            {
                Scene.Press(p, true);
                RunUntil(() => MoveOf(p) == Move.H1);
                RunUntil(() => ClipTime(p, Move.H1) >= DualMoves.AcceptTime(Move.H1));
                Scene.Press(p, true);
                RunUntil(() => MoveOf(p) == Move.H2);
                var h2 = Current(p);
                RunUntil(() => ClipTime(p, Move.H2) > DualMoves.EventTime(Move.H2, 0));
                Assert.Equal(DualMoves.Written(Move.H2, 0), h2.m_damageMultiplier);
                // H2 uses a 90 degree cone even though the shared angle is 150, and its multiplier
                // changes between its first and second hit events.
                Assert.Equal(90f, h2.m_attackAngle);
                RunUntil(() => ClipTime(p, Move.H2) > DualMoves.EventTime(Move.H2, 1));
                Assert.Equal(DualMoves.Written(Move.H2, 1), h2.m_damageMultiplier);
            }
            finally { shared.m_attackAngle = angle; }
        }

        [Fact]
        public void ALandedHeavyHitKicksTheCameraWhenImpactShakeIsOn()
        {
            Assert.True(Kicks(true));
            Assert.False(Kicks(false));
        }

        /// <summary>
        /// With a level look the camera sits 2 m above the player's feet. A kick is any frame among
        /// the six after the first damage whose camera height is more than 0.001 off that.
        /// </summary>
        private bool Kicks(bool shake)
        {
            Plugin.ImpactShake.Value = shake;
            try
            {
                var p = LocalPlayer("AxeBerzerkr");
                var boar = Keep(Scene.Creature("Boar", new Vector3(0f, 0f, 1.2f)));
                boar.m_health = 1000f;
                Scene.Press(p, true);
                RunUntil(() => boar.m_health < 1000f);
                bool kicked = false;
                for (int i = 0; i < 6; i++)
                {
                    Frames.Step();
                    kicked |= Mathf.Abs(GameCamera.instance.transform.position.y - (p.transform.position.y + 2f)) > 0.001f;
                }
                // Dispose runs inside the helper so the second call starts from a fresh scene. The
                // finally block turns ImpactShake back on, which also rewrites the config file.
                Dispose();
                return kicked;
            }
            finally { Plugin.ImpactShake.Value = true; }
        }

        [Fact]
        public void MovementInAnExitTailCutsItToMovementHereAndOnTheRemoteCopy()
        {
            var p = LocalPlayer("AxeBerzerkr");
            var remote = Keep(Scene.Player("Remote", new Vector3(5f, 0f, 0f), p.GetComponent<ZNetView>()));
            remote.EquipItem(Scene.Item("AxeBerzerkr"));
            Scene.Press(p, false);
            var l1 = Current(p);
            // Running 0.02 s past L1's length without the attack being done puts it in its exit
            // tail.
            RunUntil(() => ClipTime(p, Move.L1) > DualMoves.Length(Move.L1) + 0.02f);
            Assert.False(l1.IsDone());
            // One frame of forward input ends the tail. The zero input set right after keeps later
            // frames still, and both the local and the remote animator are then on "Movement".
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false);
            Frames.Step();
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false);
            Assert.True(l1.IsDone());
            Assert.Equal("Movement", ClipOf(AnimatorOf(p)));
            Assert.Equal("Movement", ClipOf(AnimatorOf(remote)));
        }

        [Fact]
        public void TheRigidProxiesFollowTheTracksAndTheSkinnedAxesComeBack()
        {
            var p = LocalPlayer("AxeBerzerkr");
            // While DualGrip is active, the held instance hides its skinned renderer and carries
            // the two proxy children.
            var held = Refs.RightItemInstance(p.GetVisEquipment());
            var skin = held.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var right = held.transform.Find("ComboAxe_DualProxy_R");
            var left = held.transform.Find("ComboAxe_DualProxy_L");
            Assert.NotNull(right);
            Assert.NotNull(left);
            Assert.False(skin.enabled);
            Scene.Press(p, false);
            RunUntil(() => ClipTime(p, Move.L1) > 0.2f);
            var (r1, l1, t1) = (right.rotation, left.rotation, ClipTime(p, Move.L1));
            Frames.Run(0.2f);
            var (r2, l2, t2) = (right.rotation, left.rotation, ClipTime(p, Move.L1));
            var animator = AnimatorOf(p);
            var hands = (animator.GetBoneTransform(HumanBodyBones.RightHand), animator.GetBoneTransform(HumanBodyBones.LeftHand));
            // Each track is sampled from the JSON motion at the two clip times. The sampled turn
            // must exceed 1 degree, and the proxy's world rotation change must match it within 0.1
            // degrees.
            foreach (var (track, a, b) in new[] { ("R", r1, r2), ("L", l1, l2) })
            {
                var json = Host.Motion("RigidDualMotion.json", "DualL1");
                var clip = Array.Find(json.tracks, t => t.name == track).AsClip(json);
                AxePoseSampling.TrySample(clip, t1, hands.Item1, hands.Item2, out _, out var s1, out _);
                AxePoseSampling.TrySample(clip, t2, hands.Item1, hands.Item2, out _, out var s2, out _);
                Assert.True(Quaternion.Angle(s1, s2) > 1f);
                Assert.True(Quaternion.Angle(b * Quaternion.Inverse(a), s2 * Quaternion.Inverse(s1)) < 0.1f);
            }
            // Disabling DualGrip turns the skinned renderer back on and destroys the proxy, which
            // Unity's null check then reports as null.
            p.GetComponent<DualGrip>().enabled = false;
            Assert.True(skin.enabled);
            Assert.True(right == null);
        }
    }
}
