/*
 * Holds a fixed table of nine move rows, read by (int)m - 1, and turns frame counts into seconds
 * by dividing by 60. Every public accessor goes through R, which rejects moves outside L1..H3.
 * Event accessors go through E, which also checks the event index. A move links when its row has a
 * Chain frame. That one flag decides whether the move has accept and chain times, and whether its
 * clip length is the move plus a runtime exit tail or the authored ClipFrames. The timing tests at
 * the end compare a clip time against these values with a 0.0001 s slack, so a time a hair early
 * still counts.
 */
using System;

namespace ComboAxe
{
    /// <summary>
    /// Timing of the dual-axe moves at 60 fps: one row per move with its frames, clip frames,
    /// chain and accept windows, commit frame, hit events, stamina and hit stop.
    /// </summary>
    public static class DualMoves
    {
        public const float Fps = 60f;
        /// <summary>
        /// Half a frame, 0.5 / 60 ≈ 0.00833 s: an imported event counts as on its frame when it
        /// lies within this distance either side.
        /// </summary>
        public const float EventTolerance = 0.5f / Fps;
        /// <summary>
        /// Subtracted from every threshold in Accepts, Ended and ChainReached, so a float clip time
        /// just short of a frame boundary still passes.
        /// </summary>
        public const float TimeEpsilon = 0.0001f;
        public const float ConeDegrees = 90f;

        public const string IdleClip = "DualIdle";
        public const string IdleHostClip = "DualAxes Idle";
        /// <summary>
        /// 144 frames at 60 fps give IdleLength 2.4 s, which CheckIdleClip demands within a
        /// millisecond.
        /// </summary>
        public const int IdleFrames = 144;
        public static float IdleLength { get { return IdleFrames / Fps; } }

        public const float ExitTargetMinSeconds = 0.12f;
        public const float ExitTargetMaxSeconds = 0.22f;
        public const float MaxExitSeconds = 0.45f;
        /// <summary>
        /// 27 frames / 60 = 0.45 s, the longest exit tail ExitFramesOk accepts; MaxExitSeconds
        /// appears only in its message.
        /// </summary>
        public const int MaxExitFrames = 27;
        /// <summary>
        /// Item stamina at which Stamina returns a row's guide stamina unchanged.
        /// </summary>
        public const float ReferenceItemStamina = 16f;

        public enum Axe { Right, Left, Both }

        /// <summary>
        /// One hit event: its frame, which axe strikes, and its share of the move's Total.
        /// </summary>
        private sealed class Ev
        {
            public readonly int Frame;
            public readonly Axe Axe;
            public readonly float Weight;
            public Ev(int frame, Axe axe, float weight) { Frame = frame; Axe = axe; Weight = weight; }
        }

        private sealed class Row
        {
            public int Frames, ClipFrames, Commit;
            public float Total;
            public Ev[] Events;
            public float Stamina, HitStop;
            public bool Shakes;
            /// <summary>
            /// -1 marks a terminal move: Links is false, ChainTime and AcceptTime return NaN, and
            /// ChainFrame and AcceptFrame return -1.
            /// </summary>
            public int Chain = -1, Accept = -1;
            public bool Bends = true;
        }

