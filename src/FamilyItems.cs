/*
 * Tags weapon definitions with combo families when the item database is set up. Register walks
 * every item prefab, and Apply picks a family through Families.Detect, renames the attack
 * animation to the family attack name and caches the result per shared item data. Dual items also
 * have their chain length forced to Families.ChainLevels, with the original kept so
 * VanillaChainLevels can still report it. FamilyOf reuses the same cache for a single item, and
 * Dual items are skipped while Plugin.DualEnabled is off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ComboAxe
{
    internal static class FamilyItems
    {
        internal static void ObjectDBPostfix(ObjectDB __instance)
        {
            Register(__instance);
        }

        /// <summary>
        /// A null database or item list does nothing, and a prefab without ItemDrop, item data or
        /// attack counts toward no family. Counts come from Apply, so cached items are counted
        /// again without being changed twice.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            int raid = 0;
            int exec = 0;
            int dual = 0;
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                Family? family = Apply(drop?.m_itemData?.m_shared);
                if (family == Family.Raider) raid++;
                else if (family == Family.Exec) exec++;
                else if (family == Family.Dual) dual++;
            }
            Plugin.Log.LogInfo($"Raider family on {raid} one-handed axes, Executioner family on {exec} battleaxes, " +
                               (Plugin.DualEnabled ? $"Berserker family on {dual} dual axes." : "dual axes stay vanilla."));
        }

        /// <summary>
        /// Same path as Register for one item, so the first query also performs the rename and
        /// caching.
        /// </summary>
        internal static Family? FamilyOf(ItemDrop.ItemData item)
        {
            return Apply(item?.m_shared);
        }

        /// <summary>
        /// Keyed by the shared data object rather than the prefab, so items sharing one SharedData
        /// get one decision.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Family> families = new Dictionary<ItemDrop.ItemData.SharedData, Family>();
        /// <summary>
        /// Original chain length of Dual items, recorded before Apply overwrites it with
        /// Families.ChainLevels.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> vanillaChainLevels = new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// Returns 0 without shared data or attack, the recorded original for Dual items, and
        /// otherwise the current value.
        /// </summary>
        internal static int VanillaChainLevels(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null || shared.m_attack == null) return 0;
            return vanillaChainLevels.TryGetValue(shared, out int n) ? n : shared.m_attack.m_attackChainLevels;
        }

        private static Family? Apply(ItemDrop.ItemData.SharedData s)
        {
            if (s == null || s.m_attack == null) return null;
            Family known;
            // A cache hit skips detection, so the rename and chain change below run once per
            // shared data.
            if (families.TryGetValue(s, out known)) return known;

            bool axesSkill = s.m_skillType == Skills.SkillType.Axes;
            bool oneHanded = s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
            bool twoHanded = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            string atk = s.m_attack.m_attackAnimation;
            Family? family = Families.Detect(axesSkill, oneHanded, twoHanded, atk);
            // Items already renamed to a family attack are recognized again by that name.
            if (!family.HasValue && axesSkill)
            {
                if (oneHanded && atk == Families.AttackName(Family.Raider)) family = Family.Raider;
                else if (twoHanded && atk == Families.AttackName(Family.Exec)) family = Family.Exec;
                else if (twoHanded && atk == Families.AttackName(Family.Dual)) family = Family.Dual;
            }
            if (!family.HasValue) return null;
            // Returning before caching leaves dual axes untouched while Dual is disabled, and they
            // are checked again on every call.
            if (family == Family.Dual && !Plugin.DualEnabled) return null;
            families[s] = family.Value;
            s.m_attack.m_attackAnimation = Families.AttackName(family.Value);
            if (family == Family.Dual)
            {
                // Recorded only while the animation is still the vanilla dual one. An item
                // recognized by its renamed attack may already hold the forced value, which must
                // not replace the original.
                if (atk == Families.DualAttack) vanillaChainLevels[s] = s.m_attack.m_attackChainLevels;
                if (s.m_attack.m_attackChainLevels != Families.ChainLevels)
                    Plugin.Log.LogDebug($"{s.m_name}: m_attackChainLevels {s.m_attack.m_attackChainLevels} -> {Families.ChainLevels} (Dual).");
                s.m_attack.m_attackChainLevels = Families.ChainLevels;
            }
            else if (s.m_attack.m_attackChainLevels != Families.ChainLevels)
            {
                // Raider and Exec keep their own chain length, so a mismatch is only logged.
                Plugin.Log.LogWarning($"{s.m_name}: vanilla m_attackChainLevels is {s.m_attack.m_attackChainLevels}, not 3 - L3 may be unreachable (left as is).");
            }
            return family;
        }
    }
}
