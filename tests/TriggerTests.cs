/*
 * Checks how a family weapon swaps the animator's clips through an AnimatorOverrideController, how
 * combo triggers map onto the host triggers, and how ComboState tracks the running move on the
 * owner and on a remote copy. Remote builds that copy with the owner's ZNetView and the same
 * items, so triggers set on the owner's ZSyncAnimation are expected to play on it too. Tests press
 * or call SetTrigger directly, step frames, then read overrides, animator bools, current clips and
 * ComboState fields.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>Combo triggers, clip sets and move tracking, from a press or a trigger a copy receives.</summary>
    public class TriggerTests : HostTest
    {
        private static Dictionary<string, string> Overrides(Animator a)
        {
            var list = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            (a.runtimeAnimatorController as AnimatorOverrideController)?.GetOverrides(list);
            // Pairs without an override clip are dropped; the map goes from original clip name to
            // override clip name, and ToDictionary throws on a repeated name.
            return list.Where(p => p.Value != null).ToDictionary(p => p.Key.name, p => p.Value.name);
        }

        private static ComboState StateOf(Component c) => c.GetComponent<ComboState>();

        /// <summary>The owner's copy on another machine, holding what the owner holds.</summary>
        private Player Remote(Player owner)
        {
            // Passing the owner's ZNetView makes this player a copy of the owner rather than a
            // separate player.
            var remote = Keep(Scene.Player("Remote", new Vector3(5f, 0f, 0f), owner.GetComponent<ZNetView>()));
            remote.EquipItem(Scene.Item("ShieldWood"));
            remote.EquipItem(Scene.Item("AxeBronze"));
            Frames.Step();
            return remote;
        }

        [Fact]
        public void APrimaryPressPlaysTheFamilyMoveOnTheHostTrigger()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var animator = AnimatorOf(p);
            Scene.Press(p, false);
            Frames.Run(0.2f);
            var aoc = Assert.IsType<AnimatorOverrideController>(animator.runtimeAnimatorController);
            // The override wraps the base controller directly, not another override, so sets do
            // not stack.
            Assert.IsNotType<AnimatorOverrideController>(aoc.runtimeAnimatorController);
            var set = Overrides(animator);
            string[] hosts = { "Attack1", "Attack2", "Attack3", "BattleAxeAltAttack", "Sword-Attack-R4", "Greatsword Secondary Attack", "2Hand-Spear-Attack1", "2Hand-Spear-Attack9", "2Hand-Spear-Attack3" };
            string[] moves = { "L1", "L2", "L3", "S1", "S2", "S3", "H1", "H2", "H3" };
            // The nine host clips map in order onto the Raider moves, e.g. BattleAxeAltAttack to
            // RaiderS1 and 2Hand-Spear-Attack3 to RaiderH3.
            for (int i = 0; i < 9; i++) Assert.Equal("Raider" + moves[i], set[hosts[i]]);
            Assert.Equal("RaiderL1", ClipOf(animator));
            var state = StateOf(p);
            Assert.Equal(Move.L1, state.Current);
            Assert.Equal("RaiderL1", state.Clip);
            Assert.Equal("RaiderL1", HitTracking.LastOwnClip);
            Assert.NotNull(p.GetComponent<GripSlide>());
            Assert.NotNull(p.GetComponent<RaiderGrip>());
        }

        [Fact]
        public void TheOffHandChoosesTheVariantAndAMissingVariantFallsBackToShield()
        {
            var free = Overrides(AnimatorOf(LocalPlayer("AxeBronze")));
            // With a free off-hand, L1 has a _Free variant while L3 has none and falls back to the
            // shield clip RaiderL3.
            Assert.Equal("RaiderL1_Free", free["Attack1"]);
            Assert.Equal("RaiderL3", free["Attack3"]);
            // Clears the scene so the next LocalPlayer starts fresh.
            Dispose();
            Assert.Equal("RaiderL1_Torch", Overrides(AnimatorOf(LocalPlayer("Torch", "AxeBronze")))["Attack1"]);
            Dispose();
            // The executioner family gets the shield clip ExecL1 even with a torch in the
            // off-hand.
            Assert.Equal("ExecL1", Overrides(AnimatorOf(LocalPlayer("Torch", "Battleaxe")))["Attack1"]);
        }

        [Fact]
        public void TheSameTriggerSoonAgainIsSwallowedAndAnotherPasses()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var z = p.GetComponent<ZSyncAnimation>();
            var animator = AnimatorOf(p);
            z.SetTrigger("comboaxe_raider0");
            Frames.Step();
            // After one frame the first raider0 trigger has left swing_longsword0 unset.
            Assert.False(animator.GetBool("swing_longsword0"));
            z.SetTrigger("comboaxe_raider0");
            // Repeats of raider0, at once and after 0.3 s, leave swing_longsword0 unset, while
            // raider1 sets swing_longsword1 at once.
            Assert.False(animator.GetBool("swing_longsword0"));
            Frames.Run(0.3f);
            z.SetTrigger("comboaxe_raider0");
            Assert.False(animator.GetBool("swing_longsword0"));
            z.SetTrigger("comboaxe_raider1");
            Assert.True(animator.GetBool("swing_longsword1"));
        }

        [Fact]
        public void ARemoteCopyKeepsItsComboSetUntilAPlainHostTrigger()
        {
            var owner = LocalPlayer("ShieldWood", "AxeBronze");
            var remote = Remote(owner);
            var original = AnimatorOf(remote).runtimeAnimatorController;
            Scene.Press(owner, false);
            Frames.Run(0.2f);
            Assert.Equal("RaiderL1", ClipOf(AnimatorOf(remote)));
            // The copy plays the owner's move and tracks it as running.
            Assert.True(StateOf(remote).Running);
            Frames.Run(2f);
            // With no new trigger for 2 s, the copy still keeps its override set.
            Assert.IsType<AnimatorOverrideController>(AnimatorOf(remote).runtimeAnimatorController);
            owner.GetComponent<ZSyncAnimation>().SetTrigger("swing_longsword0");
            // A plain host trigger from the owner puts back the copy's original controller and
            // ends its move, so the game's Attack1 plays.
            Assert.Same(original, AnimatorOf(remote).runtimeAnimatorController);
            Assert.False(StateOf(remote).Running);
            Frames.Run(0.2f);
            Assert.Equal("Attack1", ClipOf(AnimatorOf(remote)));
        }

        [Fact]
        public void AMoveEndsWhenItsClipIsGoneOrNeverShowsUp()
        {
            var owner = LocalPlayer("ShieldWood", "AxeBronze");
            var remote = Remote(owner);
            // With the copy's animator disabled, its clip never appears there.
            AnimatorOf(remote).enabled = false;
            Scene.Press(owner, false);
            var state = StateOf(owner);
            float gone = 0f;
            // Bounded at 100 frames in case the move never ends.
            for (int i = 0; i < 100 && state.Running; i++)
            {
                Frames.Step();
                var a = AnimatorOf(owner);
                // Records the first time the owner's current clip is no longer RaiderL1 and no
                // transition is pending.
                if (gone == 0f && a.GetCurrentAnimatorClipInfo(0)[0].clip.name != "RaiderL1" && a.GetNextAnimatorClipInfo(0).Length == 0) gone = Time.time;
            }
            Assert.False(state.Running);
            // The move must end 0.14 to 0.2 s after its clip is gone.
            Assert.InRange(state.EndedAt - gone, 0.14f, 0.2f);
            Assert.True(StateOf(remote).Running);
            // The copy never saw the clip, so it stays running with no Clip and ends within
            // another 0.6 s.
            Assert.Null(StateOf(remote).Clip);
            Frames.Run(0.6f);
            Assert.False(StateOf(remote).Running);
        }

        [Fact]
        public void PreloadFollowsAVariantChangeAndANonFamilyWeaponPutsTheVanillaClipsBack()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var animator = AnimatorOf(p);
            // The base controller beneath the override, kept to compare against later.
            var original = ((AnimatorOverrideController)animator.runtimeAnimatorController).runtimeAnimatorController;
            p.EquipItem(Scene.Item("Torch"));
            Frames.Run(0.3f);
            // Within 0.3 s of a torch going to the off-hand, the preloaded set switches to the
            // torch variant.
            Assert.Equal("RaiderL1_Torch", Overrides(animator)["Attack1"]);
            p.EquipItem(Scene.Item("SwordIron"));
            // A non-family weapon puts the base controller back and clears Preloaded.
            Assert.Same(original, animator.runtimeAnimatorController);
            Assert.Null(StateOf(p).Preloaded);
        }

        [Fact]
        public void ARemoteTriggerLeftSetIsResetWhenStaleOrOrphaned()
        {
            var owner = LocalPlayer("ShieldWood", "AxeBronze");
            var remote = Remote(owner);
            var animator = AnimatorOf(remote);
            var z = owner.GetComponent<ZSyncAnimation>();
            // A disabled animator never consumes the trigger, so swing_longsword2 stays set at 0.9
            // s and is reset by 1.1 s.
            animator.enabled = false;
            z.SetTrigger("comboaxe_raider2");
            Frames.Run(0.9f);
            Assert.True(animator.GetBool("swing_longsword2"));
            Frames.Run(0.2f);
            Assert.False(animator.GetBool("swing_longsword2"));

            // raider1 is followed one frame later by raider0 while the animator is still off; once
            // enabled, the older trigger is reset and only L1 plays.
            z.SetTrigger("comboaxe_raider1");
            Frames.Step();
            z.SetTrigger("comboaxe_raider0");
            animator.enabled = true;
            Frames.Run(0.3f);
            Assert.False(animator.GetBool("swing_longsword1"));
            Assert.Equal("RaiderL1", ClipOf(animator));
        }
    }
}
