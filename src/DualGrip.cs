/*
 * Replaces the skinned pair of axes on a held dual weapon with two rigid mesh proxies, one per
 * hand, and moves them each frame using baked per-clip motion tracks. ReadMotion checks the motion
 * document's header and each move's exit frame. LoadMotion then reads two tracks per clip and,
 * only if everything passes, replaces the static pose table that every instance shares. LoadMotion
 * reads document.clips without a null check, so it depends on a document that ReadMotion has
 * already accepted. In LateUpdate the component finds the rig, builds proxies when the held right
 * item instance changes, blends the poses of the playing clips, and places the proxies. Teardown
 * undoes all of this whenever the weapon, rig or component goes away.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ComboAxe;

// Rigid dual-axe visuals: hides the skinned pair and places one proxy mesh per hand from the baked motion.
internal class DualGrip : MonoBehaviour
{
    private const int BaseLayer = 0;

    private static readonly string FallbackClip = Families.ClipName(Family.Dual, Move.L1, Variant.Shield);

    /// <summary>
    /// Keyed by clip name and shared by every instance. It is replaced as a whole only by a
    /// successful LoadMotion, so a failed load keeps the previous table.
    /// </summary>
    private static readonly Dictionary<string, Tracks> poses = new Dictionary<string, Tracks>();

    /// <summary>
    /// Reused every frame for the current clips and then the next clips, so sampling allocates no
    /// new list.
    /// </summary>
    private readonly List<AnimatorClipInfo> playing = new List<AnimatorClipInfo>(2);
    /// <summary>
    /// Holds only the skinned renderers that Build switched off because they were enabled, so
    /// Teardown turns back on exactly those.
    /// </summary>
    private readonly List<Renderer> hidden = new List<Renderer>();

    private Animator anim;
    private VisEquipment vis;
    private Humanoid owner;
    private Transform right;
    private Transform left;
    private GameObject built;
    private ProxyAxe axeR;
    private ProxyAxe axeL;
    /// <summary>
    /// Stays false after a failed Build. Because built still records that instance, Build is not
    /// retried, and no further warning is logged, until the held instance changes.
    /// </summary>
    private bool usable;

    /// <summary>
    /// The error starts as the missing-asset message, so the early return when the text asset is
    /// absent reports it. The returned exit frames follow the order of Families.Moves.
    /// </summary>
    internal static bool ReadMotion(out AxeMotionDocument document, out int[] exitFrames, out string error)
    {
        document = null;
        exitFrames = null;
        error = $"Missing rigid dual-axe motion in the animation bundle ({DualRules.MotionPath}).";
        TextAsset json = ClipSets.ReadTextAsset(DualRules.MotionPath);
        if (json == null) return false;

        try
        {
            document = JsonConvert.DeserializeObject<AxeMotionDocument>(json.text);
        }
        catch (JsonException e)
        {
            error = $"Invalid rigid dual-axe motion: {e.Message}";
            return false;
        }

        // The clip count must equal the number of moves or exceed it by one, leaving room for the
        // optional idle clip.
        int nineMoves = Families.Moves.Length;
        if (document == null || document.schema != DualRules.MotionSchema ||
            document.clips == null || document.clips.Length < nineMoves || document.clips.Length > nineMoves + 1 ||
            !DualRules.SampleRateOk(document.sampleRate))
        {
            error = $"Invalid rigid dual-axe motion header (schema {document?.schema}, sample rate {document?.sampleRate}, clips {document?.clips?.Length}).";
            return false;
        }

        int[] values = new int[nineMoves];
        for (int i = 0; i < nineMoves; i++)
        {
            Move move = Families.Moves[i];
            string name = Families.ClipName(Family.Dual, move, Variant.Shield);
            // Array.Find returns the first match, so if two clips share a name, only the first is
            // checked and used.
            AxeMotionClip clip = Array.Find(document.clips, (AxeMotionClip value) => value != null && value.name == name);
            if (clip == null)
            {
                error = $"Rigid dual-axe motion has no clip {name}.";
                return false;
            }

            if (!DualRules.ExitFramesOk(move, clip.exitFrames60, out string why))
            {
                error = $"Rigid dual-axe motion, {DualRules.ExitField}: {why}.";
                return false;
            }

            values[i] = clip.exitFrames60;
        }

        exitFrames = values;
        error = null;
        return true;
    }

    /// <summary>
    /// Builds into a local dictionary so that any failure leaves poses unchanged. The error is set
    /// before each move's checks, so a false return names the clip that failed.
    /// </summary>
    internal static bool LoadMotion(AxeMotionDocument document, out string error)
    {
        Dictionary<string, Tracks> read = new Dictionary<string, Tracks>();
        int nineMoves = Families.Moves.Length;
        foreach (Move move in Families.Moves)
        {
            string clipName = Families.ClipName(Family.Dual, move, Variant.Shield);
            error = $"Invalid rigid dual-axe motion for {clipName}";
            AxeMotionClip json = Array.Find(document.clips, (AxeMotionClip value) => value != null && value.name == clipName);
            AnimationClip clip = ClipSets.Clip(clipName);
            // A pose needs both the JSON clip and the bundle's AnimationClip, whose length is the
            // reference for the JSON length.
            Tracks pose = json == null || clip == null ? null : ReadTracks(document, json, clip.length);
            if (pose == null) return false;
            read.Add(clipName, pose);
        }

        AxeMotionClip idle = Array.Find(document.clips, candidate => candidate != null && candidate.name == DualMoves.IdleClip);
        if (idle != null)
        {
            // The idle clip has no AnimationClip to compare against, so it is checked against
            // DualIdle's fixed length and must have an exit frame of zero. If it is invalid, only
            // a warning is logged.
            Tracks pose = idle.exitFrames60 == 0 ? ReadTracks(document, idle, DualMoves.IdleLength) : null;
            if (pose != null) read.Add(DualMoves.IdleClip, pose);
            else Plugin.Log.LogWarning("Rigid dual-axe motion for DualIdle is invalid; out of the moves the axes use DualL1's first frame.");
        }
        else if (document.clips.Length > nineMoves)
        {
            error = "Rigid dual-axe motion has an unknown 10th clip (only DualIdle may follow the nine moves).";
            return false;
        }

        poses.Clear();
        foreach (KeyValuePair<string, Tracks> value in read) poses.Add(value.Key, value.Value);
        string idleSource = poses.ContainsKey(DualMoves.IdleClip) ? ", idle sockets from DualIdle." : ", idle sockets from DualL1 frame 0.";
        Plugin.Log.LogInfo($"Loaded rigid dual-axe motion for {poses.Count} clips (2 tracks each) at {document.sampleRate:0} Hz{idleSource}");
        error = null;
        return true;
    }

    /// <summary>
    /// Needs exactly two tracks whose anchors match their names. The RightTrack name fills R and
    /// any other name fills L. Two right tracks, or none, leave one side null and reject the clip.
    /// </summary>
    private static Tracks ReadTracks(AxeMotionDocument document, AxeMotionClip json, float expectedLength)
    {
        if (json.sampleRate != document.sampleRate || !DualRules.LengthMatches(json.length, expectedLength) ||
            json.tracks == null || json.tracks.Length != 2) return null;

        Tracks socket = new Tracks();
        foreach (AxeMotionTrack track in json.tracks)
        {
            if (track == null || DualRules.AnchorOf(track.name) != track.anchor || !ValidTrack(json, track)) return null;
            if (track.name == DualRules.RightTrack) socket.R = track.AsClip(json);
            else socket.L = track.AsClip(json);
        }

        return socket.R != null && socket.L != null ? socket : null;
    }

    /// <summary>
    /// The frame count must fit the clip's length and sample rate. Every frame must be free of
    /// release flags and non-finite values. Each rotation's squared norm must be within 0.01 of 1:
    /// for example, 0.995 passes and 0.98 fails.
    /// </summary>
    private static bool ValidTrack(AxeMotionClip clip, AxeMotionTrack track)
    {
        if (track.frames == null || !DualRules.FrameCountOk(clip.length, clip.sampleRate, track.frames.Length)) return false;
        foreach (AxeMotionFrame frame in track.frames)
        {
            if (frame == null || frame.releaseRight || frame.releaseLeft ||
                !Finite(frame.position.x) || !Finite(frame.position.y) || !Finite(frame.position.z) ||
                !Finite(frame.rotation.x) || !Finite(frame.rotation.y) || !Finite(frame.rotation.z) || !Finite(frame.rotation.w) ||
                Mathf.Abs(Quaternion.Dot(frame.rotation, frame.rotation) - 1f) > 0.01f) return false;
        }

        return true;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private void LateUpdate()
    {
        // The animator and hand bones are looked up once and kept. A non-human rig has no hand
        // bones to follow, so it is not kept and is looked up again next frame.
        if (anim == null)
        {
            ZSyncAnimation link = GetComponent<ZSyncAnimation>();
            anim = link != null && Refs.AnimatorOf != null ? Refs.AnimatorOf(link) : null;
            // Clearing anim again makes the next frame retry the lookup instead of keeping a rig
            // without hand bones.
            if (anim == null || !anim.isHuman) { anim = null; Teardown(); return; }
            right = anim.GetBoneTransform(HumanBodyBones.RightHand);
            left = anim.GetBoneTransform(HumanBodyBones.LeftHand);
        }

        if (vis == null) vis = GetComponent<VisEquipment>();
        if (owner == null) owner = GetComponent<Humanoid>();
        // The Refs accessors can be null, and without both hands there is nothing to follow, so
        // the proxies are removed.
        if (vis == null || Refs.RightItemInstance == null || Refs.RightItemHash == null || right == null || left == null)
        {
            Teardown();
            return;
        }

        GameObject dual = HeldDualPrefab();
        GameObject held = dual != null ? Refs.RightItemInstance(vis) : null;
        if (held == null) { Teardown(); return; }
        // A new held instance always tears down the old proxies first. built is recorded even when
        // Build fails.
        if (held != built) { Teardown(); built = held; usable = Build(dual, held); }
        if (!usable) return;

        // The blend accumulates from zero each frame, so the previous frame's weights never carry
        // over.
        axeR.Weight = axeL.Weight = 0f;
        anim.GetCurrentAnimatorClipInfo(BaseLayer, playing);
        Sample(anim.GetCurrentAnimatorStateInfo(BaseLayer));
        if (anim.IsInTransition(BaseLayer))
        {
            // During a transition, the playing list is refilled with the next state's clips, and
            // their weights add to those of the current state.
            anim.GetNextAnimatorClipInfo(BaseLayer, playing);
            Sample(anim.GetNextAnimatorStateInfo(BaseLayer));
        }

        // Any weight left below 1 is filled with the idle pose at time 0. For example, a clip
        // weighing 0.6 leaves 0.4 for idle. Without DualIdle, the first frame of the DualL1 shield
        // clip is used.
        if (poses.TryGetValue(DualMoves.IdleClip, out Tracks idle) || poses.TryGetValue(FallbackClip, out idle))
        {
            if (axeR.Weight < 1f) Add(axeR, idle.R, 0f, 1f - axeR.Weight);
            if (axeL.Weight < 1f) Add(axeL, idle.L, 0f, 1f - axeL.Weight);
        }

        Place(axeR);
        Place(axeL);
    }

    // Ownership still goes through the engine's right item; only its rigged axes are hidden by this mod.
    private GameObject HeldDualPrefab()
    {
        int hash = Refs.RightItemHash(vis);
        if (hash == 0 || ObjectDB.instance == null) return null;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        if (item == null || FamilyItems.FamilyOf(item) != Family.Dual) return null;
        return prefab;
    }

    /// <summary>
    /// The first two meshes under the prefab's attach child become the right and left proxies, in
    /// that order. Both hand bones must appear in the skin within the range of its bindposes.
    /// </summary>
    private bool Build(GameObject prefab, GameObject instance)
    {
        Transform attach = prefab.transform.Find("attach");
        SkinnedMeshRenderer source = instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (attach == null || source == null || source.sharedMesh == null)
            return Unusable(prefab, "no attach child or skinned renderer");

        List<MeshFilter> meshes = new List<MeshFilter>();
        foreach (MeshFilter filter in attach.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh != null) meshes.Add(filter);
        if (meshes.Count < 2)
            return Unusable(prefab, $"{meshes.Count} attach meshes, need 2");

        Matrix4x4[] bindposes = source.sharedMesh.bindposes;
        int rightIndex = BoneIndex(source, right);
        int leftIndex = BoneIndex(source, left);
        if (rightIndex < 0 || leftIndex < 0 || rightIndex >= bindposes.Length || leftIndex >= bindposes.Length)
            return Unusable(prefab, "hand bones not in the skin");

        float shift = DualRules.MeshShiftAlongHaft(prefab.name);
        axeR = MakeAxe(instance.transform, meshes[0], right, "R", shift);
        axeL = MakeAxe(instance.transform, meshes[1], left, "L", shift);
        Plugin.Log.LogDebug($"{prefab.name}: rigid dual axes, mesh shift {shift:+0.000;-0.000;0} m along the haft (grip {DualRules.GripFromButt(prefab.name):0.00} m from the butt).");
        hidden.Clear();
        foreach (SkinnedMeshRenderer renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!renderer.enabled) continue;
            renderer.enabled = false;
            hidden.Add(renderer);
        }

        return true;
    }

    private static bool Unusable(GameObject prefab, string why)
    {
        Plugin.Log.LogWarning($"{prefab.name}: no rigid dual axes ({why}); the vanilla skinned axes stay.");
        return false;
    }

    /// <summary>
    /// Matches by reference first, then by name. Returns -1 if neither search finds the bone.
    /// </summary>
    private static int BoneIndex(SkinnedMeshRenderer skin, Transform bone)
    {
        Transform[] bones = skin.bones;
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] == bone) return i;
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] != null && bones[i].name == bone.name) return i;
        return -1;
    }

    /// <summary>
    /// The proxy is parented under the held instance, so it goes with it. The inverse local scale
    /// cancels the parent's scale: a parent scale of 2 gives a local scale of 0.5.
    /// </summary>
    private static ProxyAxe MakeAxe(Transform parent, MeshFilter source, Transform hand, string side, float shift)
    {
        GameObject made = new GameObject("ComboAxe_DualProxy_" + side) { layer = parent.gameObject.layer };
        made.transform.SetParent(parent, false);
        made.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        MeshRenderer oldRenderer = source.GetComponent<MeshRenderer>();
        MeshRenderer newRenderer = made.AddComponent<MeshRenderer>();
        if (oldRenderer != null) newRenderer.sharedMaterials = oldRenderer.sharedMaterials;
        Vector3 scale = parent.lossyScale;
        made.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
        return new ProxyAxe
        {
            Proxy = made.transform,
            Hand = hand,
            Model = ModelOf(source.sharedMesh.bounds),
            Shift = shift,
        };
    }

    /// <summary>
    /// DualRules.Convention picks which bounds axes are the butt and the edge. The butt point is
    /// the bounds minimum along the butt axis. The frame looks along the cross product of the two
    /// axes, with the edge as up.
    /// </summary>
    private static WeaponShaftFrame ModelOf(Bounds bounds)
    {
        DualRules.Convention(bounds.size.x, bounds.size.y, bounds.size.z, out int butt, out int edge, out float thickness);
        Vector3 buttAxis = Vector3.zero;
        Vector3 edgeAxis = Vector3.zero;
        buttAxis[butt] = 1f;
        edgeAxis[edge] = thickness;
        Quaternion rotation = Quaternion.LookRotation(Vector3.Cross(buttAxis, edgeAxis).normalized, edgeAxis);
        return new WeaponShaftFrame
        {
            butt = buttAxis * bounds.min[butt],
            axis = buttAxis,
            edge = edgeAxis,
            rotation = rotation,
            length = bounds.size[butt],
            method = "dual proxy convention",
        };
    }

    /// <summary>
    /// Looping clips wrap normalized time and other clips clamp it. For example, 1.3 becomes 0.3
    /// times the track length on a loop but the full length otherwise. The right track's length
    /// times both tracks.
    /// </summary>
    private void Sample(AnimatorStateInfo state)
    {
        foreach (AnimatorClipInfo info in playing)
        {
            if (info.clip == null || info.weight <= 0f || !poses.TryGetValue(info.clip.name, out Tracks pose)) continue;
            float time = (info.clip.isLooping ? Mathf.Repeat(state.normalizedTime, 1f) : Mathf.Clamp01(state.normalizedTime)) * pose.R.length;
            Add(axeR, pose.R, time, info.weight);
            Add(axeL, pose.L, time, info.weight);
        }
    }

    /// <summary>
    /// Keeps a running weighted average. With weight 0.6 already stored and a new weight of 0.4, k
    /// is 0.4, which gives a 60/40 blend. The first sample is taken as it is. If a sample fails, it
    /// adds no weight, so idle fills more of the remainder.
    /// </summary>
    private void Add(ProxyAxe axe, AxeMotionClip clip, float time, float w)
    {
        if (!AxePoseSampling.TrySample(clip, time, right, left, out Vector3 butt, out Quaternion rotation, out _)) return;
        float k = w / (axe.Weight + w);
        axe.Butt = Vector3.Lerp(axe.Butt, butt, k);
        axe.Rotation = axe.Weight == 0f ? rotation : Quaternion.Slerp(axe.Rotation, rotation, k);
        axe.Weight += w;
    }

    /// <summary>
    /// With zero weight the proxy stays where it was. The model rotation is removed so that its
    /// shaft frame matches the sampled rotation. The butt is moved by Shift along the haft and
    /// scaled into world units before the proxy is offset from the sampled butt.
    /// </summary>
    private static void Place(ProxyAxe axe)
    {
        if (axe.Weight <= 0f) return;
        Quaternion rotation = axe.Rotation * Quaternion.Inverse(axe.Model.rotation);
        Vector3 modelLocalButt = axe.Model.butt - axe.Model.axis * axe.Shift;
        Vector3 position = axe.Butt - rotation * Vector3.Scale(axe.Proxy.lossyScale, modelLocalButt);
        axe.Proxy.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Can run repeatedly. Renderers or proxies that were already destroyed are skipped.
    /// </summary>
    private void Teardown()
    {
        foreach (Renderer renderer in hidden) if (renderer != null) renderer.enabled = true;
        hidden.Clear();
        if (axeR?.Proxy != null) Destroy(axeR.Proxy.gameObject);
        if (axeL?.Proxy != null) Destroy(axeL.Proxy.gameObject);
        axeR = axeL = null;
        built = null;
        usable = false;
    }

    /// <summary>
    /// Turning the component off brings back the skinned axes and removes the proxies.
    /// </summary>
    private void OnDisable() { Teardown(); }

    /// <summary>
    /// The right-hand and left-hand tracks of one clip.
    /// </summary>
    private sealed class Tracks
    {
        public AxeMotionClip R;
        public AxeMotionClip L;
    }

    /// <summary>
    /// Butt, Rotation and Weight are per-frame blend accumulators. Proxy, Hand, Model and Shift are
    /// fixed when Build runs.
    /// </summary>
    private sealed class ProxyAxe
    {
        public Transform Proxy, Hand;
        public WeaponShaftFrame Model;
        public float Shift;
        public Vector3 Butt;
        public Quaternion Rotation;
        public float Weight;
    }
}
