/*
 * Declares two enumerations. One lists four kinds of combat effect: critical hit, summon hit,
 * blocked weak hit and fire-fist hit. The other lists every skill identifier, from summon, stat
 * and regeneration bonuses through damage and resistance types to flight, second life and remote
 * crafting stations.
 */
namespace CharacterProgressionMod.Skills
{
    public enum CombatEffectType
    {
        CriticalHit,
        SummonHit,
        WeakHitBlocked,
        FireFistHit
    }

    /// <summary>
    /// Members are numbered by position from 0, so inserting or reordering one changes the number
    /// of every later member.
    /// </summary>
    public enum SkillId
    {
        SummonDamage,
        SummonHealth,
        ExperienceGain,
        Vitality,
        WeakHitImmunity,
        Endurance,
        ArcaneCapacity,
        CarryWeight,
        CriticalChance,
        CriticalDamage,
        HealthRegen,
        StaminaRegen,
        EitrRegen,
        MovementSpeed,
        Woodcutting,
        Mining,
        PhysicalDamage,
        ElementalDamage,
        PhysicalResistance,
        ElementalResistance,
        SlashResistance,
        BluntResistance,
        PierceResistance,
        FireResistance,
        FrostResistance,
        LightningResistance,
        PoisonResistance,
        SpiritResistance,
        TrophyFind,
        SkyWings,
        Gliding,
        SecondLife,
        RemoteWorkbench,
        RemoteStonecutter,
        FireFist
    }
}
