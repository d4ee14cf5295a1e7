// Stand-in for Jotunn's input manager: keeps the buttons mods add (name bound to a KeyCode config
// entry) and hands each to the game's ZInput under its name with the entry's key, again whenever the
// entry changes, so a changed setting takes effect at once.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public class InputManager
    {
        private static InputManager _instance;
        public static InputManager Instance { get { return _instance ?? (_instance = new InputManager()); } }

        internal readonly Dictionary<string, ButtonConfig> Buttons = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (buttonConfig == null || string.IsNullOrEmpty(buttonConfig.Name) || Buttons.ContainsKey(buttonConfig.Name))
            {
                Main.Log.LogWarning("Button " + buttonConfig?.Name + " of " + modGuid + " not added");
                return;
            }
            Buttons.Add(buttonConfig.Name, buttonConfig);
            if (buttonConfig.Config == null) return;
            ZInput.instance.AddButton(buttonConfig.Name, buttonConfig.Config.Value);
            buttonConfig.Config.SettingChanged += (sender, args) => ZInput.instance.AddButton(buttonConfig.Name, buttonConfig.Config.Value);
        }
    }
}
