/*
 * Runs after each animated character syncs its animator parameters. It follows a started combo
 * move, ends it, clears leftover triggers and, for the local player, keeps the right clip set
 * loaded. A move stays running until its expected clip fails to appear in time, or until the clip
 * stays gone from layer 0 for a grace period. ComboState carries the timing and pending-trigger
 * state between calls. Dual attacks are tagged in a weak table so each hit event gets its own
 * damage multiplier, cone and adrenaline, and Active shares the event in progress between the
 * trigger prefix and the finalizer.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace ComboAxe;
internal static class HitTracking
{
  private const float NeverShowedUp = 1.5f; // After this the move never came.
  private const float PreloadAfter = 0.3f;
  private const float PreloadEvery = 0.25f;
  private const float EndGrace = 0.15f;
  internal static string LastOwnClip = "";
  private static readonly List<string> scratch = new();
  internal static void SyncPostfix(ZSyncAnimation __instance)
  {
    var st = __instance.GetComponent<ComboState>();
    if(st != null && st.Running) Track(__instance, st);
    if(st != null && st.Pending.Count > 0) ClearStale(__instance, st);
    Preload(__instance, st);
  }
  private static void Track(ZSyncAnimation z, ComboState st)
  {
    // A move whose expected clip has not matched within 1.5 s of its start is ended without ever
    // having been seen.
    if(st.Clip is null && Time.time > st.StartedAt + NeverShowedUp)
    {
      if(z.GetComponent<Player>() != Player.m_localPlayer) Plugin.Log.LogDebug($"[MP] {z.name} {st.Key.Family}{st.Current} never played (its clip did not show up)");
      End(st);
      return;
    }
    if(Time.time < st.CaptureAt || Refs.AnimatorOf is null) return;
    var anim = Refs.AnimatorOf(z);
    if(anim == null) return;
    var current = TopClip(anim.GetCurrentAnimatorClipInfo(0));
    var incoming = anim.IsInTransition(0) ? TopClip(anim.GetNextAnimatorClipInfo(0)) : null;
    if(st.Clip is null)
    {
      var expected = ClipSets.ResolveName(st.Key, st.Current);
      // The clip counts once it is the heaviest clip of either the current state or the incoming
      // state.
      if(current != expected && incoming != expected) return;
      st.Clip = expected;
      if(TriggerHygiene.StartsFresh(st.Current)) ClearOrphans(z, anim, st);
      if(z.GetComponent<Player>() != Player.m_localPlayer) Plugin.Log.LogDebug($"[MP] {z.name} plays {expected} {Time.time - st.StartedAt:0.00} s after its trigger");
      if(z.GetComponent<Player>() == Player.m_localPlayer) LastOwnClip = expected;
    }
    if(current == st.Clip || incoming == st.Clip)
    {
      st.AbsentSince = -1f;
      st.LastActive = Time.time;
      // Exiting marks that our clip is still current but the transition leads to a different clip.
      st.Exiting = current == st.Clip && incoming is not null && incoming != st.Clip;
    }
    else
    {
      // Absence is timed from its first frame: a clip first gone at 10.00 s ends the move on the
      // first sync at or after 10.15 s, and any reappearance resets the timer.
      if(st.AbsentSince < 0f) st.AbsentSince = Time.time;
      if(Time.time - st.AbsentSince >= EndGrace) End(st);
    }
  }
  internal static void End(ComboState st)
  {
    st.Running = false; st.Exiting = false;
    st.EndedAt = Time.time;
  }
  private static void Preload(ZSyncAnimation z, ComboState? st)
  {
    var h = z.GetComponent<Humanoid>();
    if(h == null || h != Player.m_localPlayer || Refs.AnimatorOf is null) return;
    // Preloading waits until the move has stopped, 0.3 s have passed since it was last seen, and
    // the 0.25 s throttle allows it.
    if(st != null && (st.Running || Time.time < st.LastActive + PreloadAfter || Time.time < st.NextPreload)) return;
    if(st == null) st = ComboState.Of(z);
    st.NextPreload = Time.time + PreloadEvery;
    var anim = Refs.AnimatorOf(z);
    if(anim == null) return;
    var key = OffHand.KeyOf(h);
    // Nothing is reapplied when the key is unchanged and either no set is wanted or the set's
    // clips are still on the animator.
    if(System.Nullable.Equals(key, st.Preloaded) && (key is null || ClipSets.OursPresent(anim, key.Value))) return;
    if(TreeChop.Chopping(h)) return;
    ClipSets.Apply(anim, key);
    st.Preloaded = key;
  }
  internal static void EquipPrefix(Humanoid __instance, ItemDrop.ItemData item)
  {
    // Equipping a weapon with no axe family puts back the default set and forgets the preloaded
    // key, so the next preload applies again.
    if(__instance != Player.m_localPlayer || item is null || !item.IsWeapon() || FamilyItems.FamilyOf(item) is not null) return;
    var z = __instance.GetComponent<ZSyncAnimation>();
    var anim = z != null && Refs.AnimatorOf is not null ? Refs.AnimatorOf(z) : null;
    if(anim == null) return;
    ClipSets.Apply(anim, null);
    if(z!.GetComponent<ComboState>() is { } st) st.Preloaded = null;
  }
  private sealed class DualHit { public Move Move; public int Count; public float Adrenaline; }
  private static readonly ConditionalWeakTable<Attack, DualHit> dualHits = new();
  /// <summary>
  /// Remove comes before Add because a ConditionalWeakTable rejects a key it already holds.
  /// Adrenaline is read once here and kept for the first event.
  /// </summary>
  internal static void RegisterDual(Attack? started, Move move) { if(started is null) return; dualHits.Remove(started); dualHits.Add(started, new() { Move = move, Adrenaline = started.m_attackUseAdrenaline }); }
  internal static Move DualMoveOf(Attack? a) => a is not null && dualHits.TryGetValue(a, out var d) ? d.Move : Move.None;
  internal static ActiveEvent? Active;
  internal sealed class ActiveEvent { public Attack? Attack; public Character? Attacker; public Move Move; public int Index; public bool LandedOnCharacter; }
  internal static bool AttackTriggerPrefix(Attack __instance, out int __state)
  {
    __state = -1;
    if(__instance is null || !dualHits.TryGetValue(__instance, out var d)) return true;
    // k counts this attack's hit events from 0, and events past the move's count skip the original
    // method.
    int k = d.Count++;
    if(k >= DualMoves.EventCount(d.Move)) return false;
    __state = k; __instance.m_damageMultiplier = DualMoves.Written(d.Move, k); __instance.m_attackAngle = DualMoves.ConeAngle(d.Move, k);
    // Only the first event uses adrenaline, so one attack spends it only once.
    __instance.m_attackUseAdrenaline = k == 0 ? d.Adrenaline : 0f;
    Active = new() { Attack = __instance, Attacker = Refs.AttackCharacter is not null ? Refs.AttackCharacter(__instance) : null, Move = d.Move, Index = k };
    return true;
  }
  internal static void AttackTriggerFinalizer(Attack __instance, int __state)
  {
    // __state is -1 for attacks not tagged as dual, and Active is matched to this attack before it
    // is cleared.
    var active = Active; if(active is null || active.Attack != __instance) return;
    Active = null;
    if(__state >= 0 && active.LandedOnCharacter && DualMoves.ShakesOnHit(active.Move) && active.Attacker == Player.m_localPlayer) DualMotion.Impulse();
  }
  private static string? TopClip(AnimatorClipInfo[] c)
  {
    AnimationClip? top = null; float w = -1f;
    // The highest weight wins, and on equal weight the earlier clip stays. With no clips the
    // result is null.
    foreach(var a in c) if(a.clip != null && a.weight > w) { top = a.clip; w = a.weight; }
    return top == null ? null : top.name;
  }
  private static void ClearStale(ZSyncAnimation z, ComboState st)
  {
    // When pending triggers are not tracked for this side, both pending maps are emptied outright.
    if(!TriggerHygiene.TracksPending(z.GetComponent<Player>() == Player.m_localPlayer)) { st.Pending.Clear(); st.PendingCombo.Clear(); return; }
    var anim = Refs.AnimatorOf is not null ? Refs.AnimatorOf(z) : null;
    if(anim == null) return;
    scratch.Clear();
    bool? ours = null;
    foreach(var kv in st.Pending)
    {
      if(!anim.GetBool(kv.Key)) { scratch.Add(kv.Key); continue; } // Already spent: dequeue as delivered.
      // Whether our own clip is playing is looked up once per call, and only if some trigger is
      // still set.
      ours ??= OwnClipPlaying(anim, st);
      if(!TriggerHygiene.IsStale(Time.time - kv.Value, ours.Value)) continue;
      anim.ResetTrigger(kv.Key);
      scratch.Add(kv.Key);
      Plugin.Log.LogDebug($"[MP] stale trigger '{kv.Key}' cleared on {z.name} after {Time.time - kv.Value:0.00} s");
    }
    // Removal waits until after the loop because a dictionary cannot change while it is being
    // enumerated.
    foreach(var t in scratch) { st.Pending.Remove(t); st.PendingCombo.Remove(t); }
  }
  private static void ClearOrphans(ZSyncAnimation z, Animator anim, ComboState st)
  {
    if(st.PendingCombo.Count == 0) return;
    scratch.Clear();
    foreach(var kv in st.PendingCombo)
    {
      // Only triggers that IsOrphan links to a combo other than the current ComboId are reset.
      if(TriggerHygiene.IsOrphan(kv.Value, st.ComboId, true)) scratch.Add(kv.Key);
    }
    foreach(var t in scratch) { anim.ResetTrigger(t); st.Pending.Remove(t); st.PendingCombo.Remove(t); Plugin.Log.LogDebug($"[MP] orphan trigger '{t}' from an older combo cleared on {z.name}"); }
  }
  internal static bool OwnClipPlaying(Animator anim, ComboState st)
  {
    var cur = TopClip(anim.GetCurrentAnimatorClipInfo(0));
    var next = anim.IsInTransition(0) ? TopClip(anim.GetNextAnimatorClipInfo(0)) : null;
    // The previous key counts as well, so a clip from the set just left still reads as our own.
    return IsOwn(st.Key, cur, next) || st.PrevKey is { } p && IsOwn(p, cur, next);
  }
  private static bool IsOwn(SetKey key, string? current, string? next) => ClipSets.IsOwnClip(key, current) || ClipSets.IsOwnClip(key, next);
}
