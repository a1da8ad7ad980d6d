/*
 * Checks plugin startup and item registration. One Round boots the plugin, then the test inspects
 * the log, the written config file and the LethalLib shop list. A helper runs the test assembly's
 * entry point as a separate dotnet process in a temp directory with a prepared config, and returns
 * its console output.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LethalLib.Modules;
using UnityEngine;
using VelleVo.Example;
using Xunit;

namespace VelleVo.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsOnceWithDefaultConfigAndShopItem()
        {
            using var round = new Round();
            round.Frames(2);
            Assert.Contains("Laser Glasses v0.7.29: initialized", Round.AllLog);
            Assert.Contains("Laser plugin Start id=", Round.AllLog);
            Assert.DoesNotContain("never initialized", Round.AllLog);

            string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "velneto.laserglasses.cfg"));
            // Pairs each "# Default value:" comment with the key = value line right after it. The
            // test expects 21 such entries, each value equal to its default, so a fresh config
            // holds only defaults.
            var entries = Regex.Matches(cfg, @"# Default value: (.*)\n(\w+) = (.*)\n");
            Assert.Equal(21, entries.Count);
            Assert.All(entries, m => Assert.Equal(m.Groups[1].Value, m.Groups[3].Value));

            Items.ShopItem shop = Assert.Single(Items.shopItems);
            Assert.Equal("Laser Glasses", shop.item.itemName);
            Assert.Equal(300, shop.price);
            Assert.Contains("LASER GLASSES", shop.itemInfo.displayText);

            // A second copy of the plugin (a duplicate DLL) is ignored.
            new GameObject("Duplicate").AddComponent<LaserGlassesPlugin>();
            // Adding a second plugin component must log the ignored duplicate and leave exactly
            // one shop item registered.
            Assert.Contains("duplicate bootstrap ignored", round.Log);
            Assert.Single(Items.shopItems);
        }

        /// <summary>Runs the example in its own process with a prepared config file.</summary>
        static string RunExample(string cfg)
        {
            // A random file name gives each run its own directory, so runs never read one
            // another's config.
            string dir = Path.Combine(Path.GetTempPath(), "laserglasses-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "velneto.laserglasses.cfg"), cfg);
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Session).Assembly.Location + "\"")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process p = Process.Start(start);
            // The example is expected to exit on "quit". ReadToEnd blocks until its output stream
            // closes.
            p.StandardInput.WriteLine("quit");
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void RegistrationClampsPriceAndRarityAndUtilitySlotMeansShopOnly()
        {
            // A price of 0 comes back as 1 credit, and a weight of 500 comes back as rarity 100.
            string clamped = RunExample("[Shop]\nLaserGlassesPrice = 0\n[Spawn]\nOptionalNaturalSpawnWeight = 500\n");
            Assert.Contains("Shop: Laser Glasses, 1 credits", clamped);
            Assert.Contains("Scrap: Laser Glasses, rarity 100", clamped);

            // With the vanilla utility slot on, the spawn weight of 7 is ignored. The item is only
            // sold, at the default 300, and no scrap line appears.
            string utility = RunExample("[Spawn]\nOptionalNaturalSpawnWeight = 7\n[Equipment]\nUseVanillaUtilitySlot = true\n");
            Assert.Contains("Shop: Laser Glasses, 300 credits", utility);
            Assert.DoesNotContain("Scrap:", utility);
        }
    }
}
