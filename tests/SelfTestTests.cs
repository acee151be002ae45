/*
 * Runs the plug-in's self test in two ways and judges the output by one rule. One way is the self
 * test key, pressed during a run with solo test mode on. The other is a separate Start.dll process
 * started in a temporary folder whose config turns on auto self test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using HostReviveModFX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The self test, by its key in a map and by itself from the start.
    public class SelfTestTests
    {
        private static void AssertPassed(string log)
        {
            // Keeps only PASS, FAIL and RESULT lines; more than 40 are needed, every one before
            // the last must pass, and the last must read RESULT PASS.
            string[] results = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("[HRFX-TEST] PASS") || l.StartsWith("[HRFX-TEST] FAIL") || l.StartsWith("[HRFX-TEST] RESULT")).ToArray();
            Assert.True(results.Length > 40, log);
            Assert.All(results.Take(results.Length - 1), l => Assert.StartsWith("[HRFX-TEST] PASS", l));
            Assert.Equal("[HRFX-TEST] RESULT PASS", results.Last());
        }

        [Fact]
        public void TheSelfTestKeyRunsTheSelfTestInAMapWithSoloTestModeOn()
        {
            World.NewRun();
            Plugin.SoloTestMode.Value = true;
            Plugin.SelfTestKey.Value = KeyCode.F9;
            // Remembers how long the console text was before the key, so only this run's output is
            // searched and checked.
            int from = World.Console.ToString().Length;
            Host.Press(KeyCode.F9);
            Assert.True(Host.RunUntil(() => World.Console.ToString().IndexOf("[HRFX-TEST] RESULT", from) >= 0, 600f));
            AssertPassed(World.Console.ToString().Substring(from));
        }

        [Fact]
        public void TheStartRunsTheAutoSelfTestByItselfAndQuits()
        {
            string dir = Directory.CreateTempSubdirectory("hrfx").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.hostrevivemodfx.cfg"),
                "[5. 调试 / Debug]\n启动后自动自检 / Auto Self Test = true\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(System.AppContext.BaseDirectory, "Start.dll") + "\" 900")
            { WorkingDirectory = dir, RedirectStandardOutput = true };
            using Process p = Process.Start(start);
            // Reads all output before waiting, so the child process cannot stall on a full output
            // pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("auto: starting a solo game", output);
            Assert.Contains("auto: boarding (ascent 0)", output);
            Assert.EndsWith("[HRFX-TEST] auto: quitting", output.TrimEnd());
            AssertPassed(output);
        }
    }
}
