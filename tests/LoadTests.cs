/*
 * Checks what one plug-in load leaves behind in a TestGame started from a prewritten config: the
 * rewritten settings file, the helper object with its components, the save-point patch and the
 * load messages. Each check reads the result of that single load.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Ziplines.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingWritesTheSettingsDropsTheOldOneAndLogsWhereTheCodeSays()
        {
            // The seed config holds "Show hints", which the load must drop, and a rope thickness,
            // which it must keep as written.
            using var game = new TestGame("[3 - Look and feel]\nShow hints = true\nRope thickness = 0.08\n");

            string[] cfg = File.ReadAllLines(game.ConfigFile);
            foreach (string section in new[] { "[1 - Rules]", "[2 - Riding]", "[3 - Look and feel]", "[4 - Controls]" })
            {
                Assert.Contains(section, cfg);
            }
            // Lines starting with "## " other than the "## Settings" header count as setting
            // descriptions, and each must end with one of the two ownership sentences.
            Assert.All(cfg.Where(l => l.StartsWith("## ") && !l.StartsWith("## Settings")),
                l => Assert.True(l.EndsWith("Set by the host.") || l.EndsWith("Each player's own setting."), l));
            Assert.DoesNotContain(cfg, l => l.StartsWith("Show hints"));
            Assert.Contains("Rope thickness = 0.08", cfg);

            // Exactly one RopeCarry may exist, and the object it sits on also carries the visuals
            // and grab components.
            GameObject helper = Object.FindObjectsOfType<RopeCarry>().Single().gameObject;
            Assert.Equal("sylero_Ziplines_Helper", helper.name);
            Assert.NotNull(helper.GetComponent<RideVisuals>());
            Assert.NotNull(helper.GetComponent<RopeGrab>());

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerProfile), "SaveLogoutPoint"));
            Assert.Contains(patches.Postfixes, p => p.owner == ZiplinesPlugin.Guid);

            // The full message goes only to the log file, while the shown line points the reader
            // to that file.
            Assert.Contains("] Ziplines 1.0.11 loaded.", game.Log);
            Assert.DoesNotContain("] Ziplines 1.0.11 loaded.", game.Shown);
            Assert.Contains("] Ziplines 1.0.11 loaded (details in LogOutput.log).", game.Shown);
        }
    }
}
