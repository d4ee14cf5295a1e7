// Stand-in for Jotunn's input manager: keeps the buttons mods add (name bound to a KeyCode config
// entry) and tells whether one went down this frame through the Unity stand-in's Input (the key read
// from its config entry at that moment, so a changed setting takes effect at once).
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
        }

        /// <summary>Whether the key of that button went down this frame (false for a button not added).</summary>
        public static bool IsButtonDown(string name)
        {
            return Instance.Buttons.TryGetValue(name, out ButtonConfig button) && button.Config != null && Input.GetKeyDown(button.Config.Value);
        }
    }
}
