using System;
using HarmonyLib;
using ZaltaVel.Logic;
using Vampirizm.Conversion;

namespace ZaltaVel.Game
{
    // The rune is the vanilla route into the vampire blood; with this mod the ritual is the way in, so the
    // recipe is disabled once items are registered.
    internal static class RuneGate
    {
        internal static void Install()
        {
            // Apply runs on every OnItemsRegistered, after the ObjectDB recipes exist.
            Jotunn.Managers.ItemManager.OnItemsRegistered += Apply;
        }

        internal static void Apply()
        {
            try
            {
                ObjectDB odb = ObjectDB.instance;
                if (odb == null || odb.m_recipes == null) return;
                int disabled = 0;
                foreach (Recipe r in odb.m_recipes)
                {
                    // Recipes are matched by item prefab name, and every match is disabled, not
                    // only the first.
                    if (r == null || r.m_item == null || r.m_item.name != "VampirizmRune") continue;
                    r.m_enabled = false;
                    disabled++;
                }
                // Finding no match is only logged; nothing else changes.
                if (disabled == 0) Plugin.Log.LogWarning("Vampire Rune recipe not found; crafting could not be disabled.");
                else Plugin.Log.LogInfo("Vampire Rune crafting disabled (" + disabled + " recipe).");
            }
            catch (Exception e) { Plugin.Log.LogError("Rune recipe gate failed: " + e.Message); }
        }
    }

    // A bite on the local human: garlic breath fails it outright; otherwise, with bite conversion on, the
    // victim refuses an Embrace from a sire it would not accept.
    [HarmonyPatch(typeof(VampireConversion), "AcceptBite")]
    internal static class AcceptBitePatch
    {
        /// <summary>
        /// Priority.First runs this ahead of other AcceptBite prefixes, so the garlic and refusal
        /// rulings come first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player victim, ref BiteConversionResult __result)
        {
            if (victim == null || victim != Player.m_localPlayer) return true;
            Vampirizm.Core.VampireController c = Vampirizm.Core.VampireController.Ensure(victim);
            // Existing vampires, and a victim with no controller, get the original handling.
            if (c == null || c.State.IsVampire) return true;
            ZDOID sire = VgClient.PendingSire;

            // Garlic is checked before the conversion settings, so it fails the bite even when
            // bite conversion is off.
            if (GarlicRules.BiteBlocked(true, VgHunt.HasGarlicBreath(victim)))
            {
                __result = BiteConversionResult.Fail;
                VgNet.ToServer("VG_GarlicBite", VgNet.Pkg(sire));
                return false;
            }

            Vampirizm.Configuration.VampireConfig c2 = Vampirizm.Plugin.Instance?.Settings;
            // Both settings must be on for the refusal check to run. A missing settings object
            // still goes on to the check.
            if (c2 != null && !(c2.BiteConversion.Value && c2.AcceptBiteConversion.Value)) return true;

            ZDO szdo = ZDOMan.instance?.GetZDO(sire);
            int sireGen = VgState.Generation(szdo);
            // With no sire ZDO, the bloodline is empty. An invalid generation lets the original
            // decide.
            string sireLine = szdo != null ? szdo.GetString("vg_bloodline", "") : "";
            if (!GenerationRules.IsValid(sireGen) || !VgClient.WouldRefuseEmbrace(sireGen, sireLine)) return true;
            __result = BiteConversionResult.Fail;
            // The server gets both the sire and the generation that was refused.
            VgNet.ToServer("VG_EmbraceRefused", VgNet.Pkg(sire, sireGen));
            return false;
        }
    }
}
