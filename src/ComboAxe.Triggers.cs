using System;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>Plays the move animations: combo triggers are turned into the host's triggers with the move's clip
    /// set applied.</summary>
    internal static class Triggers
    {
        /// <summary>A swallowed repeat: nothing stands behind this trigger name so the animator ignores it.</summary>
        internal const string Ignored = "comboaxe_dup_ignored";
        /// <summary>A repeat of the same combo trigger in quick succession, or while its move still runs, is
        /// swallowed so the move animation does not restart.</summary>
        internal static void Prefix(ZSyncAnimation __instance, ref string name)
        {
            // A name already swallowed is passed through unchanged so the prefix never works on
            // its own replacement.
            if (name == null || name.StartsWith(Ignored, StringComparison.Ordinal)) { return; }
            // The local player's tail cut reaches every other machine: there it cuts the remote copy's tail.
            if (name == DualExit.CutTrigger) { if (!IsLocal(__instance)) { DualTail.CutRemote(__instance); } return; }
            if (!Families.ParseTrigger(name, out Family family, out Move move))
            {
                // Not a combo trigger: a remote character may need its default clips back.
                ClearRemoteOnVanillaHost(__instance, name);
                return;
            }
            ComboState state = ComboState.Of(__instance);
            Animator animator = Refs.AnimatorOf != null ? Refs.AnimatorOf(__instance) : null;
            // The move counts as still playing only within 0.05 s of its last activity.
            bool duringAttack = state.Running && state.Current == move
                && Time.time < state.LastActive + 0.05f; // the animation still runs
            // Only the same trigger name is swallowed: either while its move runs, or within 0.12
            // s of the last one, e.g. at 5.00 and 5.10. A fresh dual move over its own exit tail is no repeat.
            if (name == state.LastTrigger && (duringAttack || Time.time - state.LastTriggerAt < 0.12f)
                && !(family == Family.Dual && DualTail.FreshOverOwnTail(animator, move)))
            {
                Plugin.Log.LogDebug("Duplicate trigger '" + name + "' swallowed (would have restarted the move).");
                name = Ignored;
                return;
            }
            state.LastTrigger = name;
            state.LastTriggerAt = Time.time;
            // A move that opens a chain starts a new combo; triggers still pending from older ones are orphans.
            if (TriggerHygiene.StartsFresh(move)) { state.ComboId++; }
            SetKey key = new SetKey(family, OffHand.Of(__instance));
            // The off-hand variant is read per trigger, so a swapped off-hand item picks the
            // matching clip set on the next move.
            state.Begin(key, move);
            if (animator != null)
            {
                ClipSets.Apply(animator, key);
                // Only remote characters remember the applied set, since only they need it cleared
                // when a plain host trigger arrives.
                if (!IsLocal(__instance)) { state.RemoteApplied = key; }
            }
            // The animator only knows the host's triggers; the combo name is rewritten after the
            // clip set is in place. Each host trigger sent is remembered with its combo until it is spent.
            name = Families.HostTrigger(family, move);
            state.Pending[name] = Time.time;
            state.PendingCombo[name] = state.ComboId;
        }

        /// <summary>A remote character with a combo clip set applied that gets a plain host trigger gets its default
        /// clips back, and its combo state ends.</summary>
        private static void ClearRemoteOnVanillaHost(ZSyncAnimation z, string name)
        {
            if (!Families.IsHostTrigger(name) || IsLocal(z)) { return; }
            ComboState state = z.GetComponent<ComboState>();
            if (state == null || !state.RemoteApplied.HasValue) { return; }
            Animator animator = Refs.AnimatorOf != null ? Refs.AnimatorOf(z) : null;
            if (animator == null) { return; }
            ClipSets.Apply(animator, null);
            state.RemoteApplied = null;
            state.Running = false;
        }

        private static bool IsLocal(Component c)
        {
            return Player.m_localPlayer != null && c.GetComponent<Player>() == Player.m_localPlayer;
        }
    }
}
