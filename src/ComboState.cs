/*
 * Keeps per-weapon combo state in a component on the weapon's game object. Of returns the existing
 * component, or on first use adds the grip companions and then a new ComboState. Begin records the
 * start of a move and resets the per-move flags. The time fields start negative, earlier than any
 * Time.time a frame can report, so they read as unset until something writes them.
 */
using UnityEngine;

namespace ComboAxe
{
    /// <summary>Per-instance state kept in a component on the weapon root.</summary>
    internal class ComboState : MonoBehaviour
    {
        internal SetKey Key;
        internal SetKey? PrevKey;
        internal Move Current;
        internal bool Running;
        internal string Clip;
        internal bool Exiting;
        internal float CaptureAt;
        internal float StartedAt = -10f;
        internal float LastActive = -10f;
        internal float EndedAt = -10f;
        internal float AbsentSince = -1f;
        internal float LastTriggerAt = -10f;
        internal string LastTrigger;

        internal readonly System.Collections.Generic.Dictionary<string, float> Pending =
            new System.Collections.Generic.Dictionary<string, float>();
        internal readonly System.Collections.Generic.Dictionary<string, int> PendingCombo =
            new System.Collections.Generic.Dictionary<string, int>();

        internal SetKey? Preloaded;
        internal SetKey? RemoteApplied;
        internal float NextPreload;
        internal int ComboId;

        /// <summary>Component that holds a weapon's combo state; created on demand.</summary>
        internal static ComboState Of(Component c)
        {
            var s = c.GetComponent<ComboState>();
            if (s != null) return s;
            // A ComboState already on the object returns early, so the grip companions are added
            // only on the first call for that object. DualGrip is added only if Plugin.DualEnabled
            // is set at that moment.
            if (c.GetComponent<GripSlide>() == null)
                c.gameObject.AddComponent<GripSlide>();
            if (c.GetComponent<RaiderGrip>() == null)
                c.gameObject.AddComponent<RaiderGrip>();
            if (Plugin.DualEnabled && c.GetComponent<DualGrip>() == null)
                c.gameObject.AddComponent<DualGrip>();
            return c.gameObject.AddComponent<ComboState>();
        }

        internal void Begin(SetKey key, Move move)
        {
            // PrevKey changes only when the key differs, so restarting the same set keeps the
            // older previous key.
            if (!key.Equals(Key)) PrevKey = Key;
            Key = key;
            Current = move;
            Running = true;
            Clip = null;
            Exiting = false;
            StartedAt = LastActive = Time.time;
            // CaptureAt lies 0.05 s after the start: a move begun at Time.time 12.00 gets
            // CaptureAt 12.05.
            CaptureAt = Time.time + 0.05f;
            AbsentSince = -1f;
        }
    }
}
