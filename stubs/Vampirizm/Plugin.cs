// Stand-in for the Vampirizm mod's BepInEx plug-in (com.igentuman.vampirizm 1.0.0): binds its settings and its
// ability and hunt menu buttons to their keys, patches the game's item use, adds its pieces, the rune and the
// essence jars once the game's prefabs exist, gives the local player a vampire controller, registers its RPCs and
// puts its HUD parts on the game's HUD.
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Hunts;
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
            ZInput.instance.AddButton("VampirizmHunts", KeyCode.J);
            PrefabManager.OnVanillaPrefabsAvailable += VampirePieces.Add;
            PrefabManager.OnVanillaPrefabsAvailable += VampireRune.Add;
            PrefabManager.OnVanillaPrefabsAvailable += BloodEssences.Add;
            var harmony = new HarmonyLib.Harmony(Info.Metadata.GUID);
            ItemUse.Patch(harmony);
            BloodHuntServer.Patch(harmony);
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, _registeredOn))
            {
                _registeredOn = ZRoutedRpc.instance;
                DrainNetwork.Register(ZRoutedRpc.instance);
                ZRoutedRpc.instance.Register<ZPackage>(BloodHuntServer.StartRpc, BloodHuntServer.OnStart);
                ZRoutedRpc.instance.Register<string>(BloodHuntMenu.ReplyRpc, BloodHuntMenu.OnReply);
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
