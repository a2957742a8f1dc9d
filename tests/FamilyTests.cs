/*
 * Builds small item databases through Scene.Database, then checks which attack animation each
 * weapon ends up with and what summary and warning lines appear in the shared log. Every test
 * records Host.Log.Length first and searches only the text written after that mark, because one
 * log file serves the whole process. Databases go through Keep so they are destroyed on dispose.
 * The constructor saves ObjectDB.instance so that Dispose can put the game's own database back
 * after a test database has taken its place.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>The axe families, applied by the ObjectDB.Awake and CopyOtherDB postfix on a database of fresh items.</summary>
    public class FamilyTests : HostTest
    {
        /// <summary>
        /// The database that was current when the test object was built; Dispose writes it back
        /// into ObjectDB.instance.
        /// </summary>
        private readonly ObjectDB main;

        public FamilyTests() => main = ObjectDB.instance;

        /// <summary>
        /// Five fresh weapons: one for each axe family, a sword, and a pickaxe that shares
        /// AxeIron's swing_axe animation but has the Pickaxes skill and no secondary attack. The
        /// list is rebuilt on each call, so no two tests share GameObjects.
        /// </summary>
        private static List<GameObject> Items() => new List<GameObject>
        {
            Scene.Weapon("AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, "swing_axe", 3, "axe_secondary"),
            Scene.Weapon("BattleaxeCrystal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, "battleaxe_attack", 2, "battleaxe_secondary"),
            Scene.Weapon("AxeBerzerkrBlood", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, "dualaxes", 4, "dualaxes_secondary"),
            Scene.Weapon("SwordBlack", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword", 3, "sword_secondary"),
            Scene.Weapon("PickaxeAxe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Pickaxes, "swing_axe", 3, ""),
        };

        /// <summary>
        /// Walks from the prefab through ItemDrop and the shared data to the name of the primary
        /// attack's animation.
        /// </summary>
        private static string Attack(ObjectDB db, string item) => db.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation;

        [Fact]
        public void AwakeRenamesAxesAndBattleaxesAndLeavesOtherItems()
        {
            // Marks the log position before the database is built, so the assertions below see
            // only lines written during this Awake.
            int before = Host.Log.Length;
            var db = Keep(Scene.Database("TestDB", Items()));
            Assert.Equal("comboaxe_raider", Attack(db, "AxeIron"));
            Assert.Equal("comboaxe_exec", Attack(db, "BattleaxeCrystal"));
            Assert.Equal("comboaxe_dual", Attack(db, "AxeBerzerkrBlood"));
            // The dual axe was built with 4 in this argument and comes out with 3 chain levels.
            Assert.Equal(3, db.GetItemPrefab("AxeBerzerkrBlood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackChainLevels);
            Assert.Equal("swing_longsword", Attack(db, "SwordBlack"));
            // PickaxeAxe keeps swing_axe even though AxeIron, with the same animation, was renamed
            // to the raider family.
            Assert.Equal("swing_axe", Attack(db, "PickaxeAxe"));
            string log = Host.Log.Substring(before);
            Assert.Contains("Raider family on 1 one-handed axes, Executioner family on 1 battleaxes, Berserker family on 1 dual axes.", log);
            // BattleaxeCrystal is the only item built with 2 in that argument, and this warning
            // line must appear for it.
            Assert.Contains("vanilla m_attackChainLevels is 2, not 3", log);
        }

        [Fact]
        public void DualAxesStayVanillaWhileTheDualSetIsOff()
        {
            // Plugin.DualEnabled is static and shared by the whole process. The finally block puts
            // back true, the value Host.Start sets, even when an assertion fails.
            Plugin.DualEnabled = false;
            try
            {
                var db = Keep(Scene.Database("TestDB", Items()));
                // Only the dual family is held back; the one-handed axe is still renamed.
                Assert.Equal("dualaxes", Attack(db, "AxeBerzerkrBlood"));
                Assert.Equal("comboaxe_raider", Attack(db, "AxeIron"));
            }
            finally { Plugin.DualEnabled = true; }
        }

        [Fact]
        public void CopyOtherDBRecognisesTheRenamedItemsAndCountsThem()
        {
            // These source items already carry comboaxe animation names, and CopyOtherDB must
            // still recognise and count them.
            var source = Keep(Scene.Database("SourceDB", new List<GameObject>
            {
                Scene.Weapon("AxeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, "comboaxe_raider", 3, ""),
                Scene.Weapon("BattleaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, "comboaxe_exec", 3, ""),
            }));
            // The copy starts empty, so every item and every count it ends with comes from
            // CopyOtherDB.
            var copy = Keep(Scene.Database("CopyDB", new List<GameObject>()));
            int before = Host.Log.Length;
            copy.CopyOtherDB(source);
            Assert.Equal("comboaxe_exec", Attack(copy, "BattleaxeIron"));
            // Zero dual axes are reported because the source holds none.
            Assert.Contains("Raider family on 1 one-handed axes, Executioner family on 1 battleaxes, Berserker family on 0 dual axes.", Host.Log.Substring(before));
        }

        public override void Dispose()
        {
            // Restores the saved database before base.Dispose destroys the kept objects.
            ObjectDB.instance = main;
            base.Dispose();
        }
    }
}
