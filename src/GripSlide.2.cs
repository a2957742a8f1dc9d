using System.Collections.Generic;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// Moves the equipped axe along the recorded rigid axe motion while one of the exec clips plays,
    /// blending it with the item's own pose by the weight of those clips.
    /// </summary>
    internal class GripSlide : MonoBehaviour
    {
        /// <summary>
        /// Keyed by exec clip name, and filled only after every clip has passed LoadMotion's
        /// checks.
        /// </summary>
        static readonly Dictionary<string, AxeMotionClip> motion = new Dictionary<string, AxeMotionClip>();

        /// <summary>
        /// The nine moves whose exec clips must all be present in the motion document; its clip
        /// count has to equal this length.
        /// </summary>
        static readonly Move[] moves = { Move.L1, Move.L2, Move.L3, Move.S1, Move.S2, Move.S3, Move.H1, Move.H2, Move.H3 };

        /// <summary>
        /// Butt and Rotation are the weighted average over the playing clips, Weight is their
        /// summed weight, and Dominant is the heaviest single clip's weight, whose Name, Time and
        /// State are kept.
        /// </summary>
        struct Blend { public Vector3 Butt; public Quaternion Rotation; public float Weight, Dominant, Time; public string Name; public AxeMotionFrame State; }

        /// <summary>
        /// Returns false and leaves the loaded motion unchanged on any failure; error always holds
        /// a message until success sets it to null.
        /// </summary>
        internal static bool LoadMotion(out string error)
        {
            // Also the message when the asset is missing.
            error = "Missing rigid axe motion in the animation bundle.";
            var asset = ClipSets.ReadTextAsset("Assets/OutAxe/RigidAxeMotion.json");
            if (asset == null) return false;

            AxeMotionDocument document;
            try { document = Newtonsoft.Json.JsonConvert.DeserializeObject<AxeMotionDocument>(asset.text); }
            catch (Newtonsoft.Json.JsonException ex) { error = "Invalid rigid axe motion: " + ex.Message; return false; }
            // The sample rate must lie between 30 and 240 Hz, and document must be non-null before
            // any field is read.
            if (document == null || document.schema != 1 || document.clips == null || document.clips.Length != moves.Length ||
                !Finite(document.sampleRate) || document.sampleRate < 30f || document.sampleRate > 240f)
            {
                // The null-conditional operators let this message format even when document itself
                // is null.
                error = $"Invalid rigid axe motion header (schema {document?.schema}, sample rate {document?.sampleRate}, clips {document?.clips?.Length}).";
                return false;
            }

            var checkedClips = new Dictionary<string, AxeMotionClip>();
            foreach (var move in moves)
            {
                // Motion is recorded once under the shield variant's names; at run time it is
                // looked up by the playing clip's name.
                string name = Families.ClipName(Family.Exec, move, Variant.Shield);
                var clip = System.Array.Find(document.clips, value => value != null && value.name == name);
                error = "Invalid rigid axe motion for " + name;
                // The frame count must be length times rate plus one to include both end frames,
                // e.g. 0.9 s at 30 Hz needs 28 frames. The length must match the bundled clip to
                // within 1 ms.
                if (clip == null || clip.sampleRate != document.sampleRate || !Finite(clip.length) ||
                    Mathf.Abs(clip.length - ClipSets.Clip(name).length) > 0.001f ||
                    clip.frames == null || clip.frames.Length != Mathf.RoundToInt(clip.length * clip.sampleRate) + 1) return false;
                foreach (var frame in clip.frames)
                {
                    // anchor is in 0..1; a frame anchored at 0 may not release the right hand, and
                    // any other frame may not release the left one.
                    if (frame == null || frame.anchor < 0 || frame.anchor > 1 ||
                        (frame.anchor == 0 ? frame.releaseRight : frame.releaseLeft) ||
                        !Finite(frame.position.x) || !Finite(frame.position.y) || !Finite(frame.position.z) ||
                        !Finite(frame.rotation.x) || !Finite(frame.rotation.y) || !Finite(frame.rotation.z) ||
                        !Finite(frame.rotation.w) || Mathf.Abs(Quaternion.Dot(frame.rotation, frame.rotation) - 1f) > 0.01f) return false;
                }
                checkedClips.Add(name, clip);
            }

            // Replaced only here, after every clip has passed, so a bad document never leaves a
            // partial set.
            motion.Clear();
            foreach (var pair in checkedClips) motion.Add(pair.Key, pair.Value);
            Plugin.Log.LogInfo($"Loaded rigid axe motion for {motion.Count} clips at {document.sampleRate:0} Hz.");
            error = null;
            return true;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        Animator anim;
        VisEquipment vis;
        Transform right, left, item, parent;
        Vector3 basePos;
        Quaternion baseRot;
        WeaponShaftFrame model;
        bool applied, measured, usable;
        // Reused every frame so sampling the clips doesn't allocate.
        readonly List<AnimatorClipInfo> playing = new List<AnimatorClipInfo>(2);

        void LateUpdate()
        {
            // The bones are looked up once per animator; a non-humanoid animator has no hand
            // bones.
            if (anim == null)
            {
                var z = GetComponent<ZSyncAnimation>();
                anim = z != null && Refs.AnimatorOf != null ? Refs.AnimatorOf(z) : null;
                if (anim == null || !anim.isHuman) { Restore(); return; }
                right = anim.GetBoneTransform(HumanBodyBones.RightHand);
                left = anim.GetBoneTransform(HumanBodyBones.LeftHand);
            }
            if (vis == null) vis = GetComponent<VisEquipment>();
            if (vis == null || Refs.RightItemInstance == null || anim.layerCount == 0) { Restore(); return; }

            var root = Refs.RightItemInstance(vis);
            var next = root ? root.transform : null;
            var nextParent = next ? next.parent : null;
            // A new item or a new parent re-captures the base pose, but only a changed item
            // restores the old one, because with only a new parent the base is no longer local to
            // it.
            if (next != item || nextParent != parent)
            {
                if (next != item) Restore();
                applied = false;
                item = next; parent = nextParent; measured = false;
            }
            if (!item || !parent) return;

            var blend = new Blend();
            // During a transition both the current and the next state contribute, each at its own
            // clip weights.
            anim.GetCurrentAnimatorClipInfo(0, playing); Sample(anim.GetCurrentAnimatorStateInfo(0), ref blend);
            if (anim.IsInTransition(0)) { anim.GetNextAnimatorClipInfo(0, playing); Sample(anim.GetNextAnimatorStateInfo(0), ref blend); }
            if (blend.Weight <= 0f) { Restore(); return; }

            // Captured only while the item is not overridden, so the override is never taken as
            // the base pose.
            if (!applied) { basePos = item.localPosition; baseRot = item.localRotation; }
            // Measured once per item; if measuring fails, the item is left alone until it changes.
            if (!measured) { measured = true; usable = WeaponShaftGeometry.TryMeasure(item, out model); }
            if (!usable) { Restore(); return; }

            // model.rotation and model.butt describe the shaft in the item's own frame; removing
            // them puts the measured butt point onto the sampled butt.
            var rotation = blend.Rotation * Quaternion.Inverse(model.rotation);
            var butt = blend.Butt - rotation * Vector3.Scale(item.lossyScale, model.butt);
            // Below a weight of 0.02 nothing moves, at 0.40 and above the override is full, and
            // the ramp between is smoothed.
            float amount = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.02f, 0.40f, blend.Weight));
            item.SetPositionAndRotation(Vector3.Lerp(parent.TransformPoint(basePos), butt, amount),
                                        Quaternion.Slerp(parent.rotation * baseRot, rotation, amount));
            applied = true;
        }

        // Folds each playing clip's sampled butt/rotation into the weighted blend; the heaviest clip's name, time and
        // frame are kept as well.
        void Sample(AnimatorStateInfo state, ref Blend blend)
        {
            foreach (var c in playing)
            {
                // Clips without recorded motion, such as stock clips, add nothing.
                if (c.clip == null || c.weight <= 0f || !motion.TryGetValue(c.clip.name, out var current)) continue;
                float time = Mathf.Clamp01(state.normalizedTime) * current.length;
                if (!AxePoseSampling.TrySample(current, time, right, left, out var butt, out var rotation, out var frame)) continue;
                // share makes a running weighted mean, e.g. weights 0.6 then 0.4 leave the second
                // clip with a share of 0.4.
                float share = c.weight / (blend.Weight + c.weight);
                blend.Butt = Vector3.Lerp(blend.Butt, butt, share);
                blend.Rotation = blend.Weight == 0f ? rotation : Quaternion.Slerp(blend.Rotation, rotation, share);
                blend.Weight += c.weight;
                // Using >= means that on a tie the later clip wins.
                if (c.weight >= blend.Dominant) { blend.Dominant = c.weight; blend.Name = current.name; blend.Time = time; blend.State = frame; }
            }
        }

        void Restore()
        {
            // Only resets the item when the same parent is still there; otherwise basePos would be
            // applied in the wrong space.
            if (applied && item && item.parent == parent) { item.localPosition = basePos; item.localRotation = baseRot; }
            applied = false;
        }
        void OnDisable() { Restore(); }
    }
}
