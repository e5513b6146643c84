/*
 * Builds a fixed table of skill definitions from plugin configuration and serves lookups by id.
 * Initialize must run before Definitions holds anything or Get can succeed. Each definition
 * derives its localisation name and description keys from the snake-cased id name. Its tuning
 * properties read the config entries live, so a config change shows up without rebuilding the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CharacterProgressionMod.Core;

namespace CharacterProgressionMod.Skills
{
    public static class SkillCatalog
    {
        /// <summary>
        /// Empty defaults, so Definitions can be enumerated before Initialize and yields nothing.
        /// </summary>
        private static IReadOnlyList<SkillDefinition> _definitions = Array.Empty<SkillDefinition>();
        /// <summary>
        /// Index from id to definition; it is replaced together with the list on each Initialize
        /// call.
        /// </summary>
        private static IReadOnlyDictionary<SkillId, SkillDefinition> _byId = new Dictionary<SkillId, SkillDefinition>();

        public static IReadOnlyList<SkillDefinition> Definitions => _definitions;

        public static void Initialize(PluginConfig config)
        {
            // Entries are grouped in the order Offensive, Defensive, Core, Utility, Rare, and
            // Definitions returns them in this order. Icon names are passed separately and do not
            // always match the id, for example Vitality uses HP. The unit string, "%" or empty, is
            // stored unchanged in Unit.
            _definitions = new[]
            {
                Create(config, SkillId.PhysicalDamage, SkillCategory.Offensive, "PhysicalDamage", "%"),
                Create(config, SkillId.ElementalDamage, SkillCategory.Offensive, "ElementalDamage", "%"),
                Create(config, SkillId.Woodcutting, SkillCategory.Offensive, "Woodcutting", "%"),
                Create(config, SkillId.Mining, SkillCategory.Offensive, "Mining", "%"),
                Create(config, SkillId.SummonDamage, SkillCategory.Offensive, "SummonDamage", "%"),
                Create(config, SkillId.CriticalChance, SkillCategory.Offensive, "CriticalHitChance", "%"),
                Create(config, SkillId.CriticalDamage, SkillCategory.Offensive, "CriticalHitDamage", "%"),

                Create(config, SkillId.PhysicalResistance, SkillCategory.Defensive, "PhysicalResistance", "%"),
                Create(config, SkillId.ElementalResistance, SkillCategory.Defensive, "ElementalResistance", "%"),
                Create(config, SkillId.SlashResistance, SkillCategory.Defensive, "ResistanceSlash", "%"),
                Create(config, SkillId.BluntResistance, SkillCategory.Defensive, "ResistanceBlunt", "%"),
                Create(config, SkillId.PierceResistance, SkillCategory.Defensive, "ResistancePierce", "%"),
                Create(config, SkillId.FireResistance, SkillCategory.Defensive, "ResistanceFire", "%"),
                Create(config, SkillId.FrostResistance, SkillCategory.Defensive, "ResistanceFrost", "%"),
                Create(config, SkillId.LightningResistance, SkillCategory.Defensive, "ResistanceLightning", "%"),
                Create(config, SkillId.PoisonResistance, SkillCategory.Defensive, "ResistancePoison", "%"),
                Create(config, SkillId.SpiritResistance, SkillCategory.Defensive, "ResistanceSpirit", "%"),
                Create(config, SkillId.SummonHealth, SkillCategory.Defensive, "SummonHealth", "%"),
                Create(config, SkillId.WeakHitImmunity, SkillCategory.Defensive, "WeakHitImmunity", string.Empty),

                Create(config, SkillId.Vitality, SkillCategory.Core, "HP", string.Empty),
                Create(config, SkillId.Endurance, SkillCategory.Core, "Stamina", string.Empty),
                Create(config, SkillId.ArcaneCapacity, SkillCategory.Core, "Eitr", string.Empty),
                Create(config, SkillId.HealthRegen, SkillCategory.Core, "HPRegen", "%"),
                Create(config, SkillId.StaminaRegen, SkillCategory.Core, "StaminaRegen", "%"),
                Create(config, SkillId.EitrRegen, SkillCategory.Core, "EitrRegen", "%"),
                Create(config, SkillId.MovementSpeed, SkillCategory.Core, "MovementSpeed", "%"),

                Create(config, SkillId.ExperienceGain, SkillCategory.Utility, "ExperienceGain", "%"),
                Create(config, SkillId.CarryWeight, SkillCategory.Utility, "CarryWeight", string.Empty),
                Create(config, SkillId.TrophyFind, SkillCategory.Utility, "TrophyFind", "%"),

                Create(config, SkillId.SkyWings, SkillCategory.Rare, "SkyWings", string.Empty),
                Create(config, SkillId.Gliding, SkillCategory.Rare, "Gliding", string.Empty),
                Create(config, SkillId.SecondLife, SkillCategory.Rare, "SecondLife", string.Empty),
                Create(config, SkillId.RemoteWorkbench, SkillCategory.Rare, "RemoteWorkbench", string.Empty),
                Create(config, SkillId.RemoteStonecutter, SkillCategory.Rare, "RemoteStonecutter", string.Empty),
                Create(config, SkillId.FireFist, SkillCategory.Rare, "FireFist", string.Empty)
            };
            // ToDictionary throws ArgumentException on a repeated key, so each SkillId may appear
            // at most once in the array above.
            _byId = _definitions.ToDictionary(definition => definition.Id);
        }

        /// <summary>
        /// Throws KeyNotFoundException for any id missing from the table, which includes every id
        /// before Initialize has run.
        /// </summary>
        public static SkillDefinition Get(SkillId id) => _byId[id];

        private static SkillDefinition Create(PluginConfig config, SkillId id, SkillCategory category,
            string iconName, string unit)
        {
            // For example, CriticalChance becomes critical_chance, which gives the keys
            // $ls_skill_critical_chance and $ls_skill_critical_chance_description.
            var snakeCaseName = ToSnakeCase(id.ToString());
            // config.SkillTunings must hold an entry for every id listed, otherwise the indexer
            // fails here and Initialize aborts.
            return new SkillDefinition(id, category, "$ls_skill_" + snakeCaseName,
                "$ls_skill_" + snakeCaseName + "_description", iconName, unit, config.SkillTunings[id]);
        }

        // Keep language keys aligned with PascalCase skill names.
        private static string ToSnakeCase(string value)
        {
            // The extra capacity of 4 leaves room for a few underscores; the list grows if more
            // are needed.
            var characters = new List<char>(value.Length + 4);
            for (var index = 0; index < value.Length; ++index)
            {
                var character = value[index];
                // An underscore goes before every uppercase letter except the first, so runs of
                // capitals split letter by letter: a name like HPRegen would become h_p_regen.
                if (index > 0 && char.IsUpper(character)) characters.Add('_');
                characters.Add(char.ToLowerInvariant(character));
            }
            return new string(characters.ToArray());
        }
    }

    /// <summary>
    /// Immutable descriptor of one skill. Identity, category, tokens, icon and unit are fixed at
    /// construction, while the tuning-backed properties below read through to config on each
    /// access.
    /// </summary>
    public sealed class SkillDefinition
    {
        public SkillDefinition(SkillId id, SkillCategory category, string nameToken,
            string descriptionToken, string iconName, string unit, SkillTuning tuning)
        {
            Id = id;
            Category = category;
            NameToken = nameToken;
            DescriptionToken = descriptionToken;
            IconName = iconName;
            Unit = unit;
            Tuning = tuning;
        }

        public SkillId Id { get; }
        public SkillCategory Category { get; }
        public string NameToken { get; }
        public string DescriptionToken { get; }
        public string IconName { get; }
        public string Unit { get; }
        public SkillTuning Tuning { get; }

        /// <summary>
        /// Each of these reads ConfigEntry.Value at call time rather than a cached copy.
        /// </summary>
        public bool Enabled => Tuning.Enabled.Value;
        public int MaxRank => Tuning.MaxRank.Value;
        public float BonusPerRank => Tuning.BonusPerRank.Value;
        public float BaseBonus => Tuning.BaseBonus.Value;
        public int PointCost => Tuning.PointCost.Value;
    }

    /// <summary>
    /// Groups the five config entries for one skill. It holds the entry objects, so holders see
    /// value changes made after construction.
    /// </summary>
    public sealed class SkillTuning
    {
        public SkillTuning(ConfigEntry<bool> enabled, ConfigEntry<int> maxRank,
            ConfigEntry<float> bonusPerRank, ConfigEntry<float> baseBonus,
            ConfigEntry<int> pointCost)
        {
            Enabled = enabled;
            MaxRank = maxRank;
            BonusPerRank = bonusPerRank;
            BaseBonus = baseBonus;
            PointCost = pointCost;
        }

        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<int> MaxRank { get; }
        public ConfigEntry<float> BonusPerRank { get; }
        public ConfigEntry<float> BaseBonus { get; }
        public ConfigEntry<int> PointCost { get; }
    }
}
