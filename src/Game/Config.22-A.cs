using ZaltaVel.Logic;
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-22: which routed messages the server verifies the sender of (SenderScopeMemo keeps
    // the parse), and whether the server believes the gear effects of what a player visibly wears only while that
    // gear is really worn (VerifyGear: the hunter cape ward, the bite drain reduction).
    internal static class VgConfig22A
    {
        internal static ConfigEntry<string> SenderCheck;
        internal static ConfigEntry<bool> VerifyGearWithEquipment;

        internal static void Bind(ConfigFile cfg)
        {
            // AcceptableValueList keeps the entry to Mod, All or Off. BepInEx replaces any other
            // text, so once bound SenderScopeMemo.Of only sees these three.
            SenderCheck = cfg.Bind("Server", "SenderCheck", "Mod",
                Admin("P-VAMP-22 S3: the server checks that a routed message really comes from the connection it claims (vanilla believes the sender id a client writes into the message). Mod = Blóðætt's own messages only (default); All = every routed message through the server, vanilla and other mods too; Off = no check (vanilla behaviour). A forged message is dropped and logged once per connection. Read on the server.",
                    new AcceptableValueList<string>("Mod", "All", "Off")));
            VerifyGearWithEquipment = cfg.Bind("Server", "VerifyGearWithEquipment", true,
                Admin("P-VAMP-22 S3: the server believes a human's hunter cape ward only while the cape that player visibly wears is a hunter cape, and (without Epic Loot) a bite drain reduction only up to the hunter helmet's share while a hunter helmet is visibly worn. Turn off if a cosmetic/transmog mod changes the visible equipment. Read on the server."));
        }

        /// <summary>
        /// Before Bind the entry is null and "Mod" is passed, the same as the bound default.
        /// </summary>
        internal static SenderScope Scope => SenderScopeMemo.Of(SenderCheck != null ? SenderCheck.Value : "Mod");
        /// <summary>
        /// An unbound entry counts as true, matching the default, so the gear checks are on even
        /// before Bind runs.
        /// </summary>
        internal static bool VerifyGear => VerifyGearWithEquipment == null || VerifyGearWithEquipment.Value;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
