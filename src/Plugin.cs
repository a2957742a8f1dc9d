/*
 * BepInEx entry point: reads the config, checks that the animation bundle and the rigid axe motion
 * load, then installs the Harmony patches. Each feature goes through Patch, so a missing target or
 * a failing registration logs an error and turns off only that feature while the rest still load.
 * A failed config, bundle or motion check returns before the Harmony instance exists, so nothing
 * is patched. Refs.Init runs before the host line is logged and before any patch, and the dual set
 * is patched only when DualEnabled holds.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ComboAxe;
[BepInPlugin(Guid, PluginName, Version)]
[BepInDependency(ComboSpearGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ComboBrawlerGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
  public const string Guid = "ixtavio.comboaxe";
  public const string PluginName = "Combo Axe";
  public const string Version = "1.0.3";
  internal const string ComboSpearGuid = "ixtavio.combospear";
  internal const string ComboBrawlerGuid = "ixtavio.combobrawler";
  internal static ConfigEntry<bool> Enabled = null!;
  internal static ConfigEntry<bool> ImpactShake = null!;
  internal static BepInEx.Logging.ManualLogSource Log = null!;
  internal static string PluginFolder = null!;
  internal static bool DualEnabled;
  private static Harmony? harmony;
  private void Awake()
  {
    Log = Logger;
    Enabled = Config.Bind("General", "Enabled", true, "Turns Combo Axe on or off. Off: axes and battleaxes attack exactly as in vanilla. Takes effect the next time the game starts.");
    // Enabled is read only here, so a change takes effect at the next start.
    if(!Enabled.Value) { Log.LogInfo($"{PluginName} {Version} is turned off in its config (General / Enabled) - nothing is changed."); return; }
    PluginFolder = Path.GetDirectoryName(Info.Location);
    // Both base families must have all of their clips, and any missing names are reported through
    // missing.
    if(!ClipSets.AllBaseClipsPresent([Family.Raider, Family.Exec], out var missing)) { Log.LogError($"{PluginName} {Version}: the bundle is missing or incomplete ({missing}) - nothing is patched, axes stay vanilla."); return; }
    // A motion error aborts the whole load, not just the grip.
    if(!GripSlide.LoadMotion(out var motionError)) { Log.LogError($"{PluginName} {Version}: {motionError}"); return; }
    Log.LogInfo($"{PluginName} {Version}: dual axes stay vanilla (the Berserker set is work in progress).");
    harmony = new(Guid);
    Refs.Init();
    Log.LogInfo(HostTableLine());
    Plugin.Patch("the axe families", () =>
    {
      // ObjectDB's Awake and CopyOtherDB get the same postfix, so the families are set on either
      // path that fills the item database.
      harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: Plugin.HM(typeof(FamilyItems), nameof(FamilyItems.ObjectDBPostfix)));
      harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: Plugin.HM(typeof(FamilyItems), nameof(FamilyItems.ObjectDBPostfix)));
    });
    Plugin.Patch("the combo triggers", () => harmony.Patch(AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger"), prefix: Plugin.HM(typeof(Triggers), nameof(Triggers.Prefix))));
    Plugin.Patch("the move tracking", () =>
    {
      harmony.Patch(AccessTools.Method(typeof(ZSyncAnimation), "SyncParameters"), postfix: Plugin.HM(typeof(HitTracking), "SyncPostfix"));
      // Priority 800 orders this prefix ahead of any lower-priority prefixes on EquipItem.
      harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(AccessTools.Method(typeof(HitTracking), nameof(HitTracking.EquipPrefix))) { priority = 800 });
    });
    Plugin.Patch("the specials", () =>
    {
      harmony.Patch(AccessTools.Method(typeof(Player), "HaveQueuedChain"), postfix: Plugin.HM(typeof(Specials), nameof(Specials.HaveQueuedChainPostfix)));
      // The (Character, bool) overload is picked explicitly, and the finalizer runs even when the
      // method throws.
      harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack), [typeof(Character), typeof(bool)]), prefix: Plugin.HM(typeof(Specials), nameof(Specials.StartAttackPrefix)), postfix: Plugin.HM(typeof(Specials), nameof(Specials.StartAttackPostfix)), finalizer: Plugin.HM(typeof(Specials), nameof(Specials.StartAttackFinalizer)));
    });
    Plugin.Patch("the vanilla tree chop", () => TreeChop.Init(harmony));
    if(DualEnabled) PatchDual();
    Plugin.Patch("the vertical aim", () => harmony.Patch(AccessTools.Method(typeof(Player), "Awake"), postfix: Plugin.HM(typeof(AimLayer), "PlayerAwakePostfix")));
    {
      // These are soft dependencies: when either companion plugin is loaded, true damage numbers
      // are not registered here, and Combo Spear is the one named when both are present.
      bool otherCombat = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ComboSpearGuid) || BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ComboBrawlerGuid);
      if(otherCombat) Log.LogInfo($"True damage numbers: left to {(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ComboSpearGuid) ? "Combo Spear" : "Combo Brawler")}.");
      else Plugin.Patch("the true damage numbers", () => TrueDamage.Register(harmony));
    }
    Log.LogInfo($"{PluginName} {Version} loaded.");
  }
  private void PatchDual()
  {
    ImpactShake = Config.Bind("Dual", "ImpactShake", true, "Kicks the camera up when a heavy dual-axe hit lands (H1, H3).");
    // The dual motion and clips must load before any dual patch; on failure dual axes stay vanilla.
    if(!DualGrip.ReadMotion(out var document, out var exits, out var error) || !DualClips.CheckMoves(exits, out error) || !DualGrip.LoadMotion(document, out error)) { Log.LogError($"{PluginName} {Version}: {error} - dual axes stay vanilla."); DualEnabled = false; return; }
    // The exits from ReadMotion feed both the move check and the exit tails, and they are set only
    // after all three steps pass.
    DualTail.SetExits(exits);
    DualClips.LoadIdle();
    Plugin.Patch("the dual input", () => harmony.Patch(AccessTools.Method(typeof(Player), "UpdateAttack"), prefix: Plugin.HM(typeof(DualCombo), nameof(DualCombo.AttackInputPrefix)), finalizer: Plugin.HM(typeof(DualCombo), nameof(DualCombo.AttackInputFinalizer))));
    Plugin.Patch("the dual chain entry", () => harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.Start)), prefix: Plugin.HM(typeof(DualCombo), nameof(DualCombo.AttackStartPrefix))));
    // These patches pair with HitTracking.RegisterDual, so only attacks tagged there are changed
    // per hit event.
    Plugin.Patch("the dual hit events", () => harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)), prefix: Plugin.HM(typeof(HitTracking), nameof(HitTracking.AttackTriggerPrefix)), finalizer: Plugin.HM(typeof(HitTracking), nameof(HitTracking.AttackTriggerFinalizer))));
    Plugin.Patch("the dual root motion", () => harmony.Patch(AccessTools.Method(typeof(Character), "AddRootMotion"), prefix: Plugin.HM(typeof(DualMotion), nameof(DualMotion.AddRootMotionPrefix))));
    Plugin.Patch("the dual footing", () => harmony.Patch(AccessTools.Method(typeof(Character), "UpdateBodyFriction"), postfix: Plugin.HM(typeof(DualMotion), nameof(DualMotion.BodyFrictionPostfix))));
    Plugin.Patch("the dual hit stop", () => harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.FreezeFrame)), prefix: Plugin.HM(typeof(DualMotion), nameof(DualMotion.FreezeFramePrefix))));
    Plugin.Patch("the dual landed hits", () => harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)), prefix: Plugin.HM(typeof(DualMotion), nameof(DualMotion.DamagePrefix))));
    Plugin.Patch("the dual camera kick", () => harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"), postfix: Plugin.HM(typeof(DualMotion), nameof(DualMotion.CameraPostfix))));
    Plugin.Patch("the dual exit tails", () => harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Jump)), prefix: Plugin.HM(typeof(DualTail), nameof(DualTail.JumpPrefix))));
  }
  internal static string HostTableLine()
  {
    var b = new System.Text.StringBuilder("Host states (Raider / Executioner: Families.Hosts):");
    // Each move gets one entry giving the trigger, clip and status of its host state.
    foreach(var m in Families.Moves) b.Append($" {m}={Families.HostTrigger(m)}/'{Families.HostClip(m)}' [{Families.HostStatus(m)}];");
    if(DualEnabled)
    {
      b.Append(" | Dual (Families.DualHosts):");
      foreach(var m in Families.Moves) b.Append($" {m}={Families.HostTrigger(Family.Dual, m)}/'{Families.HostClip(Family.Dual, m)}' [{Families.HostStatus(Family.Dual, m)}];");
    }
    return b.ToString();
  }
  internal static void Patch(string feature, Action register)
  {
    // Any exception during registration is logged with the feature name and swallowed, which
    // leaves that feature unpatched.
    try { register(); }
    catch(Exception e) { Log.LogError($"Could not patch {feature} ({e.GetType().Name}: {e.Message}); it is off."); }
  }
  /// <summary>
  /// Builds a HarmonyMethod with default priority from the named method.
  /// </summary>
  internal static HarmonyMethod HM(Type type, string method) => new(AccessTools.Method(type, method));
}
