/*
 * Runs settlement jobs offered on a board. Update drives a server-side work tick only on a server,
 * and on every peer a loop that steers recruited settlers toward a target stored in their ZDO. On
 * the client, the board's section and buttons read a cached copy of one job, which OnJob fills
 * from a network package. Take and HandIn send requests, and OnTaken, OnLoad, OnResult and OnEnd
 * apply the server's replies: pinning or unpinning the map, giving or removing items and paying
 * coins. Section and Buttons show something only for the board whose ZDOID arrived last in OnJob,
 * and Reset clears that cache and every pin.
 */
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village56;

namespace ZaltaVel.Game.Village55
{
    // Settlement work: the config, the server's tick and the walk-back of settlers to their jobs.
    internal static class Module55_3
    {
        /// <summary>
        /// Hands the config file to Config55_3 for binding.
        /// </summary>
        internal static void Bind(ConfigFile cfg) { Config55_3.Bind(cfg); }
        internal static void Update()
        {
            try
            {
                // The work tick runs only on a server, while the walk-back runs on every peer and
                // its own owner check picks which peer acts. An exception in either is logged as a
                // warning and swallowed, so later frames still run.
                if (ZNet.instance != null && ZNet.instance.IsServer()) VgServer.TickWork55_3();
                WorkWalk55_3.Update();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Settlement work: " + e.Message); }
        }
        /// <summary>
        /// An empty array, so no patch type is listed for this module.
        /// </summary>
        internal static readonly System.Type[] Patches = new System.Type[0];
    }

    // Walks each recruited settler to the spot of its job, re-applied now and then so a stop does
    // not lose it.
    internal static class WorkWalk55_3
    {
        /// <summary>
        /// _next limits the settler scan to once every 2 seconds; _nextReapply clears Applied every
        /// 10 seconds, so a settler already given its point is given it again on the next scan
        /// after that.
        /// </summary>
        private static float _next, _nextReapply;
        private static readonly System.Collections.Generic.Dictionary<ZDOID, Vector3> Applied =
            new System.Collections.Generic.Dictionary<ZDOID, Vector3>();
        internal static void Update()
        {
            // With Time.time at 12.3 the next scan is at 14.3, and every call before that returns
            // at once.
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            // Periodically forget what was applied, so a settler who stopped is walked back.
            if (Time.time >= _nextReapply) { Applied.Clear(); _nextReapply = Time.time + 10f; }
            // Skips settlers that are null, not recruited, without a valid ZNetView, or owned by
            // another peer, so only the owning peer steers each one.
            foreach (Settlements.Npcs.SettlerRecruitable se in Settlements.Npcs.SettlerRecruitable.Instances)
            {
                if (se == null || se.State != Settlements.Npcs.RecruitState.Recruited) continue;
                ZNetView nv = se.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                ZDO z = nv.GetZDO();
                // The walk target is read from the settler's ZDO under vg_l553_walk; Vector3.zero
                // stands for no target, so a point exactly at the world origin is treated as none.
                Vector3 p = z.GetVec3("vg_l553_walk", Vector3.zero);
                if (p == Vector3.zero) continue;
                // Applied keeps the last point set per ZDO id, so the same point is not set again
                // before the 10-second clear, while a changed point is set on the next scan.
                Vector3 done; if (Applied.TryGetValue(z.m_uid, out done) && done == p) continue;
                MonsterAI ai = se.GetComponent<MonsterAI>();
                if (ai == null) continue;
                // The target becomes the MonsterAI patrol point; a settler without MonsterAI is
                // skipped and not recorded in Applied.
                ai.SetPatrolPoint(p);
                Applied[z.m_uid] = p;
            }
        }
    }

    // The board's part: what to show, the buttons, and the messages back.
    internal static class WorkClient55_3
    {
        /// <summary>
        /// Cache of the last job package: _has says a job exists, _mine that the local player holds
        /// it, and _loaded picks the hand-in hint and button over the go hint.
        /// </summary>
        private static bool _has, _mine, _loaded;
        // _state: 0 ready, 2 completed, 3 failed.
        private static int _kind, _metres, _coins, _standing, _takers, _state, _count;
        private static string _item = "";
        private static string _spot = "";
        private static ZDOID _board = ZDOID.None;
        private static long _jobId;
        /// <summary>
        /// Spaces Take and HandIn requests at least one second apart; Reset sets it back to 0.
        /// </summary>
        private static float _nextSend;
        /// <summary>
        /// Map pins keyed by job id; Pin refuses an id already present, so each job has at most one
        /// pin, and Unpin removes the entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, Minimap.PinData> Pins =
            new System.Collections.Generic.Dictionary<long, Minimap.PinData>();