        // move.Frames, move.ClipFrames, chain, accept, commit, Total, events, stamina, hit stop
        private static readonly Row[] Rows = new Row[]
        {
            new Row {
                // Row order follows Move from L1 on, since R reads Rows[(int)m - 1]. Each row's
                // event weights sum to 1. Linking rows keep ClipFrames equal to Frames because
                // their clip length comes from ClipFrames(m, exitFrames) instead.
                Frames = 38, ClipFrames = 38, Chain = 32, Accept = 26, Commit = 6,
                Total = 1.10f, Events = new[] { new Ev(23, Axe.Right, 1.0f) },
                Stamina = 9f, HitStop = .040f },
            new Row {
                Frames = 43, ClipFrames = 43, Chain = 37, Accept = 30, Commit = 8,
                Total = 1.15f, Events = new[] { new Ev(28, Axe.Left, 1.0f) },
                Stamina = 10f, HitStop = .040f },
            new Row {
                Frames = 52, ClipFrames = 52, Chain = 46, Accept = 37, Commit = 10,
                Total = 1.35f, Events = new[] { new Ev(35, Axe.Both, 1.0f) },
                Stamina = 12f, HitStop = .040f },
            new Row {
                Frames = 70, ClipFrames = 78, Commit = 11,
                Total = 1.85f, Events = new[] { new Ev(40, Axe.Left, 0.45f), new Ev(52, Axe.Right, 0.55f) },
                Stamina = 20f, HitStop = .050f },
            new Row {
                Frames = 85, ClipFrames = 95, Commit = 12,
                Total = 2.05f,
                Events = new[] { new Ev(25, Axe.Right, 0.48f), new Ev(62, Axe.Left, 0.52f) },
                Stamina = 24f, HitStop = .050f, Bends = false },
            new Row {
                Frames = 95, ClipFrames = 106, Commit = 14,
                Total = 2.40f, Events = new[] { new Ev(66, Axe.Both, 1.0f) },
                Stamina = 29f, HitStop = .060f, Bends = false },
            new Row {
                Frames = 71, ClipFrames = 71, Chain = 64, Accept = 50, Commit = 13,
                Total = 2.10f, Events = new[] { new Ev(47, Axe.Both, 1.0f) },
                Stamina = 21f, HitStop = .060f, Shakes = true },
            new Row {
                Frames = 89, ClipFrames = 89, Chain = 82, Accept = 71, Commit = 14,
                Total = 2.25f, Events = new[] { new Ev(29, Axe.Left, 0.45f), new Ev(68, Axe.Right, 0.55f) },
                Stamina = 26f, HitStop = .050f, Bends = false },
            new Row {
                Frames = 103, ClipFrames = 103, Commit = 19,
                Total = 2.75f,
                Events = new[] { new Ev(70, Axe.Both, 1.0f) },
                Stamina = 33f, HitStop = .070f, Shakes = true },
        };

        private static Row R(Move m)
        {
            // Rejects None and anything past H3 before indexing, so a bad move throws here instead
            // of reading a neighbouring row.
            if ((int)m < (int)Move.L1 || (int)m > (int)Move.H3)
                throw new ArgumentOutOfRangeException("m", m, null);
            return Rows[(int)m - 1];
        }

        private static Ev E(Move m, int i)
        {
            var events = R(m).Events;
            if (i < 0 || i >= events.Length)
                throw new ArgumentOutOfRangeException("i", i, null);
            return events[i];
        }

        public static int Frames(Move m) { return R(m).Frames; }
        public static float Length(Move m) { return R(m).Frames / Fps; }
        public static int ClipFrames(Move m) { return R(m).ClipFrames; }
        public static float ClipLength(Move m) { return R(m).ClipFrames / Fps; }

        // No-input exit tail: linking moves carry it as frames after the move's own end.
        // Terminal moves keep their authored ClipFrames.
        public static bool HasExitTail(Move m) { return Links(m); }
        public static int ClipFrames(Move m, int exitFrames)
        {
            // A linking move's clip is its own frames plus the tail, with a negative tail counted
            // as 0: 38 frames with 10 exit frames give 48. A terminal move ignores exitFrames and
            // keeps its authored ClipFrames, e.g. 78 for the 70-frame row.
            return HasExitTail(m) ? Frames(m) + Math.Max(0, exitFrames) : ClipFrames(m);
        }
        public static float ClipLength(Move m, int exitFrames) { return ClipFrames(m, exitFrames) / Fps; }
        public static float ExitLength(int exitFrames) { return Math.Max(0, exitFrames) / Fps; }
        /// <summary>
        /// Linear search comparing each move's shield-variant clip name; a null or unmatched name
        /// gives Move.None.
        /// </summary>
        public static Move MoveOfClip(string clip)
        {
            if (clip == null) return Move.None;
            foreach (Move m in Families.Moves)
                if (Families.ClipName(Family.Dual, m, Variant.Shield) == clip) return m;
            return Move.None;
        }

        public static bool Links(Move m) { return R(m).Chain >= 0; }
        public static int ChainFrame(Move m) { return R(m).Chain; }
        /// <summary>
        /// For the first row, 32 / 60 ≈ 0.5333 s. A terminal move gives NaN, so no comparison
        /// against it is ever true.
        /// </summary>
        public static float ChainTime(Move m) { return Links(m) ? R(m).Chain / Fps : float.NaN; }

        public static int AcceptFrame(Move m) { return R(m).Accept; }
        public static float AcceptTime(Move m) { return Links(m) ? R(m).Accept / Fps : float.NaN; }

