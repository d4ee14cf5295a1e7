// Stand-in for the Vampirizm mod's BepInEx plug-in (com.igentuman.vampirizm 1.0.0): binds its settings and its
// ability buttons to their keys, adds its pieces and the rune once the game's prefabs exist, gives the local player
// a vampire controller, registers its RPCs and puts its HUD parts on the game's HUD.
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Items;
using Vampirizm.Networking;
using Vampirizm.UI;

namespace Vampirizm
{
    [BepInPlugin("com.igentuman.vampirizm", "Vampirizm", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        public VampireConfig Settings { get; private set; }

        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            Instance = this;
            Settings = new VampireConfig(Config);
            ZInput.instance.AddButton("VampirizmDash", KeyCode.G);
            ZInput.instance.AddButton("VampirizmBloodRage", KeyCode.B);
            ZInput.instance.AddButton("VampirizmInvisibility", KeyCode.U);
            ZInput.instance.AddButton("VampirizmBatForm", KeyCode.L);
            ZInput.instance.AddButton("VampirizmDrain", KeyCode.T);
            ZInput.instance.AddButton("VampirizmOrb", KeyCode.P);
            PrefabManager.OnVanillaPrefabsAvailable += VampirePieces.Add;
            PrefabManager.OnVanillaPrefabsAvailable += VampireRune.Add;
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, _registeredOn))
            {
                _registeredOn = ZRoutedRpc.instance;
                DrainNetwork.Register(ZRoutedRpc.instance);
            }
            Player p = Player.m_localPlayer;
            if (p != null) VampireController.Ensure(p);
            Hud hud = Hud.instance;
            if (hud != null && hud.GetComponent<BloodHud>() == null)
            {
                hud.gameObject.AddComponent<BloodHud>();
                hud.gameObject.AddComponent<AbilityHud>();
            }
        }
    }
}
