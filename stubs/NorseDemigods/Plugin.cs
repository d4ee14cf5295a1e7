// Stand-in for the NorseDemigods mod's BepInEx plug-in (NorseDemigods 1.9.4): registers the demigod runestone (an item
// whose use opens the rune stone menu) with its recipe and Surtr's Drain Blood status effect, and gives a newly spawned
// local character back the demigod it had saved in its character data.
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace NorseDemigods
{
    [BepInPlugin("NorseDemigods", "NorseDemigods", "1.9.4")]
    [BepInDependency("com.jotunn.jotunn")]
    public class NorseDemigodsPlugin : BaseUnityPlugin
    {
        public const string RunestonePrefab = "DemigodRunestone";
        public const string DrainBloodEffect = "SE_DrainBlood";

        internal static ConfigEntry<KeyCode> AbilityKey;

        private Player _spawned;

        private void Awake()
        {
            AbilityKey = Config.Bind("Keys", "Ability", KeyCode.Q, "Key that uses your demigod's ability.");
            PrefabManager.OnVanillaPrefabsAvailable += AddRunestone;
        }

        private void AddRunestone()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddRunestone;
            var item = new CustomItem(RunestonePrefab, "MeadTasty", new ItemConfig
            {
                Name = "$item_demigodrunestone",
                Description = "$item_demigodrunestone_desc",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Stone", 10), new RequirementConfig("Resin", 5) }
            });
            if (item.ItemDrop == null) return;
            var opens = ScriptableObject.CreateInstance<SE_RunestoneMenu>();
            opens.name = "SE_DemigodRunestone";
            item.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = opens;
            ItemManager.Instance.AddItem(item);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(opens, false));
            var drain = ScriptableObject.CreateInstance<SE_DrainBlood>();
            drain.name = DrainBloodEffect;
            drain.m_name = "Drain Blood";
            drain.m_ttl = 90f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(drain, false));
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p == _spawned) return;
            _spawned = p;
            Demigod.Restore(p);
        }

        private void OnGUI()
        {
            CustomUI.Draw();
        }
    }

    /// <summary>What eating the runestone does: the rune stone menu opens for the local character.</summary>
    public class SE_RunestoneMenu : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character != null && character == Player.m_localPlayer) CustomUI.RunestoneMenuOpen();
        }
    }

    /// <summary>Surtr's Drain Blood, on its user for a while after Surtr's ability.</summary>
    public class SE_DrainBlood : StatusEffect
    {
    }
}
