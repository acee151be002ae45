/*
 * Starts a run and checks the load message, one bound setting, and the config file the plugin
 * writes.
 */
using System.IO;
using System.Text.RegularExpressions;
using HostReviveModFX;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsFromTheFileAndEnablesEveryPatchGroup()
        {
            World.NewRun();
            string log = World.Console.ToString();
            Assert.Contains("[Info   :HostReviveModFX] HostReviveModFX 1.0.7 loaded", log);
            Assert.DoesNotContain("Could not enable", log);
            Assert.DoesNotContain("Skelleton members not found", log);
            Assert.Equal(400f, Plugin.MarkersMaxDistance.Value);
            string cfg = File.ReadAllText("BepInEx/config/com.hostrevivemodfx.cfg");
            // Only setting entries are counted. Lines starting with '#' or '[' are skipped, and 30
            // lines must contain ' = '.
            Assert.Equal(30, Regex.Matches(cfg, @"^[^#\[\r\n].* = ", RegexOptions.Multiline).Count);
            Assert.Contains("按住秒数 / Hold Seconds = 3\n", cfg);
        }
    }
}
