/*
 * Holds the inputs for building a level table: the top level, the starting experience cap, and a
 * growth formula parsed once at construction.
 */
namespace CharacterProgressionMod
{
	public class LevelTableGenerationSettings
	{
		public LevelTableGenerationSettings(int maxLevel, int initialMaxExperience, string maxExperienceModifierFormula)
		{
			MaxLevel = maxLevel;
			InitialMaxExperience = initialMaxExperience;
			MaxExperienceModifierFormula = new MaxExperienceModifierFormula(maxExperienceModifierFormula);
		}

		public int MaxLevel { get; }

		public int InitialMaxExperience { get; }

		public MaxExperienceModifierFormula MaxExperienceModifierFormula { get; }
	}
}
