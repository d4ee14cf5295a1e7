/*
 * Binds two admin-only Villages knobs: the extra distance beyond a village radius at which a
 * vampire can be revealed, and the reputation lost when a full drain kills a villager. Both stay
 * null until Bind runs.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-25 VG-17 (0.26.0): the Vikings Village reveal and reputation knobs.
    internal static class VgConfig15D
    {
        internal static ConfigEntry<float> RevealExtraMeters;
        internal static ConfigEntry<int> ReputationLossOnVillagerDeath;

        internal static void Bind(ConfigFile cfg)
        {
            RevealExtraMeters = cfg.Bind("Villages", "RevealExtraMeters", 30f, Admin("Vikings Village: a vampire is revealed to a village when, inside the village radius plus this many metres, a villager or guard sees them use a visible power (Mist Escape or return, bat form, Dash, Blood Rage, a visible NorseDemigods path ability), feed, or burn in the sun. Blood Sense and invisibility never reveal.", new AcceptableValueRange<float>(0f, 200f)));
            // An int with range 0 to 100000; setting 0 turns the loss off.
            ReputationLossOnVillagerDeath = cfg.Bind("Villages", "ReputationLossOnVillagerDeath", 500, Admin("Vikings Village reputation a vampire loses when a villager dies from their full drain. Vikings Village keeps one reputation per player for all villages, so the loss is server-wide. Sips and faints never change reputation.", new AcceptableValueRange<int>(0, 100000)));
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
