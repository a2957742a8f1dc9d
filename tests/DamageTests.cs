/*
 * Checks the numbers DamageText records. A swing that kills a 10-health boar must show 20, the
 * applied hit's total, not the health lost. ShowText called directly records its own value. A hit
 * dealt from another creature's m_onDamaged records its own number, ahead of the outer hit's.
 */
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>True damage numbers: the number Character.ApplyDamage shows is the applied hit's total.</summary>
    public class DamageTests : HostTest
    {
        /// <summary>
        /// This reads the last recorded number, so each check must follow the hit it is about.
        /// </summary>
        private static float LastShown => DamageText.instance.m_shown[DamageText.instance.m_shown.Count - 1];

        private static HitData Hit(float slash) => new HitData { m_damage = new HitData.DamageTypes { m_slash = slash } };

        [Fact]
        public void AnOverkillSwingShowsTheHitsTotal()
        {
            var p = LocalPlayer("ShieldWood", "AxeBronze");
            var boar = Keep(Scene.Creature("Boar", new Vector3(0f, 0f, 1.2f)));
            boar.m_health = 10f;
            Scene.Press(p, false);
            Frames.Run(0.5f);
            Assert.True(boar.IsDead());
            Assert.Equal(20f, LastShown);
        }

        [Fact]
        public void ShowTextOutsideApplyDamageAndNestedHitsKeepTheirNumbers()
        {
            DamageText.instance.ShowText(HitData.DamageModifier.Normal, Vector3.zero, 5f);
            Assert.Equal(5f, LastShown);
            var outer = Keep(Scene.Creature("Troll", new Vector3(20f, 0f, 0f)));
            var inner = Keep(Scene.Creature("Greydwarf", new Vector3(25f, 0f, 0f)));
            outer.m_health = 30f;
            outer.m_onDamaged = (lost, attacker) => inner.Damage(Hit(7f));
            outer.Damage(Hit(50f));
            // The inner 7 comes before the outer 50, since the inner hit finishes while the outer
            // one is still being applied.
            Assert.Equal(new[] { 7f, 50f }, DamageText.instance.m_shown.GetRange(DamageText.instance.m_shown.Count - 2, 2));
        }
    }
}
