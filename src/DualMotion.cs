using UnityEngine;

namespace ComboAxe;

// Patch glue for dual moves: root motion, footing, hit stop, landed hits and camera kick.
internal static class DualMotion
{
    private const float ImpulseFor = 0.12f;

    /// <summary>
    /// Set far in the past so no kick plays before the first impulse.
    /// </summary>
    private static float impulseAt = -10f;

    internal static bool InDualMove(Character c)
    {
        // Only the local player's dual moves are changed.
        if (c == null || c != Player.m_localPlayer || Refs.CurrentAttack == null) return false;
        Humanoid humanoid = (Humanoid)c;
        if (!humanoid.InAttack()) return false;
        return HitTracking.DualMoveOf(Refs.CurrentAttack(humanoid)) != Move.None;
    }

    internal static void AddRootMotionPrefix(Character __instance, ref Vector3 vel)
    {
        if (!InDualMove(__instance)) return;
        vel = vel * DualRules.RootCorrection(Time.fixedDeltaTime);
    }

    internal static void BodyFrictionPostfix(Character __instance)
    {
        if (!InDualMove(__instance) || !__instance.IsOnGround() || Refs.BodyCollider == null) return;
        CapsuleCollider body = Refs.BodyCollider(__instance);
        if (body == null) return;
        PhysicsMaterial material = body.material;
        // Multiplying by zero makes contact friction zero whatever the ground's material, so the
        // body does not drag against root motion. Reading collider.material gives this collider
        // its own instance.
        material.staticFriction = 0f;
        material.dynamicFriction = 0f;
        material.frictionCombine = PhysicsMaterialCombine.Multiply;
    }

    // Hit stop for the attacker of the active dual hit.
    internal static void FreezeFramePrefix(Character __instance, ref float duration)
    {
        HitTracking.ActiveEvent active = HitTracking.Active;
        if (active == null || active.Attacker != __instance) return;
        // Replaces the requested freeze length with the move's hit stop.
        duration = DualMoves.HitStop(active.Move);
    }

    // Marks the active dual hit as landed on the first damage from its attacker to another character.
    internal static void DamagePrefix(Character __instance, HitData hit)
    {
        HitTracking.ActiveEvent active = HitTracking.Active;
        // __instance is the character being damaged. Self-damage and any hit after the first are
        // ignored.
        if (active == null || active.LandedOnCharacter || hit == null || active.Attacker == null || __instance == active.Attacker) return;
        if (hit.m_attacker == active.Attacker.GetZDOID()) active.LandedOnCharacter = true;
    }

    internal static void Impulse()
    {
        if (Plugin.ImpactShake == null || !Plugin.ImpactShake.Value) return;
        // Only the time is stored; CameraPostfix plays the kick for ImpulseFor seconds after it.
        impulseAt = Time.time;
    }

    // Short upward camera kick after an impulse, unless in free fly or camera shake is off.
    internal static void CameraPostfix(GameCamera __instance)
    {
        float elapsed = Time.time - impulseAt;
        if (elapsed < 0f || elapsed >= ImpulseFor || __instance == null || GameCamera.InFreeFly()) return;
        if (Refs.CameraShakeEnabled != null && !Refs.CameraShakeEnabled(__instance)) return;
        Transform transform = __instance.transform;
        // As a postfix, the offset lands after the patched camera method has set the position for
        // this frame.
        transform.position += transform.up * DualRules.ShakeOffset(elapsed);
    }
}
