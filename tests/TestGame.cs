using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Ziplines.Example;

// The mod keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ziplines.Tests
{
    /// <summary>
    /// One world per test, through the example host as the plug-in is joined there, cleared afterwards.
    /// What the player is shown and the log are read back from the console and LogOutput.log.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        private readonly StringWriter m_console = new StringWriter();
        private readonly TextWriter m_out;
        private readonly long m_logStart;

        public TestGame(string oldConfig = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "ziplines-tests", Guid.NewGuid().ToString("N"));
            if (oldConfig != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
                File.WriteAllText(ConfigFile, oldConfig);
            }
            ResetStatics();
            // The plug-in formats numbers in the player's culture; the expected texts are written in this one.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            m_out = System.Console.Out;
            System.Console.SetOut(m_console);
            m_logStart = Host.LogPath != null ? new FileInfo(Host.LogPath).Length : 0;
            Host = new Host(Folder);
        }

        public Host Host { get; }
        public string Folder { get; }
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "sylero.Ziplines.cfg");
        public Player Player => Host.Player;
        public string Shown => m_console.ToString();

        // What the player was shown, oldest first.
        public string[] Messages => Shown.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("[TopLeft] ") || l.StartsWith("[Center] ")).ToArray();

        public string LastMessage => Messages.LastOrDefault();

        public string Log
        {
            get
            {
                using var stream = new FileStream(Host.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Seek(m_logStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public string Run(params string[] lines) => string.Join("\n", lines.Select(Host.Run));

        public ZiplineAnchor Anchor(string name) => Host.Post(name).GetComponent<ZiplineAnchor>();

        // Two posts 40 m apart, A on a ledge 8 m higher, and a rope tied from A to B.
        public void TiedPosts()
        {
            Run("wall 0 36 0 10 8 10", "post A 0 40 0", "post B 40 32 0", "at 1 40 1", "alt A", "at 39 32 1", "alt B");
        }

        // The player sits down on something, as on a chair: attached, with no ride.
        public void SitOn(string post)
        {
            Player.AttachStart(Host.Post(post).transform, null, false, false, false, "", Vector3.zero);
        }

        // Standing by A, looking along the rope, then on it.
        public void RideFromA()
        {
            Run("at 1 40 1", "face 40 0", "use A");
        }

        public void Dispose()
        {
            Engine.DestroyAll();
            RopeCarry.Stop();
            System.Console.SetOut(m_out);
        }

        // The caches and the once-only log lines that a session keeps; a new world starts them afresh.
        private static void ResetStatics()
        {
            Set(typeof(Visuals), "s_searched", false);
            Set(typeof(Visuals), "s_pullSound", null);
            Set(typeof(ZiplineRider), "s_soundLogged", 0);
            Set(typeof(ZiplineRider), "s_soundNamed", false);
            Set(typeof(ZiplineRider), "s_toldControls", false);
            Set(typeof(ZiplineRider), "s_logoutLogged", 0);
            Set(typeof(ZiplineRider), "NoGrabUntil", 0f);
            Set(typeof(ZiplinesPlugin), "s_appliedRecipe", null);
            Set(typeof(ZiplineAnchor), "s_sagLogged", 0);
            // The plug-ins loaded before are gone with their world, and so are their handlers.
            Set(typeof(PieceManager), "OnPiecesRegistered", null);
            Set(typeof(SynchronizationManager), "OnConfigurationSynchronized", null);
        }

        private static void Set(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }
    }
}
