/*
 * Binds the admin-only Races settings and exposes them as static entries. Bind must run before the
 * entries are read, and StandingFactorNow falls back to 1.5 while HumanStandingFactor is still
 * null.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Rov;

internal static class VgConfig37R
{
    internal static ConfigEntry<float> HumanXpFactor;

    internal static ConfigEntry<float> HumanStandingFactor;

    internal static ConfigEntry<bool> VampireRaceRules;

    /// <summary>
    /// Clamped through Races37.ClampStandingFactor on every read, so a changed setting takes effect
    /// without rebinding.
    /// </summary>
    internal static float StandingFactorNow => Races37.ClampStandingFactor((HumanStandingFactor != null) ? HumanStandingFactor.Value : 1.5f);

    /// <summary>
    /// Marks the setting admin-only through ConfigurationManagerAttributes; a null range leaves the
    /// value without acceptable-value limits.
    /// </summary>
    private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
    {
        return new ConfigDescription(text, range, new ConfigurationManagerAttributes
        {
            IsAdminOnly = true
        });
    }

    internal static void Bind(ConfigFile cfg)
    {
        HumanXpFactor = cfg.Bind("Races", "HumanXpFactor", 2f, Admin("P-VAMP-37 1.1: skill experience multiplier for Humans (no Races of Valheim race, or its Human), vampires included. 2 = +100 %. 1 = off.", new AcceptableValueRange<float>(1f, 10f)));
        HumanStandingFactor = cfg.Bind("Races", "HumanStandingFactor", 1.5f, Admin("P-VAMP-62: settlement standing multiplier for Humans (no Races of Valheim race, or its Human), vampires included: every standing GAIN they cause (missions, deliveries, gifts, defending, escorts, bounties, work jobs) is multiplied; losses never are. A gain shared by several players (defending) uses their average. 1.5 = +50 %. 1 = off.", new AcceptableValueRange<float>(1f, 5f)));
        // The saved key is VampireRacePowers, while the field is named VampireRaceRules.
        VampireRaceRules = cfg.Bind("Races", "VampireRacePowers", defaultValue: true, Admin("P-VAMP-37 1.2 / 1.3: a vampire Trenta drinks moonlight instead of photosynthesis, and a vampire Alfar's Heimkall and Sameining send-home do nothing. false = Races of Valheim's powers as they are for everyone."));
    }
}
