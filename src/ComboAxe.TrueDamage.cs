/*
 * Patches Character.ApplyDamage to remember the hit being applied, and DamageText.ShowText to
 * replace the shown amount with that hit's total damage. The remembered hit is set when
 * ApplyDamage starts and restored when it ends.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>The damage number shows the total damage of the hit being applied. Only registered while neither
    /// sibling mod is loaded.</summary>
    internal static class TrueDamage
    {
        /// <summary>
        /// Per thread, the hit whose ApplyDamage call is in progress. It is null outside such a
        /// call, so ShowText calls from elsewhere keep their own number.
        /// </summary>
        [ThreadStatic] private static HitData current;

        internal static void Register(Harmony harmony)
        {
            MethodInfo apply = AccessTools.Method(typeof(Character), "ApplyDamage",
                new Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
            MethodInfo show = AccessTools.Method(typeof(DamageText), "ShowText",
                new Type[] { typeof(HitData.DamageModifier), typeof(Vector3), typeof(float), typeof(bool) });
            // If either signature is missing, neither patch is installed, so the two halves never
            // run apart.
            if (apply == null || show == null)
            {
                Plugin.Log.LogError("Character.ApplyDamage / DamageText.ShowText not found; damage numbers are left as they are.");
                return;
            }
            harmony.Patch(apply, prefix: Plugin.HM(typeof(TrueDamage), "ApplyPrefix"),
                finalizer: Plugin.HM(typeof(TrueDamage), "ApplyFinalizer"));
            harmony.Patch(show, prefix: Plugin.HM(typeof(TrueDamage), "ShowTextPrefix"));
            Plugin.Log.LogInfo("True damage numbers: on (shows the damage a hit really deals).");
        }

        /// <summary>
        /// The outer hit is saved in Harmony's __state so that a nested ApplyDamage call hands it
        /// back when it ends.
        /// </summary>
        internal static void ApplyPrefix(HitData hit, out HitData __state)
        {
            __state = current;
            current = hit;
        }

        /// <summary>
        /// Harmony finalizers also run when ApplyDamage throws, so the saved hit is restored either
        /// way.
        /// </summary>
        internal static void ApplyFinalizer(HitData __state) { current = __state; }

        internal static void ShowTextPrefix(ref float dmg)
        {
            if (current != null) { dmg = current.GetTotalDamage(); }
        }
    }
}
