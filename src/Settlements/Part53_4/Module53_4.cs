using System;

namespace ZaltaVel.Settlements.Part53_4
{
    // P-VAMP-53.4: refugees. When a settlement falls (Bloodreavers take it) or an
    // admin hands it over, its surviving settlers walk to the nearest friendly
    // settlement with a free bed; when no settlement could have them they scatter
    // as wanderers anyone can recruit.
    internal static class Module53_4
    {
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            Config53_4.Bind(cfg);
        }

        internal static void Install()
        {
        }

        internal static void Update()
        {
            // An exception is only logged as a warning; a failing server tick also skips this
            // frame's walk update.
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    Game.VgServer.Tick53_4();

                // Runs on every peer, not only the server.
                RefugeeWalk53_4.Update();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Refugees: " + ex.Message); }
        }

        internal static readonly Type[] Patches = new Type[0];
    }
}
