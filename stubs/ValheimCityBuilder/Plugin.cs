// Stand-in for the ValheimCityBuilder mod's BepInEx plug-in (rusty.valheimcitybuilder 1.8.18): its city view,
// switched on and off with its key, and the flag that says the view is on.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAnno
{
    [BepInPlugin("rusty.valheimcitybuilder", "ValheimCityBuilder", "1.8.18")]
    public class Plugin : BaseUnityPlugin
    {
        private ConfigEntry<KeyCode> _cityViewKey;

        private void Awake()
        {
            _cityViewKey = Config.Bind("Keys", "CityView", KeyCode.F8, "Switches the city view on and off.");
        }

        private void Update()
        {
            if (Player.m_localPlayer == null)
            {
                AnnoMode.Active = false;
                return;
            }
            if (!Input.GetKeyDown(_cityViewKey.Value)) return;
            AnnoMode.Active = !AnnoMode.Active;
            Logger.LogInfo("City view " + (AnnoMode.Active ? "on." : "off."));
        }
    }

    /// <summary>The city view: the player looks down on his town from above.</summary>
    public static class AnnoMode
    {
        public static bool Active;
    }
}