        /// <summary>
        /// Fields are read in a fixed order that must match the sender's write order: board, has,
        /// kind, spot token, metres, coins, standing, mine, takers, state, loaded, spot x and z,
        /// job id, item, count.
        /// </summary>
        internal static void OnJob(long sender, ZPackage pkg)
        {
            _board = pkg.ReadZDOID();
            _has = pkg.ReadBool();
            _kind = pkg.ReadInt();
            _spot = pkg.ReadString() ?? "";
            _metres = System.Math.Max(0, pkg.ReadInt());
            // Coins are clamped to 0..100000, so 250000 is shown as 100000 and -5 as 0; metres,
            // standing and takers are only raised to 0 when negative.
            _coins = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 100000));
            _standing = System.Math.Max(0, pkg.ReadInt());
            _mine = pkg.ReadBool(); _takers = System.Math.Max(0, pkg.ReadInt());
            _state = pkg.ReadInt(); _loaded = pkg.ReadBool();
            float spotX = pkg.ReadSingle(), spotZ = pkg.ReadSingle();
            _jobId = pkg.ReadLong();
            _item = pkg.ReadString() ?? "";
            // Never negative.
            _count = System.Math.Max(0, pkg.ReadInt());
            // A job that exists, is neither completed nor failed, and is held by this player is
            // pinned at spot x,z; any other package removes that job id's pin if it has one.
            // Repeated packages keep a single pin.
            if (_has && _state != 2
                     && _state != 3 && _mine) Pin(_jobId, spotX, spotZ);
            else if (_jobId != 0) Unpin(_jobId);
        }

        /// <summary>
        /// Writes nothing unless the board asked about is the one whose job was received last and a
        /// job exists.
        /// </summary>
        internal static void Section(System.Text.StringBuilder sb, ZDOID board)
        {
            if (board != _board || !_has) return;
            var kind = (ZaltaVel.Logic.Village55.WorkJobKind55_3)_kind;
            string spot = VgText.L(ZaltaVel.Logic.Village55.WorkJobs55_3.SpotToken(_spot));
            sb.Append("<b><color=#FFB75B>").Append(VgText.L("$vg_l553_board_head")).Append("</color></b>\n");
            // A Bring job names count and item: the shared name localised when SharedName finds it
            // and Localization is ready, else the raw prefab string. Other kinds show only spot
            // and metres.
            if (kind == ZaltaVel.Logic.Village55.WorkJobKind55_3.Bring)
            { string sh = Settlements.Npcs.SettlerWork.SharedName(_item); string disp = sh != null && Localization.instance != null ? Localization.instance.Localize(sh) : _item;
                sb.Append(VgText.Resolve(ZaltaVel.Logic.VgLang.T(ZaltaVel.Logic.Village55.WorkJobs55_3.KindToken(kind), _count, disp, spot, _metres))).Append('\n'); }
            else sb.Append(VgText.Resolve(ZaltaVel.Logic.VgLang.T(ZaltaVel.Logic.Village55.WorkJobs55_3.KindToken(kind), spot, _metres))).Append('\n');
            // Standing is named only when above zero; otherwise the coins-only reward line is
            // used.
            sb.Append(VgText.Resolve(_standing > 0
                ? ZaltaVel.Logic.VgLang.T("$vg_l553_reward", _coins, _standing)
                : ZaltaVel.Logic.VgLang.T("$vg_l553_reward_coins", _coins))).Append('\n');
            // Completed and failed states take the place of the taken line, and the takers count
            // is shown only to the holder.
            if (_state == 2) sb.Append(VgText.L("$vg_l553_state_done")).Append('\n');
            else if (_state == 3) sb.Append(VgText.L("$vg_l553_state_failed")).Append('\n');
            else if (_mine) sb.Append(VgText.Resolve(ZaltaVel.Logic.VgLang.T("$vg_l553_taken", _takers))).Append('\n');
            // The hint is only for the holder of a ready Bring job; it says to hand in once the
            // load was given, else to go.
            if (_mine && kind == ZaltaVel.Logic.Village55.WorkJobKind55_3.Bring
                && _state == 0) sb.Append(VgText.L(_loaded ? "$vg_l553_hint_handin" : "$vg_l553_hint_go")).Append('\n');
            sb.Append('\n');
        }

