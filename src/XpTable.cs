using System;
using System.Collections.Generic;

namespace CharacterProgressionMod
{
	/// <summary>
	/// Experience by object name. Groups send an object's name to an entry, so many variants of a
	/// rock or tree share one value.
	/// </summary>
	public sealed class XpTable
	{
		private readonly Dictionary<string, int> _entries = new Dictionary<string, int>();
		private readonly Dictionary<string, string> _groups = new Dictionary<string, string>();

		public XpTable(Dictionary<string, int> entries, Dictionary<string, string> groups)
		{
			ReplaceEntries(entries, groups);
		}

		/// <summary>
		/// Names are taken as the game gives them, so a spawned object's "(Clone)" suffix is
		/// dropped; an unknown name gives 0.
		/// </summary>
		public int GetXp(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return 0;
			}

			name = name.Replace("(Clone)", string.Empty).Trim();
			if (_entries.TryGetValue(name, out int xp))
			{
				return xp;
			}

			return _groups.TryGetValue(name, out string group) && _entries.TryGetValue(group, out xp) ? xp : 0;
		}

		public Dictionary<string, int> ExportEntries() => new Dictionary<string, int>(_entries);

		public Dictionary<string, string> ExportGroups() => new Dictionary<string, string>(_groups);

		/// <summary>
		/// Replaces the contents in place, so every holder of this table sees the new values.
		/// </summary>
		public void ReplaceEntries(Dictionary<string, int> entries, Dictionary<string, string> groups)
		{
			_entries.Clear();
			_groups.Clear();
			foreach (var entry in entries ?? throw new ArgumentNullException(nameof(entries)))
			{
				_entries[entry.Key] = entry.Value;
			}

			foreach (var group in groups ?? new Dictionary<string, string>())
			{
				_groups[group.Key] = group.Value;
			}
		}
	}
}
