/*
 * Tests that the Spine2 bone tilts with the look pitch only while a move started by Scene.Press
 * runs. The pitch is written to the ZDO float "comboaxe_aim", and a second player built with the
 * local player's ZNetView bends by the same amount. Both ease back after the move ends. Other
 * checks cover the AimLayer count after Player.Awake, the cap on looking up, and a body missing
 * Spine1.
 */
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>Vertical aim: the spine bends with the look pitch during own moves, synced through the ZDO.</summary>
    public class AimTests : HostTest
    {
        /// <summary>
        /// This vector points 30 degrees below horizontal (sin 30 = 0.5, cos 30 = 0.866), which is
        /// why the synced value and bends below are expected near -30 and 30.
        /// </summary>
        private static readonly Vector3 LookDown = new Vector3(0f, -0.5f, 0.866f);

        private static Transform Bone(Component c, string name) => Utils.FindChild(c.transform, name);
        private static float Synced(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat("comboaxe_aim");
        private static float Bend(Component c, Quaternion rest) => Quaternion.Angle(Bone(c, "Spine2").rotation, rest);

        [Fact]
        public void PlayerAwakeAddsOneAimLayer()
        {
            var p = LocalPlayer();
            // Awake is private, so it is invoked by reflection. Assert.Single then requires
            // exactly one AimLayer on the animator's object after that call.
            AccessTools.Method(typeof(Player), "Awake").Invoke(p, null);
            Assert.Single(AnimatorOf(p).gameObject.GetComponents<AimLayer>());
        }

        [Fact]
        public void AnOwnMoveBendsTheSpineWithTheLookAndEasesBackAfterIt()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var remote = Keep(Scene.Player("Remote", new Vector3(5f, 0f, 0f), p.GetComponent<ZNetView>()));
            Frames.Step();
            var rest = Bone(p, "Spine2").rotation;
            var remoteRest = Bone(remote, "Spine2").rotation;
            p.SetLookDir(LookDown);
            // Only the look changes here, with no move, so the synced value stays 0 and the spine
            // moves less than 0.01 degrees.
            Frames.Run(0.2f);
            Assert.Equal(0f, Synced(p));
            Assert.True(Bend(p, rest) < 0.01f);
            Scene.Press(p, false);
            Frames.Run(0.06f);
            // At 0.06 s into the move the value is partway, between -18 and -20 of the -30 target,
            // so the tilt ramps in rather than jumping.
            Assert.InRange(Synced(p), -20f, -18f);
            Frames.Run(0.44f);
            Assert.InRange(Synced(p), -30.01f, -29f);
            Assert.InRange(Bend(p, rest), 29f, 30.1f);
            Assert.True(Bone(p, "Spine2").forward.y < -0.45f);
            Assert.InRange(Quaternion.Angle(Bone(p, "Spine").rotation, rest), 7f, 7.6f);
            // The remote copy bends by the same 29 to 30.1 degrees, so it follows the synced
            // value.
            Assert.InRange(Bend(remote, remoteRest), 29f, 30.1f);
            // After 1.5 s more the move is over. The value is back to 0 and both bodies are within
            // 0.5 degrees of rest.
            Frames.Run(1.5f);
            Assert.Equal(0f, Synced(p));
            Assert.True(Bend(p, rest) < 0.5f);
            Assert.True(Bend(remote, remoteRest) < 0.5f);
        }

        [Fact]
        public void LookingUpIsCappedAndABodyWithoutSpineBonesIsLeftAlone()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            // With Spine1 renamed, the body lacks one of its spine bones. AimLayer.Invalidate is
            // called on the animator before the next frame.
            Bone(p, "Spine1").gameObject.name = "Chest";
            AimLayer.Invalidate(AnimatorOf(p));
            Frames.Step();
            var spine = Bone(p, "Spine").rotation;
            // This look is about 53 degrees up (asin 0.8). The synced value must still land
            // between 19 and 20, and the Spine bone must not turn.
            p.SetLookDir(new Vector3(0f, 0.8f, 0.6f));
            Scene.Press(p, false);
            Frames.Run(0.4f);
            Assert.InRange(Synced(p), 19f, 20f);
            Assert.True(Quaternion.Angle(Bone(p, "Spine").rotation, spine) < 0.01f);
        }
    }
}
