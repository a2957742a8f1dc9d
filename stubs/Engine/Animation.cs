// Stand-in of the engine's animation types (UnityEngine): clips with their events (no curves), a controller
// whose base layer maps triggers to states, the override controller, and an Animator that plays states,
// advances their normalized time, cross-fades, fires each clip's events on the components beside it and
// exits a finished state to its follow-up. AddState/AddTrigger/AddParameter are the stand-in's authoring
// calls, standing for the editor-built controller a game ships.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationEvent
    {
        public string functionName;
        public float time;
        public string stringParameter;
    }

    public class AnimationClip : Object
    {
        public float length;
        public bool isLooping;
        public AnimationEvent[] events = Array.Empty<AnimationEvent>();
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, UpperChest = 54, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }

    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            public string Name;
            public int FullHash, ShortHash;
            public AnimationClip Clip;
            public string ExitTo;
            public float ExitTime = 1f, ExitFade = 0.2f;
        }

        internal readonly List<State> States = new List<State>();
        internal readonly Dictionary<string, (string state, float fade)> Triggers = new Dictionary<string, (string, float)>();
        internal readonly List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();

        /// <summary>Stand-in authoring: a base-layer state "Base Layer.name" playing clip; the first state added is
        /// the default one. exitTo names the state it fades to once its clip has run to exitTime.</summary>
        public void AddState(string stateName, AnimationClip clip, string exitTo = null, float exitTime = 1f, float exitFade = 0.2f)
            => States.Add(new State
            {
                Name = stateName, FullHash = Animator.StringToHash("Base Layer." + stateName), ShortHash = Animator.StringToHash(stateName),
                Clip = clip, ExitTo = exitTo, ExitTime = exitTime, ExitFade = exitFade
            });

        /// <summary>Stand-in authoring: a trigger parameter whose setting fades any state into stateName.</summary>
        public void AddTrigger(string trigger, string stateName, float fade = 0.1f)
        {
            AddParameter(trigger, AnimatorControllerParameterType.Trigger);
            Triggers[trigger] = (stateName, fade);
        }

        public void AddParameter(string parameter, AnimatorControllerParameterType type)
        {
            if (Parameters.All(p => p.name != parameter)) Parameters.Add(new AnimatorControllerParameter { name = parameter, type = type });
        }

        internal virtual RuntimeAnimatorController Source => this;
        internal virtual AnimationClip Resolve(AnimationClip clip) => clip;

        public AnimationClip[] animationClips => Source.States.Select(s => s.Clip).Where(c => c != null).Distinct().ToArray();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        internal override RuntimeAnimatorController Source => runtimeAnimatorController != null ? runtimeAnimatorController.Source : this;

        internal override AnimationClip Resolve(AnimationClip clip)
        {
            var inner = runtimeAnimatorController != null ? runtimeAnimatorController.Resolve(clip) : clip;
            return clip != null && overrides.TryGetValue(clip, out var o) && o != null ? o : inner;
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            list.Clear();
            foreach (var clip in animationClips)
                list.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, overrides.TryGetValue(clip, out var o) ? o : null));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (var p in list) if (p.Key != null) overrides[p.Key] = p.Value;
        }
    }

    public struct AnimatorStateInfo
    {
        internal int full;
        internal float normalized, len;

        public int fullPathHash => full;
        public float normalizedTime => normalized;
        public float length => len;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip c;
        internal float w;
        public AnimationClip clip => c;
        public float weight => w;
    }

    public class Animator : Behaviour
    {
        private sealed class Playing
        {
            public RuntimeAnimatorController.State State;
            public float Time;
        }

        private RuntimeAnimatorController controller;
        private Playing current, next;
        private float fade, faded;
        private readonly List<int> triggers = new List<int>();
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        internal readonly Dictionary<Transform, Quaternion> boundRest = new Dictionary<Transform, Quaternion>();

        public float speed = 1f;
        public Vector3 velocity => Vector3.zero;

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>Stand-in authoring: the bone the avatar maps to a human bone.</summary>
        public void SetBone(HumanBodyBones bone, Transform t) => bones[bone] = t;
        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out var t) ? t : null;

        /// <summary>Setting another controller rebinds: parameters to their defaults, layer 0 to its default state.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                if (ReferenceEquals(controller, value)) return;
                controller = value;
                triggers.Clear();
                values.Clear();
                var first = value?.Source.States.FirstOrDefault();
                current = first != null ? new Playing { State = first } : null;
                next = null;
            }
        }

        private IEnumerable<AnimatorControllerParameter> Params => controller?.Source.Parameters ?? Enumerable.Empty<AnimatorControllerParameter>();
        private AnimatorControllerParameter Param(int hash) => Params.FirstOrDefault(p => p.nameHash == hash);
        public AnimatorControllerParameter[] parameters => Params.ToArray();
        /// <summary>The stand-in's controllers have the base layer only.</summary>
        public int layerCount => controller != null ? 1 : 0;

        private float Value(int hash)
        {
            if (values.TryGetValue(hash, out var v)) return v;
            var p = Param(hash);
            return p == null ? 0f : p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f;
        }

        public float GetFloat(int hash) => Value(hash);
        public int GetInteger(int hash) => (int)Value(hash);
        /// <summary>For a trigger: whether it is set and not yet used by a transition.</summary>
        public bool GetBool(int hash) => Param(hash)?.type == AnimatorControllerParameterType.Trigger ? triggers.Contains(hash) : Value(hash) != 0f;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public void SetFloat(int hash, float v) { if (Param(hash) != null) values[hash] = v; }
        public void SetInteger(int hash, int v) { if (Param(hash) != null) values[hash] = v; }
        public void SetBool(int hash, bool v) { if (Param(hash) != null) values[hash] = v ? 1f : 0f; }

        /// <summary>An unknown trigger name is ignored, as the engine does (with a warning).</summary>
        public void SetTrigger(string n)
        {
            int hash = StringToHash(n);
            if (Param(hash)?.type != AnimatorControllerParameterType.Trigger) return;
            if (!triggers.Contains(hash)) triggers.Add(hash);
        }

        public void ResetTrigger(string n) => triggers.Remove(StringToHash(n));

        public float GetLayerWeight(int layer) => layer == 0 ? 1f : layerWeights.TryGetValue(layer, out var w) ? w : 0f;
        public void SetLayerWeight(int layer, float weight) { if (layer > 0) layerWeights[layer] = weight; }

        public bool IsInTransition(int layer) => layer == 0 && next != null;

        private AnimationClip ClipOf(Playing p) => p?.State.Clip != null ? controller.Resolve(p.State.Clip) : null;
        private float LengthOf(Playing p) { var c = ClipOf(p); return c != null && c.length > 0f ? c.length : 1f; }

        private AnimatorStateInfo Info(Playing p)
        {
            if (p == null) return default;
            float len = LengthOf(p);
            return new AnimatorStateInfo { full = p.State.FullHash, normalized = p.Time / len, len = len };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => layer == 0 ? Info(current) : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => layer == 0 ? Info(next) : default;

        private float Blend => next == null ? 0f : fade <= 0f ? 1f : Mathf.Clamp01(faded / fade);

        private void Clips(Playing p, float weight, List<AnimatorClipInfo> into)
        {
            into.Clear();
            var clip = ClipOf(p);
            if (clip != null) into.Add(new AnimatorClipInfo { c = clip, w = weight });
        }

        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> into) => Clips(layer == 0 ? current : null, 1f - Blend, into);
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> into) => Clips(layer == 0 ? next : null, Blend, into);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            var l = new List<AnimatorClipInfo>();
            GetCurrentAnimatorClipInfo(layer, l);
            return l.ToArray();
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer)
        {
            var l = new List<AnimatorClipInfo>();
            GetNextAnimatorClipInfo(layer, l);
            return l.ToArray();
        }

        private RuntimeAnimatorController.State Find(int hash)
            => controller?.Source.States.FirstOrDefault(s => s.FullHash == hash || s.ShortHash == hash);

        private RuntimeAnimatorController.State Find(string stateName)
            => controller?.Source.States.FirstOrDefault(s => s.Name == stateName);

        public bool HasState(int layer, int stateID) => layer == 0 && Find(stateID) != null;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var s = layer == 0 ? Find(stateNameHash) : null;
            if (s == null) return;
            current = new Playing { State = s };
            current.Time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * LengthOf(current);
            next = null;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            var s = layer == 0 ? Find(stateHashName) : null;
            if (s != null) FadeTo(s, fixedTransitionDuration);
        }

        private void FadeTo(RuntimeAnimatorController.State s, float duration)
        {
            if (current == null) { current = new Playing { State = s }; return; }
            next = new Playing { State = s };
            fade = duration;
            faded = 0f;
        }

        /// <summary>One animator step: a waiting trigger starts its fade (not during one), the states advance and
        /// fire their clips' events, a finished fade hands over, a finished state exits to its follow-up.</summary>
        public void Update(float deltaTime)
        {
            if (controller == null) return;
            if (next == null)
            {
                // Transitions are tried in the controller's order; the first whose trigger is set fires.
                foreach (var t in controller.Source.Triggers)
                {
                    var target = triggers.Contains(StringToHash(t.Key)) ? Find(t.Value.state) : null;
                    if (target == null) continue;
                    triggers.Remove(StringToHash(t.Key));
                    FadeTo(target, t.Value.fade);
                    break;
                }
            }
            float dt = deltaTime * speed;
            Advance(current, dt);
            if (next != null)
            {
                Advance(next, dt);
                faded += deltaTime * (speed > 0f ? 1f : 0f);
                if (faded >= fade) { current = next; next = null; }
            }
            if (next == null && current != null && current.State.ExitTo != null)
            {
                var clip = ClipOf(current);
                if (clip != null && !clip.isLooping && current.Time >= current.State.ExitTime * LengthOf(current))
                {
                    var exit = Find(current.State.ExitTo);
                    if (exit != null) FadeTo(exit, current.State.ExitFade);
                }
            }
        }

        private void Advance(Playing p, float dt)
        {
            if (p == null || dt <= 0f) return;
            float from = p.Time;
            p.Time += dt;
            var clip = ClipOf(p);
            if (clip == null) return;
            float len = LengthOf(p);
            foreach (var e in clip.events)
            {
                bool crossed = clip.isLooping
                    ? Math.Floor((from - e.time) / len) != Math.Floor((p.Time - e.time) / len) || from == 0f && e.time == 0f
                    : from <= e.time && e.time < p.Time;
                if (crossed) foreach (var c in gameObject.Components.ToArray()) Frames.Call(c, e.functionName);
            }
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    /// <summary>The plain bundle: a zip holding clips.json (each clip's name, length, looping and events) and text
    /// assets under their paths.</summary>
    public class AssetBundle : Object
    {
        private sealed class ClipDef
        {
            public string name;
            public float length;
            public bool looping;
            public EventDef[] events;
        }

        private sealed class EventDef
        {
            public string function;
            public float time;
        }

        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            try { using (var s = System.IO.File.OpenRead(path)) return LoadFromStream(s); }
            catch (System.IO.IOException) { return null; }
        }

        public static AssetBundle LoadFromStream(System.IO.Stream stream)
        {
            try
            {
                var bundle = new AssetBundle();
                using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, true))
                {
                    foreach (var entry in zip.Entries)
                    {
                        if (entry.FullName.EndsWith("/")) continue;
                        string text;
                        using (var r = new System.IO.StreamReader(entry.Open())) text = r.ReadToEnd();
                        if (entry.FullName == "clips.json")
                        {
                            foreach (var def in Newtonsoft.Json.JsonConvert.DeserializeObject<ClipDef[]>(text))
                                bundle.assets[def.name] = new AnimationClip
                                {
                                    name = def.name, length = def.length, isLooping = def.looping,
                                    events = (def.events ?? Array.Empty<EventDef>()).Select(e => new AnimationEvent { functionName = e.function, time = e.time }).ToArray()
                                };
                        }
                        else bundle.assets[entry.FullName] = new TextAsset(text) { name = System.IO.Path.GetFileNameWithoutExtension(entry.FullName) };
                    }
                }
                return bundle;
            }
            catch (System.IO.InvalidDataException) { return null; }
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var a) ? a as T : null;

    }
}
