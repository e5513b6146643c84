// The character level: the console commands, the level table and its settings, the config file, table files,
// saving, and the texts.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using UnityEngine;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class LevelTests
    {
        [Fact]
        public void SetLevelCommandSetsTheLevel()
        {
            using var host = Plugin.Start();
            // "me" names the local player; Run returns the command's output lines.
            Assert.Contains("Requested level 7 for Player.", host.Run("set_level me 7"));
            Assert.Equal(7, host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetLevel());
        }

        [Fact]
        public void LevelUpCommandRaisesTheLevel()
        {
            using var host = Plugin.Start();
            host.Run("set_level me 3");
            Assert.Contains("Requested level 5 for Player.", host.Run("level_up me 2"));
            Assert.Equal(5, host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetLevel());
        }

        [Fact]
        public void LevelCommandsCheckValuesPlayersAndRights()
        {
            using var host = Plugin.Start();
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();
            // A missing amount, a non-numeric amount and zero all print the usage text and leave
            // the level at 1.
            foreach (string line in new[] { "set_level me", "set_level me x", "set_level me 0", "level_up me", "level_up me x", "level_up me 0" })
            {
                Assert.Contains("Usage:", string.Join("\n", host.Run(line)));
            }
            Assert.Contains("Player 'Nobody' was not found on this peer.", host.Run("level_up Nobody 1"));
            Assert.Contains("Player 'Nobody' was not found on this peer.", host.Run("set_level Nobody 1"));
            Assert.Equal(1, level.GetLevel());

            host.Run("set_level me 500");
            // A request above the maximum of 100 is clamped to 100.
            Assert.Equal(100, level.GetLevel());

            ZNet network = new GameObject("ZNet").AddComponent<ZNet>();
            // A ZNet that is not the server makes this peer a client, and a client may not change
            // levels unless it is an admin, as below.
            network.m_isServer = false;
            Assert.Contains("Only the server or host can change progression levels.", host.Run("set_level me 3"));
            Assert.Contains("Only the server or host can change progression levels.", host.Run("level_up me 3"));
            Assert.Equal(100, level.GetLevel());
            network.m_isAdmin = true;
            host.Run("set_level me 3");
            host.Run("level_up me 1");
            // 3 + 1 = 4.
            Assert.Equal(4, level.GetLevel());
        }

        [Fact]
        public void SetLevelReachesThePlayersOwner()
        {
            using var host = Plugin.Start();
            Player other = host.SpawnPlayer("Other");
            // Owner 2 puts the player on another peer; the level is still applied and written to
            // its custom data.
            other.m_nview.GetZDO().SetOwner(2L);
            host.Tick();
            Assert.Contains("Requested level 6 for Other.", host.Run("set_level other 6"));
            Assert.Equal(6, other.GetComponent<PlayerLevelProgression>().GetLevel());
            Assert.Equal("6", other.m_customData["Lorrerel!Level"]);
        }

        [Fact]
        public void LevelTableFollowsItsSettingsOnTheNextFrame()
        {
            using var host = Plugin.Start();
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();
            // The default table starts at 100 and adds 10% a step: 100 × 1.1 = 110, and 110 × 1.1
            // = 121.
            Assert.Equal(new[] { 100, 110, 121 }, Steps(level, 3));

            // Percentages take the old value and round up, a list adds each part, the last key reached wins,
            // malformed entries are skipped.
            PluginRuntime.Config.InitialMaxExperience.Value = 200;
            PluginRuntime.Config.MaxExperienceModifierFormula.Value = "1=10%; 3=[5,15%]; x=7; 4=abc; 5=-3";
            // The new settings are not used until the next frame.
            Assert.Equal(100, level.GetExperienceForNextLevel());
            host.Tick();
            // The step for level n is the one for n − 1 changed by the last key not above n. 200,
            // then +10% gives 220; key 3 gives 220 + 5 + 33 = 258; key 4 is skipped, so key 3
            // gives 258 + 5 + 38.7 = 301.7, rounded up to 302; key 5 is skipped too, giving 302 +
            // 5 + 45.3 = 352.3, rounded up to 353.
            Assert.Equal(new[] { 200, 220, 258, 302, 353 }, Steps(level, 5));
            // A share is exact before it rounds up (15% of 100 is 15); empty parts and percentages of
            // no number are skipped.
            PluginRuntime.Config.InitialMaxExperience.Value = 100;
            PluginRuntime.Config.MaxExperienceModifierFormula.Value = "1=15%; 75=; =5; 80=[10,,x%]; 90=x%; 95=%";
            host.Tick();
            // 15% of 100 is exactly 15, giving 115; then 132.25 becomes 133, 152.95 becomes 153,
            // and 175.95 becomes 176.
            Assert.Equal(new[] { 100, 115, 133, 153, 176 }, Steps(level, 5));

            host.Run("set_level me 50");
            PluginRuntime.Config.MaxLevel.Value = 20;
            host.Tick();
            Assert.Equal(20, level.GetLevel());
            Assert.True(level.IsMaxLevel());
            // Lowering the maximum clamps a level-50 player to 20 on the next frame, and the step
            // to a next level reads 0 there.
            Assert.Equal(0, level.GetExperienceForNextLevel());

            PluginRuntime.Config.UseOriginalExperienceTable.Value = true;
            host.Tick();
            int[] original = Newtonsoft.Json.JsonConvert.DeserializeObject<int[]>(
                File.ReadAllText(Path.Combine(SourceFolder, "Resources/data/original_level_table.json")));
            // Each table entry is the step between two levels, so n entries give n + 1 levels.
            Assert.Equal(original.Length + 1, level.LevelExperienceTable.MaxLevel);
            Assert.Equal(original.Take(3), Steps(level, 3));
        }

        [Fact]
        public void ConfigFileHoldsEverySettingAndItsEditsApplyAtTheNextStart()
        {
            string file = Path.Combine(Paths.ConfigPath, "node.galnezo.LevelingSystem.cfg");
            using (Plugin.Start())
            {
                string text = File.ReadAllText(file);
                PluginConfig config = PluginRuntime.Config;
                // Every ConfigEntryBase property of PluginConfig plus five entries for each skill
                // tuning; each must appear in the file.
                var entries = typeof(PluginConfig).GetProperties().Select(property => property.GetValue(config)).OfType<ConfigEntryBase>()
                    .Concat(config.SkillTunings.Values.SelectMany(tuning => new ConfigEntryBase[] { tuning.Enabled, tuning.MaxRank, tuning.BonusPerRank, tuning.BaseBonus, tuning.PointCost }))
                    .ToList();
                foreach (ConfigEntryBase entry in entries)
                {
                    // The section runs from its header to the next line starting with "[".
                    // Appending "\n[" gives the last section an end, and the search starting at 1
                    // skips the header's own bracket.
                    string section = text.Substring(text.IndexOf("[" + entry.Definition.Section + "]", StringComparison.Ordinal));
                    section = section.Substring(0, (section + "\n[").IndexOf("\n[", 1, StringComparison.Ordinal));
                    Assert.Contains("\n" + entry.Definition.Key + " = " + entry.GetSerializedValue(), section);
                }
            }

            // Skill points become 2.5 a level and refunds are turned off. The formula gains an
            // empty "75=" part, which is skipped, so the table stays 100, 110, 121.
            string edited = File.ReadAllText(file)
                .Replace("SkillPointsPerLevel = 1", "SkillPointsPerLevel = 2.5")
                .Replace("AllowSkillRefunds = true", "AllowSkillRefunds = false")
                .Replace("MaxExperienceModifierFormula = 1=10%;50=5%", "MaxExperienceModifierFormula = 1=10%;50=5%;75=");
            // Only the first "Enabled = true" after the CriticalDamage header is flipped, which is
            // that skill's own line.
            int critical = edited.IndexOf("[Skill CriticalDamage]", StringComparison.Ordinal);
            int enabled = edited.IndexOf("Enabled = true", critical, StringComparison.Ordinal);
            File.WriteAllText(file, edited.Remove(enabled, "Enabled = true".Length).Insert(enabled, "Enabled = false"));

            using (var host = Plugin.Start(keepConfig: true))
            {
                PlayerSkillProgression skills = host.LocalPlayer.GetComponent<PlayerSkillProgression>();
                Assert.Contains("Requested level 2 for Player.", host.Run("set_level me 2"));
                // Level 2 at 2.5 points a level gives 5.
                Assert.Equal(5, skills.GetAvailablePoints());
                Assert.Equal(new[] { 100, 110, 121 }, Steps(host.LocalPlayer.GetComponent<PlayerLevelProgression>(), 3));
                Assert.Equal(2, skills.TryAddRanks(SkillId.Vitality, 2));
                // With refunds off, no rank is removed.
                Assert.Equal(0, skills.TryRemoveRanks(SkillId.Vitality, 1));
                Assert.Equal(2, skills.GetRank(SkillId.Vitality));
                Assert.Equal(0f, skills.GetBonus(SkillId.CriticalDamage));
                // A disabled skill gives no bonus and accepts no ranks.
                Assert.Equal(0, skills.TryAddRanks(SkillId.CriticalDamage, 1));
            }
        }

        [Fact]
        public void RanksAndLevelAreSavedWithThePlayerAndLoadedBack()
        {
            using var host = Plugin.Start();
            host.Run("set_level me 4");
            host.LocalPlayer.GetComponent<PlayerSkillProgression>().TryAddRanks(SkillId.Vitality, 3);
            var package = new ZPackage();
            host.LocalPlayer.Save(package);

            Player loaded = host.SpawnPlayer("Loaded");
            // The second player is ticked in before loading the saved data into it.
            host.Tick();
            loaded.Load(new ZPackage(package.GetArray()));
            Assert.Equal(4, loaded.GetComponent<PlayerLevelProgression>().GetLevel());
            Assert.Equal(3, loaded.GetComponent<PlayerSkillProgression>().GetRank(SkillId.Vitality));
        }

        [Fact]
        public void LegacyRanksAreMigratedAndRanksArePublishedToOtherPeers()
        {
            using var host = Plugin.Start();
            Player old = host.SpawnPlayer("Old");
            // These are legacy keys for the ranks that now belong to Vitality and FireResistance.
            old.m_customData["LevelingSystem_HP"] = "4";
            old.m_customData["LevelingSystem_ResistanceFire"] = "2";
            var package = new ZPackage();
            old.Save(package);

            Player player = host.SpawnPlayer("Player2");
            host.Tick();
            player.Load(new ZPackage(package.GetArray()));
            PlayerSkillProgression skills = player.GetComponent<PlayerSkillProgression>();
            Assert.Equal(4, skills.GetRank(SkillId.Vitality));
            Assert.Equal(2, skills.GetRank(SkillId.FireResistance));
            // After migration, the rank is written back under the new key.
            Assert.Equal("4", player.m_customData["Lorrerel!Skill!Vitality"]);

            // Once another peer owns the player, the same ranks are still read.
            player.m_nview.GetZDO().SetOwner(2L);
            Assert.Equal(4, skills.GetRank(SkillId.Vitality));
            Assert.Equal(2, skills.GetRank(SkillId.FireResistance));
        }

        [Fact]
        public void EveryTextTranslatesInEnglishAndRussianAndBeforeRegistration()
        {
            using var host = Plugin.Start();
            // The tokens written in src/, the two written in parts (category and skill names) taken whole.
            var tokens = Directory.GetFiles(SourceFolder, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"(\\$ls_[a-z_]+[a-z])\"").Select(match => match.Groups[1].Value))
                .Concat(SkillCatalog.Definitions.SelectMany(skill => new[] { skill.NameToken, skill.DescriptionToken }))
                .Concat(Enum.GetNames(typeof(SkillCategory)).Select(category => "$ls_category_" + category.ToLowerInvariant()))
                .Distinct().ToList();
            // A known token must be found, which shows the source scan matched something.
            Assert.Contains("$ls_sky_wings_takeoff", tokens);
            try
            {
                var english = tokens.ToDictionary(token => token, LocalizationSetup.Translate);
                Localization.instance.SetupLanguage("Russian");
                // The tick lets the language switch take effect before the Russian texts are read.
                host.Tick();
                foreach (string token in tokens)
                {
                    Assert.DoesNotContain("ls_", english[token]);
                    Assert.DoesNotContain("ls_", LocalizationSetup.Translate(token));
                    // Every token must translate in both languages, leave no raw "ls_" behind, and
                    // differ between English and Russian.
                    Assert.NotEqual(english[token], LocalizationSetup.Translate(token));
                }

                // Before registration the game's own table answers, in its language.
                FieldInfo field = typeof(LocalizationSetup).GetField("_localization", BindingFlags.NonPublic | BindingFlags.Static);
                object registered = field.GetValue(null);
                // Clearing the private registered table makes Translate fall back to the game's
                // own table. The finally block restores it for the rest of the run.
                field.SetValue(null, null);
                try
                {
                    Assert.Equal("Уровень", LocalizationSetup.Translate("$ls_level"));
                    Localization.instance.SetupLanguage("English");
                    Assert.Equal("Level", LocalizationSetup.Translate("$ls_level"));
                }
                finally
                {
                    field.SetValue(null, registered);
                }
            }
            finally
            {
                // Other tests expect English, so the language is set back even when an assert
                // fails.
                Localization.instance.SetupLanguage("English");
            }
        }

        private static string SourceFolder
        {
            get
            {
                // Walks up from the test output folder to the first one holding src/Resources. At
                // the filesystem root GetDirectoryName gives null, and Path.Combine then throws
                // ArgumentNullException.
                string folder = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "src", "Resources"))) folder = Path.GetDirectoryName(folder);
                return Path.Combine(folder, "src");
            }
        }

        /// <summary>
        /// Returns the experience needed to leave each level from 1 through count.
        /// </summary>
        private static int[] Steps(PlayerLevelProgression level, int count) =>
            Enumerable.Range(1, count).Select(step => level.LevelExperienceTable.GetExperienceForNextLevel(step)).ToArray();
    }
}
