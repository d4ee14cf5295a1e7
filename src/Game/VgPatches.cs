/*
 * Harmony patches that add this plugin's vampire rules on top of the vampire mod's controller,
 * conversion, drain and network classes, and the game's player, character and network classes.
 * Stat bonuses are capped by altar rules and then raised by a generation bonus. Ritual and bite
 * prefixes set a pending conversion kind and sire on VgClient, and finalizers clear them. Input,
 * item, teleport, ability and damage hooks stop the local player while VgClient or VgHunt report a
 * blocked, torpid, staked or mist state. Vampires count as PvP-enabled, with PvpGuard letting the
 * mixed-PvP check read the answer without that override. Hover names gain tags from the synced
 * ZDO, and ZNet hooks register, save and reset state.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Settlements;
using Vampirizm.Networking;
using Vampirizm.Core;
using Vampirizm.Conversion;
using Vampirizm.Abilities;
using Vampirizm.Items;

namespace ZaltaVel.Game;

// Applies altar caps, then adds the generation bonus to the local vampire's own Bonus.
[HarmonyPatch(typeof(VampireController), nameof(VampireController.Bonus))]
internal static class LocalBonusPatch
{
    private static void Postfix(VampireController __instance, string stat, ref float __result)
    {
        // The ZDO is null when the view is missing or invalid, and Apply still receives it. Caps
        // run for every controller, but the bonus is added only for the active vampire.
        ZDO zdo = __instance._view != null && __instance._view.IsValid() ? __instance._view.GetZDO() : null;
        __result = AltarCaps32Game.Apply(zdo, stat, __result);
        if (!__instance.IsActiveVampire) return;
        __result += GenBonus.For(zdo, stat);
    }
}

[HarmonyPatch(typeof(VampireNetwork), nameof(VampireNetwork.Bonus), typeof(ZDO), typeof(string))]
internal static class RemoteBonusPatch
{
    /// <summary>
    /// Computed once; the bool stored under this hash on a ZDO marks a remote player as a vampire.
    /// </summary>
    private static readonly int VampirizmVampireHash = StringExtensionMethods.GetStableHashCode("com.igentuman.vampirizm.vampire");

    private static void Postfix(ZDO zdo, string stat, ref float __result)
    {
        if (zdo == null) return;
        __result = AltarCaps32Game.Apply(zdo, stat, __result);
        // Caps apply to every remote ZDO, but the flag lookup and bonus are skipped for stats of
        // kind None.
        if (GenBonusRules.KindOf(stat) == GenBonusKind.None) return;
        if (!zdo.GetBool(VampirizmVampireHash, false)) return;
        __result += GenBonus.For(zdo, stat);
    }
}

[HarmonyPatch(typeof(VampireController), nameof(VampireController.Convert))]
internal static class ConvertPatch
{
    private static void Postfix(VampireController __instance, bool __result)
    {
        // Only a conversion that reported success triggers the client follow-up.
        if (__result) VgClient.AfterConvert(__instance);
    }
}

[HarmonyPatch(typeof(VampireController), nameof(VampireController.Cure))]
internal static class CurePatch
{
    private static void Postfix(VampireController __instance, bool __result)
    {
        if (__result) VgClient.AfterCure(__instance);
    }
}

[HarmonyPatch(typeof(VampireConversion), nameof(VampireConversion.TryRitual))]
internal static class RitualContextPatch
{
    private static bool Prefix(Player player, ItemDrop.ItemData item, ref bool __result)
    {
        // While the local player is blocked, the ritual is reported as handled (true) without
        // running.
        if (player == Player.m_localPlayer && VgClient.ActionsBlocked) { __result = true; return false; }

        // A rune has no power now.
        if (VampireRune.IsRune(item))
        {
            if (player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.Center,
                    VgLang.T("$vg_msg_rune_no_power"), 0, null, false);
            __result = true;
            return false;
        }

        // Set before the original runs so code inside the ritual can read the kind.
        VgClient.PendingKind = ConversionKind.Rune;
        return true;
    }

    /// <summary>
    /// The finalizer runs even when the original throws or a prefix skipped it, so the kind never
    /// leaks into a later conversion.
    /// </summary>
    private static void Finalizer() => VgClient.PendingKind = ConversionKind.Unknown;
}

[HarmonyPatch(typeof(DrainNetwork), nameof(DrainNetwork.OnBite))]
internal static class BiteContextPatch
{
    private static void Prefix(ZPackage package)
    {
        VgClient.PendingKind = ConversionKind.Bite;
        // Peek at the bitten target without moving the package's read position.
        VgClient.PendingSire = ZDOID.None;
        if (package == null) return;
        // The position is saved and then restored in finally, so the original reads the package
        // from its start. A failed read leaves the sire as None.
        int pos = package.GetPos();
        try { VgClient.PendingSire = package.ReadZDOID(); }
        catch { VgClient.PendingSire = ZDOID.None; }
        finally { package.SetPos(pos); }
    }

    /// <summary>
    /// Clearing both values after OnBite keeps a later conversion from being attributed to this
    /// bite.
    /// </summary>
    private static void Finalizer()
    {
        VgClient.PendingKind = ConversionKind.Unknown;
        VgClient.PendingSire = ZDOID.None;
    }
}

[HarmonyPatch(typeof(DrainAbility), nameof(DrainAbility.TryStart))]
internal static class BiteInputPatch
{
    private static bool Prefix(DrainAbility __instance)
    {
        Player p = __instance._player;
        // Bites by other players' abilities are left alone.
        if (p == null || p != Player.m_localPlayer) return true;
        // The blocked and feeding checks come first, so a diablerie can't start during either.
        if (VgClient.ActionsBlocked) return false;
        if (global::ZaltaVel.Game.Feed.FeedClient.Active) return false;
        // A started diablerie takes over the bite.
        if (VgClient.TryStartDiablerie(p)) return false;
        return true;
    }
}

[HarmonyPatch(typeof(VampireController), "ReadActions")]
internal static class AbilityBlockPatch
{
    private static bool Prefix(VampireController __instance)
    {
        // ReadActions is reached by name. Returning false skips reading ability input for the
        // local player while abilities are blocked.
        if (__instance._player != Player.m_localPlayer) return true;
        return !VgClient.AbilitiesBlocked;
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
[HarmonyAfter("com.clanwars.valheim", "com.igentuman.vampirizm")]
internal static class DamagePatch
{
    /// <summary>
    /// Last priority, together with HarmonyAfter, makes this prefix see the hit after the listed
    /// mods' prefixes have changed it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Only damage to the local player goes through the rules.
        if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null) return true;
        return Rules(p, hit);
    }

    /// <summary>
    /// Returns true to let ApplyDamage proceed and false to cancel it.
    /// </summary>
    internal static bool Rules(Player p, HitData hit)
    {
        // Mist: absolute invulnerability.
        if (VgMist.Active) return false;

        // A dead player, or one turning to ashes, takes the hit unchanged and without adjustment.
        if (p.IsDead() || VgClient.AshesInProgress) return true;

        IncomingDamage.Adjust(p, hit);

        // Read after Adjust, so it reflects the adjusted hit. For example, a total of 40 at a
        // taken rate of 0.5 reports 20.
        float dealt = hit.GetTotalDamage() * global::Game.m_localDamgeTakenRate;
        VgClient.OnLocalDamaged(dealt);

        // While staked or in torpor, IncomingDamage.Staked alone decides whether the hit lands.
        if (VgHunt.Staked || VgClient.InTorpor) return IncomingDamage.Staked(p, hit, dealt);

        // A hit from a player may send the local player into torpor instead.
        if (hit.GetAttacker() is Player gen && VgClient.TryEnterTorpor(p, gen, dealt))
        {
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class ControlsPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        // Nothing changes unless this is the local player and actions are blocked.
        if (__instance != Player.m_localPlayer || !VgClient.ActionsBlocked) return;
        // A dragged player moves along the drag vector; otherwise movement stops. Every action
        // flag below is cleared.
        movedir = VgHunt.DragMove(__instance, out Vector3 drag) ? drag : Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class UseItemPatch
{
    /// <summary>
    /// First priority cancels item use before later prefixes run.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Humanoid __instance)
    {
        return __instance != Player.m_localPlayer || !VgClient.ActionsBlocked;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class TeleportPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, ref bool __result)
    {
        // The mist's own teleport passes even in torpor or while staked.
        if (__instance != Player.m_localPlayer || VgMist.OwnTeleport) return true;
        if (!VgClient.InTorpor && !VgHunt.Staked) return true;
        // A false result reports the teleport as refused. When both states hold, the stake message
        // wins.
        __result = false;
        __instance.Message(MessageHud.MessageType.Center,
            VgHunt.Staked ? VgLang.T("$vg_msg_stake_no_teleport") : VgLang.T("$vg_msg_torpor_no_teleport"), 0, null, false);
        return false;
    }
}

[HarmonyPatch(typeof(global::Game), nameof(global::Game.Logout))]
internal static class LogoutPatch
{
    private static bool Prefix()
    {
        return true;
    }
}

internal static class PvpGuard
{
    /// <summary>
    /// ThreadStatic gives each thread its own flag.
    /// </summary>
    [ThreadStatic] internal static bool Suppress;

    internal static bool Natural(Player p)
    {
        // The previous value is restored in finally, so nested calls and exceptions leave the flag
        // as it was.
        bool was = Suppress;
        Suppress = true;
        try { return p.IsPVPEnabled(); }
        finally { Suppress = was; }
    }
}

// A vampire always counts as PvP-enabled.
[HarmonyPatch(typeof(Player), nameof(Player.IsPVPEnabled))]
[HarmonyAfter("com.clanwars.valheim")]
internal static class PvpEnabledPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref bool __result)
    {
        // A true result, or a read made through PvpGuard.Natural, is left alone.
        if (__result || PvpGuard.Suppress) return;
        if (VgState.IsVampire(__instance)) __result = true;
    }
}

// A hit between a vampire and a mortal lands only when both have PvP on
// by the game's own rule.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
[HarmonyBefore(new[] { "rusty.worldedit" })]
internal static class MixedPvpPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character __instance, HitData hit)
    {
        bool allow = Allow(__instance, hit);
        // An allowed hit on a player may be taken over by TakeOverRpc, and then the original RPC
        // is skipped.
        if (allow && __instance is Player p && global::ZaltaVel.Game.Vcb52.CityView52Game.TakeOverRpc(p, hit)) return false;
        return allow;
    }

    private static bool Allow(Character __instance, HitData hit)
    {
        // Hits on non-players go only through the settlement damage rule.
        if (!(__instance is Player) && !global::ZaltaVel.Settlements.SettlementsModule43.AllowDamage(__instance, hit)) return false;
        // Hits marked to ignore PvP, missing hits and hits on non-players pass.
        if (!(__instance is Player victim) || hit == null || hit.m_ignorePVP) return true;
        if (!(hit.GetAttacker() is Player attacker) || attacker == victim) return true;

        bool victimVampire = VgState.IsVampire(victim);
        bool attackerVampire = VgState.IsVampire(attacker);
        // When both are vampires or both mortals, no extra rule applies.
        if (victimVampire == attackerVampire) return true;
        // Each side is read with the vampire override off. A vampire whose natural PvP is off
        // hitting a mortal with PvP on is blocked.
        return PvpGuard.Natural(victim) && PvpGuard.Natural(attacker);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
internal static class HoverNamePatch
{
    private static void Postfix(Player __instance, ref string __result)
    {
        // An empty name gets no tags.
        if (string.IsNullOrEmpty(__result)) return;
        // Read the synced snapshot.
        ZDO view = VgState.Zdo(__instance);
        if (view == null) return;

        if (VgState.IsTorpid(view))
        {
            __result += VgText.L("$vg_hover_torpor_tag");
            Player target = Player.m_localPlayer;
            // Prompts for a torpid player show only to a different viewer and only when that
            // player isn't staked. The give-blood text appears only for a vampire viewer.
            if (target != null && target != __instance && !VgState.IsStaked(view))
                __result += (VgState.IsVampire(target)
                        ? VgText.L("$vg_hover_p28_give_blood", $"{VgConfig9.ReviveBloodCost.Value:0}")
                        : "")
                    + VgHunt.DragHover(target, false, true)
                    + global::ZaltaVel.Game.Torpor28Game.BeheadClient28.HoverPrompt(target);
        }
        // Frenzy lasts while its stored tick deadline is later than now.
        if (view.GetLong("vg_frenzy_until", 0L) > VgState.NowTicks()) __result += VgText.L("$vg_hover_p28_frenzy_tag");

        if (VgState.HasStain(view)) __result += VgText.L("$vg_hover_diablerie_stain_tag");

        if (VgState.IsStaked(view))
        {
            __result += VgText.L("$vg_hover_stake_tag")
                + (VgState.DraggedBy(view) != 0 ? VgText.L("$vg_hover_stake_dragged_tag") : "")
                + VgHunt.HoverPrompt(__instance);
        }

        if (VgState.Until(view, VgState.GarlicExposedHash))
            __result += VgText.L("$vg_hover_hunt_garlic_tag");

        if (VgState.Until(view, VgState.HolyExposedHash))
            __result += VgText.L("$vg_hover_hunt_holy_tag");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class SpawnPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) VgClient.OnLocalPlayerSpawned(__instance);
    }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNetAwakePatch
{
    /// <summary>
    /// Registration runs after ZNet.Awake.
    /// </summary>
    private static void Postfix() => VgNet.Register();
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class ZNetDestroyPatch
{
    private static void Prefix()
    {
        // A running server shuts down; otherwise the server side only forgets the world.
        if (VgServer.Active) VgServer.Shutdown(); else VgServer.ForgetWorld();
        VgClient.Reset();
        global::ZaltaVel.Game.Spawn60.Spawn60Client.Reset();
        global::ZaltaVel.Game.Nidavellir100.CityClient100.Reset();
        global::ZaltaVel.Game.Nidavellir100.CityGame100.ResetCache();
        // A failure here is logged as a warning so it can't stop the rest of the leave.
        try { global::ZaltaVel.Game.Health.HealthHooks.WorldLeft(); } catch (Exception e) { Plugin.Log.LogWarning($"Health check: world lines not cleared: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
internal static class ZNetSavePatch
{
    /// <summary>
    /// Server state is saved right after each world save.
    /// </summary>
    private static void Postfix() => VgServer.Save();
}
