/*
 * Checks the dual-axe move clips and loads the replacement idle pose. CheckMoves walks
 * Families.Moves in order and looks up each move's Shield-variant clip by name. It hands each
 * clip's length, events and exit frames to DualRules.CheckMoveClip, and the first missing or
 * rejected clip stops the walk with its error. LoadIdle installs the bundled idle clip into
 * ClipSets.DualIdle only if it exists and passes DualRules.CheckIdleClip. Otherwise it logs a
 * warning and leaves the vanilla idle in use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>Checks Dual-axe move clips by file name.</summary>
    internal static class DualClips
    {
        internal static bool CheckMoves(int[] exitFrames, out string error)
        {
            for (int i = 0; i < Families.Moves.Length; i++)
            {
                var m = Families.Moves[i];
                var clip = ClipSets.Clip(Families.ClipName(Family.Dual, m, Variant.Shield));
                if (clip == null)
                {
                    error = "dual-axe clip " + Families.ClipName(Family.Dual, m, Variant.Shield) +
                            " missing";
                    return false;
                }

                // Exit frames are matched to moves by index. A null or short array gives 0 to the
                // moves past its end, so with a two-entry array the third move gets 0.
                int frames = exitFrames != null && i < exitFrames.Length ? exitFrames[i] : 0;
                if (!DualRules.CheckMoveClip(m, clip.length, EventsOf(clip), frames, out error))
                    return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// The resting pose of a dual-axe wielder: while both axes are held, the vanilla
        /// "DualAxes Idle" is replaced by the "DualIdle" clip bundled by the mod.
        /// </summary>
        internal static void LoadIdle()
        {
            // Cleared first, so a missing or rejected clip leaves no earlier clip installed.
            ClipSets.DualIdle = null;
            var clip = ClipSets.PoseClip(DualMoves.IdleClip);
            if (clip == null)
            {
                Plugin.Log.LogWarning("No DualIdle in the bundle: dual axes keep the vanilla " +
                                      "'DualAxes Idle'.");
                return;
            }
            if (!DualRules.CheckIdleClip(clip.length, clip.isLooping, EventsOf(clip), out var err))
            {
                Plugin.Log.LogWarning(err + " - dual axes keep the vanilla 'DualAxes Idle'.");
                return;
            }
            ClipSets.DualIdle = clip;
            Plugin.Log.LogInfo($"DualIdle ({clip.length:0.00} s loop) replaces " +
                               $"'DualAxes Idle' while dual axes are held.");
        }

        /// <summary>
        /// Copies each animation event's function name and time, in the clip's event order, so the
        /// rule checks receive plain data.
        /// </summary>
        static List<KeyValuePair<string, float>> EventsOf(AnimationClip clip)
        {
            var list = new List<KeyValuePair<string, float>>();
            foreach (var e in clip.events)
                list.Add(new KeyValuePair<string, float>(e.functionName, e.time));
            return list;
        }
    }
}
