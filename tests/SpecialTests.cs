/*
 * Drives a local player through presses and checks which Move its ComboState reports and what the
 * running Attack carries: damage multipliers, range, type, aim limit, animation and clip. Play
 * ties each press to waiting until the expected move has a live attack, and short frame runs
 * between presses let each move advance before the next press. One test adds a Harmony prefix to
 * Attack.Start once; the prefix throws on demand through two static flags, and the test checks
 * that the item's shared secondary attack is left as it was. Other tests check that other weapons
 * and other players keep the game's attacks, and that a queued special waits for the chain point.
 */
using System;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>Specials and each move's multipliers, from presses through Humanoid.StartAttack and Attack.Start.</summary>
    public class SpecialTests : HostTest
    {
        /// <summary>
        /// Armed by the test and cleared by Thrower before it throws, so only the next Attack.Start
        /// call fails.
        /// </summary>
        private static bool throwNext;
        /// <summary>
        /// Keeps the prefix from being added twice if the test runs again in the same process; the
        /// patch stays for later tests and does nothing while throwNext is false.
        /// </summary>
        private static bool patched;

        private static Move MoveOf(Player p) => p.GetComponent<ComboState>().Current;

        /// <summary>Presses, then waits until the move starts (a press during a move waits for its chain point).</summary>
        private static Attack Play(Player p, bool secondary, Move expected)
        {
            Scene.Press(p, secondary);
            // Both conditions must hold, the move recorded and an attack current, before the
            // returned Attack is read.
            RunUntil(() => MoveOf(p) == expected && Current(p) != null);
            return Current(p);
        }

        [Fact]
        public void RaiderPrimariesChainAndASpecialFollowsTheGraphWithThePrimaryHitData()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var l1 = Play(p, false, Move.L1);
            // L1 keeps base values: damage 1, last-chain 1 and a 40 degree vertical aim limit.
            Assert.Equal((1f, 1f, 40f), (l1.m_damageMultiplier, l1.m_lastChainDamageMultiplier, l1.m_maxYAngle));
            Frames.Run(0.3f);
            Play(p, false, Move.L2);
            Frames.Run(0.3f);
            // A special pressed after L1 and L2 yields S2, so the special's index follows the
            // primaries already played.
            var s2 = Play(p, true, Move.S2);
            Assert.Equal("comboaxe_raider_s2", s2.m_attackAnimation);
            Assert.Equal(1.7f, s2.m_damageMultiplier);
            Assert.Equal((1.8f, Attack.AttackType.Horizontal, 40f), (s2.m_attackRange, s2.m_attackType, s2.m_maxYAngle));
            // The item's shared secondary still holds axe_secondary, range 2.2 and Vertical, so
            // the S2 values above exist only on the running attack.
            var shared = Scene.Item("AxeBronze").m_shared.m_secondaryAttack;
            Assert.Equal(("axe_secondary", 2.2f, Attack.AttackType.Vertical), (shared.m_attackAnimation, shared.m_attackRange, shared.m_attackType));
            Frames.Run(0.2f);
            Assert.Equal("RaiderS2", ClipOf(AnimatorOf(p)));
            // Once S2 ends and 0.4 s pass, a fresh secondary press starts H1, and another during
            // it gives H2.
            RunUntil(() => !p.InAttack());
            Frames.Run(0.4f);
            var h1 = Play(p, true, Move.H1);
            Assert.Equal(2.2f, h1.m_damageMultiplier);
            Frames.Run(0.3f);
            Play(p, true, Move.H2);
        }

        [Fact]
        public void ExecutionerMovesTakeTheirMultipliers()
        {
            var p = LocalPlayer("Battleaxe");
            // Executioner values traced here: L1 1.25, S1 after L1 2, then H1 from rest 2.7.
            Assert.Equal(1.25f, Play(p, false, Move.L1).m_damageMultiplier);
            Frames.Run(0.3f);
            Assert.Equal(2f, Play(p, true, Move.S1).m_damageMultiplier);
            RunUntil(() => !p.InAttack());
            Frames.Run(0.4f);
            Assert.Equal(2.7f, Play(p, true, Move.H1).m_damageMultiplier);
        }

        [Fact]
        public void APrimaryIsRefusedWhileASpecialIsQueued()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            Play(p, false, Move.L1);
            Frames.Run(0.1f);
            // This secondary press is queued during L1; the primary pressed 0.2 s later must not
            // replace it, so the next move is S1.
            Scene.Press(p, true);
            Frames.Run(0.2f);
            Scene.Press(p, false);
            RunUntil(() => MoveOf(p) != Move.L1);
            Assert.Equal(Move.S1, MoveOf(p));
        }

        [Fact]
        public void ASpecialPutsTheSharedAttackBackWhenStartAttackThrows()
        {
            if (!patched)
            {
                patched = true;
                new Harmony("comboaxe.tests").Patch(AccessTools.Method(typeof(Attack), nameof(Attack.Start)), prefix: new HarmonyMethod(typeof(SpecialTests), nameof(Thrower)));
            }
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            throwNext = true;
            // A secondary StartAttack on an idle player reaches Attack.Start, where the armed
            // prefix throws.
            Assert.Throws<InvalidOperationException>(() => p.StartAttack(null, true));
            var shared = Scene.Item("AxeBronze").m_shared.m_secondaryAttack;
            // Animation, range and angle must equal the item's own values even though the start
            // failed partway.
            Assert.Equal(("axe_secondary", 2.2f, 120f), (shared.m_attackAnimation, shared.m_attackRange, shared.m_attackAngle));
        }

        private static void Thrower()
        {
            if (!throwNext) return;
            throwNext = false;
            throw new InvalidOperationException("the game failed");
        }

        [Fact]
        public void OtherWeaponsAreLeftToTheGame()
        {
            var p = LocalPlayer("SwordIron");
            Scene.Press(p, true);
            Frames.Run(0.2f);
            // A sword's secondary keeps the game's animation, multiplier 1 and clip.
            Assert.Equal("sword_secondary", Current(p).m_attackAnimation);
            Assert.Equal(1f, Current(p).m_damageMultiplier);
            Assert.Equal("Sword-Attack-R4", ClipOf(AnimatorOf(p)));
            // This player is not the one from LocalPlayer; with AxeBronze equipped it still gets
            // the item's own secondary animation.
            var other = Keep(Example.Scene.Player("Other", new Vector3(5f, 0f, 0f)));
            other.EquipItem(Scene.Item("AxeBronze"));
            Assert.True(other.StartAttack(null, true));
            Assert.Equal("axe_secondary", Current(other).m_attackAnimation);
        }

        [Fact]
        public void AQueuedSpecialChainsOnlyAtTheChainPoint()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            Play(p, false, Move.L1);
            // HaveQueuedChain is private, so it is reached by reflection.
            var haveQueuedChain = AccessTools.Method(typeof(Player), "HaveQueuedChain");
            var events = AnimatorOf(p).GetComponent<CharacterAnimEvent>();
            Scene.Press(p, true);
            // Right after the press no chain is queued yet.
            Assert.False((bool)haveQueuedChain.Invoke(p, null));
            // Runs until the chain point opens or the move changes, whichever comes first.
            RunUntil(() => events.CanChain() || MoveOf(p) != Move.L1);
            Assert.Equal(Move.L1, MoveOf(p));
            // Still L1 with a chain now queued shows that the special was held until the chain
            // point.
            Assert.True((bool)haveQueuedChain.Invoke(p, null));
        }
    }
}
