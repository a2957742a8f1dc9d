/*
 * Adds a forward or backward lean to three spine bones on top of whatever the animator plays,
 * scaled by how far the player is into an attack. AimLayer sits on the player's Animator object.
 * Each frame, the owner computes the pitch from its look direction and writes it to the ZDO when
 * it has moved enough, while other machines read it back. The value is smoothed and handed to a
 * BendJob running in a separate PlayableGraph, which EnsureGraph builds and rebuilds whenever
 * Invalidate marks it stale or a bend starts.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace ComboAxe
{
    // Extra spine rotation added on top of the animator, driven by the direction the
    // player looks while attacking. The owner computes it and syncs it through the ZDO.

    public static class AimMath
    {
        public const float MaxPitch = 40f;
        public const float MaxBendUp = 20f;
        public const float MaxBendDown = 35f;
        public const float BlendRate = 8f;
        public const float Smoothing = 10f;
        public const float SyncStep = 1f;

        // The three spine bones share the pitch.
        public static readonly float[] SpineShare = { 0.25f, 0.35f, 0.4f };

        // Pitch from the look vector's height, capped at MaxBendUp and MaxBendDown.
        public static float Pitch(float lookY)
        {
            // The input is clamped to [-1, 1] so Asin cannot return NaN from a slightly
            // out-of-range look vector. For example, lookY 0.5 gives 30°, which is then capped to
            // MaxBendUp, 20°; lookY -1 gives -90°, capped to -35°.
            float deg = (float)(System.Math.Asin(System.Math.Max(-1.0, System.Math.Min(1.0, lookY))) * 180.0 / System.Math.PI);
            return System.Math.Max(-MaxBendDown, System.Math.Min(MaxBendUp, deg));
        }

        // Weight eases to 1 while attacking and back to 0 otherwise, at BlendRate per second.
        public static float Blend(float weight, bool attacking, float dt)
        {
            // A negative dt counts as zero. At 8 per second a full blend takes 0.125 s, which is
            // about 8 frames at 0.016 s each.
            float step = BlendRate * System.Math.Max(0f, dt);
            return attacking ? System.Math.Min(1f, weight + step) : System.Math.Max(0f, weight - step);
        }

        // Whether the synced value is worth a ZDO write: keeps the network off the
        // every-frame path while still stopping cleanly at zero.
        public static bool ShouldSync(float sent, float now)
        {
            // If sent is 5.4 and now is 6.0, the change is 0.6 and nothing is written. A drop to
            // exactly 0 from 0.3 is written anyway, so remote players don't stay stuck at 0.3.
            return System.Math.Abs(now - sent) >= SyncStep || (now == 0f && sent != 0f);
        }
    }

    internal class AimLayer : MonoBehaviour
    {
        /// <summary>
        /// A stable hash gives every machine the same ZDO key.
        /// </summary>
        private static readonly int ZdoKey = "comboaxe_aim".GetStableHashCode();
        private static readonly string[] SpineBones = { "Spine", "Spine1", "Spine2" };

        private struct BendJob : IAnimationJob
        {
            public TransformStreamHandle spine;
            public TransformStreamHandle spine1;
            public TransformStreamHandle spine2;
            public Vector3 axis;
            public float pitch;

            void Bend(AnimationStream stream, TransformStreamHandle h, float share)
            {
                if (!h.IsValid(stream)) return;
                // Each bone's rotation is turned about the axis by its share of the negated pitch.
                // With pitch 20 the bones turn by -5°, -7° and -8°.
                h.SetRotation(stream, Quaternion.AngleAxis(-pitch * share, axis) * h.GetRotation(stream));
            }

            public void ProcessRootMotion(AnimationStream stream) { }

            public void ProcessAnimation(AnimationStream stream)
            {
                // Near-zero pitch leaves the animated pose untouched.
                if (Mathf.Abs(pitch) < 0.05f) return;
                Bend(stream, spine, AimMath.SpineShare[0]);
                Bend(stream, spine1, AimMath.SpineShare[1]);
                Bend(stream, spine2, AimMath.SpineShare[2]);
            }
        }

        private Humanoid owner;
        private ZNetView nview;
        private Animator animator;

        private RuntimeAnimatorController boundTo;
        private PlayableGraph graph;
        private AnimationScriptPlayable playable;
        private RuntimeAnimatorController failedFor;
        private bool stale;   // the animator's controller changed: bind again
        private bool bending;

        private float weight;   // 0 resting, 1 fully leaning into a swing
        private float shown;    // smoothed pitch, degrees
        private float sent;

        internal static void Invalidate(Animator a)
        {
            var pose = a != null ? a.GetComponent<AimLayer>() : null;
            if (pose != null) pose.stale = true;
        }

        internal static void PlayerAwakePostfix(Player __instance)
        {
            var a = __instance != null ? __instance.GetComponentInChildren<Animator>() : null;
            if (a != null && a.GetComponent<AimLayer>() == null) a.gameObject.AddComponent<AimLayer>();
        }

        private void Start()
        {
            owner = GetComponentInParent<Humanoid>();
            nview = owner != null ? owner.GetComponent<ZNetView>() : null;
            animator = GetComponent<Animator>();
        }

        private void Update()
        {
            if (owner == null || nview == null || !nview.IsValid() || animator == null) return;

            // Non-owners show the last synced value, and 0 if none was ever written.
            float own = nview.IsOwner() ? OwnPitch() : nview.GetZDO().GetFloat(ZdoKey, 0f);

            // A bend that starts rebuilds the graph.
            bool active = Mathf.Abs(own) > 0.05f;
            // This rebuild runs on the frame the bend goes from inactive to active.
            if (active && !bending) stale = true;
            bending = active;

            // Exponential smoothing independent of frame rate: with dt 0.1 the factor is 1 - e^-1
            // ≈ 0.63 of the remaining gap.
            shown = Mathf.Lerp(shown, own, 1f - Mathf.Exp(-AimMath.Smoothing * Time.deltaTime));
            if (!EnsureGraph()) return;

            // GetJobData returns a copy of the struct, so the changed copy must be set back.
            var data = playable.GetJobData<BendJob>();
            data.pitch = shown;
            data.axis = owner.transform.right;
            playable.SetJobData(data);
        }

        private bool EnsureGraph()
        {
            var ac = animator.runtimeAnimatorController;
            if (graph.IsValid() && boundTo == ac && !stale) return true;
            // A controller whose bone search already failed is not rescanned every frame, unless
            // it has been marked stale.
            if (!stale && failedFor != null && failedFor == ac) return false;
            stale = false;
            DestroyGraph();

            // Find the spine bones below our own root.
            var bones = new Transform[SpineBones.Length];
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                int i = System.Array.IndexOf(SpineBones, t.name);
                // The first transform with each name wins, and only within this object's own
                // hierarchy.
                if (i >= 0 && bones[i] == null && t.IsChildOf(transform)) bones[i] = t;
            }
            // Recording the failure lets the check above skip this controller from now on.
            if (bones[0] == null || bones[1] == null || bones[2] == null) { failedFor = ac; return false; }
            failedFor = null;

            var job = new BendJob
            {
                spine = animator.BindStreamTransform(bones[0]),
                spine1 = animator.BindStreamTransform(bones[1]),
                spine2 = animator.BindStreamTransform(bones[2]),
            };

            graph = PlayableGraph.Create("ComboAxe aim");
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            playable = AnimationScriptPlayable.Create(graph, job);
            var output = AnimationPlayableOutput.Create(graph, "aim", animator);
            output.SetSourcePlayable(playable);
            // PreviousInputs makes the job read the pose the animator has already evaluated, so
            // the bend is layered on top of it.
            output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
            graph.Play();
            boundTo = ac;
            return true;
        }

        private void DestroyGraph()
        {
            if (graph.IsValid()) graph.Destroy();
        }

        private void OnDestroy() => DestroyGraph();

        // The owner's own reading, synced through the ZDO for other machines.
        private float OwnPitch()
        {
            // The weight rises only while Specials.BendsNow holds, so the lean fades in and out
            // with the attack.
            bool attacking = Specials.BendsNow(owner);
            weight = AimMath.Blend(weight, attacking, Time.deltaTime);

            // For example, weight 0.5 with a capped pitch of 20° gives 10°.
            float now = weight * AimMath.Pitch(owner.GetLookDir().y);
            if (AimMath.ShouldSync(sent, now))
            {
                nview.GetZDO().Set(ZdoKey, now);
                sent = now;
            }
            return now;
        }
    }
}
