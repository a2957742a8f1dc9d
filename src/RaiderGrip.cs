/*
 * Twists the right-hand weapon about its own measured haft axis every LateUpdate, so that a raider
 * swing's grip twist eases back to zero near the end of its clip. LateUpdate resolves the animator
 * and hand bone, notices when the item instance or its parent changes, and sums the twist that
 * RaiderReturn gives for layer 0's current and next clips. It then applies that twist as a
 * rotation pivoting at the butt. The equipped local pose is captured when a twist begins, and
 * Restore writes it back whenever the twist stops, the item changes, the haft does not fit or the
 * component is disabled.
 */
namespace ComboAxe;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns the right-hand item about its own haft axis while a raider swing clip plays, so the
/// twist of the grip is drawn back to zero at the end of the move without touching a bone.
/// Per LateUpdate: the twist the playing clips add is rotated in about the measured haft axis,
/// pivot at the butt; when no clip adds a twist, the item is returned to its equipped pose.
/// A model whose haft cannot be measured, or whose haft does not line up with the hand, is left alone.
/// </summary>
internal class RaiderGrip : MonoBehaviour
{
    // the haft axis in hand space must match the expected hand axis at least this closely
    private const float MinAxisMatch = 0.7f;

    /// <summary>
    /// These are resolved only while anim is null. A non-human rig is not kept, so anim stays null
    /// and the next frame looks it up again and restores.
    /// </summary>
    private Animator anim;
    private VisEquipment vis;
    private Transform right;
    /// <summary>
    /// Both are compared every frame against the live instance, so that a re-equip or a re-parent
    /// resets the captured pose and the measurement.
    /// </summary>
    private Transform item;
    private Transform parent;

    // the item's local pose as equip placed it
    private Vector3 basePos;
    private Quaternion baseRot;
    /// <summary>
    /// This is valid only while measured is true, and measured is cleared whenever the item or its
    /// parent changes.
    /// </summary>
    private WeaponShaftFrame model;
    /// <summary>
    /// True only while the item sits in a twisted pose. Restore writes basePos and baseRot back
    /// only when this is set.
    /// </summary>
    private bool applied;
    private bool measured;

    // cached once per item: whether the haft could be measured
    private bool usable;

    // the clips layer 0 plays this frame, current and next
    private readonly List<AnimatorClipInfo> playing = new List<AnimatorClipInfo>(2);

    // the unit axis in the right hand's local space that the haft is expected to ride
    private static readonly Vector3 HaftHand = new Vector3(
        RaiderReturn.HaftAxisHand[0], RaiderReturn.HaftAxisHand[1], RaiderReturn.HaftAxisHand[2]).normalized;

    // no work when the right hand is empty, and the pose is restored whenever the current
    // move adds no haft twist
    private void LateUpdate()
    {
        if (anim == null)
        {
            ZSyncAnimation sync = GetComponent<ZSyncAnimation>();
            anim = sync != null && Refs.AnimatorOf != null ? Refs.AnimatorOf(sync) : null;
            if (anim == null || !anim.isHuman) { anim = null; Restore(); return; }
            right = anim.GetBoneTransform(HumanBodyBones.RightHand);
        }

        if (vis == null) { vis = GetComponent<VisEquipment>(); }
        if (vis == null || right == null || Refs.RightItemInstance == null || anim.layerCount == 0)
        {
            Restore(); return;
        }

        GameObject instance = Refs.RightItemInstance(vis);
        Transform current = instance ? instance.transform : null;
        Transform currentParent = current ? current.parent : null;
        // A new item restores the old one first, while item still points at it. A re-parent of the
        // same item only drops applied, because its old local pose belonged to the old parent.
        if (current != item || currentParent != parent)
        {
            if (current != item) { Restore(); }
            applied = false;
            item = current;
            parent = currentParent;
            measured = false;
        }

        if (!item || !parent) { return; }

        // the twist of the current clips, plus the next state's while a crossfade blends the pair
        float drift = 0f;
        // The list must be filled before each Sample call reads it. The next-clip call overwrites
        // it, so the current state's sample has to come first.
        anim.GetCurrentAnimatorClipInfo(0, playing);
        drift += Sample(anim.GetCurrentAnimatorStateInfo(0));
        if (anim.IsInTransition(0))
        {
            anim.GetNextAnimatorClipInfo(0, playing);
            drift += Sample(anim.GetNextAnimatorStateInfo(0));
        }

        // A summed twist below 0.01 degrees counts as none, so the pose is restored instead of
        // being nudged by a sliver.
        if (Mathf.Abs(drift) < 0.01f) { Restore(); return; }

        // capture the equipped pose once, when a twist starts being applied
        if (!applied)
        {
            // This is captured only on the first twisted frame. Later frames rotate from this
            // untwisted pose rather than compounding onto last frame's result.
            basePos = item.localPosition;
            baseRot = item.localRotation;
        }

        if (!measured)
        {
            measured = true;
            usable = WeaponShaftGeometry.TryMeasure(item, out model);
        }

        if (!usable) { Restore(); return; }

        // the twist turns about the haft axis with the butt as pivot; a haft that does not
        // line up with the hand's axis is left alone, and its direction sets the turn's sign
        Vector3 axisWorld = (baseRot * model.axis).normalized;
        // baseRot times the model axis gives the haft in parent space. The parent's rotation
        // carries it to world space, and the hand's inverse rotation brings it into hand space for
        // comparison with HaftHand.
        Vector3 inHand = Quaternion.Inverse(right.rotation) * (parent.rotation * axisWorld);
        float along = Vector3.Dot(inHand.normalized, HaftHand);
        if (Mathf.Abs(along) < MinAxisMatch) { Restore(); return; }

        // A haft pointing against HaftHand (along near -1) gets the negated angle, so the visible
        // twist turns the same way whichever end the model points.
        Quaternion delta = Quaternion.AngleAxis(along < 0f ? -drift : drift, axisWorld);
        // The butt, scaled by the item's local scale and placed in parent space, is the pivot.
        // Rotating basePos about it keeps the butt fixed in the hand.
        Vector3 pivot = basePos + baseRot * Vector3.Scale(item.localScale, model.butt);
        item.localRotation = delta * baseRot;
        item.localPosition = pivot + delta * (basePos - pivot);
        applied = true;
    }

    // this frame's haft twist summed over the clips layer 0 is playing, each weighted by
    // the state's progress and the clip's current weight
    private float Sample(AnimatorStateInfo state)
    {
        float drift = 0f;
        foreach (AnimatorClipInfo info in playing)
        {
            // Clips with no weight, or whose names are not raider moves, add nothing to the sum.
            if (info.clip == null || info.weight <= 0f) { continue; }
            if (!RaiderReturn.TryParseClip(info.clip.name, out Move move)) { continue; }

            float len = info.clip.length;
            // Example: with normalizedTime 0.875 and a 1 s clip, t is 0.875 s, which falls inside
            // the last 0.25 s return span. A looping time above 1 clamps to the clip's end.
            float t = Mathf.Clamp01(state.normalizedTime) * len;
            drift += RaiderReturn.AngleDeg(move, t, len, info.weight);
        }

        return drift;
    }

    // returns the item to the captured pose, if it is still under the same parent
    private void Restore()
    {
        // The pose is written back only under the parent it was captured in, because local values
        // under another parent would put the item somewhere else.
        if (applied && item && item.parent == parent)
        {
            item.localPosition = basePos;
            item.localRotation = baseRot;
        }

        applied = false;
    }

    // the component must never outlive a twist: return the item to its equipped pose
    private void OnDisable() => Restore();
}
