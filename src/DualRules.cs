/*
 * Checks imported clips against the DualMoves table and computes small values for root motion, hit
 * shake and grip. CheckMoveClip runs in a fixed order. It first runs ExitFramesOk on the exit
 * count, then compares the clip length with DualMoves.ClipLength. A single pass over the events
 * then sorts OnAttackTrigger, Chain and Stop times into lists, refusing banned names and any of
 * those three at or past the move's own end. Last come the count and frame checks per list. Each
 * check returns false with a message in why at the first failure, and why is null after success.
 */
using System;
using System.Collections.Generic;

namespace ComboAxe
{
    /// <summary>
    /// The checks imported dual-axe clips must pass, and the arithmetic of root-motion gain,
    /// hit shake and weapon grip, kept free of Unity so it stays testable.
    /// </summary>
    public static class DualRules
    {
        /// <summary>Root-motion gain per second of delta time.</summary>
        public const float RootMotionMultiplier = 55f;
        public const float RootAnimGain = 1.11f;

        /// <summary>Peak offset of the hit shake.</summary>
        public const float ShakeAmplitude = 0.035f;
        /// <summary>Seconds the hit shake lasts.</summary>
        public const float ShakeDuration = 0.12f;
        /// <summary>
        /// At 22 Hz one cycle takes 1/22 ≈ 0.045 s, so about 2.6 cycles fit in the 0.12 s shake.
        /// </summary>
        public const float ShakeFrequency = 22f;

        /// <summary>Animation event names a move clip may carry.</summary>
        public const string EvHit = "OnAttackTrigger";
        /// <summary>Event names refused in the clips.</summary>
        public const string EvHitAlias = "Hit";
        /// <summary>
        /// A move clip must carry Chain and Stop on the chain and commit frames. Hit, FreezeFrame
        /// and Speed fail any move clip, and all six names fail the idle.
        /// </summary>
        public const string EvChain = "Chain";
        public const string EvStop = "Stop";
        public const string EvFreeze = "FreezeFrame";
        public const string EvSpeed = "Speed";

        /// <summary>The root-motion export: a plain JSON file.</summary>
        public const string MotionPath = "Assets/OutAxe/RigidDualMotion.json";
        /// <summary>Schema version written by the export.</summary>
        public const int MotionSchema = 2;
        /// <summary>Track names of the right and left hand.</summary>
        public const string RightTrack = "R";
        public const string LeftTrack = "L";
        /// <summary>Field holding a move's exit frames.</summary>
        public const string ExitField = "exitFrames60";
        /// <summary>Default distance from the mesh butt to the primary grip.</summary>
        public const float SocketGripFromButt = 0.12f;

        /// <summary>The root-motion gain for one fixed step.</summary>
        public static float RootGain(float fixedDt) { return RootMotionMultiplier * fixedDt * RootAnimGain; }

        /// <summary>The factor that undoes RootGain; 1 on degenerate inputs.</summary>
        public static float RootCorrection(float fixedDt)
        {
            // For a 0.02 s step the gain is 55 * 0.02 * 1.11 = 1.221, so the correction is 1 /
            // 1.221 ≈ 0.819.
            float g = RootGain(fixedDt);
            // A zero, negative, NaN or infinite gain gives 1 instead of its reciprocal, leaving
            // motion unscaled.
            return g > 0f && !float.IsNaN(g) && !float.IsInfinity(g) ? 1f / g : 1f;
        }

        /// <summary>The hit shake's offset at time t: quadratic decay over ShakeDuration on top
        /// of a sine.</summary>
        public static float ShakeOffset(float t)
        {
            // Written as !(t >= 0f) so NaN, which fails every comparison, returns 0 along with
            // negative times and times past the duration.
            if (!(t >= 0f) || t >= ShakeDuration)
                return 0f;
            // Decay falls from 1 to 0 over the duration and is squared: at t = 0.06 it is 0.5, so
            // the sine's peak shrinks to 0.035 * 0.25 = 0.00875.
            float decay = 1f - t / ShakeDuration;
            return ShakeAmplitude * decay * decay * (float)Math.Sin(ShakeFrequency * 2f * Math.PI * t);
        }

