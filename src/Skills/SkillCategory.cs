/*
 * Five skill categories, numbered 0 to 4 in declared order.
 */
namespace CharacterProgressionMod.Skills
{
    public enum SkillCategory
    {
        Offensive,
        Defensive,
        Core,
        Utility,
        Rare
    }
}
