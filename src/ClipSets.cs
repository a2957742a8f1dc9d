using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using HarmonyLib;
using BepInEx.Logging;

using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// This class loads clips from the bundle, caches them, and writes them into animators through
    /// an override controller it can later remove.
    /// </summary>
    internal static class ClipSets
    {
        // An unknown name means no custom clip: the vanilla one stays.
        // All clips ship inside one asset bundle.
        internal const string BundleFile = "comboaxe.bundle";
        private static AssetBundle bundle;
        private static bool bundleTried;

        /// <summary>
        /// Misses are cached as null, so each missing name is looked up and logged only once.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        private static Stream embeddedBundleStream; // owned for the life of `bundle`

        private static readonly Move[] Moves =
        {
            Move.L1, Move.L2, Move.L3, Move.S1, Move.S2, Move.S3, Move.H1, Move.H2, Move.H3
        };

        internal static AnimationClip DualIdle;

        internal static string ResolveName(SetKey key, Move m)
        {
            var name = Families.ClipName(key.Family, m, key.Variant);
            // Clip logs the missing variant once, then the shield clip of the same move is used.
            if (key.Variant != Variant.Shield && Clip(name) == null)
                name = Families.ClipName(key.Family, m, Variant.Shield); // not authored yet
            return name;
        }
        private static AnimationClip Resolve(SetKey key, Move m) => Clip(ResolveName(key, m));

        // Whether clip is one of the names this mod resolves for key.
        internal static bool IsOwnClip(SetKey key, string clip)
        {
            if (clip == null) return false;
            HashSet<string> names;
            // While no bundle is loaded, the set is rebuilt on each call instead of being cached.
            if (!ownNames.TryGetValue(key, out names))
            {
                names = new HashSet<string>();
                foreach (var m in Moves) names.Add(ResolveName(key, m));
                if (bundle) ownNames[key] = names; // only once every name could be answered
            }
            return names.Contains(clip);
        }

        /// <summary>
        /// A TextAsset from the bundle, or null when no bundle is loaded.
        /// </summary>
        internal static TextAsset ReadTextAsset(string path)
        {
            // This does not load the bundle, so it returns null until a Clip or PoseClip call has
            // loaded it.
            return bundle ? bundle.LoadAsset<TextAsset>(path) : null;
        }

        // Checks that the shield version of every step exists for each family.
        internal static bool AllBaseClipsPresent(Family[] families, out string missing)
        {
            var gaps = new List<string>();
            foreach (var f in families)
                foreach (var m in Moves)
                {
                    var name = Families.ClipName(f, m, Variant.Shield);
                    if (Clip(name) == null) gaps.Add(name);
                }
            // missing is empty when every clip is present.
            missing = string.Join(", ", gaps.ToArray());
            return gaps.Count == 0;
        }

        internal static AnimationClip Clip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            AnimationClip clip;
            if (clips.TryGetValue(name, out clip)) return clip;
            EnsureBundle();
            clip = bundle ? bundle.LoadAsset<AnimationClip>(name) : null;
            if (clip == null)
            {
                // Free and torch variants are optional, so their absence only rates a debug line.
                var optional = name.EndsWith("_Free", StringComparison.Ordinal)
                    || name.EndsWith("_Torch", StringComparison.Ordinal);
                Plugin.Log.Log(optional ? LogLevel.Debug : LogLevel.Warning,
                    "Custom clip '" + name + "' not found in the bundle.");
            }
            else if (!Array.Exists(clip.events, e => e.functionName == DualRules.EvHit))
            {
                // A clip without this never hits, so it is rejected and the vanilla clip stays.
                Plugin.Log.LogWarning("Custom clip '" + name +
                    "' has no OnAttackTrigger event - it would never hit. Ignoring it.");
                clip = null;
            }
            else Plugin.Log.LogDebug(string.Format("Custom clip '{0}' loaded ({1:0.00}s).",
                name, clip.length));
            clips[name] = clip;
            return clip;
        }

        // A bundle file next to the DLL wins; otherwise the copy embedded in the
        // assembly is used.
        private static void EnsureBundle()
        {
            // The flag is set before loading, so a failed load is never retried in this process.
            if (bundleTried) return;
            bundleTried = true;

            // With no plugin folder, the bundle file name is used as a relative path.
            var file = Path.Combine(Plugin.PluginFolder ?? "", BundleFile);
            if (File.Exists(file))
            {
                bundle = AssetBundle.LoadFromFile(file);
                Plugin.Log.Log(bundle ? LogLevel.Info : LogLevel.Warning,
                    bundle ? "Loaded bundle " + file : "Bundle found but could not be read: " + file);
                return;
            }

            bundle = LoadEmbeddedBundle();
            Plugin.Log.Log(bundle ? LogLevel.Info : LogLevel.Warning,
                bundle ? "No bundle file next to the DLL - loaded the embedded copy from this assembly."
                : "Bundle not found: " + file + ", and this build has no embedded bundle.");
        }

        internal static AnimationClip PoseClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            AnimationClip clip;
            if (poseClips.TryGetValue(name, out clip)) return clip;
            EnsureBundle();
            clip = bundle ? bundle.LoadAsset<AnimationClip>(name) : null;
            Plugin.Log.Log(clip == null ? LogLevel.Warning : LogLevel.Debug,
                clip == null ? "Pose clip '" + name + "' not found in the bundle."
                : string.Format("Pose clip '{0}' loaded ({1:0.00}s).", name, clip.length));
            poseClips[name] = clip;
            return clip;
        }
        /// <summary>
        /// Pose clips have their own cache and skip the OnAttackTrigger check. Misses are cached
        /// here too.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> poseClips = new Dictionary<string, AnimationClip>();

        /// <summary>
        /// <c>LoadFromStream</c> keeps reading the stream until the bundle is unloaded,
        /// so it is kept in a static field and never disposed.
        /// </summary>
        private static AssetBundle LoadEmbeddedBundle()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string name = null;
                foreach (var n in asm.GetManifestResourceNames())
                    if (n.EndsWith(BundleFile, StringComparison.OrdinalIgnoreCase)) { name = n; break; }
                if (name == null) return null;

                // Only the resource stream is disposed. The copy it fills stays alive for the
                // bundle.
                using (var src = asm.GetManifestResourceStream(name))
                {
                    if (src == null) return null;
                    // Copied into a seekable stream for the asset bundle to read from.
                    var copy = new MemoryStream();
                    src.CopyTo(copy);
                    copy.Position = 0;
                    embeddedBundleStream = copy; // ownership: the bundle below reads it until unload
                    return AssetBundle.LoadFromStream(copy);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not load the embedded bundle (" + e.GetType().Name + ": " + e.Message + ").");
                return null;
            }
        }

        // The clip names this mod resolves, per set key.
        private static readonly Dictionary<SetKey, HashSet<string>> ownNames = new Dictionary<SetKey, HashSet<string>>();

        private static Dictionary<string, AnimationClip> Pairs(SetKey? key)
        {
            var pairs = new Dictionary<string, AnimationClip>();
            if (!key.HasValue) return pairs; // empty means: restore the vanilla clips
            foreach (var m in Moves)
            {
                var clip = Resolve(key.Value, m);
                // Keys are host clip names. A move with no clip gets no entry, so its slot is
                // cleared and the host clip plays.
                if (clip != null) pairs[Families.HostClip(key.Value.Family, m)] = clip;
            }
            // The dual idle has no bundle name; it is referenced directly.
            if (key.Value.Family == Family.Dual && DualIdle != null) pairs[DualMoves.IdleHostClip] = DualIdle;
            return pairs;
        }

        // Host clips that only the dual family overrides.
        private static bool IsDualOnly(string clipName)
        {
            return clipName == DualMoves.IdleHostClip || Families.IsDualOnlyHostClip(clipName);
        }
        private static bool IsOurClip(AnimationClip c)
        {
            if (c == null) return false;
            // Only the dual idle and the dual family's shield clips count here.
            if (c == DualIdle) return true;
            foreach (var m in Moves)
            {
                AnimationClip x;
                if (clips.TryGetValue(Families.ClipName(Family.Dual, m, Variant.Shield), out x)
                    && x == c) return true;
            }
            return false;
        }

        /// <summary>
        /// Makes the animator carry the set's clips, or the vanilla ones for null.
        /// A host's override controller is never thrown away - its own overrides are
        /// carried over, only the names this mod answers for are written.
        /// </summary>
        internal static void Apply(Animator animator, SetKey? key)
        {
            if (animator == null) return;
            var want = Pairs(key);
            var aoc = animator.runtimeAnimatorController as AnimatorOverrideController;
            if (aoc == null)
            {
                // A vanilla request on an animator that was never wrapped changes nothing.
                if (want.Count == 0) return;         // nothing of ours active: leave it alone
                aoc = Wrap(animator);
                if (aoc == null) return;             // no controller to wrap
            }

            // Write only when something actually differs.
            if (!Matches(aoc, want)) Preserving(animator, () => Write(aoc, want));

            // Nothing of ours active: hand the animator back its original controller.
            if (want.Count == 0) Unwrap(animator);
        }

        /// <summary>
        /// Whether <paramref name="key"/>'s clips are actually applied to
        /// <paramref name="animator"/>.
        /// </summary>
        internal static bool OursPresent(Animator animator, SetKey key)
        {
            var aoc = animator != null ? animator.runtimeAnimatorController as AnimatorOverrideController : null;
            var want = Pairs(key);
            // A key that resolves no clips never counts as present.
            return aoc != null && want.Count > 0 && Matches(aoc, want);
        }

        private static bool IsHost(string clipName)
        {
            return Families.IsHostClip(clipName);
        }

        // The clip `clipName` should resolve to, and whether this mod decides that
        // slot at all.
        private static bool Wanted(string clipName, AnimationClip current,
            Dictionary<string, AnimationClip> want, out AnimationClip w)
        {
            w = null;
            // A host slot is always decided; with no entry in want it becomes null, which plays
            // the host clip.
            if (IsHost(clipName)) { want.TryGetValue(clipName, out w); return true; }
            // Every other slot belongs to the host and is never touched.
            if (!IsDualOnly(clipName)) return false;
            if (want.TryGetValue(clipName, out w)) return true;
            // A dual-only slot is cleared only when it currently holds one of our clips.
            return IsOurClip(current);
        }

        private static bool Matches(AnimatorOverrideController aoc, Dictionary<string, AnimationClip> want)
        {
            var current = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            aoc.GetOverrides(current);
            foreach (var p in current)
            {
                if (p.Key == null) continue;
                AnimationClip w;
                // Matches and Write share Wanted, so Matches holds right after a Write with the
                // same want.
                if (Wanted(p.Key.name, p.Value, want, out w) && p.Value != w) return false;
            }
            return true;
        }

        private static void Write(AnimatorOverrideController aoc, Dictionary<string, AnimationClip> want)
        {
            // Every slot this mod decides is restated (nulls included), so a key never
            // inherits clips from the previous one.
            var current = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            aoc.GetOverrides(current);
            for (int i = 0; i < current.Count; i++)
            {
                var original = current[i].Key;
                if (original == null) continue;
                AnimationClip w;
                if (Wanted(original.name, current[i].Value, want, out w))
                    current[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, w);
            }
            // The full list is written back, and slots this mod does not decide keep their current
            // value.
            aoc.ApplyOverrides(current);
        }

        // A pass-through controller instead of replacing the host's; the original is
        // put back once nothing of ours is active.
        private static AnimatorOverrideController Wrap(Animator animator)
        {
            var original = animator.runtimeAnimatorController;
            if (original == null) return null;
            var wrapper = new AnimatorOverrideController(original);
            wrapper.name = original.name + " (ComboAxe)";
            Preserving(animator, () => animator.runtimeAnimatorController = wrapper);
            // ConditionalWeakTable.Add throws on an existing key, so an old record is removed
            // first.
            own.Remove(animator); // a fresh wrap over a released one resets the record
            own.Add(animator, new Own { Controller = wrapper, Base = original });
            return wrapper;
        }

        private static void Unwrap(Animator animator)
        {
            Own o;
            if (!own.TryGetValue(animator, out o)) return;
            // If the controller has been swapped by other code, the record is dropped and nothing
            // is restored.
            if (animator.runtimeAnimatorController != o.Controller) { own.Remove(animator); return; } // someone else owns it now
            var current = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            o.Controller.GetOverrides(current);
            foreach (var p in current)
                if (p.Value != null) return; // still serving a clip - keep it
            Preserving(animator, () => animator.runtimeAnimatorController = o.Base);
            own.Remove(animator);
        }

        /// <summary>
        /// Entries do not keep animators alive; a record disappears when its animator is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Animator, Own> own
            = new ConditionalWeakTable<Animator, Own>();
        private class Own { public AnimatorOverrideController Controller; public RuntimeAnimatorController Base; }

        /// <summary>
        /// Runs <paramref name="change"/> with each layer's state, parameters and
        /// speed put back afterwards. The state is read as it is for each layer - its
        /// next state during a transition - so switching controllers mid-attack
        /// continues on the new clip from the same point instead of snapping to the
        /// action's start.
        /// </summary>
        private static void Preserving(Animator animator, Action change)
        {
            int layers = animator.layerCount;
            var states = new AnimatorStateInfo[layers];
            var weights = new float[layers];
            for (int i = 0; i < layers; i++)
            {
                states[i] = animator.IsInTransition(i)
                    ? animator.GetNextAnimatorStateInfo(i) : animator.GetCurrentAnimatorStateInfo(i);
                weights[i] = animator.GetLayerWeight(i);
            }
            var parameters = animator.parameters;
            var values = new float[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                switch (parameters[i].type)
                {
                    // Ints are stored as floats, which is exact up to 16,777,216. Trigger
                    // parameters are not in this switch, so they are not carried over.
                    case AnimatorControllerParameterType.Float: values[i] = animator.GetFloat(parameters[i].nameHash); break;
                    case AnimatorControllerParameterType.Int: values[i] = animator.GetInteger(parameters[i].nameHash); break;
                    case AnimatorControllerParameterType.Bool: values[i] = animator.GetBool(parameters[i].nameHash) ? 1f : 0f; break;
                }
            }
            float speed = animator.speed;

            change();

            // Rebind the aim layer and resync the animator before restoring its state.
            AimLayer.Invalidate(animator);
            // A zero-length update applies the new controller without advancing time, so the state
            // queries below see it.
            animator.Update(0f);

            for (int i = 0; i < parameters.Length; i++)
            {
                switch (parameters[i].type)
                {
                    case AnimatorControllerParameterType.Float: animator.SetFloat(parameters[i].nameHash, values[i]); break;
                    case AnimatorControllerParameterType.Int: animator.SetInteger(parameters[i].nameHash, (int)values[i]); break;
                    case AnimatorControllerParameterType.Bool: animator.SetBool(parameters[i].nameHash, values[i] != 0f); break;
                }
            }
            // Bounded by both layer counts, because the new controller may have fewer layers.
            for (int i = 0; i < layers && i < animator.layerCount; i++)
            {
                animator.SetLayerWeight(i, weights[i]);
                // Only where the state really changed.
                if (animator.GetCurrentAnimatorStateInfo(i).fullPathHash != states[i].fullPathHash)
                    animator.Play(states[i].fullPathHash, i, states[i].normalizedTime);
            }
            animator.speed = speed;
        }
    }
}