        public static int CommitFrame(Move m) { return R(m).Commit; }
        public static float CommitTime(Move m) { return R(m).Commit / Fps; }

        public static int EventCount(Move m) { return R(m).Events.Length; }
        public static int EventFrame(Move m, int i) { return E(m, i).Frame; }
        public static float EventTime(Move m, int i) { return E(m, i).Frame / Fps; }
        public static Axe EventAxe(Move m, int i) { return E(m, i).Axe; }
        public static float EventWeight(Move m, int i) { return E(m, i).Weight; }

        public static bool Synced(Move m, int i) { return E(m, i).Axe == Axe.Both; }

        /// <summary>
        /// E is called only for its range check; every event uses the same 90 degree cone.
        /// </summary>
        public static float ConeAngle(Move m, int i) { E(m, i); return ConeDegrees; }

        public static float Total(Move m) { return R(m).Total; }
        /// <summary>
        /// Total times the event's weight: Total 1.85 with weights 0.45 and 0.55 splits into 0.8325
        /// and 1.0175, which add back up to 1.85.
        /// </summary>
        public static float Effective(Move m, int i) { return R(m).Total * E(m, i).Weight; }

        public static float GameLastChainFactor(int chainLevels, int level)
        {
            // Gives 2 only for the last level of a chain with more than one level, e.g. level 2 of
            // 3, and 1 otherwise.
            return chainLevels > 1 && level == chainLevels - 1 ? 2f : 1f;
        }

        /// <summary>
        /// Moves up to S3 form a three-level chain at level (int)m - 1. Later moves get 0 levels
        /// and level 0, so their factor is 1.
        /// </summary>
        public static int ChainLevelsOf(Move m) { return (int)m <= (int)Move.S3 ? 3 : 0; }
        public static int LevelOf(Move m) { return (int)m <= (int)Move.S3 ? (int)m - 1 : 0; }
        public static float Written(Move m, int i)
        {
            // Divides out the last-level doubling: the row at index 2 has Total 1.35 and weight 1,
            // so it gives 0.675, and multiplying by the factor 2 returns Effective.
            return Effective(m, i) / GameLastChainFactor(ChainLevelsOf(m), LevelOf(m));
        }

        public static float GuideStamina(Move m) { return R(m).Stamina; }
        public static float Stamina(Move m, float itemPrimaryStamina)
        {
            // Scales guide stamina by item stamina over 16: guide 9 with item stamina 24 gives
            // 13.5. Negative item stamina counts as 0.
            return R(m).Stamina * Math.Max(0f, itemPrimaryStamina) / ReferenceItemStamina;
        }
        public static float HitStop(Move m) { return R(m).HitStop; }

        /// <summary>
        /// The hit stop rounded up to whole fixed-time steps.
        /// </summary>
        public static float GameHitStop(float seconds, float fixedDt)
        {
            // Counts whole steps until the seconds run out: 0.05 with a 0.02 step leaves 0.03,
            // 0.01, then -0.01, so 3 steps give 0.06 s. Non-positive input gives 0, and the loop
            // stops at 10000 steps.
            if (seconds <= 0f || fixedDt <= 0f) return 0f;
            float remaining = seconds;
            int steps = 0;
            do { remaining -= fixedDt; ++steps; }
            while (remaining > 0f && steps < 10000);
            return steps * fixedDt;
        }
        public static bool AimBends(Move m) { return R(m).Bends; }
        public static bool ShakesOnHit(Move m) { return R(m).Shakes; }

        /// <summary>True on a linking move between the accept frame and the move's own end.</summary>
        public static bool Accepts(Move m, float clipTime)
        {
            // For the first row, the window runs from 26/60 ≈ 0.4333 s (less slack) to just before
            // 38/60 ≈ 0.6333 s. Terminal moves never accept.
            return Links(m) && clipTime >= AcceptTime(m) - TimeEpsilon && !Ended(m, clipTime);
        }

        /// <summary>True once the clip time has reached the move's own length.</summary>
        public static bool Ended(Move m, float clipTime)
        {
            // Measures against the move's own frames, not the clip, so a linking move counts as
            // ended while its exit tail still plays.
            return clipTime >= Length(m) - TimeEpsilon;
        }

        /// <summary>True once a linking move's clip time has reached the chain frame.</summary>
        public static bool ChainReached(Move m, float clipTime)
        {
            return Links(m) && clipTime >= ChainTime(m) - TimeEpsilon;
        }
    }
}