        /// <summary>
        /// Grip offsets along the haft per item name; unlisted items and null read as 0.
        /// </summary>
        private static readonly Dictionary<string, float> ItemGripOffsets = new Dictionary<string, float> {
            {"AxeBerzerkr", -0.030f},
            {"AxeBerzerkrBlood", -0.030f},
            {"AxeBerzerkrLightning", -0.030f},
            {"AxeBerzerkrNature", -0.030f},
            {"AxeEarly", 0f},
        };

        public static IEnumerable<string> GripOffsetItems { get { return ItemGripOffsets.Keys; } }
        public static float ItemGripOffset(string item)
        {
            float value;
            return item != null && ItemGripOffsets.TryGetValue(item, out value) ? value : 0f;
        }

        /// <summary>G: the mesh's shift along the haft, the negated grip offset.</summary>
        public static float MeshShiftAlongHaft(string item) { return 0f - ItemGripOffset(item); }
        /// <summary>B = G - 0.12: the mesh butt along the haft from the default primary grip.</summary>
        public static float MeshButtAlongHaft(string item) { return -SocketGripFromButt + MeshShiftAlongHaft(item); }
        /// <summary>
        /// With an offset of -0.030: G = 0.030, B = -0.12 + 0.030 = -0.09, and the grip lies 0.09
        /// from the butt. An unlisted item gives 0, -0.12 and 0.12.
        /// </summary>
        public static float GripFromButt(string item) { return -MeshButtAlongHaft(item); }
        /// <summary>
        /// Accepts schema 1 and the current schema 2; every other number is refused.
        /// </summary>
        public static bool SchemaReadable(int schema) { return schema == 1 || schema == MotionSchema; }

        public static bool SampleRateOk(float rate)
        {
            // Inclusive range of 30 to 240 samples per second; NaN and infinity fail before the
            // range test.
            return !float.IsNaN(rate) && !float.IsInfinity(rate) && rate >= 30f && rate <= 240f;
        }
        /// <summary>A sampled track holds length * rate frames, rounded, plus time 0.</summary>
        public static bool FrameCountOk(float length, float rate, int frames)
        {
            // A 38-frame move lasts 0.6333 s, and at 60 samples per second that gives about 38
            // samples after rounding. Adding the sample at time 0 gives 39 frames.
            return frames == (int)Math.Round(length * rate, MidpointRounding.AwayFromZero) + 1;
        }
        /// <summary>The export's declared length against the clip, within a millisecond.</summary>
        public static bool LengthMatches(float motionLength, float clipLength)
        {
            // A NaN clip length also fails, because the NaN difference fails the <= test.
            return !float.IsNaN(motionLength) && Math.Abs(motionLength - clipLength) <= 0.001f;
        }

        /// <summary>Track into anchor: R -> 0 (right hand), L -> 1 (left), anything else -1.</summary>
        public static int AnchorOf(string track)
        {
            // Exact, case-sensitive comparison; null gives -1.
            return track == RightTrack ? 0 : track == LeftTrack ? 1 : -1;
        }

        /// <summary>Mesh convention: when the size's largest axis is Z the mesh lies along Z
        /// with the edge sign negative; otherwise along Y with a positive sign.</summary>
        public static void Convention(float sizeX, float sizeY, float sizeZ,
            out int axis, out int edge, out float edgeSign)
        {
            // Z wins only when strictly largest, so a tie falls to the Y branch; edge is 0 either
            // way.
            if (sizeZ > sizeY && sizeZ > sizeX) { axis = 2; edge = 0; edgeSign = -1f; }
            else { axis = 1; edge = 0; edgeSign = 1f; }
        }

        /// <summary>Every frame of a clip plus its time 0.</summary>
        public static int MotionSamples(Move m, int exitFrames, float rate)
        {
            // The first row with 10 exit frames lasts 48 frames, 0.8 s, so at 60 samples per
            // second it has 48 + 1 = 49 samples.
            return (int)Math.Round(DualMoves.ClipLength(m, exitFrames) * rate, MidpointRounding.AwayFromZero) + 1;
        }

