using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComboAxe.Tests
{
    /// <summary>The plug-in loaded once for this process by the stand-in loader (dual axes joined, as the tests set it),
    /// and the game's world; other starts run the example in a child process on a prepared plug-in folder.</summary>
    public static class Host
    {
        private static readonly string Bin = AppContext.BaseDirectory;
        private static bool loaded;

        public static string LogFile => BepInEx.Logging.Logger.LogPath;
        public static string Log => File.ReadAllText(LogFile);

        public static void Start()
        {
            if (loaded) return;
            loaded = true;
            Plugin.DualEnabled = true;
            string folder = Folder();
            Scene.Load(folder, Path.Combine(folder, "config"));
            Scene.World();
        }

        /// <summary>A plug-in folder: ComboAxe.dll with its packages, the bundle unless left out, and any extra files.</summary>
        public static string Folder(bool bundle = true, params string[] extra)
        {
            string dir = Path.Combine(Path.GetTempPath(), "comboaxe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var files = new List<string> { "ComboAxe.dll", "0Harmony.dll", "Newtonsoft.Json.dll" };
            if (bundle) files.Add("comboaxe.bundle");
            files.AddRange(extra);
            foreach (var f in files) File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f));
            return dir;
        }

        /// <summary>Starts the example on a plug-in folder in a child process and gives back its log (the folder goes).</summary>
        public static string RunExample(string folder, string config = null)
        {
            config ??= Path.Combine(folder, "config");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(Bin, "Example.dll"), folder, config }) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            string log = File.ReadAllText(Path.Combine(folder, "LogOutput.log"));
            Directory.Delete(folder, true);
            return log;
        }

        /// <summary>A clip of the shipped bundle's rigid motion file, read as the plug-in reads it.</summary>
        public static AxeMotionClip Motion(string file, string clip)
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(Bin, "comboaxe.bundle"));
            using var r = new StreamReader(zip.GetEntry("Assets/OutAxe/" + file).Open());
            return Array.Find(Newtonsoft.Json.JsonConvert.DeserializeObject<AxeMotionDocument>(r.ReadToEnd()).clips, c => c.name == clip);
        }

        /// <summary>A ZIP bundle built from the shipped one with its entries changed (null removes one).</summary>
        public static void WriteBundle(string folder, Func<string, string, string> change)
        {
            using var source = System.IO.Compression.ZipFile.OpenRead(Path.Combine(Bin, "comboaxe.bundle"));
            using var target = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "comboaxe.bundle"), System.IO.Compression.ZipArchiveMode.Create);
            foreach (var entry in source.Entries)
            {
                string text;
                using (var r = new StreamReader(entry.Open())) text = r.ReadToEnd();
                text = change(entry.FullName, text);
                if (text == null) continue;
                using var w = new StreamWriter(target.CreateEntry(entry.FullName).Open());
                w.Write(text);
            }
        }
    }

    /// <summary>A test on the loaded plug-in: what it makes is destroyed afterwards.</summary>
    public abstract class HostTest : IDisposable
    {
        private readonly List<GameObject> made = new List<GameObject>();

        protected HostTest() => Host.Start();

        protected T Keep<T>(T c) where T : Component
        {
            made.Add(c.gameObject);
            return c;
        }

        protected GameObject Keep(GameObject go)
        {
            made.Add(go);
            return go;
        }

        /// <summary>The local player at the origin, looking north, holding the items.</summary>
        protected Player LocalPlayer(params string[] items)
        {
            var p = Keep(Scene.Player("Player", Vector3.zero));
            p.SetLocalPlayer();
            foreach (var item in items) p.EquipItem(Scene.Item(item));
            Frames.Run(0.5f);
            return p;
        }

        protected static Animator AnimatorOf(Component c) => c.GetComponentInChildren<Animator>();

        protected static Attack Current(Player p) => Refs.CurrentAttack(p);

        /// <summary>Runs frames until done holds, and fails when it never does.</summary>
        protected static void RunUntil(Func<bool> done, float seconds = 3f)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.02f) Frames.Step();
            Assert.True(done());
        }

        protected static string ClipOf(Animator a)
        {
            var next = a.GetNextAnimatorClipInfo(0);
            return next.Length > 0 ? next[0].clip.name : a.GetCurrentAnimatorClipInfo(0)[0].clip.name;
        }

        public virtual void Dispose()
        {
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
        }
    }
}
