/*
 * Parses a text formula of level-keyed modifiers once, then raises an experience cap from the
 * previous cap for a given level. The constructor turns entries such as 1=10% or 5=[20%,50] into a
 * flat modifier array. Evaluate picks one key's group of entries and adds every entry in it to the
 * old cap. Entries that match no known form are dropped without error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CharacterProgressionMod
{
	public class MaxExperienceModifierFormula
	{
		private readonly Modifier[] _modifiers;

		public MaxExperienceModifierFormula(string formula)
		{
			List<Modifier> modifiers = new List<Modifier>(5);
			// Whitespace is stripped first, so "5 = 10 %" parses the same as "5=10%".
			var sanitizedFormula = new string(formula.Where(c => !char.IsWhiteSpace(c)).ToArray());

			// Parse the formula
			bool IsArray(string value)
			{
				return value.StartsWith("[");
			}
			bool IsInteger(string value)
			{
				// Digits only, so a minus sign or an empty part makes a plain value or key invalid.
				return value.Length > 0 && value.All(char.IsDigit);
			}
			bool IsPercentage(string value)
			{
				return value.EndsWith("%");
			}
			foreach (var pair in sanitizedFormula.Split(';'))
			{
				var components = pair.Split('=');
				// A part with no '=' or more than one, such as the empty part after a trailing
				// ';', is skipped.
				if (components.Length == 2)
				{
					var key = components[0];
					if (IsInteger(key))
					{
						// A digit string too large for int makes int.Parse throw, which fails the
						// whole constructor.
						var keyValue = int.Parse(key, NumberStyles.Integer);
						var value = components[1];
						bool isValuePercentage = false;
						int modifierValue;
						if (IsPercentage(value) && IsInteger(value.TrimEnd('%')))
						{
							value = value.TrimEnd('%');
							modifierValue = int.Parse(value, NumberStyles.Integer);
							isValuePercentage = true;
						}
						else if (IsInteger(value))
						{
							modifierValue = int.Parse(value, NumberStyles.Integer);
						}
						else if (IsArray(value))
						{
							// An array adds one modifier per valid sub-value under the same key
							// and skips invalid sub-values. The continue below keeps the single
							// Add after this branch from running.
							value = value.Trim('[', ']');
							var valueComponents = value.Split(',');
							foreach (var subValue in valueComponents)
							{
								if (IsPercentage(subValue) && int.TryParse(subValue.TrimEnd('%'), out int subModifierValue))
								{
									modifiers.Add(new Modifier(keyValue, subModifierValue, true));
								}
								else if (IsInteger(subValue))
								{
									modifierValue = int.Parse(subValue, NumberStyles.Integer);
									modifiers.Add(new Modifier(keyValue, modifierValue, false));
								}
							}
							continue;
						}
						else
						{
							continue;
						}

						modifiers.Add(new Modifier(keyValue, modifierValue, isValuePercentage));
					}
				}
			}
			_modifiers = modifiers.ToArray();
		}

		public int Evaluate(int level, int oldMaxExperience)
		{
			// The choice follows formula order, not the largest key. The last entry whose key is
			// at or below level wins, and every entry sharing that key is applied.
			var lastValidKey = _modifiers.LastOrDefault(key => level >= key.Level);
			var validKeys = _modifiers.Where(key => key.Level == lastValidKey.Level);
			int newMaxExperience = oldMaxExperience;
			foreach (var key in validKeys)
			{
				if (key.IsValuePercentage)
				{
					// Every percentage is taken from oldMaxExperience and rounded up, so they
					// don't compound. For 5=[20%,50], level 6 and an old cap of 100, the result is
					// 100+20+50=170.
					newMaxExperience += (int)Math.Ceiling((double)oldMaxExperience * key.Value / 100d);
				}
				else
				{
					newMaxExperience += key.Value;
				}
			}

			return newMaxExperience;
		}

		private struct Modifier
		{
			public Modifier(int level, int value, bool isValuePercentage)
			{
				Level = level;
				Value = value;
				IsValuePercentage = isValuePercentage;
			}

			public int Level { get; }

			public int Value { get; }

			public bool IsValuePercentage { get; }
		}
	}
}