        internal static void Buttons(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>> buttons, ZDOID board)
        {
            // Nothing is added on another board, without a job, or once it is over. A job not held
            // yields only Take; a held Bring job that is loaded yields Hand in; any other held job
            // adds no button.
            if (board != _board || !_has || _state == 2
                || _state == 3) return;   // over
            if (!_mine) { buttons.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>(VgText.L("$vg_l553_btn_take"), delegate { Take(board); })); return; }
            if (_kind == (int)ZaltaVel.Logic.Village55.WorkJobKind55_3.Bring && _loaded)
                buttons.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>(VgText.L("$vg_l553_btn_handin"), delegate { HandIn(board); }));
        }

        private static void Take(ZDOID board)
        {
            // Drops the click with no local player, no board, or within one second of the last
            // request.
            if (Player.m_localPlayer == null || board.IsNone() || Time.time < _nextSend) return;
            _nextSend = Time.time + 1f;
            VgNet.ToServer("VG_L553Take", VgNet.Pkg(board));
        }

        private static void HandIn(ZDOID board)
        {
            Player p = Player.m_localPlayer;
            if (p == null || board.IsNone() || Time.time < _nextSend) return;
            // What we say we carry, checked before we bother the server (its count is authoritative).
            string shared = Settlements.Npcs.SettlerWork.SharedName(_item);
            // An item whose shared name is unknown counts as zero carried. With _count 10 and 7
            // carried, the no-goods message shows and nothing is sent; with 12 carried, 12 is
            // sent.
            int have = shared != null ? p.GetInventory().CountItems(shared) : 0;
            if (have < _count) { VgClient.Show(VgText.L("$vg_l553_no_goods")); return; }
            _nextSend = Time.time + 1f;
            VgNet.ToServer("VG_L553HandIn", VgNet.Pkg(board, have));
        }

        internal static void OnTaken(long sender, ZPackage pkg)
        {
            // Reply to Take: every field is read before anything is decided. A refusal shows its
            // token's text unless the token is empty; Ok pins the spot and, when the board window
            // shows missions, rereads that board.
            ZDOID board = pkg.ReadZDOID();
            var v = (ZaltaVel.Logic.Village55.WorkJobVerdict55_3)pkg.ReadInt();
            long jobId = pkg.ReadLong();
            int kind = pkg.ReadInt();
            string item = pkg.ReadString();
            float sx = pkg.ReadSingle(), sy = pkg.ReadSingle(), sz = pkg.ReadSingle();
            if (Player.m_localPlayer == null) return;
            if (v != ZaltaVel.Logic.Village55.WorkJobVerdict55_3.Ok)
            { string msg = ZaltaVel.Logic.Village55.WorkJobs55_3.RefusalToken(v); if (msg.Length > 0) VgClient.Show(VgText.L(msg)); return; }
            Pin(jobId, sx, sz);
            VgClient.Show(VgText.L("$vg_l553_msg_taken"));
            if (ZaltaVel.Game.Board40.BoardWindow40.Kind == "mission")
                ZaltaVel.Settlements.Part43b3.MissionClient43b3.Reread(board);
        }

        internal static void OnLoad(long sender, ZPackage pkg)
        {
            // The job id is read only to move past it.
            pkg.ReadLong();
            string itemPrefab = pkg.ReadString();
            // Count is clamped to 0..200 and nothing is given at zero; the prefab name must pass
            // Missions43b.IsName before Give runs.
            int count = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 200));
            Player p = Player.m_localPlayer;
            if (p == null || count <= 0 || !ZaltaVel.Logic.Settlements43.Missions43b.IsName(itemPrefab)) return;
            try { Give(p, itemPrefab, count); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Work-spot job: the load was not given: " + e.Message); return; }   // nothing shown, nothing lost
            string shared = Settlements.Npcs.SettlerWork.SharedName(itemPrefab);
            VgClient.Show(VgText.Resolve(ZaltaVel.Logic.VgLang.T("$vg_l553_msg_load", count, shared != null && Localization.instance != null ? Localization.instance.Localize(shared) : itemPrefab)));
        }

        internal static void OnEnd(long sender, ZPackage pkg)
        {
            // The pin is removed first, even without a local player. A paid end gives the coins,
            // clamped to 0..100000, and shows the paid message even if giving threw; an unpaid end
            // shows the text for its reason.
            long jobId = pkg.ReadLong();
            bool paid = pkg.ReadBool();
            int coins = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 100000));
            var reason = (ZaltaVel.Logic.Village55.WorkJobEnd55_3)pkg.ReadInt();
            Unpin(jobId);
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (paid)
            {
                try { Settlements.Part43b3.MissionClient43b3.GiveCoins(p, coins); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Work-spot job: reward not given: " + e.Message); }
                VgClient.Show(VgText.Resolve(ZaltaVel.Logic.VgLang.T("$vg_l553_msg_paid", coins)));
                return;
            }
            VgClient.Show(VgText.L(ZaltaVel.Logic.Village55.WorkJobs55_3.EndToken(reason)));
        }

        // The server's answer to a hand-in: on success the goods leave the inventory.
        internal static void OnResult(long sender, ZPackage pkg)
        {
            ZDOID board = pkg.ReadZDOID();
            var v = (ZaltaVel.Logic.Village55.WorkJobVerdict55_3)pkg.ReadInt();
            string itemPrefab = pkg.ReadString();
            // Clamped to 0..9999, and further below to what the inventory holds: with 10 asked and
            // 7 held, 7 are removed.
            int removeCount = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 9999));
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (v != ZaltaVel.Logic.Village55.WorkJobVerdict55_3.Ok)
            { string msg = ZaltaVel.Logic.Village55.WorkJobs55_3.RefusalToken(v); if (msg.Length > 0) VgClient.Show(VgText.L(msg)); return; }
            string shared = Settlements.Npcs.SettlerWork.SharedName(itemPrefab);
            try { if (shared != null && removeCount > 0) p.GetInventory().RemoveItem(shared, System.Math.Min(removeCount, p.GetInventory().CountItems(shared))); }   // stack, not one
            catch (System.Exception e) { Plugin.Log.LogWarning("Work-spot job: the load was not taken: " + e.Message); }
            if (ZaltaVel.Game.Board40.BoardWindow40.Kind == "mission")
                ZaltaVel.Settlements.Part43b3.MissionClient43b3.Reread(board);
        }

        /// <summary>
        /// Gives nothing for an unknown prefab. Items go in chunks of the prefab's max stack size,
        /// at least 1, so 120 of a 50-stack tries 50, 50 and 20. Once a chunk cannot be added,
        /// everything still left goes to AdminClient26.Drop with the player and the loop ends.
        /// </summary>
        private static void Give(Player p, string itemPrefab, int count)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefab) : null;
            if (item == null) return;
            Inventory inv = p.GetInventory();
            ItemDrop idrop = item.GetComponent<ItemDrop>();
            int stack = idrop != null && idrop.m_itemData?.m_shared != null ? System.Math.Max(1, idrop.m_itemData.m_shared.m_maxStackSize) : 1;
            int left = count;
            while (left > 0)
            {
                int chunk = System.Math.Min(left, stack);
                if (inv != null && inv.CanAddItem(item, chunk) && inv.AddItem(itemPrefab, chunk, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false) != null) left -= chunk;
                else { ZaltaVel.Game.Admin26.AdminClient26.Drop(item, left, p); left = 0; }
            }
        }

        private static void Pin(long id, float x, float z)
        {
            // An id of 0, an id already pinned, or no minimap does nothing. The pin height is the
            // ground height at x,z, left at 0 if that lookup fails; any failure is logged at debug
            // level and leaves no entry in Pins.
            if (id == 0 || Pins.ContainsKey(id) || Minimap.instance == null) return;
            try
            {
                float gy = 0f;
                try { if (ZoneSystem.instance != null) gy = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)); } catch { }
                Pins[id] = Minimap.instance.AddPin(new Vector3(x, gy, z), Minimap.PinType.Icon3,
                    VgText.L("$vg_l553_pin"), false, false);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Work-spot pin: " + e.Message); }
        }

        private static void Unpin(long id)
        {
            // An unknown id does nothing; the entry is removed before RemovePin, so a failing
            // RemovePin still leaves Pins without it.
            Minimap.PinData pin; if (!Pins.TryGetValue(id, out pin)) return;
            Pins.Remove(id);
            try { if (Minimap.instance != null && pin != null) Minimap.instance.RemovePin(pin); } catch { }
        }

        internal static void Reset()
        {
            // The keys are copied first because Unpin removes from Pins during the loop. The other
            // job fields keep their values, but Section and Buttons show nothing while _has is
            // false.
            foreach (long id in new System.Collections.Generic.List<long>(Pins.Keys)) Unpin(id);
            _board = ZDOID.None; _loaded = _mine = _has = false; _nextSend = 0f;
        }
    }
}
