/*
 * Bridges the ClanWars types into combat and verification. Install adds a last-priority Harmony
 * postfix to CombatRules.IsProtected so that two distinct vampire players may hurt each other. The
 * only exception is when the Sanctuary blocks the hit and the config keeps vampires protected
 * there. VerifyMembers looks up, by reflection, every ClanWars method, field and property the
 * bridge relies on. It passes each result to a caller-supplied check as a found flag plus a
 * readable label, so one run reports every missing member instead of stopping at the first. The
 * Sanctuary wrappers expose its block test and a flat-distance spawn-zone test.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Optional Clan Wars compatibility: one runtime hook on CombatRules.IsProtected plus
    /// checks that the Clan Wars members used by the bridge exist.
    /// </summary>
    internal static class ClanWarsCompat
    {
        /// <summary>
        /// Passing the parameter types selects the (Character, Character) overload of IsProtected.
        /// Priority.Last lets this postfix see the result after other postfixes have set it.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var isProtected = AccessTools.Method(typeof(ClanWars.Patches.CombatRules), "IsProtected",
                new[] { typeof(Character), typeof(Character) });
            harmony.Patch(isProtected, postfix: new HarmonyMethod(typeof(ClanWarsCompat), nameof(IsProtectedPostfix)) { priority = Priority.Last });
        }

        /// <summary>
        /// Each line reports one member and moves on, so a missing member never hides later ones.
        /// Only the ClanUI block can stop early, when its type is absent.
        /// </summary>
        internal static void VerifyMembers(Action<bool, string> check)
        {
            // Repeats the exact lookup Install patches, so a renamed or re-typed IsProtected shows
            // up here under its full signature.
            check(AccessTools.Method(typeof(ClanWars.Patches.CombatRules), "IsProtected", new[] { typeof(Character), typeof(Character) }) != null,
                "ClanWars.Patches.CombatRules.IsProtected(Character, Character)");
            check(AccessTools.Method(typeof(ClanWars.Client.Sanctuary), "Blocks") != null, "ClanWars.Client.Sanctuary.Blocks");
            check(AccessTools.Method(typeof(ClanWars.Client.Sanctuary), "Centre") != null, "ClanWars.Client.Sanctuary.Centre");
            check(AccessTools.PropertyGetter(typeof(ClanWars.Client.Sanctuary), "Radius") != null, "ClanWars.Client.Sanctuary.Radius");

            // The three groups run in this order, and each reports through the same check
            // callback.
            VerifySectClanMembers(check);
            VerifySectAccessMembers(check);
            VerifyCureMembers(check);
        }

        /// <summary>
        /// Clan Wars members read or called by the Sect / Clan bridge.
        /// </summary>
        private static void VerifySectAccessMembers(Action<bool, string> check)
        {
            // The server, database and client types are bound at compile time; ClanUI is resolved
            // by name and may be null.
            Type client = typeof(ClanWars.Client.ClanClient);
            Type server = typeof(ClanWars.Server.ClanServer);
            Type database = typeof(ClanWars.Model.ClanDatabase);
            Type clanUi = VgReflect.TypeByName("ClanWars.Client.ClanUI");
            string clientPath = "ClanWars.Client.ClanClient.";
            string uiPath = "ClanWars.Client.ClanUI.";

            // Only HolderOfGround is matched by parameter list here; the other lookups match by
            // name alone.
            check(AccessTools.Method(server, "HolderOfGround", new[] { typeof(Vector3) }) != null, "ClanWars.Server.ClanServer.HolderOfGround(Vector3)");
            check(AccessTools.Field(server, "Instance") != null, "ClanWars.Server.ClanServer.Instance");
            check(AccessTools.Field(server, "Db") != null, "ClanWars.Server.ClanServer.Db");
            check(AccessTools.Method(database, "ByPlayer") != null, "ClanWars.Model.ClanDatabase.ByPlayer");
            check(AccessTools.Method(database, "ById") != null, "ClanWars.Model.ClanDatabase.ById");
            check(AccessTools.Method(typeof(ClanWars.Model.Clan), "FindPost") != null, "ClanWars.Model.Clan.FindPost");

            check(AccessTools.Field(client, "Instance") != null, clientPath + "Instance");
            check(AccessTools.Method(client, "ClanHolding") != null, clientPath + "ClanHolding");
            check(AccessTools.Method(client, "ClanIdOf") != null, clientPath + "ClanIdOf");
            check(AccessTools.Method(client, "IsTradePost") != null, clientPath + "IsTradePost");
            check(AccessTools.Method(client, "MyClan") != null, clientPath + "MyClan");
            check(AccessTools.Method(client, "MemberLimit") != null, clientPath + "MemberLimit");
            check(AccessTools.Method(client, "MyRankAtLeast") != null, clientPath + "MyRankAtLeast");

            check(AccessTools.Method(typeof(ClanWars.ClanWard), "Is") != null, "ClanWars.ClanWard.Is");
            check(AccessTools.Method(typeof(ClanWars.ClanOutpostFlag), "Is") != null, "ClanWars.ClanOutpostFlag.Is");
            check(AccessTools.Method(typeof(ClanWars.BattleTable), "Is") != null, "ClanWars.BattleTable.Is");
            check(AccessTools.Method(typeof(ClanWars.Store.ClanBanner), "Is") != null, "ClanWars.Store.ClanBanner.Is");
            check(AccessTools.Method(typeof(ClanWars.Client.ClaimLock), "Vehicle") != null, "ClanWars.Client.ClaimLock.Vehicle");
            check(AccessTools.PropertyGetter(typeof(ClanWars.Patches.PieceRemoval), "Removing") != null, "ClanWars.Patches.PieceRemoval.Removing");
            check(AccessTools.Method(typeof(ClanWars.Patches.PieceRemoval), "Refuse") != null, "ClanWars.Patches.PieceRemoval.Refuse");
            check(AccessTools.Method(typeof(ClanWars.Patches.StructureRules), "Evaluate") != null, "ClanWars.Patches.StructureRules.Evaluate");

            // A missing ClanUI yields a single failed check and skips its five members, because
            // looking them up on a null type means nothing.
            check(clanUi != null, "ClanWars.Client.ClanUI");
            if (clanUi == null) return;
            check(AccessTools.Method(clanUi, "BuildRoster") != null, uiPath + "BuildRoster");
            check(AccessTools.Method(clanUi, "BuildDiplomacy") != null, uiPath + "BuildDiplomacy");
            check(AccessTools.Method(clanUi, "Btn") != null, uiPath + "Btn");
            check(AccessTools.Field(clanUi, "_tab") != null, uiPath + "_tab");
            check(AccessTools.PropertyGetter(clanUi, "OwnPanel") != null, uiPath + "OwnPanel");
        }

        private static void VerifyCureMembers(Action<bool, string> check)
        {
            // Shared label prefix so each report names the full member path.
            string p = "ClanWars.Model.";
            check(AccessTools.Method(typeof(ClanWars.Model.ClanDatabase), "SaveInactivityState") != null, p + "ClanDatabase.SaveInactivityState");
            check(AccessTools.Field(typeof(ClanWars.Model.ClanStore), "combatants") != null, p + "ClanStore.combatants");
            check(AccessTools.Field(typeof(ClanWars.Model.ClanStore), "relics") != null, p + "ClanStore.relics");
            check(AccessTools.Field(typeof(ClanWars.Model.RelicRecord), "holderId") != null, p + "RelicRecord.holderId");
            check(AccessTools.Property(typeof(ClanWars.Model.RelicRecord), "Place") != null, p + "RelicRecord.Place");
            // Enum.IsDefined with a string checks for a named value, so both names must exist for
            // this one check to pass.
            check(Enum.IsDefined(typeof(ClanWars.Model.RelicPlace), "Carried") && Enum.IsDefined(typeof(ClanWars.Model.RelicPlace), "Equipped"), p + "RelicPlace.Carried/Equipped");
            check(AccessTools.Field(typeof(ClanWars.Model.Clan), "invites") != null, p + "Clan.invites");
            check(AccessTools.Field(typeof(ClanWars.Model.Clan), "lastMemberActiveAt") != null, p + "Clan.lastMemberActiveAt");
            // Live is accepted whether it is declared as a property or as a field.
            check(AccessTools.Property(typeof(ClanWars.Model.ClanBattle), "Live") != null || AccessTools.Field(typeof(ClanWars.Model.ClanBattle), "Live") != null, p + "ClanBattle.Live");
            check(AccessTools.Method(typeof(ClanWars.Model.ClanBattle), "Involves") != null, p + "ClanBattle.Involves");
            check(AccessTools.Method(typeof(ClanWars.Model.ClanBattle), "FighterOf") != null, p + "ClanBattle.FighterOf");
        }

        private static void VerifySectClanMembers(Action<bool, string> check)
        {
            Type server = typeof(ClanWars.Server.ClanServer);
            Type database = typeof(ClanWars.Model.ClanDatabase);
            string s = "ClanWars.Server.ClanServer.";
            string d = "ClanWars.Model.ClanDatabase.";
            // Matched by its (long, CommandRequest) signature, so an overload with other
            // parameters does not count.
            check(AccessTools.Method(server, "HandleCommand", new[] { typeof(long), typeof(ClanWars.Model.CommandRequest) }) != null, s + "HandleCommand(long, CommandRequest)");
            check(AccessTools.Method(server, "TryTransferInactiveLeadership") != null, s + "TryTransferInactiveLeadership");
            check(AccessTools.Method(server, "CommitAbandonmentLocked") != null, s + "CommitAbandonmentLocked");
            check(AccessTools.Method(server, "TryCompleteInactivityCleanup") != null, s + "TryCompleteInactivityCleanup");
            check(AccessTools.Method(server, "DisbandClan") != null, s + "DisbandClan");
            check(AccessTools.Method(server, "MemberLimit") != null, s + "MemberLimit");
            check(AccessTools.Method(server, "PlayerOf") != null, s + "PlayerOf");
            check(AccessTools.Method(server, "TruePlayerOf") != null, s + "TruePlayerOf");
            check(AccessTools.Method(server, "FindOnlinePlayerId") != null, s + "FindOnlinePlayerId");
            check(AccessTools.Method(server, "RaidLocking") != null, s + "RaidLocking");
            check(AccessTools.Method(server, "HasPendingBattleSetup") != null, s + "HasPendingBattleSetup");
            check(AccessTools.Method(server, "PushNow") != null, s + "PushNow");
            check(AccessTools.Method(server, "OnZdoLeaving") != null, s + "OnZdoLeaving");
            check(AccessTools.Field(server, "_clanMutationLock") != null, s + "_clanMutationLock");
            check(AccessTools.Field(server, "_playerToPeer") != null, s + "_playerToPeer");
            check(AccessTools.PropertyGetter(server, "Journal") != null, s + "Journal");

            check(AccessTools.Method(database, "WardLimit") != null, d + "WardLimit");
            check(AccessTools.Method(database, "CreateClan") != null, d + "CreateClan");
            check(AccessTools.Method(database, "PairOwner") != null, d + "PairOwner");
            check(AccessTools.Method(database, "MakeCombatant") != null, d + "MakeCombatant");
            check(AccessTools.Method(database, "BreakAlliance") != null, d + "BreakAlliance");
            check(AccessTools.Method(database, "Save") != null, d + "Save");
            // Resolved by name like ClanUI; the Blocked getter is checked on whatever this
            // returns.
            Type worldSaveContext = VgReflect.TypeByName("ClanWars.Server.WorldSaveContext");
            check(AccessTools.PropertyGetter(worldSaveContext, "Blocked") != null, "ClanWars.Server.WorldSaveContext.Blocked");
            check(AccessTools.Method(typeof(ClanWars.Server.PlayerListFilter), "Resend") != null, "ClanWars.Server.PlayerListFilter.Resend");
        }

        /// <summary>Lifts protection between two different vampire players, unless the spawn
        /// Sanctuary still blocks the hit and the config keeps vampires protected there.</summary>
        private static void IsProtectedPostfix(Character victim, Character attacker, ref bool __result)
        {
            // Only ever lifts protection; an unprotected hit is never turned into a protected one.
            if (!__result) return;
            // Both sides must be players and not the same player, so self-damage and creatures
            // keep the original result.
            if (!(victim is Player target) || !(attacker is Player source) || target == source) return;
            if (!VgState.IsVampire(target) || !VgState.IsVampire(source)) return;
            // With the config on, the Sanctuary's own block wins and protection stays.
            if (VgConfig.SpawnZoneProtectsVampires.Value && ClanWars.Client.Sanctuary.Blocks(target, source)) return;
            __result = false;
        }

        /// <summary>The Sanctuary's own blocking predicate.</summary>
        internal static bool Blocks(Character victim, Character attacker) => ClanWars.Client.Sanctuary.Blocks(victim, attacker);

        /// <summary>True when the position lies within the spawn Sanctuary's radius.</summary>
        internal static bool InSpawnSafeZone(Vector3 position)
        {
            // A radius of 0 or less, or no known centre, means no safe zone, so the result is
            // false.
            float r = ClanWars.Client.Sanctuary.Radius;
            if (r <= 0f || !ClanWars.Client.Sanctuary.Centre(out Vector3 spawn)) return false;
            // Only the horizontal distance counts; height is ignored.
            float dx = position.x - spawn.x, dz = position.z - spawn.z;
            // Squared distances avoid a square root. With r = 50 and an offset of (30, 40), 900 +
            // 1600 = 2500 is not below 2500, so a point exactly on the edge counts as outside.
            return dx * dx + dz * dz < r * r;
        }
    }
}
