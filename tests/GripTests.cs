/*
 * Equips weapons on a local player, presses attacks, steps frames and compares the held item's
 * transform and butt point with what the grip code should produce. Butt measures the model with
 * WeaponShaftGeometry.TryMeasure and converts the butt into world space, so any movement of the
 * item shows up as a moved butt. AddWeapon builds a new database from the current items plus one
 * altered weapon. The constructor saves ObjectDB.instance so Dispose can restore it. The two tests
 * ending in "left alone" require an unmeasurable or misaligned model to keep its pose exactly.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>Grip slide and raider grip move the held axe instance in LateUpdate.</summary>
    public class GripTests : HostTest
    {
        private readonly ObjectDB main;

        public GripTests() => main = ObjectDB.instance;

        /// <summary>
        /// The right-hand item instance from the player's VisEquipment, which is the object the
        /// grip code moves.
        /// </summary>
        private static Transform Held(Player p)
            => Refs.RightItemInstance(p.GetVisEquipment()).transform;

        /// <summary>
        /// Asserts that measuring succeeds, so a test fails here instead of comparing against an
        /// unset vector.
        /// </summary>
        private static Vector3 Butt(Transform item)
        {
            Assert.True(WeaponShaftGeometry.TryMeasure(item, out var model));
            return item.TransformPoint(model.butt);
        }

        /// <summary>A database holding the game's items and one more weapon whose model is turned or scaled.</summary>
        private void AddWeapon(string name, string attack, Quaternion turn, float length)
        {
            // A two-handed Axes weapon that uses the given primary animation.
            var weapon = Scene.Weapon(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, attack, 3, "battleaxe_secondary");
            var attach = weapon.transform.Find("attach");
            // Turning the attach node tilts the whole model relative to the hand.
            attach.localRotation = turn;
            // Every direct child of attach is scaled evenly by length; 0.3 shrinks the model, 1
            // leaves its size alone.
            foreach (Transform part in attach) part.localScale = Vector3.one * length;
            // Starts from the saved database's items so that gear such as ShieldWood can still be
            // looked up, then adds the new weapon.
            var items = new List<GameObject>(main.m_items) { weapon };
            Keep(Scene.Database("GripDB", items));
        }

        [Fact]
        public void DuringAnExecutionerClipTheButtFollowsTheRigidMotion()
        {
            var p = LocalPlayer("Battleaxe");
            var item = Held(p);
            var baseButt = Butt(item);
            var basePose = (item.localPosition, item.localRotation);
            // A press with false, and later one with true, select different attacks.
            Scene.Press(p, false);
            // The butt has already moved immediately after the press, before any frame has run.
            Assert.NotEqual(baseButt, Butt(item));
            Frames.Run(0.3f);
            var animator = AnimatorOf(p);
            // Reads the ExecL1 clip from the shipped bundle's motion file, the same data the
            // plug-in samples.
            var motion = Host.Motion("RigidAxeMotion.json", "ExecL1");
            // Converts normalized time to seconds of the motion clip; for example, 0.25 of a
            // 1.2-second clip gives t = 0.3.
            float t = animator.GetCurrentAnimatorStateInfo(0).normalizedTime * motion.length;
            var hands = (animator.GetBoneTransform(HumanBodyBones.RightHand), animator.GetBoneTransform(HumanBodyBones.LeftHand));
            // Samples the butt at t against the live hand bones; the held item's butt must lie
            // within 0.001 of that point.
            Assert.True(AxePoseSampling.TrySample(motion, t, hands.Item1, hands.Item2, out var butt, out _, out _));
            Assert.True((Butt(item) - butt).magnitude < 0.001f);
            // After 1.2 more seconds the item's local position and rotation must be back to their
            // starting values exactly.
            Frames.Run(1.2f);
            Assert.Equal(basePose, (item.localPosition, item.localRotation));
        }

        [Fact]
        public void AModelThatCannotBeMeasuredIsLeftAlone()
        {
            // Scaling the model to 0.3 makes the measurement fail.
            AddWeapon("BattleaxeToy", "battleaxe_attack", Quaternion.identity, 0.3f);
            var p = LocalPlayer("BattleaxeToy");
            var item = Held(p);
            var pose = (item.localPosition, item.localRotation);
            Scene.Press(p, false);
            Frames.Run(0.3f);
            // The attack really does play ExecL1, so an unchanged pose means the grip code skipped
            // the model, not that no clip ran.
            Assert.Equal("ExecL1", ClipOf(AnimatorOf(p)));
            Assert.Equal(pose, (item.localPosition, item.localRotation));
        }

        [Fact]
        public void TheRaiderHaftTwistEasesBackAtTheEndOfS2AboutTheButt()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var item = Held(p);
            var baseRotation = item.rotation;
            var baseButt = Butt(item);
            Scene.Press(p, false);
            Frames.Run(0.3f);
            // After the first press and 0.3 seconds, the world rotation is still untouched.
            Assert.Equal(baseRotation, item.rotation);
            Frames.Run(0.3f);
            Scene.Press(p, false);
            Frames.Run(0.3f);
            // The third press, with true, is the one that leads into RaiderS2.
            Scene.Press(p, true);
            Frames.Run(0.6f);
            var a = AnimatorOf(p);
            while (ClipOf(a) != "RaiderS2" || a.GetCurrentAnimatorStateInfo(0).normalizedTime < (1.3f - 0.15f) / 1.3f) Frames.Step();
            // The loop above waits for the last 0.15 s of the 1.3-second RaiderS2 clip;
            // multiplying by 1.3 turns normalized time back into seconds, so 0.9 gives 1.17.
            float t = a.GetCurrentAnimatorStateInfo(0).normalizedTime * 1.3f;
            // Expected twist at full weight 1; requiring more than 5 degrees keeps the comparison
            // from passing trivially at zero.
            float expected = Mathf.Abs(RaiderReturn.AngleDeg(Move.S2, t, 1.3f, 1f));
            Assert.True(expected > 5f);
            Assert.Equal(expected, Quaternion.Angle(baseRotation, item.rotation), 1);
            // The twist pivots about the butt, so the butt stays put while the rotation changes.
            Assert.True((Butt(item) - baseButt).magnitude < 0.001f);
            Frames.Run(1f);
            // One second later the twist has eased back to under 0.01 degrees.
            Assert.True(Quaternion.Angle(baseRotation, item.rotation) < 0.01f);
        }

        [Fact]
        public void AHaftThatDoesNotLineUpWithTheHandIsLeftAlone()
        {
            // Turning attach from up to forward means the haft no longer lines up with the hand.
            AddWeapon("AxeCrooked", "swing_axe", Quaternion.FromToRotation(Vector3.up, Vector3.forward), 1f);
            var p = LocalPlayer("ShieldWood");
            var db = ObjectDB.instance;
            var axe = db.GetItemPrefab("AxeCrooked").GetComponent<ItemDrop>().m_itemData;
            // The weapon was built two-handed; switching the shared item type to one-handed lets
            // it be equipped alongside the shield and play the raider clips.
            axe.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            p.EquipItem(axe);
            Frames.Run(0.3f);
            var item = Held(p);
            var rotation = item.rotation;
            Scene.Press(p, false);
            Frames.Run(0.3f);
            Scene.Press(p, false);
            Frames.Run(0.3f);
            Scene.Press(p, true);
            Frames.Run(1.1f);
            Assert.Equal("RaiderS2", ClipOf(AnimatorOf(p)));
            // Rotation is compared exactly, so any twist at all fails the test.
            Assert.Equal(rotation, item.rotation);
        }

        public override void Dispose()
        {
            ObjectDB.instance = main;
            base.Dispose();
        }
    }
}
