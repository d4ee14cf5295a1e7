/*
 * Adds the trading caravans to the game loop and runs their client side. Update ticks the caravans
 * on the server and, on every peer, walks the creatures that peer owns. OnJob stores the last
 * escort job for one board, which Section and Buttons write into the trader's board; Take sends
 * the escort request, and OnTaken and OnPaid handle the server's answers. Walk copies each owned
 * creature's walk point from its ZDO into its MonsterAI, remembering what it sent to avoid
 * repeating it. The remaining helpers read the trader's away and visit flags from its ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game.Board40;
using ZaltaVel.Game.Village55;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Game.Village54
{
    // L54.2 - trading caravans and the escort job on the trader's board.
    internal static class Module54_2
    {
        internal static void Bind(ConfigFile cfg)
        {
            Config54_2.Bind(cfg);
        }

        internal static void Install()
        {
        }
        internal static readonly Type[] Patches = System.Array.Empty<Type>();

        // the server ticks the caravans, every client walks the creatures it owns
        internal static void Update()
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    VgServer.TickCaravans54_2();
                }
                CaravanClient54_2.Walk();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Trading caravans: " + ex.Message); }
        }
    }
    // --- the client half of the trading caravans: the job section on the trader's board and the
    // escort walk ---
    internal static class CaravanClient54_2
    {
        internal const float WalkRewrite = 1f;
        private const float ReapplySeconds = 10f;   // the patrol order is reasserted on this clock

        /// <summary>
        /// _board is the board the stored job belongs to, _has marks that a job exists, and _mine
        /// marks that the local player took it.
        /// </summary>
        private static ZDOID _board = ZDOID.None;
        private static bool _has, _mine;
        private static int _destKind, _metres, _coins, _standing, _escorts, _phase;
        /// <summary>
        /// The fields are read in a fixed order that has to match how the package was written.
        /// Distance, coins, standing and escorts are clamped to at least 0; the destination kind
        /// and the phase are stored as sent.
        /// </summary>
        internal static void OnJob(long sender, ZPackage pkg)
        {
            _board = pkg.ReadZDOID();
            _has = pkg.ReadBool();
            _destKind = pkg.ReadInt();
            _metres = Math.Max(0, pkg.ReadInt());
            _coins = Math.Max(0, pkg.ReadInt());
            _standing = Math.Max(0, pkg.ReadInt());
            _mine = pkg.ReadBool();
            _escorts = Math.Max(0, pkg.ReadInt());
            _phase = pkg.ReadInt();
        }
        /// <summary>
        /// The last patrol point given to each creature: Applied holds caravan members, Released
        /// holds all other creatures.
        /// </summary>
        private static readonly Dictionary<ZDOID, UnityEngine.Vector3> Applied = new Dictionary<ZDOID, UnityEngine.Vector3>();
        private static readonly Dictionary<ZDOID, UnityEngine.Vector3> Released = new Dictionary<ZDOID, UnityEngine.Vector3>();

        /// <summary>
        /// Writes nothing unless the stored job belongs to this board. When standing is 0, the
        /// reward line shows coins only; phase 2 adds the on-road line.
        /// </summary>
        internal static void Section(System.Text.StringBuilder sb, ZDOID board)
        {
            if (board != _board || !_has)
            {
                return;
            }
            sb.Append("<b><color=#FFB75B>").Append(VgText.L("$vg_l542_board_head")).Append("</color></b>\n");
            sb.Append(VgText.Resolve(VgLang.T("$vg_l542_board_job",
                VgText.L(Takeover43b.KindToken((Logic.Settlements43.PlaceKind43)_destKind)), _metres))).Append('\n');
            sb.Append(VgText.Resolve(_standing > 0
                ? VgLang.T("$vg_l542_board_reward", _coins, _standing)
                : VgLang.T("$vg_l542_board_reward_coins", _coins))).Append('\n');
            if (_phase == 2)
            {
                sb.Append(VgText.L("$vg_l542_board_on_road")).Append('\n');
            }
            if (_mine)
            {
                sb.Append(VgText.Resolve(VgLang.T("$vg_l542_board_taken", _escorts))).Append('\n');
            }
            sb.Append('\n');
        }

        /// <summary>
        /// The escort button is offered only for a job on this board that the local player has not
        /// already taken.
        /// </summary>
        internal static void Buttons(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>> buttons, ZDOID board)
        {
            if (board != _board || !_has || _mine)
            {
                return;
            }
            buttons.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>(
                VgText.L("$vg_l542_btn_escort"), () => { Take(board); }));
        }

        private static float _nextSend;
        /// <summary>
        /// Requests are spaced at least 1 s apart, and none is sent without a local player or a
        /// board.
        /// </summary>
        internal static void Take(ZDOID board)
        {
            if (Player.m_localPlayer == null || board.IsNone() || Time.time < _nextSend)
            {
                return;
            }
            _nextSend = Time.time + 1f;
            VgNet.ToServer("VG_L542EscortTake", VgNet.Pkg(board));
        }

        internal static void OnTaken(long sender, ZPackage pkg)
        {
            ZDOID board = pkg.ReadZDOID();
            var verdict = (EscortVerdict54)pkg.ReadInt();
            if (Player.m_localPlayer == null)
            {
                return;
            }
            // An empty token means the verdict needs no message.
            string tok = Caravans54_2.RefusalToken(verdict);
            if (tok.Length > 0)
            {
                VgClient.Show(VgText.L(tok));
            }
            // a taken contract changes the very board being read: reread it at once
            if (verdict == EscortVerdict54.Ok && BoardWindow40.Kind == "mission")
            {
                ZaltaVel.Settlements.Part43b3.MissionClient43b3.Reread(board);
            }
        }

        internal static void OnPaid(long sender, ZPackage pkg)
        {
            // The reward is clamped to 0..1,000,000. The standing gain is read and discarded,
            // which keeps the read order intact.
            int coins = Math.Max(0, Math.Min(pkg.ReadInt(), 1000000));   // clamped reward
            bool done = pkg.ReadBool();
            pkg.ReadInt();   // standing gain, not used here
            if (Player.m_localPlayer == null)
            {
                return;
            }
            // A failed escort shows the failure message and pays nothing.
            if (!done)
            {
                VgClient.Show(VgText.L("$vg_l542_msg_failed"));
                return;
            }
            // If giving the coins throws, a warning is logged and the paid message is still shown.
            try { ZaltaVel.Settlements.Part43b3.MissionClient43b3.GiveCoins(Player.m_localPlayer, coins); }
            catch (Exception ex) { Plugin.Log.LogWarning("Escort: reward not given: " + ex.Message); }
            VgClient.Show(VgText.Resolve(VgLang.T("$vg_l542_msg_paid", coins)));
        }

        // --- the escort walk: the patrol order for every owned creature with a walk point ---
        private static float _nextWalk, _nextReapply;
        /// <summary>
        /// Runs at most every 2 s. Applied is cleared every 10 s, so members get their order sent
        /// again. Released is cleared only past 256 entries, so other creatures get an order once
        /// per new point. Creatures that Module55_6.Walk handles, and those with a zero walk point,
        /// are skipped.
        /// </summary>
        internal static void Walk()
        {
            if (Time.time < _nextWalk)
            {
                return;
            }
            _nextWalk = Time.time + 2f;
            if (Time.time >= _nextReapply)
            {
                Applied.Clear();   // every 10 s the order is sent again
                _nextReapply = Time.time + ReapplySeconds;
            }
            if (Released.Count > 256)
            {
                Released.Clear();
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer())
                {
                    continue;
                }
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    continue;
                }
                ZDO z = nv.GetZDO();
                if (Module55_6.Walk(c, z))
                {
                    continue;
                }
                Vector3 w = z.GetVec3("vg_l542_walk", Vector3.zero);
                if (w == Vector3.zero)
                {
                    continue;
                }
                // A non-zero member value puts the creature in Applied; any other creature goes in
                // Released.
                var book = (z.GetLong("vg_l542_member", 0L) != 0L) ? Applied : Released;
                if (book.TryGetValue(z.m_uid, out Vector3 prev) && prev == w)
                {
                    continue;
                }
                MonsterAI m = c.GetComponent<MonsterAI>();
                if (m == null)
                {
                    continue;
                }
                // The follow target is cleared first, so the creature moves to the patrol point
                // instead of following someone.
                m.SetFollowTarget(null);
                m.SetPatrolPoint(w);
                book[z.m_uid] = w;
            }
        }

        // --- the trader's state, read from its ZDO ---
        private static ZDO ZdoOf(UnityEngine.Component trader)
        {
            ZNetView nv = trader != null ? trader.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return null;
            }
            return nv.GetZDO();
        }

        /// <summary>
        /// True when the trader's ZDO holds a non-zero away value; false when the trader has no
        /// valid ZDO.
        /// </summary>
        internal static bool Away(UnityEngine.Component trader)
        {
            return (ZdoOf(trader)?.GetLong("vg_l542_away", 0L) ?? 0L) != 0L;
        }

        internal static bool Visiting(UnityEngine.Component trader)
        {
            return (ZdoOf(trader)?.GetLong("vg_l542_visit", 0L) ?? 0L) != 0L;
        }

        /// <summary>
        /// Null when the trader is not visiting, or when the stored biome number is not defined in
        /// TradeBiome43.
        /// </summary>
        internal static TradeBiome43? VisitBiome(UnityEngine.Component trader)
        {
            ZDO z = ZdoOf(trader);
            if (z == null || z.GetLong("vg_l542_visit", 0L) == 0L)
            {
                return null;
            }
            int b = z.GetInt("vg_l542_vbiome", 0);
            return System.Enum.IsDefined(typeof(TradeBiome43), b) ? (TradeBiome43?)b : null;
        }


        /// <summary>
        /// An away trader gets the away message; any other closed trader gets the general closed
        /// message.
        /// </summary>
        internal static string ClosedToken(UnityEngine.Component trader)
        {
            return Away(trader) ? "$vg_l542_trader_away" : "$vg_msg_p43b3_trader_closed";
        }

        /// <summary>
        /// Forgets the stored job and the walk bookkeeping. The send and walk timers are reset, so
        /// the next Take and Walk can run at once.
        /// </summary>
        internal static void Reset()
        {
            _board = ZDOID.None;
            _has = _mine = false;
            Applied.Clear();
            Released.Clear();
            _nextSend = _nextWalk = 0f;
        }
    }
}
