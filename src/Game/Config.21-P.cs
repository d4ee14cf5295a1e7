/*
 * Binds the two admin-only [Gear] recipe strings for the Blood and Hunter's Forge of Potential,
 * and raises Changed whenever either string may have moved. Bind listens to the whole config file.
 * A change to a single setting is filtered down to these two entries, while a reload always raises
 * Changed because any value may have been re-read. Handlers subscribed before or after Bind both
 * fire, because the event is read at the moment it is raised.
 */
using System;
using ZaltaVel.Logic;
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-21 Part F: the Forge of Potential hammer costs ([Gear]).
    internal static class VgConfig21P
    {
        internal static ConfigEntry<string> BloodForgeOfPotentialRecipe;
        internal static ConfigEntry<string> HunterForgeOfPotentialRecipe;

        // fires when either Forge of Potential recipe changes or the config file is reloaded
        internal static event Action Changed;

        internal static void Bind(ConfigFile cfg)
        {
            BloodForgeOfPotentialRecipe = cfg.Bind("Gear", "BloodForgeOfPotentialRecipe",
                "Eitr:10, BlackMarble:20, YggdrasilWood:20, Carapace:10, GiantBloodSack:10",
                Admin("P-VAMP-21: Hammer cost of the Blood Forge of Potential ([Items] format 'Item:amount, Item:amount', prefab names). Buildable anywhere, vampires only."));
            HunterForgeOfPotentialRecipe = cfg.Bind("Gear", "HunterForgeOfPotentialRecipe",
                "Eitr:10, BlackMarble:20, YggdrasilWood:20, Carapace:10, VG_Garlic:20",
                Admin("P-VAMP-21: Hammer cost of the Hunter's Forge of Potential ([Items] format 'Item:amount, Item:amount', prefab names). Buildable anywhere, humans only."));
            // SettingChanged fires for every entry in the file, so the key is compared by
            // reference against the two recipe entries. A null event argument gives a null key,
            // which matches neither entry and returns.
            cfg.SettingChanged += (_, e) =>
            {
                var key = e?.ChangedSetting;
                if (key != BloodForgeOfPotentialRecipe && key != HunterForgeOfPotentialRecipe) return;
                // Copying the delegate first keeps the null check and the call on the same handler
                // list, even if a subscriber leaves in between.
                var h = Changed;
                if (h != null) h();
            };
            cfg.ConfigReloaded += (_, __) =>
            {
                var h = Changed;
                if (h != null) h();
            };
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
