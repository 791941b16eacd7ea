using System.IO;
using BepInEx.Configuration;
using Xunit;
using OnOff = BountyHuntercontract.BountyHuntercontractPlugin.Toggle;

namespace BountyHuntercontract.Tests
{
    public class ConfigTests
    {
        private static string NewCfg() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg");

        [Fact]
        public void ExistingFileValuesWinOverDefaultsAndAreWrittenBack()
        {
            string path = NewCfg();
            File.WriteAllText(path, "[2 - Contracts]\nMaximum = 7\nAllow = On\nInterval = 2.5\nList = a\\nb\n");
            ConfigFile config = new ConfigFile(path, true);

            Assert.Equal(7, config.Bind("2 - Contracts", "Maximum", 5, new ConfigDescription("Max.")).Value);
            Assert.Equal(OnOff.On, config.Bind("2 - Contracts", "Allow", OnOff.Off, new ConfigDescription("Allow.")).Value);
            Assert.Equal(2.5f, config.Bind("2 - Contracts", "Interval", 5f, new ConfigDescription("Interval.")).Value);
            Assert.Equal("a\nb", config.Bind("2 - Contracts", "List", "", new ConfigDescription("List.")).Value);

            string text = File.ReadAllText(path);
            Assert.Contains("[2 - Contracts]", text);
            Assert.Contains("## Allow.\n# Setting type: Toggle\n# Default value: Off\n# Acceptable values: Off, On\nAllow = On", text.Replace("\r\n", "\n"));
            Assert.Contains("Interval = 2.5", text);
            Assert.Contains("List = a\\nb", text);
        }

        [Fact]
        public void ReloadAppliesAnEditAndRaisesSettingChanged()
        {
            string path = NewCfg();
            ConfigFile config = new ConfigFile(path, true);
            ConfigEntry<int> maximum = config.Bind("General", "Maximum", 5, new ConfigDescription("Max."));
            ConfigEntry<OnOff> allow = config.Bind("General", "Allow", OnOff.Off, new ConfigDescription("Allow."));
            int changes = 0;
            maximum.SettingChanged += (_, _) => changes++;

            File.WriteAllText(path, File.ReadAllText(path).Replace("Maximum = 5", "Maximum = 12").Replace("Allow = Off", "Allow = on"));
            config.Reload();

            Assert.Equal(12, maximum.Value);
            Assert.Equal(OnOff.On, allow.Value);
            Assert.Equal(1, changes);
        }
    }
}