        public static bool CheckMoveClip(Move m, float clipLength,
            IList<KeyValuePair<string, float>> events, out string why)
        {
            // Uses no exit tail, so a linking move's clip must be exactly its own frames long.
            return CheckMoveClip(m, clipLength, events, 0, out why);
        }

        /// <summary>Whether an imported move clip matches the runtime's timing at the given exit
        /// frame count: its length, and one event per table entry on its frame. The exit tail
        /// carries no OnAttackTrigger, Chain or Stop.</summary>
        public static bool CheckMoveClip(Move m, float clipLength,
            IList<KeyValuePair<string, float>> events, int exitFrames, out string why)
        {
            string clip = Families.ClipName(Family.Dual, m, Variant.Shield);
            // Runs first so that a bad exit count is reported instead of a length mismatch. On
            // success it sets why to null, which a passing clip keeps.
            if (!ExitFramesOk(m, exitFrames, out why))
                return false;
            float expected = DualMoves.ClipLength(m, exitFrames);
            // The length must match the move plus its exit tail, or a terminal move's padded
            // ClipFrames, within a millisecond.
            if (!LengthMatches(clipLength, expected))
            {
                why = string.Format("{0}: length {1:0.0000} s, the runtime expects {2:0.0000} s ({3} at 60 fps)",
                    clip, clipLength, expected, FramesText(m, exitFrames));
                return false;
            }

            var cones = new List<float>();
            var chains = new List<float>();
            var stops = new List<float>();
            // The move's own end, ignoring the exit tail and padding; the end test below measures
            // events against it.
            float body = DualMoves.Length(m);
            foreach (var ev in events ?? Array.Empty<KeyValuePair<string, float>>())
            {
                switch (ev.Key)
                {
                    case EvHit: cones.Add(ev.Value); break;
                    case EvChain: chains.Add(ev.Value); break;
                    case EvStop: stops.Add(ev.Value); break;
                    case EvHitAlias:
                    case EvFreeze:
                    case EvSpeed:
                        why = string.Format("{0}: event {1} at {2:0.0000} s is not allowed", clip, ev.Key, ev.Value);
                        return false;
                    // Any other event name is allowed and skips the end test below.
                    default: continue;
                }
                // Refuses events within half a frame of the end as well: for a 38-frame move,
                // anything after 0.6333 - 0.0083 ≈ 0.625 s fails.
                if (ev.Value > body - DualMoves.EventTolerance)
                {
                    why = string.Format("{0}: {1} at {2:0.0000} s is after the move's end ({3:0.0000} s, frame {4}): "
                        + "the exit tail and the host padding carry no OnAttackTrigger, Chain or Stop",
                        clip, ev.Key, ev.Value, body, DualMoves.Frames(m));
                    return false;
                }
            }

            // Sorting pairs the triggers with table entries by time, since each row lists its
            // events in rising frame order; the imported order does not matter.
            cones.Sort();
            if (cones.Count != DualMoves.EventCount(m))
            {
                why = string.Format("{0}: {1} OnAttackTrigger events, the runtime expects {2}",
                    clip, cones.Count, DualMoves.EventCount(m));
                return false;
            }
            for (int i = 0; i < cones.Count; ++i)
            {
                // The i-th earliest trigger must lie within half a frame of the i-th table event.
                if (!OnFrame(cones[i], DualMoves.EventTime(m, i)))
                {
                    why = string.Format("{0}: OnAttackTrigger {1} at {2:0.0000} s, the runtime expects {3:0.0000} s (frame {4})",
                        clip, i, cones[i], DualMoves.EventTime(m, i), DualMoves.EventFrame(m, i));
                    return false;
                }
            }

            // A linking move needs exactly one Chain on its chain frame. A terminal move needs
            // none, so its NaN ChainTime is never compared.
            int wantChains = DualMoves.Links(m) ? 1 : 0;
            if (chains.Count != wantChains || (wantChains == 1 && !OnFrame(chains[0], DualMoves.ChainTime(m))))
            {
                why = wantChains == 1
                    ? string.Format("{0}: needs one Chain event at {1:0.0000} s (frame {2}), found {3}",
                        clip, DualMoves.ChainTime(m), DualMoves.ChainFrame(m), Times(chains))
                    : clip + ": a terminal move must not have a Chain event, found " + Times(chains);
                return false;
            }

            // Every move, linking or terminal, needs exactly one Stop on its commit frame.
            if (stops.Count != 1 || !OnFrame(stops[0], DualMoves.CommitTime(m)))
            {
                why = string.Format("{0}: needs one Stop event at {1:0.0000} s (frame {2}), found {3}",
                    clip, DualMoves.CommitTime(m), DualMoves.CommitFrame(m), Times(stops));
                return false;
            }

            return true;
        }

