/*
 * Applies the sect access rules to the game and to ClanWars through Harmony patches covering
 * container opening, bed claiming, piece removal, structure damage and parts of the clan panel.
 * The patch list is empty unless ClanWars is loaded, and each patch's Prepare checks that again or
 * looks up its target by name, so a missing target skips only that patch. Most refusals ask
 * SectAccessGame in a fixed order: the wait rule first, then the sect rule. Patches for the local
 * player show a message, while patches for network requests drop the request silently. The panel
 * patches share SectPanelState.Gate, which the roster and diplomacy builders raise while they run
 * so that the rank check inside them follows the sect rules.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ZaltaVel.Logic;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.SectAccess
{
    /// <summary>
    /// The sect access rules: containers, beds and buildings on sect land are protected from outsiders.
    /// Nothing is patched when the clan layer is absent.
    /// </summary>
    internal static class SectAccessModule
    {
        /// <summary>
        /// Every listed patch class refers to ClanWars types, so when ClanWars is absent an empty
        /// array is returned and none of them is handed on.
        /// </summary>
        internal static Type[] Patches => Plugin.ClanWarsLoaded
            ? new[] { typeof(SectContainerAccessPatch), typeof(SectContainerMessagePatch),
                typeof(SectBedInteractPatch), typeof(SectBedSetOwnerPatch),
                typeof(SectPieceRemovePatch), typeof(SectWearRemovePatch), typeof(SectStructureDamagePatch),
                typeof(SectClanIdsOnPeerInfoPatch),
                typeof(SectPanelMemberLimitPatch), typeof(SectPanelRosterGatePatch),
                typeof(SectPanelDiplomacyGatePatch), typeof(SectPanelRankPatch),
                typeof(SectPanelLeavePatch)
              }
            : new Type[0];

        internal static void Install(ConfigFile cfg) { }

        internal static void RegisterRpcs(ZRoutedRpc rpc) => SectAccessSync.Register(rpc);

        internal static void ClientUpdate(Player p) { }

        internal static void ServerTick() => SectAccessSync.ServerTick();

        internal static void OnGUI() { }

        /// <summary>
        /// SectAccessSync is reset every time; the ClanWars glue is reset only when ClanWars is
        /// loaded.
        /// </summary>
        internal static void Reset()
        {
            SectAccessSync.Reset();
            if (Plugin.ClanWarsLoaded) ResetClanWarsGlue();
        }

        /// <summary>
        /// Clears the warn-once flag so the next failed access check is logged again, and zeroes
        /// the panel gate depth.
        /// </summary>
        private static void ResetClanWarsGlue()
        {
            SectAccessGame.Reset();
            SectPanelState.Gate = 0;
        }
    }

    /// <summary>Finds ClanWars methods by name for the patches below.</summary>
    internal static class SectAccessPatchUtil
    {
        /// <summary>
        /// Returns null when ClanWars is not loaded, the type name does not resolve or the method
        /// does not exist; each patch's Prepare treats null as a reason to skip itself.
        /// </summary>
        internal static MethodInfo Find(string type, string member)
        {
            if (!Plugin.ClanWarsLoaded) return null;
            var t = VgReflect.TypeByName(type);
            return t != null ? AccessTools.Method(t, member) : null;
        }
    }

    /// <summary>Container access is refused by the wait rule or the sect container rule.</summary>
    [HarmonyPatch(typeof(Container), "CheckAccess")]
    internal static class SectContainerAccessPatch
    {
        private static bool Prepare() => Plugin.ClanWarsLoaded;

        /// <summary>
        /// Runs last among postfixes and only narrows access: a result that is already false is
        /// left alone. It checks the wait rule, then the container rule for the player the check
        /// was made for.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            if (!__result) return;
            if (SectAccessGame.WaitRefused(__instance)) { __result = false; return; }
            if (SectAccessGame.ContainerRefused(__instance, playerID))
                __result = false;
        }
    }

    /// <summary>
    /// The local player opening a refused container gets the refusal message instead of the vanilla interaction.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class SectContainerMessagePatch
    {
        private static bool Prepare() => Plugin.ClanWarsLoaded;

        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result, bool __runOriginal)
        {
            // Only a fresh press by the local player is intercepted. Holds, other characters and
            // calls whose original an earlier prefix already skipped all pass through unchanged.
            if (!__runOriginal || hold || character == null || character != Player.m_localPlayer) return true;
            if (SectAccessGame.WaitRefused(__instance))
            {
                // Setting the result to true reports the press as handled while skipping the
                // vanilla interaction.
                character.Message(MessageHud.MessageType.Center, "$vg_msg_access_wait"); __result = true; return false;
            }
            if (!SectAccessGame.ContainerRefused(__instance, SectAccessGame.LocalPlayerId())) return true;
            character.Message(MessageHud.MessageType.Center, SectAccessGame.RefusedText);
            __result = true; // handled: the vanilla interaction doesn't run
            return false;
        }
    }

    /// <summary>The local player claiming a refused bed gets the refusal message instead.</summary>
    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class SectBedInteractPatch
    {
        private static bool Prepare() => Plugin.ClanWarsLoaded;

        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            // Repeated presses, non-players and other characters are ignored. Unlike the container
            // patch, a refusal here reports false as the result.
            if (repeat || human == null || human != Player.m_localPlayer) return true;
            if (SectAccessGame.BedClaimWaitRefused(__instance, SectAccessGame.LocalPlayerId()))
            {
                human.Message(MessageHud.MessageType.Center, "$vg_msg_access_wait"); __result = false; return false;
            }
            if (!SectAccessGame.BedClaimRefused(__instance, SectAccessGame.LocalPlayerId())) return true;
            human.Message(MessageHud.MessageType.Center, SectAccessGame.RefusedText);
            __result = false;
            return false;
        }
    }

    /// <summary>The same bed refusal for ownership requests arriving over the network.</summary>
    [HarmonyPatch(typeof(Bed), "RPC_SetOwner")]
    internal static class SectBedSetOwnerPatch
    {
        private static bool Prepare() => Plugin.ClanWarsLoaded;

        private static bool Prefix(Bed __instance, long uid)
        {
            // A uid of 0 passes untouched. For any other claimer, returning false drops the
            // ownership request, first under the wait rule and then under the claim rule.
            if (uid == 0) return true;
            if (SectAccessGame.BedClaimWaitRefused(__instance, uid)) return false;
            return !SectAccessGame.BedClaimRefused(__instance, uid);
        }
    }

    /// <summary>Removing a protected sect piece is refused with a message while ClanWars is removing.</summary>
    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    internal static class SectPieceRemovePatch
    {
        /// <summary>
        /// Prepare also requires the Removing getter that the postfix reads, so the patch is
        /// skipped instead of failing when it is absent.
        /// </summary>
        private static bool Prepare()
            => Plugin.ClanWarsLoaded && AccessTools.PropertyGetter(typeof(ClanWars.Patches.PieceRemoval), "Removing") != null;

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Piece __instance, ref bool __result)
        {
            // Acts only when removal was allowed and ClanWars reports that a removal is in
            // progress. The actor is taken to be the local player.
            if (!__result || __instance == null || !ClanWars.Patches.PieceRemoval.Removing) return;
            if (SectAccessGame.WaitRefused(__instance))
            {
                __result = false;
                ClanWars.Patches.PieceRemoval.Refuse("$vg_msg_access_wait");
                return;
            }
            if (!SectAccessGame.PieceProtected(__instance, SectAccessGame.LocalPlayerId(), false)) return;
            __result = false;
            ClanWars.Patches.PieceRemoval.Refuse(SectAccessGame.RemoveRefusedText);
        }
    }

    /// <summary>The same removal refusal for requests arriving over the network, without a message.</summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    internal static class SectWearRemovePatch
    {
        private static bool Prepare() => Plugin.ClanWarsLoaded;

        private static bool Prefix(WearNTear __instance, long sender)
        {
            try
            {
                // A sender that maps to player 0, such as this machine's own session or an
                // unmatched peer, passes through. Any exception also lets the vanilla removal run.
                long actor = SectAccessGame.PlayerIdOfSender(sender);
                if (actor == 0) return true;
                if (SectAccessGame.WaitRefused(__instance)) return false;
                return !SectAccessGame.PieceProtected(__instance, actor, false);
            }
            catch { return true; }
        }
    }

    /// <summary>Players' damage to protected sect pieces is refused through ClanWars' structure rules.</summary>
    [HarmonyPatch]
    internal static class SectStructureDamagePatch
    {
        /// <summary>
        /// Prepare reuses the lookup, so the patch is skipped when StructureRules.Evaluate cannot
        /// be found.
        /// </summary>
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Patches.StructureRules", "Evaluate");
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(WearNTear wear, HitData hit, ref ClanWars.Patches.StructureRules.Verdict __result)
        {
            // Only a Decide verdict is overridden, and only for hits whose attacker is a Player.
            // The value true makes PieceProtected apply the damage rule rather than the removal
            // rule.
            if (__result != ClanWars.Patches.StructureRules.Verdict.Decide
                || wear == null || hit == null) return;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null) return;
            if (SectAccessGame.WaitRefused(wear))
            {
                __result = ClanWars.Patches.StructureRules.Verdict.Refuse;
                return;
            }
            if (!SectAccessGame.PieceProtected(wear, attacker.GetPlayerID(), true)) return;
            __result = ClanWars.Patches.StructureRules.Verdict.Refuse;
        }
    }

    /// <summary>State shared by the clan panel patches.</summary>
    internal static class SectPanelState
    {
        /// <summary>Depth of the sect clan panel views being built (roster, diplomacy); 0 outside them.</summary>
        internal static int Gate;

        /// <summary>True while this client is a member of a sect clan.</summary>
        internal static bool ViewerInSectClan()
        {
            var mine = ClanWars.Client.ClanClient.Instance?.MyClan();
            return mine != null && SectAccessSync.IsSectClanId(mine.id);
        }
    }

    [HarmonyPatch]
    internal static class SectPanelMemberLimitPatch
    {
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Client.ClanClient", "MemberLimit");
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// A null clan keeps the original limit; otherwise the rules receive the original limit
        /// together with whether the clan is a sect.
        /// </summary>
        private static void Postfix(ClanWars.Model.SyncClan clan, ref int __result)
        {
            if (clan == null) return;
            __result = SectAccessRules.PanelMemberLimit(SectAccessSync.IsSectClanId(clan.id), __result);
        }
    }

    [HarmonyPatch]
    internal static class SectPanelRosterGatePatch
    {
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Client.ClanUI", "BuildRoster");
        private static bool Prepare() => TargetMethod() != null;

        private static void Prefix(ClanWars.Model.SyncClan clan, out bool __state)
        {
            // __state records whether this call raised the gate, so that the Finalizer lowers it
            // only in that case. A failed id check leaves __state false.
            __state = false;
            try { __state = clan != null && SectAccessSync.IsSectClanId(clan.id); } catch { }
            if (__state) SectPanelState.Gate++;
        }

        /// <summary>
        /// A Harmony finalizer also runs when the original throws, so the depth cannot leak. The
        /// check for a value above 0 keeps Gate from going negative if Reset zeroed it during a
        /// build.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state && SectPanelState.Gate > 0) SectPanelState.Gate--;
        }
    }

    [HarmonyPatch]
    internal static class SectPanelDiplomacyGatePatch
    {
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Client.ClanUI", "BuildDiplomacy");
        private static bool Prepare() => TargetMethod() != null;

        private static void Prefix(ClanWars.Model.SyncClan clan, out bool __state)
        {
            __state = false;
            try { __state = clan != null && SectAccessSync.IsSectClanId(clan.id); } catch { }
            if (__state) SectPanelState.Gate++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state && SectPanelState.Gate > 0) SectPanelState.Gate--;
        }
    }

    /// <summary>Inside the sect panel gate the rank check is decided by the sect rules.</summary>
    [HarmonyPatch]
    internal static class SectPanelRankPatch
    {
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Client.ClanClient", "MyRankAtLeast");
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ref bool __result)
        {
            // The rank answer is replaced only while a sect roster or diplomacy view is being
            // built; elsewhere ClanWars' own answer stands.
            if (SectPanelState.Gate > 0) __result = SectAccessRules.RankGate(true, __result);
        }
    }

    /// <summary>The leave button may be hidden for members of a sect clan.</summary>
    [HarmonyPatch]
    internal static class SectPanelLeavePatch
    {
        private static MethodBase TargetMethod() => SectAccessPatchUtil.Find("ClanWars.Client.ClanUI", "Btn");
        private static bool Prepare()
        {
            // Prepare checks every ClanUI member that the Prefix reads, so the patch is skipped if
            // any one of them is missing.
            if (TargetMethod() == null) return false;
            var t = VgReflect.TypeByName("ClanWars.Client.ClanUI");
            return t != null && AccessTools.Field(t, "_tab") != null
                && AccessTools.Inner(t, "Tab") != null && AccessTools.PropertyGetter(t, "OwnPanel") != null;
        }

        // The button is recognised by its label.
        private static bool Prefix(string label)
        {
            // Labels that are not leave labels pass at once. ownRoster is true on the Panel tab
            // while OwnPanel is false. Returning false skips the original Btn call, and an
            // exception lets the original run.
            if (label == null || System.Array.IndexOf(SectAccessRules.LeaveLabels, label) < 0) return true;
            try
            {
                bool ownRoster = ClanWars.Client.ClanUI._tab == ClanWars.Client.ClanUI.Tab.Panel
                    && !ClanWars.Client.ClanUI.OwnPanel;
                return !SectAccessRules.HideLeaveButton(SectPanelState.ViewerInSectClan(), ownRoster, label);
            }
            catch { return true; }
        }
    }
}
