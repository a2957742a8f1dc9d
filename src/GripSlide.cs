/*
 * Loads a checked table of rigid axe poses from the bundle once. After that, each frame it moves
 * the right-hand item so the item's butt follows that table while a matching clip plays.
 * LoadMotion fills the static motion map, keyed by clip name, and Sample reads it on every
 * instance, so no pose is found until LoadMotion has succeeded. LateUpdate reads layer 0's current
 * clips and, during a transition, the next clips. Sample folds every matching clip into one
 * weighted pose, and the item is pulled toward that pose by an amount set by the weight.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
namespace ComboAxe;
internal class GripSlide : MonoBehaviour
{
  private static readonly Dictionary<string, AxeMotionClip> motion = new();
  /// <summary>
  /// These are the nine moves whose Exec/Shield clips must all be present, and the file's clip
  /// count must equal this array's length.
  /// </summary>
  private static readonly Move[] moves = [Move.L1, Move.L2, Move.L3, Move.S1, Move.S2, Move.S3, Move.H1, Move.H2, Move.H3];
  internal static bool LoadMotion(out string error)
  {
    error = "Missing rigid axe motion in the animation bundle.";
    if(ClipSets.ReadTextAsset("Assets/OutAxe/RigidAxeMotion.json") is not TextAsset asset) return false;
    AxeMotionDocument? document;
    Dictionary<string, AxeMotionClip> imports;
    try
    {
      document = JsonConvert.DeserializeObject<AxeMotionDocument>(asset.text);
    }
    catch(JsonException exception)
    {
      error = "Invalid rigid axe motion: " + exception.Message;
      return false;
    }
    // The shared sample rate must be finite and between 30 and 240 Hz, and each clip must repeat
    // that same rate.
    if(document is null || document.schema != 1 || document.clips is null || document.clips.Length != moves.Length || !Finite(document.sampleRate) || document.sampleRate is < 30f or > 240f)
    {
      error = string.Format("Invalid rigid axe motion header (schema {0}, sample rate {1}, clips {2}).", document?.schema, document?.sampleRate, document?.clips?.Length);
      return false;
    }
    imports = [];
    foreach(var move in moves)
    {
      var name = Families.ClipName(Family.Exec, move, Variant.Shield);
      var clip = System.Array.Find(document.clips, value => value is not null && value.name == name);
      error = "Invalid rigid axe motion for " + name;
      // The frame count comes from length times rate, plus one for the closing frame: a 1.0 s clip
      // at 60 Hz needs 61 frames. The length must match the bundle clip of the same name within
      // 0.001 s.
      if(clip is null || clip.sampleRate != document.sampleRate || !Finite(clip.length) || Mathf.Abs(clip.length - ClipSets.Clip(name).length) > 0.001f || clip.frames is null || clip.frames.Length != Mathf.RoundToInt(clip.length * clip.sampleRate) + 1) return false;
      foreach(var frame in clip.frames)
      {
        // anchor must be 0 or 1, and the anchored hand may not be flagged as released. The
        // rotation must be finite and of unit length, with its dot product with itself within 0.01
        // of 1.
        if(frame is null || frame.anchor is < 0 or > 1 || (frame.anchor == 0 ? frame.releaseRight : frame.releaseLeft) ||
           !Finite(frame.position.x) || !Finite(frame.position.y) || !Finite(frame.position.z) ||
           !Finite(frame.rotation.x) || !Finite(frame.rotation.y) || !Finite(frame.rotation.z) || !Finite(frame.rotation.w) || Mathf.Abs(Quaternion.Dot(frame.rotation, frame.rotation) - 1f) > 0.01f) return false;
      }
      imports.Add(name, clip);
    }
    // The shared map is replaced only after every clip has passed, so a failed load leaves the
    // earlier contents as they were.
    motion.Clear();
    foreach(var item in imports) motion.Add(item.Key, item.Value);
    Plugin.Log.LogInfo($"Loaded rigid axe motion for {motion.Count} clips at {document.sampleRate:0} Hz.");
    error = null;
    return true;
  }
  private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
  private Animator? anim;
  private VisEquipment? vis;
  private Transform? right;
  private Transform? left;
  private Transform? item;
  private Transform? parent;
  private Vector3 basePos;
  private Quaternion baseRot;
  private WeaponShaftFrame model;
  private bool applied;
  private bool measured;
  private bool usable;
  private struct Blend { public Vector3 Butt; public Quaternion Rotation; public float Weight; public float Dominant; public float Time; public string? Name; public AxeMotionFrame? State; }
  private readonly List<AnimatorClipInfo> playing = new(2);
  private void LateUpdate()
  {
    if(anim == null)
    {
      var z = GetComponent<ZSyncAnimation>();
      anim = z != null && Refs.AnimatorOf is not null ? Refs.AnimatorOf(z) : null;
      if(anim == null || !anim.isHuman)
      {
        anim = null; Restore(); return;
      }
      right = anim.GetBoneTransform(HumanBodyBones.RightHand);
      left = anim.GetBoneTransform(HumanBodyBones.LeftHand);
    }
    if(vis == null) vis = GetComponent<VisEquipment>();
    if(vis == null || Refs.RightItemInstance is null || anim.layerCount == 0)
    {
      Restore(); return;
    }
    var weapon = Refs.RightItemInstance(vis);
    var weaponTransform = weapon ? weapon!.transform : null;
    var itemParent = weaponTransform ? weaponTransform!.parent : null;
    // A new item or a new parent invalidates both the captured base pose and the shaft
    // measurement. The item is restored first only when the item itself changed, because Restore
    // writes back only under an unchanged parent.
    if(weaponTransform != item || itemParent != parent)
    {
      if(weaponTransform != item) Restore();
      applied = false; item = weaponTransform; parent = itemParent; measured = false;
    }
    if(!item || !parent) return;
    var blend = new Blend();
    anim.GetCurrentAnimatorClipInfo(0, playing);
    Sample(anim.GetCurrentAnimatorStateInfo(0), ref blend);
    if(anim.IsInTransition(0))
    {
      anim.GetNextAnimatorClipInfo(0, playing);
      Sample(anim.GetNextAnimatorStateInfo(0), ref blend);
    }
    if(blend.Weight <= 0f) { Restore(); return; }
    // The base is captured only while no override is applied, so it is the item's own local pose
    // and not one written here.
    if(!applied)
    {
      basePos = item!.localPosition;
      baseRot = item.localRotation;
    }
    if(!measured)
    {
      measured = true;
      usable = WeaponShaftGeometry.TryMeasure(item!, out model);
    }
    if(!usable) { Restore(); return; }
    // imported turns the measured shaft frame onto the sampled rotation. pivot is where the item's
    // origin must sit so that its scaled butt point lands on the sampled butt.
    var imported = blend.Rotation * Quaternion.Inverse(model.rotation);
    var pivot = blend.Butt - imported * Vector3.Scale(item!.lossyScale, model.butt);
    // A weight of 0.02 or less gives no adaptation, and 0.4 or more gives the full pose. A weight
    // of 0.21 maps to 0.5, and smoothing leaves it at 0.5.
    var adaptation = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.02f, 0.4f, blend.Weight));
    item.SetPositionAndRotation(Vector3.Lerp(parent.TransformPoint(basePos), pivot, adaptation),
                                Quaternion.Slerp(parent.rotation * baseRot, imported, adaptation));
    applied = true;
  }
  private void Sample(AnimatorStateInfo state, ref Blend blend)
  {
    foreach(var clipInfo in playing)
    {
      if(clipInfo.clip == null || clipInfo.weight <= 0f || !motion.TryGetValue(clipInfo.clip.name, out var imported)) continue;
      // The layer state's normalizedTime is clamped, so time past the end holds the last pose
      // instead of wrapping.
      float time = Mathf.Clamp01(state.normalizedTime) * imported.length;
      if(!AxePoseSampling.TrySample(imported, time, right, left, out var pivot, out var rotation, out var frame)) continue;
      float previous = blend.Weight;
      // This keeps a running weighted average. A first clip of weight 0.7 gives fraction 1 and
      // takes its pivot outright. A second clip of weight 0.3 gives 0.3/1.0 and moves the blend
      // 30% toward it.
      float fraction = clipInfo.weight / (blend.Weight + clipInfo.weight);
      blend.Butt = Vector3.Lerp(blend.Butt, pivot, fraction);
      blend.Rotation = previous == 0f ? rotation : Quaternion.Slerp(blend.Rotation, rotation, fraction);
      blend.Weight += clipInfo.weight;
      // The name, time and frame of the heaviest clip are kept, and on equal weight the later clip
      // wins.
      if(clipInfo.weight < blend.Dominant) continue;
      blend.Dominant = clipInfo.weight;
      blend.Name = imported.name;
      blend.Time = time;
      blend.State = frame;
    }
  }
  private void Restore()
  {
    // basePos and baseRot are local to the parent seen at capture, so they are written back only
    // under that same parent.
    if(applied && item && item!.parent == parent) { item.localPosition = basePos; item.localRotation = baseRot; }
    applied = false;
  }
  private void OnDisable() => Restore();
}