        public static bool CheckIdleClip(float clipLength, bool looping,
            IList<KeyValuePair<string, float>> events, out string why)
        {
            // The idle is checked in the order length, looping, then events; event names outside
            // the six listed pass.
            why = null;
            if (!LengthMatches(clipLength, DualMoves.IdleLength))
            {
                why = string.Format("{0}: length {1:0.0000} s, the runtime expects {2:0.0000} s",
                    DualMoves.IdleClip, clipLength, DualMoves.IdleLength);
                return false;
            }
            if (!looping)
            {
                why = DualMoves.IdleClip + ": not imported as a loop (loopTime off)";
                return false;
            }
            foreach (var ev in events ?? Array.Empty<KeyValuePair<string, float>>())
            {
                if (ev.Key == EvHit || ev.Key == EvHitAlias || ev.Key == EvChain
                    || ev.Key == EvStop || ev.Key == EvFreeze || ev.Key == EvSpeed)
                {
                    why = string.Format("{0}: event {1} at {2:0.0000} s is not allowed in the idle",
                        DualMoves.IdleClip, ev.Key, ev.Value);
                    return false;
                }
            }
            return true;
        }

        /// <summary>Exit frames the import accepts per move: 0 to DualMoves.MaxExitFrames where
        /// the move has an exit tail, 0 where it does not.</summary>
        public static bool ExitFramesOk(Move m, int exitFrames, out string why)
        {
            why = null;
            string clip = Families.ClipName(Family.Dual, m, Variant.Shield);
            // Linking moves accept 0 to 27 exit frames inclusive.
            if (DualMoves.HasExitTail(m))
            {
                if (exitFrames >= 0 && exitFrames <= DualMoves.MaxExitFrames)
                    return true;
                why = string.Format("{0}: exit tail of {1} frames, the runtime accepts 0-{2} ({3:0.00} s at 60 fps)",
                    clip, exitFrames, DualMoves.MaxExitFrames, DualMoves.MaxExitSeconds);
                return false;
            }
            // A terminal move's clip keeps its authored frames, so any nonzero exit count is
            // refused.
            if (exitFrames == 0)
                return true;
            why = string.Format("{0}: a terminal move ends on GUARD and has no exit tail, found {1} exit frames",
                clip, exitFrames);
            return false;
        }

        /// <summary>
        /// Describes the expected length for the mismatch message: the 70-frame terminal row with
        /// ClipFrames 78 reads "70 move + 8 padding frames".
        /// </summary>
        private static string FramesText(Move m, int exitFrames)
        {
            int frames = DualMoves.Frames(m);
            if (DualMoves.HasExitTail(m))
                return string.Format("{0} move + {1} exit frames", frames, exitFrames);
            int pad = DualMoves.ClipFrames(m) - frames;
            return pad > 0 ? string.Format("{0} move + {1} padding frames", frames, pad)
                          : string.Format("{0} frames", frames);
        }

        private static bool OnFrame(float time, float expected)
        {
            // Within half a frame, about 0.0083 s, either side.
            return Math.Abs(time - expected) <= DualMoves.EventTolerance;
        }

        private static string Times(List<float> t)
        {
            // Lists times to four decimals, or "none" for an empty list.
            return t.Count == 0 ? "none"
                : string.Join(", ", t.ConvertAll(x => x.ToString("0.0000")));
        }
    }
}
