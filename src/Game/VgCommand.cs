/*
 * Registers the "vg" console command and decides, for each call, whether it is answered on this
 * client or forwarded to the server. Run passes through a fixed chain of gates: a local status
 * print, then a check for a joined world with a local player, then the torpor/stake limit, then
 * the admin check for client-run commands. After the gates it handles the client-side subcommands
 * (bonds, path, lineage window, call, party) and returns. Anything left passes a single-player
 * dev-command check, is joined into one request string, and is sent as a "VG_Command" RPC. An
 * early return stops every later step, so a new local subcommand must sit after the gates it has
 * to obey.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal sealed class VgCommand : ConsoleCommand
    {
        /// <summary>
        /// Localization key for the usage text, resolved through VgText.
        /// </summary>
        internal const string Usage = "$vg_cmd_cmd_usage";

        internal const string UsageLine = "$vg_cmd_cmd_usage_line";

        public override string Name => "vg";

        /// <summary>
        /// The help line fills UsageLine with the mod name key and the Usage key as arguments,
        /// which VgText.L resolves at read time.
        /// </summary>
        public override string Help => VgText.L(UsageLine, "$vg_modname", Usage);

        /// <summary>
        /// Words offered for the command's arguments. The list does not limit what Run accepts; for
        /// example "call" is handled below but is not listed here.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string>
            {
                "status", "list", "set", "seat", "torpor", "inactive", "embrace", "resist", "stake",
                "expose", "mistcd", "cure", "lineage", "history", "bonds", "clan", "clans", "path", "race", "event", "randomevent", "backup", "restore",
                "debug", "help",
                "gen", "boss", "tp", "raid", "reveal", "unreveal", "cd",
                "blood",
                "testkit", "panel", "wake", "frenzy", "spawner", "bloodmoon", "bounty",
                "village", "settlement", "mission", "thrall", "party",
                "world", "lair", "sky", "layout",
                "codex", "catalogue", "photo", "spawnchoice",
                "quest",
                "hometown",
                "unlock", "season", "rank", "testas",
            };
        }

        public override void Run(string[] args)
        {
            // "status" prints the local install report before any gate, so it works even outside a
            // world. With no issue lines it prints the ok message with the running game version.
            // Otherwise it prints a header with the count, then each line. Control then falls
            // through, so status is still checked and forwarded below.
            if (args.Length != 0 && args[0].ToLowerInvariant() == "status")
            {
                var lines = Game.Install59.Install59Game.StatusLines();
                Console.instance?.Print(lines.Count == 0
                    ? VgText.L("$vg_l59plugin_status_ok", Game.Install59.Install59Game.RunningValheim)
                    : VgText.L("$vg_l59plugin_status_head", lines.Count));
                foreach (var line in lines) Console.instance?.Print(line);
            }
            // Every later step needs a live network, the routed RPC instance and the local player;
            // without them only the local status part above has run.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                Console.instance?.Print(VgText.L("$vg_cmd_cmd_join_world"));
                return;
            }

            // P-VAMP-29: in torpor / as a stake trophy only the help text is allowed.
            if (VgClient.InTorpor || VgHunt.Staked)
            {
                // While in torpor or staked, Torpor28 decides from the arguments which commands
                // may still pass; everything else is stopped here.
                if (!ZaltaVel.Logic.Torpor28.CommandAllowedInTorpor(args))
                {
                    Console.instance?.Print(VgText.L("$vg_msg_p28_only_help"));
                    return;
                }
            }

            // P-VAMP-26 / 78: commands that run on the client are refused here for a non-admin.
            if (AdminTools26.RunsOnClient(args) && !AdminTools26.MayRunOnClient(LocalIsAdmin76(), args))
            {
                // Someone who is really admin but is testing as a player gets the specific
                // refusal. Everyone else gets the admin-only text, which names the key bound for
                // the saga window.
                if (ZaltaVel.Game.TestAs78.TestAs78Client.TestingAsPlayer && LocalRealAdmin76())
                    Console.instance?.Print(VgText.L("$vg_l78_refused"));
                else
                    Console.instance?.Print(VgText.L("$vg_l76saga_admin_only", SagaKeyName76(), "$vg_l76saga_name"));
                return;
            }

            // P-VAMP-16: the bonds listing stays local-side.
            if (args.Length == 1 && args[0].ToLowerInvariant() == "bonds")
            {
                // The bonds text comes from client state and is resolved locally, so nothing is
                // sent to the server.
                Console.instance?.Print(VgText.Resolve(VgClient.BondsText()));
                return;
            }

            // P-VAMP-24: /vg path opens the paths window on the client.
            if (args.Length == 1 && args[0].ToLowerInvariant() == "path")
            {
                ClanPaths.PathsClient24.Open(false);
                return;
            }

            // Lineage40 decides from the arguments whether this is the window form of the lineage
            // command. Other lineage forms fall through and are forwarded.
            if (Lineage40.IsWindowCommand(args))
            {
                Board40.Lineage40Client.Open();
                return;
            }

            // P-VAMP-37: /vg call is handled by the client.
            if (args.Length >= 1 && args[0].ToLowerInvariant() == "call")
            {
                // Everything after "call" is passed as one space-joined string; a bare "vg call"
                // passes an empty string.
                Sire37Client.Call(string.Join(" ", args, 1, args.Length - 1));
                return;
            }

            // P-VAMP-44/45: the party commands are answered on the client.
            if (ZaltaVel.Logic.Settlements43.Answers44.IsPartyCommand(args))
            {
                var p = Player.m_localPlayer;
                if (p == null) { Console.instance?.Print(VgText.L("$vs_cmd_party_noplayer")); return; }
                // Party arguments pick one of three answers: usage text, recalling stragglers (one
                // printed result), or the party description printed line by line.
                if (ZaltaVel.Logic.Settlements43.Answers44.IsPartyUsage(args))
                    Console.instance?.Print(VgText.L("$vs_cmd_party_help"));
                else if (ZaltaVel.Logic.Settlements43.Answers44.IsPartyRecall(args))
                    Console.instance?.Print(ZaltaVel.Settlements.Party.PartySystem.RecallStragglers(p));
                else
                    foreach (var line in ZaltaVel.Settlements.Party.PartySystem.Describe(p))
                        Console.instance?.Print(line);
                return;
            }

            // P-VAMP-26: on a single-player world the server runs inside this client, so the
            // dev-command gate applies, as in the multiplayer host's own console.
            if (ZNet.IsSinglePlayer && !Terminal.m_cheat)
            {
                Console.instance?.Print(VgText.L("$vg_cmd_cmd_need_devcommands"));
                return;
            }

            // The raw arguments joined by spaces, e.g. ["set","5","x"] becomes "set 5 x"; with no
            // arguments the request is empty.
            var request = string.Join(" ", args);

            if (args.Length != 0 && args[0].ToLowerInvariant() == "status")
            {
                // The client's own mod name and build identifiers are printed before the status
                // request is forwarded, so the server's answer can be compared with them.
                Console.instance?.Print(VgText.L("$vg_cmd_cmd_client_status", "$vg_modname",
                    "0.57.27", "4ed117e3ab-dirty"));
            }

            if (args.Length != 0 && args[0].ToLowerInvariant() == "resist")
            {
                // For resist, the request is replaced by "resist " plus this client's resolved
                // resist description. Any further arguments after "resist" are not sent.
                request = "resist " + VgText.Resolve(VgResist.Describe()).Replace("\n", "\n");
            }

            // P-VAMP-43c1: a thrall bond sends the client's camera aim first.
            if (args.Length > 1 && args[0].ToLowerInvariant() == "thrall" && args[1].ToLowerInvariant() == "bond")
                ZaltaVel.Settlements.Part43c1.ThrallClient43c1.SendAim();

            // The request travels as a one-element package; the server side parses and answers it.
            VgNet.ToServer("VG_Command", VgNet.Pkg(new object[] { request }));
        }

        // P-VAMP-76/78: Test as a player lowers this client's own gate too.

        private static bool LocalIsAdmin76() =>
            ZaltaVel.Game.TestAs78.TestAs78Client.LocalIsAdmin(LocalRealAdmin76());

        /// <summary>
        /// Reports real admin rights: false with no network, the dev-command flag on a
        /// single-player world, otherwise the host's admin-or-host answer. Any exception from that
        /// query counts as not admin.
        /// </summary>
        private static bool LocalRealAdmin76()
        {
            if (ZNet.instance == null) return false;
            if (ZNet.IsSinglePlayer) return Terminal.m_cheat;
            try { return ZNet.instance.LocalPlayerIsAdminOrHost(); } catch { return false; }
        }

        /// <summary>
        /// Shows the configured saga key, or "-" when the entry is missing or unbound
        /// (KeyCode.None).
        /// </summary>
        private static string SagaKeyName76()
        {
            var key = ZaltaVel.Game.Saga76.Config76Saga.Key?.Value ?? KeyCode.None;
            return key == KeyCode.None ? "-" : key.ToString();
        }
    }
}
