using System;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// One axe animation document: a set of authored motion clips.
    /// </summary>
    [Serializable]
    public sealed class AxeMotionDocument
    {
        public int schema;
        public float sampleRate;
        public AxeMotionClip[] clips;
    }

    [Serializable]
    public sealed class AxeMotionClip
    {
        public string name;
        public float length;
        public float sampleRate;
        public AxeMotionFrame[] frames;
        public AxeMotionTrack[] tracks;
        public int exitFrames60;
    }

    /// <summary>
    /// A general keyframe track. <see cref="anchor"/> is the track's default bone
    /// (0 = right axe, 1 = left axe); <see cref="AsClip"/> turns it into a clip of its
    /// own, so it can be sampled with <see cref="AxePoseSampling"/>.
    /// </summary>
    [Serializable]
    public sealed class AxeMotionTrack
    {
        public string name;
        public int anchor;
        public AxeMotionFrame[] frames;

        public AxeMotionClip AsClip(AxeMotionClip owner)
        {
            // A key reads 0 when it names the right bone or none, so only such keys take the
            // track's anchor, its default; any other key keeps the bone it was authored on. The
            // returned clip shares the frames array. owner must not be null.
            if (frames != null)
                foreach (var f in frames)
                    if (f != null && f.anchor == 0) f.anchor = anchor;
            return new AxeMotionClip
            {
                name = owner.name + "/" + name,
                length = owner.length,
                sampleRate = owner.sampleRate,
                frames = frames,
            };
        }
    }

    [Serializable]
    public sealed class AxeMotionFrame
    {
        /// <summary>0 or 1: which bone this key is authored in (right/left axe).</summary>
        public int anchor;
        public Vector3 position;
        public Quaternion rotation;
        public bool releaseRight;
        public bool releaseLeft;
    }

    /// <summary>
    /// Pure sampling over an <see cref="AxeMotionClip"/>: resolves a pose relative to
    /// the right/left axe anchor bone.
    /// </summary>
    public static class AxePoseSampling
    {
        /// <summary>
        /// Sample <paramref name="clip"/> at <paramref name="seconds"/>. Returns false
        /// when the clip or an anchor is unavailable. <paramref name="state"/> is the
        /// nearest key.
        /// </summary>
        public static bool TrySample(AxeMotionClip clip, float seconds, Transform right, Transform left, out Vector3 position, out Quaternion rotation, out AxeMotionFrame state)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            state = null;
            if (clip == null || clip.frames == null || clip.frames.Length == 0 || right == null || left == null)
                return false;

            // Seconds map to a fractional key index, clamped so times past the end hold the last
            // key and negative times hold the first. For example, 0.51 s at 30 per second gives
            // 15.3: keys 15 and 16 with t 0.3.
            float scaled = Mathf.Clamp(seconds * clip.sampleRate, 0f, clip.frames.Length - 1);
            int i = Mathf.FloorToInt(scaled);
            // The last key pairs with itself, so t has no effect there.
            int j = Mathf.Min(i + 1, clip.frames.Length - 1);
            float t = scaled - i;
            var a = clip.frames[i];
            var b = clip.frames[j];

            // Any anchor other than 0 resolves to the left bone.
            Transform ta = a.anchor == 0 ? right : left;
            Transform tb = b.anchor == 0 ? right : left;
            // Each key is taken to world space through its own anchor before blending, so
            // neighbouring keys authored on different axes still blend.
            position = Vector3.Lerp(ta.TransformPoint(a.position), tb.TransformPoint(b.position), t);
            rotation = Quaternion.Slerp(ta.rotation * a.rotation, tb.rotation * b.rotation, t);
            // The discrete state switches to the next key at the halfway point.
            state = t < 0.5f ? a : b;
            return true;
        }
    }
}
