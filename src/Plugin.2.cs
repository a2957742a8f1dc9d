using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>
    /// Changing Guid changes the Harmony id all patches are registered under, and the sibling mods
    /// may look this plugin up by it.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    // Optional siblings: the true damage numbers are left to Combo Spear if it is loaded, otherwise to
    // Combo Brawler, otherwise this mod registers its own. No hard requirement.
    [BepInDependency(ComboSpearGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ComboBrawlerGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ixtavio.comboaxe";
        public const string PluginName = "Combo Axe";
        public const string Version = "1.0.0";

        internal const string ComboSpearGuid = "ixtavio.combospear";
        internal const string ComboBrawlerGuid = "ixtavio.combobrawler";

        internal static ConfigEntry<bool> Enabled;
        internal static ManualLogSource Log;
        internal static string PluginFolder;

        private static Harmony harmony;

        /// <summary>
        /// Every check before the Harmony instance is created returns early, so a disabled config,
        /// missing clips or missing motion data leave the game entirely unpatched.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Turns Combo Axe on or off. Off: axes and battleaxes attack exactly as in vanilla. Takes effect the next time the game starts.");
            if (!Enabled.Value)
            {
                Log.LogInfo(PluginName + " " + Version + " is turned off in its config (General / Enabled) - nothing is changed.");
                return;
            }

            // Info.Location is the plugin's own DLL path; its folder is where the clip bundle and
            // motion data are expected to sit next to it.
            PluginFolder = Path.GetDirectoryName(Info.Location);

            string clipProblem;
            if (!ClipSets.AllBaseClipsPresent(out clipProblem))
            {
                Log.LogError(PluginName + " " + Version + ": the bundle is missing or incomplete (" + clipProblem + ") - nothing is patched, axes stay vanilla.");
                return;
            }
            string motionProblem;
            if (!GripSlide.LoadMotion(out motionProblem))
            {
                Log.LogError(PluginName + " " + Version + ": " + motionProblem);
                return;
            }

            harmony = new Harmony(Guid);
            // Refs must be filled before any patch can run; a field it cannot find stays null, and
            // every user checks for that instead of throwing.
            Refs.Init();
            Log.LogInfo(HostTableLine());

            // Each Patch call catches its own failure, so one feature that cannot be patched is
            // logged and switched off while the others still load.
            Patch("the axe families", () =>
            {
                harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: HM(typeof(FamilyItems), "ObjectDBPostfix"));
                // CopyOtherDB gets the same postfix as Awake, so the family items are set up again
                // whenever the object database is rebuilt from another copy.
                harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: HM(typeof(FamilyItems), "ObjectDBPostfix"));
            });
            Patch("the combo triggers", () =>
            {
                harmony.Patch(AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger"), prefix: HM(typeof(Triggers), "Prefix"));
            });
            Patch("the move tracking", () =>
            {
                harmony.Patch(AccessTools.Method(typeof(ZSyncAnimation), "SyncParameters"), postfix: HM(typeof(HitTracking), "SyncPostfix"));
                // Priority.First makes this prefix run before other mods' EquipItem prefixes, so
                // the move tracking sees the equip before anything else reacts to it.
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HitTracking), "EquipPrefix")) { priority = Priority.First });
            });
            Patch("the specials", () =>
            {
                harmony.Patch(AccessTools.Method(typeof(Player), "HaveQueuedChain"), postfix: HM(typeof(Specials), "HaveQueuedChainPostfix"));
                // The explicit parameter types pick the StartAttack(Character, bool) overload; the
                // finalizer runs even when the original or another patch throws, so a special's
                // borrowed values are always put back.
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) }),
                    prefix: HM(typeof(Specials), "StartAttackPrefix"), postfix: HM(typeof(Specials), "StartAttackPostfix"),
                    finalizer: HM(typeof(Specials), "StartAttackFinalizer"));
            });
            // Combo Spear takes precedence over Combo Brawler in the log line, which matches the
            // priority stated in the attribute comment.
            bool sibling = Chainloader.PluginInfos.ContainsKey(ComboSpearGuid) || Chainloader.PluginInfos.ContainsKey(ComboBrawlerGuid);
            if (sibling)
            {
                Log.LogInfo("True damage numbers: left to " + (Chainloader.PluginInfos.ContainsKey(ComboSpearGuid) ? "Combo Spear" : "Combo Brawler") + ".");
            }
            else
            {
                Patch("the true damage numbers", () => TrueDamage.Register(harmony));
            }
            Log.LogInfo(PluginName + " " + Version + " loaded.");
        }

        /// <summary>
        /// Produces one line per move, e.g. " L1=trigger/'clip' [status];", so the host mapping can
        /// be checked in the log after a game update.
        /// </summary>
        internal static string HostTableLine()
        {
            var line = new System.Text.StringBuilder("Host states (change in Families.Hosts after the host probe):");
            foreach (Move move in Families.Moves)
            {
                line.Append(' ').Append(move).Append('=')
                    .Append(Families.HostTrigger(move)).Append('/')
                    .Append('\'').Append(Families.HostClip(move)).Append('\'')
                    .Append(" [").Append(Families.HostStatus(move)).Append("];");
            }
            return line.ToString();
        }

        internal static void Patch(string feature, Action register)
        {
            try { register(); }
            catch (Exception e)
            {
                Log.LogError("Could not patch " + feature + " (" + e.GetType().Name + ": " + e.Message + "); it is off.");
            }
        }

        internal static HarmonyMethod HM(Type type, string method)
        {
            return new HarmonyMethod(AccessTools.Method(type, method));
        }
    }

    internal static class Refs
    {
        internal static AccessTools.FieldRef<Humanoid, Attack> CurrentAttack;
        internal static AccessTools.FieldRef<ZSyncAnimation, Animator> AnimatorOf;
        internal static AccessTools.FieldRef<Player, float> QueuedAttack;
        internal static AccessTools.FieldRef<Player, float> QueuedSecond;
        internal static AccessTools.FieldRef<Player, bool> SecondaryHold;
        internal static AccessTools.FieldRef<Attack, int> ChainLevel;
        internal static AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEvent;
        internal static AccessTools.FieldRef<VisEquipment, int> LeftItemHash;
        internal static AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstance;

        internal static void Init()
        {
            CurrentAttack = Get<Humanoid, Attack>("m_currentAttack");
            AnimatorOf = Get<ZSyncAnimation, Animator>("m_animator");
            QueuedAttack = Get<Player, float>("m_queuedAttackTimer");
            QueuedSecond = Get<Player, float>("m_queuedSecondAttackTimer");
            SecondaryHold = Get<Player, bool>("m_secondaryAttackHold");
            ChainLevel = Get<Attack, int>("m_currentAttackCainLevel");
            AnimEvent = Get<Character, CharacterAnimEvent>("m_animEvent");
            LeftItemHash = Get<VisEquipment, int>("m_currentLeftItemHash");
            RightItemInstance = Get<VisEquipment, GameObject>("m_rightItemInstance");
        }

        /// <summary>
        /// False when the anim event field was not found or the character has none, so a combo
        /// never chains on a missing reference.
        /// </summary>
        internal static bool ChainPointReached(Character c)
        {
            CharacterAnimEvent evt = AnimEvent != null ? AnimEvent(c) : null;
            return evt != null && evt.CanChain();
        }

        /// <summary>
        /// Returns null instead of throwing; callers treat a null FieldRef as "feature off".
        /// </summary>
        private static AccessTools.FieldRef<T, F> Get<T, F>(string field) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Field " + typeof(T).Name + "." + field + " not found (" + e.GetType().Name + "); the feature that needs it is off.");
                return null;
            }
        }
    }
}
