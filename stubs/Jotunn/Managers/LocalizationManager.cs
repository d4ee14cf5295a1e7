// Stand-in for Jotunn's localization manager: keeps each mod's translations (GetLocalization) and
// puts them into the game's Localization. Host hook: RaiseLanguageSetUp() after the game sets up a
// language (Localization.SetupLanguage clears its words) adds them again.
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        public static LocalizationManager Instance { get { return _instance ?? (_instance = new LocalizationManager()); } }

        private readonly Dictionary<Assembly, CustomLocalization> _localizations = new Dictionary<Assembly, CustomLocalization>();

        /// <summary>The calling mod's own localization, made on first use.</summary>
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!_localizations.TryGetValue(mod, out CustomLocalization localization))
                _localizations[mod] = localization = new CustomLocalization();
            return localization;
        }

        /// <summary>Host hook: after Localization.SetupLanguage, puts every mod's translations into the game's Localization again.</summary>
        public static void RaiseLanguageSetUp()
        {
            foreach (CustomLocalization localization in Instance._localizations.Values) localization.AddTo(Localization.instance);
        }
    }
}
