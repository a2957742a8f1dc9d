/*
 * Covers the tree-chop choice for the axe's primary attack, in two halves. Scene-level tests press
 * the attack near a tree, a low log or a creature, then check three things: whether the current
 * attack swapped to "swing_axe", TreeChop.ChopsStarted, and the TreeChop.LastDecision string. The
 * rule-level tests call TreeChopRule directly: Evaluate through the FakeSweeps struct with fixed
 * tallies, and AddHit, PassesThrough, Approaches, ChainLevel, ComboChainLevel and ClampTravel with
 * literal arguments.
 */
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>The vanilla tree chop through the stand-in physics, then its rules.</summary>
    public class ChopTests : HostTest
    {
        /// <summary>
        /// Builds a box on the static_solid layer with a Destructible of type Tree. The centre sits
        /// at half the height, so the box stands on the given position; a height of 0.7 spans y 0
        /// to 0.7.
        /// </summary>
        private GameObject Log(Vector3 position, float height)
        {
            var go = Keep(new GameObject("Log") { layer = LayerMask.NameToLayer("static_solid") });
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, height, 0.6f);
            box.center = new Vector3(0f, height * 0.5f, 0f);
            go.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
            return go;
        }

        [Fact]
        public void APrimaryPressAtATreePlaysTheVanillaChop()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            Keep(Scene.Tree(new Vector3(0f, 0f, 1.3f)));
            int chops = TreeChop.ChopsStarted;
            Scene.Press(p, false);
            // Only the current attack is swapped, to "swing_axe" with a max Y angle of 0. The
            // item's shared attack keeps "comboaxe_raider", as the next line checks.
            Assert.Equal("swing_axe", Current(p).m_attackAnimation);
            Assert.Equal(0f, Current(p).m_maxYAngle);
            Assert.Equal("comboaxe_raider", Scene.Item("AxeBronze").m_shared.m_attack.m_attackAnimation);
            Assert.Equal(chops + 1, TreeChop.ChopsStarted);
            Assert.Equal("Raider: Wood", TreeChop.LastDecision);
            Frames.Run(0.2f);
            Assert.Equal("Axe Attack1", ClipOf(AnimatorOf(p)));
            // A flat chop does not bend the spine; compare the pitched chop, where BendsNow is
            // true.
            Assert.False(Specials.BendsNow(p));
        }

        [Fact]
        public void ACreatureInTheSwingOrNoWoodKeepsTheCombo()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            Scene.Press(p, false);
            Assert.Equal("Raider: NoWood", TreeChop.LastDecision);
            Assert.Equal("comboaxe_raider", Current(p).m_attackAnimation);
            // Dispose ends the first case with no wood. A fresh player then faces a tree at 1.5 m
            // with a creature at x 0.6, z 1, inside the swing and in front of the tree.
            Dispose();
            p = LocalPlayer("ShieldWood", "AxeBronze");
            Keep(Scene.Tree(new Vector3(0f, 0f, 1.5f)));
            Keep(Scene.Creature("Neck", new Vector3(0.6f, 0f, 1f)));
            Scene.Press(p, false);
            Assert.Equal("Raider: CreatureInSwing", TreeChop.LastDecision);
            Assert.Equal("comboaxe_raider", Current(p).m_attackAnimation);
        }

        [Fact]
        public void LowWoodWithinTheLookPitchGivesAPitchedChopThatBends()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            // The player looks 30 degrees down at a 0.7 m log 1.3 m ahead. It is missed at flat
            // height and found when the sweep follows the pitch, so the chop is pitched (max Y
            // angle 40) and bends.
            p.SetLookDir(new Vector3(0f, -0.5f, 0.866f));
            Log(new Vector3(0f, 0f, 1.3f), 0.7f);
            Scene.Press(p, false);
            Assert.Equal("Raider: LowWood", TreeChop.LastDecision);
            Assert.Equal("swing_axe", Current(p).m_attackAnimation);
            Assert.Equal(40f, Current(p).m_maxYAngle);
            Assert.True(Specials.BendsNow(p));
        }

        [Fact]
        public void ASecondaryPressNeverChops()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            Keep(Scene.Tree(new Vector3(0f, 0f, 1.3f)));
            int chops = TreeChop.ChopsStarted;
            Scene.Press(p, true);
            // The secondary press keeps the combo's "comboaxe_raider_h1" and starts no chop.
            Assert.Equal("comboaxe_raider_h1", Current(p).m_attackAnimation);
            Assert.Equal(chops, TreeChop.ChopsStarted);
        }

        [Fact]
        public void AQuickRetryReusesTheDecisionAndALaterOneSweepsAgain()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            p.m_stamina = 5f;
            var tree = Keep(Scene.Tree(new Vector3(0f, 0f, 1.3f)));
            Scene.Press(p, false);
            Assert.Equal("Raider: Wood", TreeChop.LastDecision);
            // The tree is removed and LastDecision reset. One frame later the decision is still
            // "none", so no new sweep ran; after 0.4 s a new sweep finds no wood.
            Object.Destroy(tree);
            TreeChop.LastDecision = "none";
            Frames.Step();
            Assert.Equal("none", TreeChop.LastDecision);
            Frames.Run(0.4f);
            Assert.Equal("Raider: NoWood", TreeChop.LastDecision);
        }

        /// <summary>
        /// Stands in for the physics sweeps. Flat and Pitched report the tally set by the wood and
        /// creature flags, and fail only when NoJoint is set; the three creature checks return
        /// their flags as they are.
        /// </summary>
        private struct FakeSweeps : TreeChopRule.IChopSweeps
        {
            public bool NoJoint, FlatWood, FlatCreature, PitchedWood, PitchedCreature, AtPress, InCombo, Approaching;
            public bool Flat(out TreeChopRule.Tally t) { t = new TreeChopRule.Tally { Wood = FlatWood, Creature = FlatCreature }; return !NoJoint; }
            public bool Pitched(out TreeChopRule.Tally t) { t = new TreeChopRule.Tally { Wood = PitchedWood, Creature = PitchedCreature }; return !NoJoint; }
            public bool CreatureAtPress() => AtPress;
            public bool CreatureInComboSwing() => InCombo;
            public bool CreatureApproaching() => Approaching;
        }

        /// <summary>
        /// The struct is copied into the parameter and passed by ref. Travel, flat reach and turn
        /// default to false, 0 and 0.
        /// </summary>
        private static (ChopPath, ChopReason) Evaluate(FakeSweeps s, bool travels = false, float flatReach = 0f, float turn = 0f)
        {
            var path = TreeChopRule.Evaluate(ref s, travels, flatReach, turn, out var reason);
            return (path, reason);
        }

        [Fact]
        public void EvaluateRefusesAChopForEachCreatureCheck()
        {
            // Traced cases: a missing joint beats flat wood. Pitched wood alone, or with a pitched
            // creature at a flat reach of 20, gives NoWood. A pitched-wood sweep is refused for an
            // approaching creature at the same reach.
            Assert.Equal((ChopPath.Unchanged, ChopReason.NoOriginJoint), Evaluate(new FakeSweeps { NoJoint = true, FlatWood = true }));
            Assert.Equal((ChopPath.Unchanged, ChopReason.NoWood), Evaluate(new FakeSweeps { PitchedWood = true }));
            Assert.Equal((ChopPath.Unchanged, ChopReason.NoWood), Evaluate(new FakeSweeps { PitchedWood = true, PitchedCreature = true }, flatReach: 20f));
            // A creature at the press refuses the chop only when the attack travels. A creature in
            // the combo swing refuses it at a 30 degree turn but not at 2.
            Assert.Equal((ChopPath.Unchanged, ChopReason.CreatureAtPress), Evaluate(new FakeSweeps { FlatWood = true, AtPress = true }, travels: true));
            Assert.Equal((ChopPath.Flat, ChopReason.Wood), Evaluate(new FakeSweeps { FlatWood = true, AtPress = true }));
            Assert.Equal((ChopPath.Unchanged, ChopReason.CreatureInComboSwing), Evaluate(new FakeSweeps { FlatWood = true, InCombo = true }, turn: 30f));
            Assert.Equal((ChopPath.Flat, ChopReason.Wood), Evaluate(new FakeSweeps { FlatWood = true, InCombo = true }, turn: 2f));
            Assert.Equal((ChopPath.Unchanged, ChopReason.CreatureApproaching), Evaluate(new FakeSweeps { PitchedWood = true, Approaching = true }, flatReach: 20f));
        }

        /// <summary>
        /// AddHit returns true only for the hit that ends the sweep. Here that is a plain hit with
        /// both trailing flags false; with the last flag true the same hit does not end it.
        /// </summary>
        [Fact]
        public void AddHitPassesOverSelfAndFriendsAndEndsAtWalls()
        {
            var t = new TreeChopRule.Tally();
            // Neither the player's own character nor a character marked PassedThrough sets
            // Creature. A tree hit with the third argument true does not set Wood either.
            Assert.False(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit { Self = true, Character = true }, false, false));
            Assert.False(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit { Character = true, PassedThrough = true }, false, false));
            Assert.False(t.Creature);
            Assert.False(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit { Tree = true }, true, false));
            Assert.False(t.Wood);
            Assert.True(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit(), false, false));
            Assert.False(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit(), false, true));
            // A plain character hit sets Creature without ending the sweep.
            Assert.False(TreeChopRule.AddHit(ref t, new TreeChopRule.RayHit { Character = true }, false, false));
            Assert.True(t.Creature);
        }

        [Fact]
        public void FriendOrFoeFollowsTheGame()
        {
            // With the first argument true, this table pins the result against the fourth to
            // seventh arguments. For example, the sixth alone gives false, none of them gives
            // true, and the fourth alone gives false unless the seventh is also set.
            Assert.False(TreeChopRule.PassesThrough(true, false, false, false, false, true, false));
            Assert.True(TreeChopRule.PassesThrough(true, false, false, false, false, false, false));
            Assert.False(TreeChopRule.PassesThrough(true, false, false, true, false, false, false));
            Assert.True(TreeChopRule.PassesThrough(true, false, false, true, false, false, true));
            Assert.True(TreeChopRule.PassesThrough(true, false, false, false, true, true, false));
            Assert.False(TreeChopRule.PassesThrough(true, false, false, false, true, false, true));
        }

        [Fact]
        public void ACreatureApproachesWhenItsGapClosesToTheReachInTime()
        {
            // 4 m away, radius 0.5, closing at 5 m/s for 0.4 s: 1.5 m left, reach 1.8 + 0.3.
            Assert.True(TreeChopRule.Approaches(false, 4f, 0.5f, 0f, -5f, true, 1f, 0f, 1.8f, 0.3f, 0.4f));
            // The same numbers fail when the sixth argument is false, when the first is true, or
            // when the eighth and ninth are -1.
            Assert.False(TreeChopRule.Approaches(false, 4f, 0.5f, 0f, -5f, false, 1f, 0f, 1.8f, 0.3f, 0.4f));
            Assert.False(TreeChopRule.Approaches(true, 4f, 0.5f, 0f, -5f, true, 1f, 0f, 1.8f, 0.3f, 0.4f));
            Assert.False(TreeChopRule.Approaches(false, 4f, 0.5f, 0f, -5f, true, -1f, -1f, 1.8f, 0.3f, 0.4f));
            // From 6 m the gap after 0.4 s is 6 - 0.5 - 2 = 3.5 m, more than the 2.1 m reach, so
            // no approach.
            Assert.False(TreeChopRule.Approaches(false, 6f, 0.5f, 0f, -5f, true, 1f, 0f, 1.8f, 0.3f, 0.4f));
        }

        [Fact]
        public void ChainLevelFollowsTheGamesChainRule()
        {
            // The first case gives chain level 1. It drops to 0 when the second argument is false,
            // the fourth is 0.5, or the first is 1.
            Assert.Equal(1, TreeChopRule.ChainLevel(3, true, 1, 0f));
            Assert.Equal(0, TreeChopRule.ChainLevel(3, false, 1, 0f));
            Assert.Equal(0, TreeChopRule.ChainLevel(3, true, 1, 0.5f));
            Assert.Equal(0, TreeChopRule.ChainLevel(1, true, 1, 0f));
            Assert.Equal(0, TreeChopRule.ComboChainLevel(Family.Dual, 2));
            // With its second argument true, ClampTravel caps 0.5 at the 0.4 limit; with it false,
            // the 0.5 is returned unchanged.
            Assert.Equal(0.4f, TreeChopRule.ClampTravel(0.5f, true, 0.4f));
            Assert.Equal(0.5f, TreeChopRule.ClampTravel(0.5f, false, 0.4f));
        }
    }
}
