// Stand-in for Jotunn's button config: a named input button bound to a KeyCode config entry, and
// whether it acts while the game's or a custom GUI is open.
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public bool ActiveInGUI { get; set; }
        public bool ActiveInCustomGUI { get; set; }
    }
}
