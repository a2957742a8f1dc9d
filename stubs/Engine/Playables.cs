// Stand-in of the engine's playable graphs and animation jobs (UnityEngine.Playables, UnityEngine.Animations,
// UnityEngine.Experimental.Animations): a playing graph whose output targets an animator runs its script
// playable's job after that animator's step each frame. A bound bone starts every frame from the pose it had
// when it was bound (no curves play), and its handle reads and writes the bone's world rotation.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public string Name;
            public bool Playing, Destroyed;
            public DirectorUpdateMode Mode;
            public readonly List<AnimationScriptPlayable> Playables = new List<AnimationScriptPlayable>();
            public readonly List<AnimationPlayableOutput> Outputs = new List<AnimationPlayableOutput>();
        }

        private static readonly List<Data> graphs = new List<Data>();
        internal Data data;

        public static PlayableGraph Create(string name)
        {
            var d = new Data { Name = name };
            graphs.Add(d);
            return new PlayableGraph { data = d };
        }

        public bool IsValid() => data != null && !data.Destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => data.Mode = mode;
        public void Play() => data.Playing = true;
        public void Stop() => data.Playing = false;

        public void Destroy()
        {
            data.Destroyed = true;
            graphs.Remove(data);
        }

        /// <summary>Stand-in only: runs every playing graph's jobs on its animators (Frames.Step calls it).</summary>
        public static void EvaluateAll()
        {
            foreach (var g in graphs.ToArray())
            {
                if (!g.Playing || g.Destroyed) continue;
                foreach (var o in g.Outputs)
                {
                    var animator = o.Target;
                    if (animator == null || !animator.isActiveAndEnabled || o.Source.job == null) continue;
                    foreach (var rest in animator.boundRest)
                        if (rest.Key != null) rest.Key.localRotation = rest.Value;
                    var stream = new AnimationStream { animator = animator };
                    o.Source.job.Job.ProcessRootMotion(stream);
                    o.Source.job.Job.ProcessAnimation(stream);
                }
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct AnimationStream
    {
        internal Animator animator;
    }

    public struct TransformStreamHandle
    {
        internal Transform bone;
        internal Animator animator;

        public bool IsValid(AnimationStream stream) => bone != null && stream.animator == animator;
        public Quaternion GetRotation(AnimationStream stream) => bone.rotation;
        public void SetRotation(AnimationStream stream, Quaternion rotation) => bone.rotation = rotation;
    }

    public static class AnimatorJobExtensions
    {
        /// <summary>Binds a bone below the animator; its pose at binding is the pose every frame starts from.</summary>
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform)
        {
            if (transform != null && !animator.boundRest.ContainsKey(transform)) animator.boundRest[transform] = transform.localRotation;
            return new TransformStreamHandle { bone = transform, animator = animator };
        }
    }

    public struct AnimationScriptPlayable
    {
        internal sealed class Box { public IAnimationJob Job; }
        internal Box job;

        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob
        {
            var p = new AnimationScriptPlayable { job = new Box { Job = jobData } };
            graph.data.Playables.Add(p);
            return p;
        }

        public T GetJobData<T>() where T : struct, IAnimationJob => (T)job.Job;
        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => job.Job = jobData;
    }

    public class AnimationPlayableOutput
    {
        internal Animator Target;
        internal AnimationScriptPlayable Source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new AnimationPlayableOutput { Target = target };
            graph.data.Outputs.Add(o);
            return o;
        }

        public void SetSourcePlayable(AnimationScriptPlayable playable) => Source = playable;
    }
}

namespace UnityEngine.Experimental.Animations
{
    using UnityEngine.Animations;

    public enum AnimationStreamSource { DefaultValues, PreviousInputs }

    public static class AnimationPlayableOutputExtensions
    {
        /// <summary>Without curves the animator's output and the default values are the same pose, the one each bound
        /// bone had when it was bound, so either source starts the job there.</summary>
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, AnimationStreamSource streamSource) { }
    }
}
