/*
 * Answers server chat commands and keeps several pieces of server-side state for the vampire
 * systems. RunCommand passes the lower-cased first argument through a fixed chain of sub-command
 * handlers, each of which returns null when the command is not its own, and then falls back to a
 * built-in switch for status, seats, generations, embrace and inactivity. A Harmony prefix on
 * routed RPC receipt checks sender ids; forged messages are counted and logged, and the
 * sender-verified flag feeds the admin decision. Stakes are held in StakedUntil while the player
 * is online and in PausedStake while offline, and are copied into register records before saves
 * and back out after a restart. Mist escape requests are settled against health values stored on
 * the player's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Downed;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Dispatches one command for the calling player. Each delegated handler returns null for a
        /// sub-command it does not own, so order decides who wins when two handlers accept the same
        /// word, and an earlier handler shadows a later one. With no arguments the sub-command is
        /// empty, and unless some handler claims it, the switch default returns the usage line.
        /// </summary>
        private static string RunCommand(VgServer.OnlinePlayer self, ZaltaVel.Logic.PlayerRecord me, string[] a)
        {
            // Invariant lower-casing lets "Status" and "STATUS" match the same case labels,
            // whatever the server's culture is.
            string sub = (a.Length != 0) ? a[0].ToLowerInvariant() : "";
            // "panel" is answered before any delegated handler gets to see it.
            if (sub == "panel")
            {
                return Panel29(self);
            }
            // This first handler is the only delegated one that also receives the caller's
            // register record.
            string reply = RunCommand28(self, me, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand31(sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand40(sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand41(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand47(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand45(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand43b(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand43(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand44World(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand60(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand61(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand67Seasons(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand67Quests(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand67Ranks(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand60Towns(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommand67Codex(self, sub, a);
            if (reply != null)
            {
                return reply;
            }
            // These two names are checked in the middle of the chain, so any handler earlier in
            // the chain that accepted "catalogue" or "photo" would answer first.
            if (sub == "catalogue")
            {
                return ZaltaVel.Game.Catalogue92.Catalogue92Server.Command(a);
            }
            if (sub == "photo")
            {
                return ZaltaVel.Game.Photo94.PhotoBooth94.Command(self.Uid, a);
            }
            reply = RunCommand26S5(self, me, sub, a);
            if (reply != null)
            {
                return reply;
            }
            reply = RunCommandP5(self, me, sub, a);
            if (reply != null)
            {
                return reply;
            }
            // Reached only when every delegated handler returned null.
            switch (sub)
            {
                case "status":
                    {
                        // Stays empty for mortals and for vampires with no embrace time, so that
                        // part adds nothing to the status reply.
                        string embracedText = "";
                        if (me.IsVampire && me.EmbracedUtc > 0L)
                        {
                            string sireText;
                            // A sire id of zero selects the NPC-sire text. Otherwise the sire's
                            // name is used, or the bare numeric id when the register has no record
                            // or no name for it.
                            if (me.SireId == 0L)
                            {
                                sireText = "$vg_cmd_server_status_npc_sire";
                            }
                            else
                            {
                                sireText = _register.Get(me.SireId)?.Name ?? me.SireId.ToString();
                            }
                            embracedText = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_status_embraced", new object[]
                            {
                                (NowUtc - me.EmbracedUtc) / 60L,
                                sireText
                            });
                        }
                        // Seven parts, one per status section. Sections that do not apply are left
                        // as empty strings rather than removed.
                        string[] parts = new string[7];
                        parts[0] = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_status", new object[]
                        {
                            "$vg_modname",
                            "0.57.27",
                            "4ed117e3ab-dirty",
                            me.Name,
                            me.IsVampire ? me.Generation.ToString() : "$vg_cmd_server_status_mortal",
                            ZaltaVel.Logic.VampireClans24.Show(me.Bloodline),
                            Show(me.SeatId)
                        });
                        parts[1] = ZaltaVel.Game.ClanPaths.ClanPathsServer.StatusText(_register, me);
                        parts[2] = embracedText;
                        // Shown only while the stain has not expired. Remaining time is truncated
                        // by integer division, so 119 seconds left gives 1.
                        parts[3] = ((me.StainUntilUtc > NowUtc) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_status_stained", new object[]
                        {
                            (me.StainUntilUtc - NowUtc) / 60L
                        }) : "");
                        parts[4] = StatusP5(self, me);
                        parts[5] = ZaltaVel.Game.SectClans.VampireClanAdmin.StatusText(me);
                        parts[6] = StatusTitles67(me);
                        return ZaltaVel.Logic.LangParts.Concat(parts);
                    }
                case "clan":
                    return ZaltaVel.Game.SectClans.VampireClanAdmin.AdminCommand(a);
                case "clans":
                    return ZaltaVel.Game.SectClans.VampireClanAdmin.ClansText();
                case "path":
                    return ZaltaVel.Game.ClanPaths.PathsServer24.AdminCommand(a);
                case "race":
                    return ZaltaVel.Game.Rov.RovModule.AdminCommand(self.Uid, a);
                case "list":
                    {
                        List<string> lines = new List<string> { "$vg_cmd_server_list_head" };
                        // Seats are sorted by generation, then by id with ordinal comparison, so
                        // the listing order is the same on every culture.
                        foreach (ZaltaVel.Logic.Seat seat in _register.Data.Seats.OrderBy((ZaltaVel.Logic.Seat x) => x.Generation).ThenBy((ZaltaVel.Logic.Seat x) => x.Id, StringComparer.Ordinal))
                        {
                            // Seats held by an elder skip the player lookup. The holder is also
                            // null when the register has no record for the holder id, and both
                            // cases fall through to HolderText.
                            ZaltaVel.Logic.PlayerRecord holder = seat.HeldByElder ? null : _register.Get(seat.HolderPlayerId);
                            string holderText;
                            if (holder != null)
                            {
                                holderText = ZaltaVel.Logic.LangParts.Concat(new string[]
                                {
                                    ZaltaVel.Logic.VgLang.T("$vg_cmd_reg_holder_player", new object[]
                                    {
                                        holder.Name
                                    }),
                                    (holder.InactiveSeconds > 0.0) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_list_offline", new object[]
                                    {
                                        (holder.InactiveSeconds / 3600.0).ToString("0.0")
                                    }) : ""
                                });
                            }
                            else
                            {
                                holderText = _register.HolderText(seat);
                            }
                            lines.Add(ZaltaVel.Logic.VgLang.T("$vg_cmd_server_list_line", new object[]
                            {
                                seat.Generation,
                                seat.Id,
                                holderText
                            }));
                        }
                        return ZaltaVel.Logic.LangParts.Concat(lines.ToArray());
                    }
                // Sets a player's generation. Target resolves the player from the arguments and
                // hands back the remaining arguments; the first of these is the generation.
                case "set":
                    {
                        string setUsage = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_set_usage", new object[]
                        {
                            NameUsage
                        });
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] setArgs;
                        // A non-null result from Target is a finished error or usage message, and
                        // it is returned unchanged.
                        string setError = Target(a, ZaltaVel.Logic.CommandNames.Set, setUsage, out target, out setArgs);
                        if (setError != null)
                        {
                            return setError;
                        }
                        int generation;
                        // Parsing uses the invariant culture, and any non-integer text gets the
                        // usage line back.
                        if (!int.TryParse(setArgs[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out generation))
                        {
                            return setUsage;
                        }
                        ZaltaVel.Logic.SetGenerationResult setGenerationResult = _register.SetGeneration(target.PlayerId, generation);
                        // Two refusals get their own messages; every other non-Ok result is
                        // reported by its enum value.
                        if (setGenerationResult == SetGenerationResult.NotVampire)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_p27_set_not_vampire", new object[]
                            {
                                target.Name
                            });
                        }
                        if (setGenerationResult == SetGenerationResult.WrongClan)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_set_wrong_clan", new object[]
                            {
                                target.Name,
                                ZaltaVel.Logic.VampireClans24.Show(target.Bloodline),
                                generation
                            });
                        }
                        if (setGenerationResult != SetGenerationResult.Ok)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_refused", new object[]
                            {
                                setGenerationResult
                            });
                        }
                        // The register is saved only on success, and only then is the updated
                        // record pushed to the target's client.
                        Save();
                        PushById(target.PlayerId);
                        return ZaltaVel.Logic.LangParts.Concat(new string[]
                        {
                            ZaltaVel.Logic.VgLang.T("$vg_cmd_server_set_done", new object[]
                            {
                                target.Name,
                                target.Generation,
                                (target.SeatId != null) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_set_holding", new object[]
                                {
                                    target.SeatId
                                }) : ""
                            }),
                            (generation > 0 && !VgState.VampirizmVampire(FindOnlineByPlayerId(target.PlayerId)?.Zdo)) ? "$vg_cmd_server_set_note" : ""
                        });
                    }
                // Gives a seat to a player. The register may move a current holder out, and that
                // holder's id comes back in displacedId.
                case "seat":
                    {
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] seatArgs;
                        string seatError = Target(a, ZaltaVel.Logic.CommandNames.Seat, ZaltaVel.Logic.VgLang.T("$vg_cmd_server_seat_usage", new object[]
                        {
                            NameUsage
                        }), out target, out seatArgs);
                        if (seatError != null)
                        {
                            return seatError;
                        }
                        string seatId = seatArgs[0];
                        // Vacancy is read before GiveSeat, because the seat is occupied
                        // afterwards. An unknown seat id counts as not vacant.
                        bool wasVacant = _register.FindSeat(seatId)?.Vacant ?? false;
                        long displacedId;
                        ZaltaVel.Logic.GiveSeatResult giveSeatResult = _register.GiveSeat(target.PlayerId, seatId, out displacedId);
                        if (giveSeatResult == GiveSeatResult.NotVampire)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_p27_seat_not_vampire", new object[]
                            {
                                target.Name
                            });
                        }
                        if (giveSeatResult == GiveSeatResult.WrongClan)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_seat_wrong_clan", new object[]
                            {
                                target.Name,
                                ZaltaVel.Logic.VampireClans24.Show(target.Bloodline),
                                seatId,
                                ZaltaVel.Logic.VampireClans24.Show(ZaltaVel.Logic.GenerationRegister.SeatClan(_register.FindSeat(seatId)))
                            });
                        }
                        // Only Ok goes on; refusals other than the two named above are reported by
                        // their enum value.
                        if (giveSeatResult != GiveSeatResult.Ok)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_refused", new object[]
                            {
                                giveSeatResult
                            });
                        }
                        Save();
                        PushById(target.PlayerId);
                        // An id of zero means no player was displaced. Otherwise the displaced
                        // player's record is pushed as well, so both clients get their new seat
                        // state.
                        if (displacedId != 0L)
                        {
                            PushById(displacedId);
                        }
                        ZaltaVel.Logic.PlayerRecord displaced = (displacedId != 0L) ? _register.Get(displacedId) : null;
                        return ZaltaVel.Logic.LangParts.Concat(new string[]
                        {
                            ZaltaVel.Logic.VgLang.T("$vg_cmd_server_seat_done", new object[]
                            {
                                target.Name,
                                target.SeatId,
                                target.Generation
                            }),
                            (displaced != null) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_seat_displaced", new object[]
                            {
                                displaced.Name,
                                displaced.Generation
                            }) : (wasVacant ? "$vg_cmd_server_seat_was_vacant" : "$vg_cmd_server_seat_elder_displaced")
                        });
                    }
                case "lineage":
                    {
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] lineageArgs;
                        // The ?? returns Target's error message if there is one. Otherwise it
                        // builds the lineage text with SagaMax4 passed as the limit.
                        return Target(a, ZaltaVel.Logic.CommandNames.Lineage, ZaltaVel.Logic.VgLang.T("$vg_cmd_server_lineage_usage", new object[]
                        {
                            NameUsage
                        }), out target, out lineageArgs) ?? _register.LineageText(target.PlayerId, SagaMax4);
                    }
                case "bonds":
                    {
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] bondsArgs;
                        // Same pattern as lineage: either Target's error or the bonds text for the
                        // resolved player.
                        return Target(a, ZaltaVel.Logic.CommandNames.Bonds, ZaltaVel.Logic.VgLang.T("$vg_cmd_server_bonds_usage", new object[]
                        {
                            NameUsage
                        }), out target, out bondsArgs) ?? BondsText(target);
                    }
                case "history":
                    // Calls HistoryText with a fixed argument of 20.
                    return _register.HistoryText(20);
                // Admin embrace of a mortal by a simulated sire. Checks run in this order: target,
                // sire generation, clan, online, not already a vampire. Only after all of them
                // pass is the register changed.
                case "embrace":
                    {
                        string embraceUsage = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_usage", new object[]
                        {
                            NameUsage
                        });
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] embraceArgs;
                        string embraceError = Target(a, ZaltaVel.Logic.CommandNames.Embrace, embraceUsage, out target, out embraceArgs);
                        if (embraceError != null)
                        {
                            return embraceError;
                        }
                        int sireGeneration;
                        // The sire generation must parse as an invariant integer and also pass
                        // AdminSireGenerationValid; either failure returns the usage line.
                        if (!int.TryParse(embraceArgs[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sireGeneration) || !ZaltaVel.Logic.EmbraceRules.AdminSireGenerationValid(sireGeneration))
                        {
                            return embraceUsage;
                        }
                        // The clan is a second argument after the generation. Without it the reply
                        // lists the valid clans along with the usage.
                        if (embraceArgs.Length < 2)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_need_clan", new object[]
                            {
                                ZaltaVel.Logic.VampireClans24.ValidList(),
                                embraceUsage
                            });
                        }
                        // AdminClan gets the whole argument array. A null result means the given
                        // bloodline was not recognised, and the reply echoes the second argument
                        // back.
                        string clan = ZaltaVel.Logic.EmbraceRules.AdminClan(embraceArgs);
                        if (clan == null)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_unknown_bloodline", new object[]
                            {
                                embraceArgs[1],
                                ZaltaVel.Logic.VampireClans24.ValidList()
                            });
                        }
                        // The conversion message has to reach a connected client, so offline
                        // targets are refused before anything is written.
                        VgServer.OnlinePlayer onlinePlayer = FindOnlineByPlayerId(target.PlayerId);
                        if (onlinePlayer == null)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_must_be_online", new object[]
                            {
                                target.Name
                            });
                        }
                        // Checked against the live ZDO rather than the register record.
                        if (VgState.VampirizmVampire(onlinePlayer.Zdo))
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_already_vampire", new object[]
                            {
                                target.Name
                            });
                        }
                        // The fourth argument is passed as zero; the log line below calls this
                        // sire simulated.
                        ZaltaVel.Logic.EmbraceResult embraceResult = _register.Embrace(target.PlayerId, sireGeneration, clan, 0L, S.FullGenerationRule, NowUtc);
                        if (!embraceResult.Ok)
                        {
                            // Every refusal prints its outcome. GenerationFull and
                            // SireCannotEmbrace add a line that includes the generation the
                            // register reported.
                            return ZaltaVel.Logic.LangParts.Concat(new string[]
                            {
                                ZaltaVel.Logic.VgLang.T("$vg_cmd_server_refused", new object[]
                                {
                                    embraceResult.Outcome
                                }),
                                (embraceResult.Outcome == EmbraceOutcome.GenerationFull) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_full", new object[]
                                {
                                    embraceResult.Generation
                                }) : ((embraceResult.Outcome == EmbraceOutcome.SireCannotEmbrace) ? ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_bottom", new object[]
                                {
                                    embraceResult.Generation
                                }) : "")
                            });
                        }
                        // On success: the register is saved, the record pushed, the client told to
                        // convert, the post-embrace hooks run, and then seats are broadcast to
                        // everyone.
                        Save();
                        Push(onlinePlayer, target);
                        VgNet.ToPeer(onlinePlayer.Uid, "VG_ConvertNow", VgNet.Pkg(Array.Empty<object>()));
                        AfterEmbraced(onlinePlayer, target);
                        BroadcastSeats(true);
                        Plugin.Log.LogInfo(string.Format("Admin Embrace: {0} by a simulated generation-{1} {2} sire -> generation {3}", new object[]
                        {
                            target.Name,
                            sireGeneration,
                            clan,
                            embraceResult.Generation
                        }) + ((embraceResult.SeatId != null) ? (", seat " + embraceResult.SeatId) : ""));
                        // Which reply is used depends on whether the embrace also handed out a
                        // seat.
                        if (embraceResult.SeatId == null)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_done", new object[]
                            {
                                target.Name,
                                sireGeneration,
                                embraceResult.Generation,
                                ZaltaVel.Logic.VampireClans24.Show(embraceResult.Bloodline)
                            });
                        }
                        return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_embrace_done_seat", new object[]
                        {
                            target.Name,
                            sireGeneration,
                            embraceResult.Generation,
                            ZaltaVel.Logic.VampireClans24.Show(embraceResult.Bloodline),
                            embraceResult.SeatId
                        });
                    }
                // Adds inactivity hours to a seated player and reports whether this cost them the
                // seat.
                case "inactive":
                    {
                        string inactiveUsage = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_inactive_usage", new object[]
                        {
                            NameUsage
                        });
                        ZaltaVel.Logic.PlayerRecord target;
                        string[] inactiveArgs;
                        string inactiveError = Target(a, ZaltaVel.Logic.CommandNames.Inactive, inactiveUsage, out target, out inactiveArgs);
                        if (inactiveError != null)
                        {
                            return inactiveError;
                        }
                        double hours;
                        // Hours are parsed as an invariant float, so "2.5" is accepted and "2,5"
                        // returns the usage line.
                        if (!double.TryParse(inactiveArgs[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hours))
                        {
                            return inactiveUsage;
                        }
                        // Only seat holders can be given inactivity, since that is what demotes
                        // them.
                        if (target.SeatId == null)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_inactive_no_seat", new object[]
                            {
                                target.Name
                            });
                        }
                        // Whether the target is online goes to AddInactiveHours together with the
                        // settings S.
                        bool online = FindOnlineByPlayerId(target.PlayerId) != null;
                        ZaltaVel.Logic.InactivityDemotion inactivityDemotion = _register.AddInactiveHours(target.PlayerId, hours, online, S);
                        // The register is saved whether or not a demotion happened.
                        Save();
                        // A non-null demotion carries the seat lost and the generations before and
                        // after.
                        if (inactivityDemotion != null)
                        {
                            return ZaltaVel.Logic.VgLang.T("$vg_cmd_server_inactive_lost", new object[]
                            {
                                target.Name,
                                inactivityDemotion.SeatId,
                                inactivityDemotion.FromGeneration,
                                inactivityDemotion.ToGeneration
                            });
                        }
                        return ZaltaVel.Logic.LangParts.Concat(new string[]
                        {
                            ZaltaVel.Logic.VgLang.T("$vg_cmd_server_inactive_counted", new object[]
                            {
                                target.Name,
                                (target.InactiveSeconds / 3600.0).ToString("0.##"),
                                S.InactiveHoursOnline.ToString("0.##")
                            }),
                            online ? "$vg_cmd_server_inactive_online" : ""
                        });
                    }
                // All three words go to one handler, which gets the caller's player id and the
                // sub-command to tell them apart.
                case "backup":
                case "debug":
                case "restore":
                    return ZaltaVel.Game.Backup.BackupCommands.Run(self.PlayerId, sub, a);
                default:
                    return ZaltaVel.Logic.VgLang.T("$vg_cmd_cmd_usage_line", new object[]
                    {
                        "$vg_modname",
                        "$vg_cmd_cmd_usage"
                    });
            }
        }

        /// <summary>
        /// Used for status display: null or empty becomes "-", and any other text passes through
        /// unchanged.
        /// </summary>
        private static string Show(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "-";
            }
            return s;
        }

        /// <summary>
        /// How many routed messages NoteSpoof has recorded since the last ResetSenderGuard.
        /// </summary>
        internal static int SpoofDropped
        {
            get
            {
                return _spoofDropped;
            }
        }

        /// <summary>
        /// True only when the prefix is installed and the configured scope is not Off.
        /// IsRealAdminSender passes this into the admin decision.
        /// </summary>
        internal static bool SenderVerified
        {
            get
            {
                return _guardInstalled && !(VgConfig22A.Scope == SenderScope.Off);
            }
        }

        /// <summary>
        /// Patches the routed RPC receiver once; the flag makes later calls do nothing. When the
        /// method is missing or patching throws, the flag stays false, SenderVerified stays false,
        /// and a later call will try again.
        /// </summary>
        internal static void InstallSenderGuard()
        {
            if (_guardInstalled)
            {
                return;
            }
            try
            {
                // The method is found by name and by its exact parameter list (ZRpc, ZPackage); a
                // null result means no such overload exists.
                MethodInfo methodInfo = AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC", new Type[] { typeof(ZRpc), typeof(ZPackage) }, null);
                MethodInfo method = AccessTools.Method(typeof(SenderGuardPatch), "Prefix", null, null);
                if (methodInfo == null || method == null)
                {
                    Plugin.Log.LogError("Sender check not installed: ZRoutedRpc.RPC_RoutedRPC(ZRpc, ZPackage) not found. The server believes client-written sender ids.");
                }
                else
                {
                    // In Harmony, a higher priority makes a prefix run earlier, so 800 puts this
                    // check ahead of prefixes at the default priority.
                    new Harmony("qualaren.zaltavel").Patch(methodInfo, new HarmonyMethod(method)
                    {
                        priority = 800
                    }, null, null, null);
                    _guardInstalled = true;
                    Plugin.Log.LogInfo(string.Format("Sender check installed ([Server] SenderCheck = {0}).", VgConfig22A.Scope));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Sender check not installed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Every forged message adds to the counter. The warning, though, is logged only the first
        /// time a given transport uid is seen.
        /// </summary>
        internal static void NoteSpoof(long transportUid, long claimed, int hash)
        {
            _spoofDropped++;
            // Once the set holds more than 1024 uids it is emptied. This keeps memory bounded, at
            // the cost that connections already seen may be warned about once more.
            if (SpoofWarned.Count > 1024)
            {
                SpoofWarned.Clear();
            }
            if (!SpoofWarned.Add(transportUid))
            {
                return;
            }
            string who = transportUid.ToString(CultureInfo.InvariantCulture);
            // Looking up the peer is best effort. Any exception leaves the plain uid as the
            // description.
            try
            {
                ZNetPeer zNetPeer = (ZNet.instance != null) ? ZNet.instance.GetPeer(transportUid) : null;
                if (zNetPeer != null)
                {
                    string host = zNetPeer.m_socket?.GetHostName();
                    who = string.Format("{0} ({1}, {2})", zNetPeer.m_playerName, transportUid, host);
                }
            }
            catch
            {
            }
            Plugin.Log.LogWarning(string.Format("Sender check: dropped a routed message from {0} that claimed to come from peer {1} (method hash {2}{3}). Further forged messages from this connection are dropped silently.", new object[]
            {
                who,
                claimed,
                hash,
                OurRpcHashes.Contains(hash) ? ", a Blóðætt RPC" : ""
            }));
        }

        /// <summary>
        /// Clears only the warning set and the counter. The Harmony patch and the installed flag
        /// are left as they are.
        /// </summary>
        internal static void ResetSenderGuard()
        {
            SpoofWarned.Clear();
            _spoofDropped = 0;
        }

        /// <summary>
        /// Starts from the real admin check and lets AdminView78 decide the effective result. The
        /// testing-as-player query runs only for real admins, because &amp;&amp; stops at a false
        /// realAdmin.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            bool realAdmin = IsRealAdminSender(sender);
            return ZaltaVel.Logic.Admin78.AdminView78.IsEffectiveAdmin(realAdmin, realAdmin && TestingAsPlayer78(sender));
        }

        /// <summary>
        /// Returns false until both networking singletons exist. A sender whose id equals this
        /// node's own routed id counts as local and skips the admin-list lookup.
        /// </summary>
        internal static bool IsRealAdminSender(long sender)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return false;
            }
            bool isLocal = sender == ZRoutedRpc.instance.m_id;
            bool onAdminList = false;
            if (!isLocal)
            {
                // Remote senders are matched against the admin list by their socket host name. A
                // missing name, or any exception during the lookup, counts as not listed.
                try
                {
                    string hostName = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                    onAdminList = (!string.IsNullOrEmpty(hostName) && ZNet.instance.IsAdmin(hostName));
                }
                catch
                {
                    onAdminList = false;
                }
            }
            // The final decision is delegated, combining locality, dedicated host, verified
            // senders, single-player, the cheat flag and the admin-list result.
            return Sender22.IsAdminCaller(isLocal, ZNet.instance.IsDedicated(), SenderVerified, ZNet.IsSinglePlayer, Terminal.m_cheat, onAdminList);
        }

        /// <summary>
        /// The key joins the report kind and the sender id, so each pair gets its own allowance.
        /// Time comes from Unity's real-time clock, which is independent of game time scale.
        /// </summary>
        internal static bool AllowReport(long sender, string what)
        {
            return ReportLimiter.Allow(what + ":" + sender.ToString(CultureInfo.InvariantCulture), Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Same keying as AllowReport, but with a separate limiter, so log reports and other
        /// reports do not use up each other's allowance.
        /// </summary>
        internal static bool AllowLogReport(long sender, string what)
        {
            return LogLimiter.Allow(what + ":" + sender.ToString(CultureInfo.InvariantCulture), Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Records an approval for the downed player and reviver pair, stamped with real time.
        /// TakeReviveApproval later asks for the same pair.
        /// </summary>
        internal static void NoteReviveApproved(long downedPlayerId, long reviverUid)
        {
            Approvals.Record(downedPlayerId, reviverUid, Time.realtimeSinceStartupAsDouble);
        }

        private static bool TakeReviveApproval(long downedPlayerId, long reviverUid)
        {
            return Approvals.Take(downedPlayerId, reviverUid, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Answers false while no register is loaded. Otherwise a player is helpless when torpid or
        /// staked.
        /// </summary>
        internal static bool ServerHelpless(long playerId)
        {
            return _register != null && Helpless(playerId);
        }

        /// <summary>
        /// LairCheckDue combines the pending flag with whether the zone system exists and has
        /// generated its locations. When it is due, the flags are cleared first, so the warning
        /// runs once for each time the check is set pending.
        /// </summary>
        private static void TickLairCheck()
        {
            if (!DedicatedRules.LairCheckDue(_lairCheckPending, ZoneSystem.instance != null, ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated))
            {
                return;
            }
            _lairCheckPending = false;
            _retiredKeysCleaned = false;
            VgBosses.WarnIfNoLairs();
        }

        /// <summary>
        /// Describes where the register and diablerie log live, and what kind of host this is.
        /// Exceptions are swallowed, so a reporting failure cannot interrupt loading the register.
        /// </summary>
        private static void ReportRegisterPlace(bool created)
        {
            try
            {
                bool isDedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
                string message = "Generation register " + (created ? "created" : "loaded") + " at " + _path + " (diablerie log " + _logPath + "); " + DedicatedRules.HostKind(isDedicated, ZNet.IsSinglePlayer) + ".";
                ZaltaVel.Game.Health.HealthHooks.Report("world", message);
                if (isDedicated)
                {
                    Plugin.Log.LogInfo("Dedicated server: " + message + " Admin commands come from clients on adminlist.txt; this server has no local player.");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears this part's session state: the lair flags, both limiters, revive approvals, saga
        /// state and the sender-guard counters.
        /// </summary>
        private static void ResetP22()
        {
            _lairCheckPending = false;
            _retiredKeysCleaned = false;
            ReportLimiter.Clear();
            ResetSaga77();
            LogLimiter.Clear();
            Approvals.Clear();
            ResetSenderGuard();
        }

        private static VgSettings5 S5
        {
            get { return VgConfig5.S; }
        }

        /// <summary>
        /// Only StakedUntil is consulted. A stake parked in PausedStake while the player is offline
        /// does not count here until GreetP5 moves it back.
        /// </summary>
        internal static bool IsServerStaked(long playerId)
        {
            long end;
            return StakedUntil.TryGetValue(playerId, out end) && StakeRules.IsStaked(end, VgState.NowTicks());
        }

        private static bool Helpless(long playerId)
        {
            return IsServerTorpid(playerId) || IsServerStaked(playerId);
        }

        /// <summary>
        /// Drops all stake, staker, channel, drag and paused-stake bookkeeping.
        /// </summary>
        private static void ShutdownP5()
        {
            StakedUntil.Clear();
            StakerOf.Clear();
            Channels.Clear();
            Dragging.Clear();
            PausedStake.Clear();
        }

        /// <summary>
        /// Runs each server tick. The online player ids are gathered once, and offline players lose
        /// their drag entries.
        /// </summary>
        private static void TickP5()
        {
            long now = VgState.NowTicks();
            HashSet<long> online = new HashSet<long>(_online.Select((OnlinePlayer x) => x.PlayerId));
            foreach (long key in Dragging.Keys.Where((long k) => !online.Contains(k)).ToList())
            {
                Dragging.Remove(key);
            }
            // ToList takes a copy, so entries can be removed while looping. An offline player with
            // time left has the remaining ticks parked, e.g. end 1000 at now 400 parks 600. Any
            // expired stake, online or offline, goes to Wake28.
            foreach (KeyValuePair<long, long> kv in StakedUntil.ToList())
            {
                if (!online.Contains(kv.Key) && kv.Value > now)
                {
                    PausedStake[kv.Key] = kv.Value - now;
                    StakedUntil.Remove(kv.Key);
                    Plugin.Log.LogInfo(_register.Get(kv.Key)?.Name + " left while staked; the stake resumes at next login.");
                    continue;
                }
                if (kv.Value <= now)
                {
                    Wake28(kv.Key, WakeKind.Timer, 0L, "");
                    Plugin.Log.LogInfo(_register.Get(kv.Key)?.Name + " is no longer staked (time ran out).");
                }
            }
            TickChannels();
            // Each later subsystem tick is wrapped on its own, so an exception in one is logged
            // and the rest still run.
            try
            {
                TickEmbraceWindows();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Embrace window tick failed: " + ex.Message);
            }
            try
            {
                ZaltaVel.Game.Villages.VillagesModule.ServerTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Villages server tick failed: " + ex.Message);
            }
            try
            {
                ZaltaVel.Game.Vcb51.Vcb51Game.ServerTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("ValheimCityBuilder server tick failed: " + ex.Message);
            }
        }

        /// <summary>
        /// On login, a parked stake resumes with the same remaining time, e.g. 600 parked at now
        /// 5000 gives an end of 5600. A staked player is then sent the end tick and the staker's
        /// id, or zero when no staker is recorded.
        /// </summary>
        private static void GreetP5(OnlinePlayer o)
        {
            long pausedTicks;
            if (PausedStake.TryGetValue(o.PlayerId, out pausedTicks))
            {
                PausedStake.Remove(o.PlayerId);
                StakedUntil[o.PlayerId] = VgState.NowTicks() + pausedTicks;
            }
            if (IsServerStaked(o.PlayerId))
            {
                long stakerPlayerId;
                VgNet.ToPeer(o.Uid, "VG_Staked", VgNet.Pkg(new object[]
                {
                    StakedUntil[o.PlayerId],
                    StakerOf.TryGetValue(o.PlayerId, out stakerPlayerId) ? stakerPlayerId : 0L
                }));
            }
        }

        /// <summary>
        /// Passed to StakeRules as the cap in both save and restore.
        /// </summary>
        private static long MaxStakeTicks
        {
            get { return VgConfig28.MaxWakeTicks; }
        }

        /// <summary>
        /// Writes each non-null record's remaining stake time, worked out by StakeRules from the
        /// live or parked state, so a save keeps stakes across restarts.
        /// </summary>
        private static void SyncStakesToRegister()
        {
            if (_register == null)
            {
                return;
            }
            long nowTicks = VgState.NowTicks();
            long maxWake = MaxStakeTicks;
            foreach (PlayerRecord playerRecord in _register.Data.Players.Values)
            {
                if (playerRecord != null)
                {
                    long end;
                    bool active = StakedUntil.TryGetValue(playerRecord.PlayerId, out end);
                    long pausedTicks;
                    bool paused = PausedStake.TryGetValue(playerRecord.PlayerId, out pausedTicks);
                    playerRecord.StakeRemainingTicks = StakeRules.RemainingToSave(playerRecord.IsVampire, active, end, nowTicks, paused, pausedTicks, playerRecord.StakeRemainingTicks, maxWake);
                }
            }
        }

        /// <summary>
        /// Stakes read from saved records go into PausedStake rather than StakedUntil, so they only
        /// start running again when the vampire next logs in.
        /// </summary>
        private static void RestoreStakesFromRegister()
        {
            if (_register == null)
            {
                return;
            }
            long maxWake = MaxStakeTicks;
            int resumed = 0;
            foreach (PlayerRecord playerRecord in _register.Data.Players.Values)
            {
                if (playerRecord != null)
                {
                    long remaining = StakeRules.ResumeAfterRestart(playerRecord.IsVampire, playerRecord.StakeRemainingTicks, maxWake);
                    if (remaining > 0L)
                    {
                        PausedStake[playerRecord.PlayerId] = remaining;
                        resumed++;
                    }
                }
            }
            if (resumed > 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} stake(s) from before the restart resume at the staked vampire's next login.", resumed));
            }
        }

        /// <summary>
        /// Returns 0 for a null ZDO. Otherwise HealthOrFull is given whether a stored health value
        /// was found, that value, and the max health.
        /// </summary>
        private static float ZdoHealth(ZDO zdo)
        {
            if (zdo == null)
            {
                return 0f;
            }
            float health;
            return StakeRules.HealthOrFull(zdo.GetFloat(ZDOVars.s_health, out health), health, ZdoMaxHealth(zdo));
        }

        private static float ZdoMaxHealth(ZDO zdo)
        {
            if (zdo == null)
            {
                return 0f;
            }
            // When no max health is stored on the ZDO, 25 is used.
            return zdo.GetFloat(ZDOVars.s_maxHealth, 25f);
        }

        internal static void OnMistEscapeRequest(long sender, ZPackage pkg)
        {
            OnlinePlayer onlinePlayer;
            PlayerRecord playerRecord;
            if (!Ready(sender, out onlinePlayer, out playerRecord))
            {
                return;
            }
            // Two floats are read in this order, the client's current health and then its max
            // health, so the sender has to write them in the same order.
            float num = pkg.ReadSingle();
            float num2 = pkg.ReadSingle();
            if (onlinePlayer.Zdo != null)
            {
                num2 = onlinePlayer.Zdo.GetFloat(ZDOVars.s_maxHealth, num2);
            }
            float num3 = ZdoHealth(onlinePlayer.Zdo);
            // The client reports its own health and max health, and the server's stored max health
            // replaces the reported one when present. When the server has a health value and the
            // two differ by more than the larger of 5 points or 10% of the max,
            // the server value is used instead. Example: max 200 gives a tolerance of 20, so a
            // client claim of 50 against a server value of 80 (off by 30) is replaced by 80.
            if (num3 > 0f && System.Math.Abs(num3 - num) > System.Math.Max(5f, num2 * 0.1f))
            {
                num = num3;
            }
            // The caller must be a vampire both in the register and on the ZDO. Being torpid or
            // staked, blocked from escaping, or downed all count as helpless.
            MistEscapeCheck mistEscapeCheck = MistRules.CanEscape(playerRecord.IsVampire && VgState.VampirizmVampire(onlinePlayer.Zdo), false, num, num2, S5.MistEscapeHealthFraction, Helpless(onlinePlayer.PlayerId) || VgState.EscapeBlocked(onlinePlayer.Zdo) || DownedModule.IsDowned(onlinePlayer.Zdo), playerRecord.MistCooldownUntilUtc, NowUtc, VgState.InMist(onlinePlayer.Zdo), false, false);
            string text;
            if (mistEscapeCheck == MistEscapeCheck.Ok)
            {
                // Even when the rules allow an escape, a ward nearby refuses it, and the cooldown
                // is not started.
                if (ZaltaVel.Game.Gear.GearServer.MistWarded(onlinePlayer.Zdo))
                {
                    VgNet.ToPeer(onlinePlayer.Uid, "VG_MistEscapeReply", VgNet.Pkg(new object[]
                    {
                        false,
                        "$vg_msg_gear_mistwarded"
                    }));
                    Plugin.Log.LogInfo("Mist Escape: " + onlinePlayer.Name + " refused (holy ward of a hunter's cape nearby).");
                    return;
                }
                // The grant is noted with the previous cooldown time, before the new one
                // overwrites it. The new cooldown is the configured minutes as adjusted by
                // Havens37 for the player's coffin bonus.
                NoteMistEscapeGranted(onlinePlayer.PlayerId, playerRecord.MistCooldownUntilUtc);
                playerRecord.MistCooldownUntilUtc = MistRules.CooldownUntil(NowUtc, Havens37.MistMinutes(S5.MistEscapeCooldownMinutes, CoffinBonus37(onlinePlayer.PlayerId)));
                Save();
                VgNet.ToPeer(onlinePlayer.Uid, "VG_MistEscapeReply", VgNet.Pkg(new object[]
                {
                    true,
                    ""
                }));
                RevealCheck(onlinePlayer.Uid, "mist_escape");
                Plugin.Log.LogInfo(string.Format("Mist Escape: {0} at {1}; next escape in {2:0} min.", onlinePlayer.Name, Fmt(onlinePlayer.Zdo.GetPosition()), S5.MistEscapeCooldownMinutes));
                return;
            }
            if (mistEscapeCheck == MistEscapeCheck.OnCooldown)
            {
                // Remaining cooldown is rounded up to whole minutes, so 90 seconds left shows as
                // 2.
                text = ZaltaVel.Logic.VgLang.T("$vg_msg_mist_not_ready_min", new object[]
                {
                    System.Math.Ceiling((playerRecord.MistCooldownUntilUtc - NowUtc) / 60.0)
                });
            }
            else
            {
                // Every other refusal is turned into text by VgMist.Explain.
                text = VgMist.Explain(mistEscapeCheck);
            }
            VgNet.ToPeer(onlinePlayer.Uid, "VG_MistEscapeReply", VgNet.Pkg(new object[]
            {
                false,
                text
            }));
        }
    }
}
