/*
 * Loads the four experience tables and the level experience table, plus an asset bundle with two
 * effect prefabs, all in the constructor. Each table's text comes from a same-named file in the
 * plugin's config folder, or from an embedded resource when that file gives nothing.
 * RebuildLevelExperienceTable can run again later, and SetLevelExperienceTable hands each new
 * table to every player's PlayerLevelProgression.
 */
using System.Collections.Generic;
using System.IO;
using CharacterProgressionMod.Loaders;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace CharacterProgressionMod.Core
{
    /// <summary>
    /// The experience tables, the level table and the asset bundle. A table file of the same name
    /// in the plugin's config folder takes the place of the shipped one.
    /// </summary>
    internal sealed class ModResources
    {
        private const string EffectPath = "Assets/_Leveling System/Effects/";
        private readonly PluginConfig _config;

        public ModResources(PluginConfig config)
        {
            _config = config;
            CreatureExperienceTable = LoadXpTable("creature_experience.json");
            PickableExperienceTable = LoadXpTable("pickable_experience.json");
            MiningExperienceTable = LoadXpTable("mining_experience.json");
            WoodcuttingExperienceTable = LoadXpTable("woodcutting_experience.json");
            // This reads _config, so the field has to be assigned before this call.
            RebuildLevelExperienceTable();
            AssetBundle = AssetUtils.LoadAssetBundleFromResources("leveling_system_bundle");
            // If the bundle fails to load, AssetBundle is null and the null-conditional calls
            // leave both prefabs null instead of throwing.
            CriticalHitEffectPrefab = AssetBundle?.LoadAsset<GameObject>(EffectPath + "CriticalHit.prefab");
            LevelUpEffectPrefab = AssetBundle?.LoadAsset<GameObject>(EffectPath + "LevelUp.prefab");
        }

        public XpTable CreatureExperienceTable { get; }
        public XpTable PickableExperienceTable { get; }
        public XpTable MiningExperienceTable { get; }
        public XpTable WoodcuttingExperienceTable { get; }
        public LevelExperienceTable LevelExperienceTable { get; private set; }
        public AssetBundle AssetBundle { get; }
        public GameObject CriticalHitEffectPrefab { get; }
        public GameObject LevelUpEffectPrefab { get; }

        public void RebuildLevelExperienceTable()
        {
            // The original table's array length sets its max level, so 99 entries give MaxLevel
            // 100 whatever the config's MaxLevel says.
            SetLevelExperienceTable(_config.UseOriginalExperienceTable.Value
                ? new LevelExperienceTable(JsonConvert.DeserializeObject<int[]>(LoadText("original_level_table.json")))
                : new LevelExperienceTable(new LevelTableGenerationSettings(_config.MaxLevel.Value,
                    _config.InitialMaxExperience.Value, _config.MaxExperienceModifierFormula.Value)));
        }

        /// <summary>
        /// Every player follows the new table at once.
        /// </summary>
        public void SetLevelExperienceTable(LevelExperienceTable table)
        {
            LevelExperienceTable = table;
            foreach (Player player in Player.GetAllPlayers())
            {
                // The progression's setter clamps an already loaded level to the new table, so a
                // lower max level pulls existing players down to it.
                if (player != null && player.TryGetComponent(out PlayerLevelProgression progression))
                {
                    progression.LevelExperienceTable = table;
                }
            }
        }

        private static XpTable LoadXpTable(string fileName)
        {
            var file = JsonConvert.DeserializeObject<XpTableFile>(LoadText(fileName));
            return new XpTable(file.Entries, file.Groups);
        }

        private static string LoadText(string fileName)
        {
            string text = FileResourceLoader.Load(Path.Combine(FileResourceLoader.ConfigFolder, fileName));
            // Null or empty text from the config folder falls back to the embedded resource
            // "data." plus the file name, for example "data.creature_experience.json".
            return string.IsNullOrEmpty(text) ? EmbeddedResourceLoader.Load("data." + fileName) : text;
        }

        /// <summary>
        /// Each experience table file is a JSON object with an Entries map from strings to ints and
        /// a Groups map from strings to strings, passed to XpTable as they are.
        /// </summary>
        private sealed class XpTableFile
        {
            public Dictionary<string, int> Entries;
            public Dictionary<string, string> Groups;
        }
    }
}
