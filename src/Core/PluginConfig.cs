/*
 * Binds every plugin setting in the BepInEx config file and keeps the ConfigEntry objects, so
 * callers read each Value when they use it. The level-table entries feed
 * ModResources.RebuildLevelExperienceTable. Each SkillId also gets its own section of five
 * entries, whose defaults come from DefaultTuning. A value already stored in the file wins over
 * any default, so a changed default only reaches files that do not hold that entry yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CharacterProgressionMod.Skills;
using UnityEngine;

namespace CharacterProgressionMod.Core
{
    /// <summary>
    /// Every setting of the plugin, bound in its config file. Values are read through the entries
    /// each time they are used, so an edited value takes effect without a restart.
    /// </summary>
    public sealed class PluginConfig
    {
        public PluginConfig(ConfigFile config)
        {
            // Bind returns the entry stored under this section and key, creating it with the given
            // default and description when the file does not have it yet.
            AllowSkillRefunds = config.Bind("Skills", "AllowSkillRefunds", true, "Allows removing and resetting spent skill points.");
            SkillPointsPerLevel = config.Bind("Skills", "SkillPointsPerLevel", 1f, "Skill points earned per character level.");
            SkillsMenuKey = config.Bind("Skills", "SkillsMenuKey", KeyCode.K, "Key that opens and closes the skills menu.");

            // The four level-table settings are watched by the table sync, which rebuilds the
            // table on the next frame after any of them changes.
            MaxLevel = config.Bind("Experience", "MaxLevel", 100, new ConfigDescription("Highest character level.", new AcceptableValueRange<int>(2, 999)));
            // The range makes BepInEx clamp the stored value into 1 to int.MaxValue, so the first
            // level step can never be zero or negative.
            InitialMaxExperience = config.Bind("Experience", "InitialMaxExperience", 100, new ConfigDescription("Experience needed to go from level 1 to level 2.", new AcceptableValueRange<int>(1, int.MaxValue)));
            MaxExperienceModifierFormula = config.Bind("Experience", "MaxExperienceModifierFormula", "1=10%;50=5%", "How each level's experience need grows from the one before: entries \"level=value\" separated by ';', where value is a number, a percentage \"N%\" or a list \"[a,b%]\".");
            // When true, ModResources.RebuildLevelExperienceTable loads the shipped table and
            // ignores MaxLevel, InitialMaxExperience and the formula.
            UseOriginalExperienceTable = config.Bind("Experience", "UseOriginalExperienceTable", false, "Uses the shipped original level table instead of the generated one.");
            NearbyXpRadius = config.Bind("Experience", "NearbyXpRadius", 50f, "Players within this distance of a killed creature share its experience.");
            CreatureLevelXpBonusPerStar = config.Bind("Experience", "CreatureLevelXpBonusPerStar", 0.5f, "Extra share of a creature's experience for each of its stars.");

            SecondLifeCooldownSeconds = config.Bind("Rare Skills", "SecondLifeCooldownSeconds", 600f, "Seconds before Second Life can save you again.");
            GlideMaxFallSpeed = config.Bind("Rare Skills", "GlideMaxFallSpeed", 3f, "Highest falling speed while gliding.");
            FireFistDamage = config.Bind("Rare Skills", "FireFistDamage", 20f, "Fire damage that Fire Fist adds to each hit.");
            SkyWingsTakeoffStamina = config.Bind("Rare Skills", "SkyWingsTakeoffStamina", 8f, "Stamina spent to take off with Runic Wings.");
            SkyWingsStaminaPerSecond = config.Bind("Rare Skills", "SkyWingsStaminaPerSecond", 3f, "Stamina spent per second of flight.");
            SkyWingsAscendStaminaPerSecond = config.Bind("Rare Skills", "SkyWingsAscendStaminaPerSecond", 2f, "Extra stamina spent per second while ascending.");
            SkyWingsCruiseSpeed = config.Bind("Rare Skills", "SkyWingsCruiseSpeed", 7f, "Flight speed.");
            SkyWingsSprintSpeed = config.Bind("Rare Skills", "SkyWingsSprintSpeed", 12f, "Flight speed while running.");
            WeakHitImmunityAffectsBosses = config.Bind("Rare Skills", "WeakHitImmunityAffectsBosses", false, "Lets Unyielding Ward negate weak hits of bosses too.");

            FireFistVfx = config.Bind("Effects", "FireFistVfx", true, "Shows flames for Fire Fist.");
            FireFistVfxDensity = config.Bind("Effects", "FireFistVfxDensity", 1f, "Amount of Fire Fist particles.");
            FireFistLightIntensity = config.Bind("Effects", "FireFistLightIntensity", 0.75f, "Brightness of the Fire Fist light; 0 turns it off.");
            CriticalHitVfx = config.Bind("Effects", "CriticalHitVfx", true, "Shows the critical hit effect.");
            SummonHitVfx = config.Bind("Effects", "SummonHitVfx", true, "Shows the effect of hits boosted by Spirit Command.");
            WeakHitImmunityVfx = config.Bind("Effects", "WeakHitImmunityVfx", true, "Shows the effect of hits negated by Unyielding Ward.");
            LevelUpVFX = config.Bind("Effects", "LevelUpVFX", true, "Shows the level-up effect.");

            // Enum.GetValues lists every SkillId, so a skill added to the enum gets its five
            // entries here without further changes.
            SkillTunings = Enum.GetValues(typeof(SkillId)).Cast<SkillId>().ToDictionary(id => id, id => BindTuning(config, id));
        }

        public ConfigEntry<bool> AllowSkillRefunds { get; }
        public ConfigEntry<float> SkillPointsPerLevel { get; }
        public ConfigEntry<KeyCode> SkillsMenuKey { get; }
        public ConfigEntry<int> MaxLevel { get; }
        public ConfigEntry<int> InitialMaxExperience { get; }
        public ConfigEntry<string> MaxExperienceModifierFormula { get; }
        public ConfigEntry<bool> UseOriginalExperienceTable { get; }
        public ConfigEntry<float> NearbyXpRadius { get; }
        public ConfigEntry<float> CreatureLevelXpBonusPerStar { get; }
        public ConfigEntry<float> SecondLifeCooldownSeconds { get; }
        public ConfigEntry<float> GlideMaxFallSpeed { get; }
        public ConfigEntry<float> FireFistDamage { get; }
        public ConfigEntry<bool> FireFistVfx { get; }
        public ConfigEntry<float> FireFistVfxDensity { get; }
        public ConfigEntry<float> FireFistLightIntensity { get; }
        public ConfigEntry<float> SkyWingsTakeoffStamina { get; }
        public ConfigEntry<float> SkyWingsStaminaPerSecond { get; }
        public ConfigEntry<float> SkyWingsAscendStaminaPerSecond { get; }
        public ConfigEntry<float> SkyWingsCruiseSpeed { get; }
        public ConfigEntry<float> SkyWingsSprintSpeed { get; }
        public ConfigEntry<bool> CriticalHitVfx { get; }
        public ConfigEntry<bool> SummonHitVfx { get; }
        public ConfigEntry<bool> WeakHitImmunityVfx { get; }
        public ConfigEntry<bool> WeakHitImmunityAffectsBosses { get; }
        public ConfigEntry<bool> LevelUpVFX { get; }
        public IReadOnlyDictionary<SkillId, SkillTuning> SkillTunings { get; }

        /// <summary>
        /// The tuple from DefaultTuning supplies defaults only. Once the entries exist in the file,
        /// the stored values are returned instead. Only PointCost carries a range, 1 to 1000.
        /// MaxRank, BonusPerRank and BaseBonus take whatever number the file holds.
        /// </summary>
        private static SkillTuning BindTuning(ConfigFile config, SkillId id)
        {
            // Rare skills are bought once for five points; every other skill has ranks that cost
            // one point each.
            var (maxRank, bonusPerRank, baseBonus, pointCost) = DefaultTuning(id);
            // The section is "Skill " plus the enum member's name, for example "Skill FireFist",
            // so renaming a member starts a new section with defaults and leaves the old one
            // unread.
            string section = "Skill " + id;
            return new SkillTuning(
                config.Bind(section, "Enabled", true, "Whether the skill can be learned and gives its bonus."),
                config.Bind(section, "MaxRank", maxRank, "Highest rank of the skill."),
                config.Bind(section, "BonusPerRank", bonusPerRank, "Bonus added by each rank."),
                config.Bind(section, "BaseBonus", baseBonus, "Bonus before any rank."),
                config.Bind(section, "PointCost", pointCost, new ConfigDescription("Skill points per rank.", new AcceptableValueRange<int>(1, 1000))));
        }

        /// <summary>
        /// The defaults are returned as (maxRank, bonusPerRank, baseBonus, pointCost), and
        /// BindTuning unpacks them in that order, so swapping two fields here changes which entry
        /// gets which default.
        /// </summary>
        private static (int maxRank, float bonusPerRank, float baseBonus, int pointCost) DefaultTuning(SkillId id)
        {
            switch (id)
            {
                case SkillId.SkyWings:
                case SkillId.Gliding:
                case SkillId.SecondLife:
                case SkillId.RemoteWorkbench:
                case SkillId.RemoteStonecutter:
                case SkillId.FireFist:
                    // These single-rank skills are bought in one purchase and have no per-rank
                    // bonus.
                    return (1, 0f, 0f, 5);
                case SkillId.Vitality:
                case SkillId.Endurance:
                case SkillId.ArcaneCapacity:
                    // For example, Vitality defaults to 20 ranks of 5 at one point each, so buying
                    // the whole skill takes 20 points.
                    return (20, 5f, 0f, 1);
                case SkillId.CarryWeight:
                    return (20, 10f, 0f, 1);
                case SkillId.WeakHitImmunity:
                    return (10, 1f, 0f, 1);
                case SkillId.CriticalChance:
                case SkillId.MovementSpeed:
                case SkillId.PhysicalResistance:
                case SkillId.ElementalResistance:
                    return (20, 1f, 0f, 1);
                case SkillId.CriticalDamage:
                    // This is the only default with a nonzero BaseBonus: 50 before any rank, with
                    // 5 per rank.
                    return (20, 5f, 50f, 1);
                case SkillId.Woodcutting:
                case SkillId.Mining:
                case SkillId.SummonHealth:
                case SkillId.TrophyFind:
                    return (20, 5f, 0f, 1);
                // Any SkillId not named above lands here, including one added later: 20 ranks at 2
                // per rank, one point each.
                default:
                    return (20, 2f, 0f, 1);
            }
        }
    }
}
