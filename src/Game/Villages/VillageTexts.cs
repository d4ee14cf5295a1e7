using ZaltaVel.Logic;

namespace ZaltaVel.Game.Villages
{
    /// <summary>The village reveal's own message, packed for the client to resolve.</summary>
    internal static class VillageTexts
    {
        /// <summary>A village without a name is told as "the village".</summary>
        internal static string Revealed(string villageName)
        {
            return string.IsNullOrEmpty(villageName)
                ? "$vg_village_revealed_unnamed"
                : VgLang.T("$vg_village_revealed", LangParts.Own(villageName));
        }
    }
}
