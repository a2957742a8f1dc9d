using UnityEngine;

namespace ComboAxe
{
    internal static class HitTracking
    {
        /// <summary>
        /// All of these are in seconds of Time.time.
        /// </summary>
        const float NeverShowedUp = 1.5f;        // no exec clip after this -> read as cancelled
        const float PreloadAfter = 0.3f;         // quiet time after the last active exec clip before preloading
        const float PreloadEvery = 0.25f;        // preload checks at most this often
        const float EndGrace = 0.15f;            // own exec clip gone this long -> read as cancelled, not a tick

        // Called right after ZSyncAnimation.SyncAnimation runs (postfix): tracks a running combo, then keeps the
        // local player's clip sets in place.
        internal static void SyncPostfix(ZSyncAnimation __instance)
        {
            var state = __instance.GetComponent<ComboState>();
            if (state != null && state.Running) Track(__instance, state);
            Preload(__instance, state);
        }

        static void Track(ZSyncAnimation z, ComboState st)
        {
            // st.Clip still being null means the expected clip has never appeared.
            if (st.Clip == null && Time.time > st.StartedAt + NeverShowedUp) { End(st); return; }  // cancelled
            // Nothing from before the capture time can confirm the clip.
            if (Time.time < st.CaptureAt || Refs.AnimatorOf == null) return;
            var anim = Refs.AnimatorOf(z);
            if (anim == null) return;

            string current = TopClip(anim.GetCurrentAnimatorClipInfo(0));
            string incoming = anim.IsInTransition(0) ? TopClip(anim.GetNextAnimatorClipInfo(0)) : null;
            // The clip this press should show, latched once it actually appears.
            if (st.Clip == null)
            {
                string mine = ClipSets.ResolveName(st.Key, st.Current);
                // Latches only on the resolved clip name, so the clip of an earlier press still
                // fading out cannot be taken for this one.
                if (current != mine && incoming != mine) return;
                st.Clip = mine;
                if (z.GetComponent<Player>() == Player.m_localPlayer) HitTracking.LastOwnClip = mine;
            }
            // Exiting is true while this clip is still current but the animator is blending into a
            // different one.
            if (current == st.Clip || incoming == st.Clip) { st.AbsentSince = -1f; st.LastActive = Time.time; st.Exiting = current == st.Clip && incoming != null && incoming != st.Clip; return; }

            // Gone: give the latch a beat before reading it as a cancel rather than a single sampling blip.
            if (st.AbsentSince < 0f) st.AbsentSince = Time.time;
            if (Time.time - st.AbsentSince >= EndGrace) End(st);
        }

        static void End(ComboState st) { st.Running = false; st.Exiting = false; st.EndedAt = Time.time; }

        // Keeps the local player's animator on the clip set for the current weapon and off-hand item,
        // while no combo is running.
        static void Preload(ZSyncAnimation z, ComboState st)
        {
            var h = z.GetComponent<Humanoid>();
            if (h == null || h != Player.m_localPlayer || Refs.AnimatorOf == null) return;
            // A state that is null is created, so the first preload is never delayed.
            if (st != null) { if (st.Running || Time.time < st.LastActive + PreloadAfter || Time.time < st.NextPreload) return; }
            if (st == null) st = ComboState.Of(z);
            st.NextPreload = Time.time + PreloadEvery;
            var anim = Refs.AnimatorOf(z);
            if (anim == null) return;

            var key = OffHand.KeyOf(h);
            // Reapply when the key changed or our clips are no longer in place.
            if (System.Nullable.Equals(key, st.Preloaded) && (key == null || ClipSets.OursPresent(anim, key.Value))) return;
            ClipSets.Apply(anim, key);
            st.Preloaded = key;
        }

        // Equipping a weapon outside the combo families puts the stock clips back before the equip runs.
        internal static void EquipPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Family weapons are left alone because Preload applies their sets.
            if (__instance != Player.m_localPlayer || item == null || !item.IsWeapon() || FamilyItems.FamilyOf(item) != null) return;
            var z = __instance.GetComponent<ZSyncAnimation>();
            var anim = z != null && Refs.AnimatorOf != null ? Refs.AnimatorOf(z) : null;
            if (anim == null) return;
            ClipSets.Apply(anim, null);
            var st = z.GetComponent<ComboState>();
            // Clearing Preloaded makes the next Preload reapply for the new key.
            if (st != null) st.Preloaded = null;
        }

        static string TopClip(AnimatorClipInfo[] infos)
        {
            // Starting at -1 lets a clip of weight 0 still be chosen.
            AnimationClip best = null; float w = -1f;
            foreach (var c in infos) if (c.clip != null && c.weight > w) { best = c.clip; w = c.weight; }
            return best ? best.name : null;
        }

        internal static string LastOwnClip = "";
    }
}
