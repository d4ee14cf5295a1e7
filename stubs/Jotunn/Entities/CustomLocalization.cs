// Stand-in for Jotunn's custom localization: a mod's translations, by language and token. Each one
// added also goes into the game's Localization when it is for the language in use (English when that
// language has none).
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, string token, string translation)
        {
            if (!_translations.TryGetValue(language, out Dictionary<string, string> words))
                _translations[language] = words = new Dictionary<string, string>();
            words[token] = translation;
            Localization game = Localization.instance;
            string selected = game.GetSelectedLanguage();
            if (language == selected || (language == "English" && !Has(selected, token))) game.AddWord(token, translation);
        }

        private bool Has(string language, string token)
        {
            return _translations.TryGetValue(language, out Dictionary<string, string> words) && words.ContainsKey(token);
        }

        /// <summary>Puts every token into the game's Localization for its language in use (English where that language has none).</summary>
        internal void AddTo(Localization game)
        {
            string selected = game.GetSelectedLanguage();
            if (_translations.TryGetValue("English", out Dictionary<string, string> english))
                foreach (KeyValuePair<string, string> word in english) game.AddWord(word.Key, word.Value);
            if (selected != "English" && _translations.TryGetValue(selected, out Dictionary<string, string> words))
                foreach (KeyValuePair<string, string> word in words) game.AddWord(word.Key, word.Value);
        }
    }
}
