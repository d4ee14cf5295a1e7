/*
 * Registers two admin-only healing settings and exposes each through a property that also works
 * before Bind: the vanilla mead prefabs whose health effect a vampire never gets, and the most
 * dark mending damage per second the server accepts for one human NPC. The property fallbacks
 * repeat the bound defaults, so results match whether or not Bind has run.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-25 §2.3/§2.4 — config for the hostile-healing pass: the vanilla meads that
    /// never heal a vampire and the server's dark mending budget per human NPC.
    /// </summary>
    internal static class VgConfig25H
    {
        /// <summary>
        /// Raw comma-separated prefab names; read through VanillaMeadsValue so callers never get
        /// null.
        /// </summary>
        internal static ConfigEntry<string> VanillaMeads;
        internal static ConfigEntry<float> DarkMendNpcBudget;

        /// <summary>
        /// This literal duplicates the default in Bind; if the two drift apart, the list differs
        /// only in the window before Bind runs.
        /// </summary>
        internal static string VanillaMeadsValue =>
            VanillaMeads?.Value ?? "MeadHealthMinor, MeadHealthMedium, MeadHealthMajor, MeadHealthLingering, "
            + "MeadStaminaMinor, MeadStaminaMedium, MeadStaminaLingering, MeadEitrMinor, MeadEitrLingering, "
            + "MeadPoisonResist, MeadFrostResist, MeadTasty, MeadBugRepellent, MeadBzerker, MeadHasty, "
            + "MeadLightfoot, MeadStrength, MeadSwimmer, MeadTamer, MeadTrollPheromones, BarleyWine";
        /// <summary>
        /// Yields 300 before Bind and the bound value afterwards, which its range keeps between 1
        /// and 1500.
        /// </summary>
        internal static float DarkMendNpcBudgetValue => DarkMendNpcBudget?.Value ?? 300f;

        internal static void Bind(ConfigFile cfg)
        {
            VanillaMeads = cfg.Bind("Healing", "VanillaMeads",
                "MeadHealthMinor, MeadHealthMedium, MeadHealthMajor, MeadHealthLingering, "
                + "MeadStaminaMinor, MeadStaminaMedium, MeadStaminaLingering, MeadEitrMinor, MeadEitrLingering, "
                + "MeadPoisonResist, MeadFrostResist, MeadTasty, MeadBugRepellent, MeadBzerker, MeadHasty, "
                + "MeadLightfoot, MeadStrength, MeadSwimmer, MeadTamer, MeadTrollPheromones, BarleyWine",
                Admin("P-VAMP-25 2.3: the vanilla meads (item prefab names, comma separated) that never heal a "
                    + "vampire. A vampire may drink them; on a vampire only the health part of the mead's effect is "
                    + "removed (up-front heal, heal over time, health-regeneration bonus); stamina, eitr, resistances "
                    + "and every other part work. Blóðætt's own brews, the Grave brew and the Fen cure never count "
                    + "(VG_ names are ignored). An item not in this list that uses a listed mead's status effect "
                    + "(another mod's potion) loses its heal on a vampire too; the health check names such items. Live."));
            // The lower bound of 1 keeps the budget above zero; the description derives the
            // default 300 as about 300 health x factor 1.
            DarkMendNpcBudget = cfg.Bind("Healing", "DarkMendingNpcDamagePerSecond", 300f,
                Admin("P-VAMP-25 fix 10: the most dark mending damage one vampire's client may report to the server "
                    + "on one human NPC (villager, hunter) per second, when another client owns that NPC "
                    + "(VG_DarkMendNpc); extra reports are dropped and logged once. The default is one large heal "
                    + "(about 300 health) x the default [Healing] DarkMendingDamageFactor 1. Server-side check. Live.",
                    new AcceptableValueRange<float>(1f, 1500f)));
        }

        private static ConfigDescription Admin(string text,
            AcceptableValueBase range = null) =>
            new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
