/*
 * Checks the plug-in's start-up paths by reading log text. The first test reads Host.Log from the
 * already loaded host; the rest build a folder with Host.Folder, change its config, bundle or
 * plug-in list, run the example through Host.RunExample and inspect the returned log. Each refusal
 * case asserts both its own message and the absence of "Raider family on".
 */
using System.IO;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

namespace ComboAxe.Tests
{
    /// <summary>Plugin.Awake's paths; each but the loaded one runs the example on a prepared folder in a child process.</summary>
    public class StartTests : HostTest
    {
        [Fact]
        public void LoaderLoadsThePluginFolderAndEveryFeatureIsPatched()
        {
            Assert.Contains("Combo Axe 1.0.3 loaded.", Host.Log);
            Assert.DoesNotContain("Could not patch", Host.Log);
            // The host-state report must pair L1 with trigger swing_longsword0 and clip Attack1,
            // and H3 with atgeir_attack2 and 2Hand-Spear-Attack3.
            Assert.Matches(new Regex(@"Host states .*L1=swing_longsword0/'Attack1'.*H3=atgeir_attack2/'2Hand-Spear-Attack3'"), Host.Log);
            Assert.Contains("True damage numbers: on", Host.Log);
        }

        [Fact]
        public void TurnedOffInItsConfigNothingIsPatched()
        {
            string folder = Host.Folder();
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            // The config sets General / Enabled to false.
            File.WriteAllText(Path.Combine(folder, "config", "ixtavio.comboaxe.cfg"), "[General]\nEnabled = false\n");
            string log = Host.RunExample(folder);
            Assert.Contains("Combo Axe 1.0.3 is turned off in its config (General / Enabled) - nothing is changed.", log);
            Assert.DoesNotContain("loaded.", log);
            Assert.DoesNotContain("Raider family on", log);
        }

        [Fact]
        public void WithoutABundleNothingIsPatched()
        {
            string log = Host.RunExample(Host.Folder(bundle: false));
            // The message lists the missing clips, starting with RaiderL1 and RaiderL2.
            Assert.Contains("the bundle is missing or incomplete (RaiderL1, RaiderL2", log);
            Assert.DoesNotContain("Raider family on", log);
        }

        [Theory]
        [InlineData("RaiderS2", "\"name\": \"RaiderS2\",", "\"name\": \"RaiderS2-gone\",")]
        [InlineData("ExecH1", "\"name\": \"ExecH1\",\n  \"length\": 1.6333,\n  \"looping\": false,\n  \"events\": [\n   {\n    \"function\": \"OnAttackTrigger\"", "\"name\": \"ExecH1\",\n  \"length\": 1.6333,\n  \"looping\": false,\n  \"events\": [\n   {\n    \"function\": \"Other\"")]
        public void ABundleLackingAShieldClipOrItsHitEventNamesItAndPatchesNothing(string clip, string from, string to)
        {
            string folder = Host.Folder(bundle: false);
            // Only clips.json is rewritten; every other bundle file keeps its text.
            Host.WriteBundle(folder, (path, text) => path == "clips.json" ? text.Replace(from, to) : text);
            string log = Host.RunExample(folder);
            Assert.Matches(new Regex(@"the bundle is missing or incomplete \(" + clip + @"\) - nothing is patched"), log);
            Assert.DoesNotContain("Raider family on", log);
        }

        [Theory]
        [InlineData("{\"schema\":1,", "{\"schema\":3,", "Invalid rigid axe motion header (schema 3")]
        [InlineData("{\"name\":\"ExecL1\",\"length\":0.8667,", "{\"name\":\"ExecL1\",\"length\":0.9,", "Invalid rigid axe motion for ExecL1")]
        [InlineData("\"rotation\":{\"x\":-0.63", "\"rotation\":{\"x\":-0.93", "Invalid rigid axe motion for ExecL1")]
        [InlineData("{", "", "Invalid rigid axe motion:")]
        public void BadRigidAxeMotionGivesItsMessageAndPatchesNothing(string from, string to, string message)
        {
            string folder = Host.Folder(bundle: false);
            Host.WriteBundle(folder, (path, text) => path.EndsWith("RigidAxeMotion.json") ? ReplaceFirst(text, from, to) : text);
            string log = Host.RunExample(folder);
            Assert.Contains("Combo Axe 1.0.3: " + message, log);
            Assert.DoesNotContain("Raider family on", log);
        }

        [Fact]
        public void ASiblingLoadedFirstKeepsTheDamageNumbers()
        {
            string log = Host.RunExample(Host.Folder(true, "Sibling.dll"));
            // Sibling.dll declares Combo Spear's GUID; its loading line must come before Combo
            // Axe's.
            Assert.True(log.IndexOf("Loading [Combo Spear") < log.IndexOf("Loading [Combo Axe"));
            // With the sibling first, the damage numbers are left to it, yet Combo Axe still
            // loads.
            Assert.Contains("True damage numbers: left to Combo Spear.", log);
            Assert.DoesNotContain("True damage numbers: on", log);
            Assert.Contains("Combo Axe 1.0.3 loaded.", log);
        }

        private static string ReplaceFirst(string text, string from, string to)
        {
            int i = text.IndexOf(from);
            // Fails with the searched text as message when the pattern is absent, so a change in
            // the bundle's text shows up rather than an unchanged file.
            Assert.True(i >= 0, from);
            // Only the first hit changes: "a{b{" with "{" replaced by "" gives "ab{".
            return text.Substring(0, i) + to + text.Substring(i + from.Length);
        }
    }
}
