// Stand-in for Jotunn's LocalizationManager: only what the plugin calls, written from its use. The words of every
// CustomLocalization go into the game's Localization for its selected language (English first, then that language)
// when a table is added and after the game sets up a language.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly Dictionary<Assembly, CustomLocalization> _localizations = new Dictionary<Assembly, CustomLocalization>();

        private LocalizationManager()
        {
            new Harmony(Main.ModGuid + ".LocalizationManager").Patch(
                AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(Localization_SetupLanguage_Postfix)));
        }

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        // One localization per calling plugin assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!_localizations.TryGetValue(caller, out CustomLocalization localization))
            {
                _localizations[caller] = localization = new CustomLocalization();
            }

            return localization;
        }

        internal void Refresh()
        {
            Localization game = Localization.instance;
            string language = game?.GetSelectedLanguage();
            if (game == null) return;
            foreach (CustomLocalization localization in _localizations.Values)
            {
                foreach (var pair in localization.Table("English")) game.AddWord(pair.Key, pair.Value);
                if (language == null || language == "English") continue;
                foreach (var pair in localization.Table(language)) game.AddWord(pair.Key, pair.Value);
            }
        }

        private static void Localization_SetupLanguage_Postfix() => Instance.Refresh();
    }
}
