using System;
using System.Collections.Generic;
using System.Linq;

namespace CharacterProgressionMod
{
	/// <summary>
	/// Experience needed for each level step: entry i is what level i + 1 needs to reach the next
	/// level, so the max level is one more than the number of steps.
	/// </summary>
	public sealed class LevelExperienceTable
	{
		private readonly int[] _steps;

		public LevelExperienceTable(LevelTableGenerationSettings settings)
		{
			// The first step is the initial value; every further step comes from the one before
			// through the formula.
			var steps = new List<int>(Math.Max(0, settings.MaxLevel - 1));
			for (int level = 1; level < settings.MaxLevel; ++level)
			{
				steps.Add(level == 1
					? settings.InitialMaxExperience
					: settings.MaxExperienceModifierFormula.Evaluate(level, steps[level - 2]));
			}
			_steps = steps.ToArray();
		}

		public LevelExperienceTable(int[] steps)
		{
			_steps = steps.ToArray();
		}

		public int MaxLevel => _steps.Length + 1;

		/// <summary>
		/// Experience needed at this level to reach the next one; 0 at the max level.
		/// </summary>
		public int GetExperienceForNextLevel(int level)
		{
			return level >= 1 && level < MaxLevel ? _steps[level - 1] : 0;
		}

		public int[] ExportEntries() => _steps.ToArray();
	}
}
