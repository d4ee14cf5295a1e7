/*
 * Gives the mod's display name and short helpers that build and localize tokenized text through
 * VgLang and VgLanguage.
 */
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class VgText
    {
        internal const string ModNameToken = "vg_modname";
        internal const string ModNameEnglish = "Blóðætt";

        internal static void Register() { VgLanguage.Register(); }

        // The localized display name; falls back to the English name when the token is not translated.
        internal static string ModName
        {
            get
            {
                try
                {
                    string v = VgLanguage.Localize("$" + ModNameToken);
                    // A result still holding the token counts as untranslated, as does an empty
                    // one or an exception.
                    if (!string.IsNullOrEmpty(v) && !v.Contains(ModNameToken)) return v;
                }
                catch { }
                return ModNameEnglish;
            }
        }

        internal static string L(string token, params object[] args)
        {
            return Resolve(VgLang.T(token, args));
        }

        internal static string Resolve(string packed)
        {
            // VgLanguage.Localize is the lookup VgLang.Resolve uses for each token.
            return VgLang.Resolve(packed, VgLanguage.Localize);
        }
    }
}
