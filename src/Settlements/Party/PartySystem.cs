using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Saga76;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Settlements.Party
{
    /// <summary>
    /// The settlers who follow one player (their ZDO: vs_state following, vs_recruiter the player,
    /// vs_party set): the list `vg party` and the saga show, the recall of stragglers, the stance
    /// each keeps, and the members stowed with the player when they log out, who come back beside
    /// them at the next start.
    /// </summary>
    internal static class PartySystem
    {
        /// <summary>A member farther from the player than this is away.</summary>
        internal const float AwayDistance = 30f;

        /// <summary>The player's custom data entry holding the stowed members, one record a line.</summary>
        internal const string StowedKey = "vs_party_stowed";

        private static readonly HashSet<ZDOID> FellBack = new HashSet<ZDOID>();
        private static float _nextTick;

        // ------------------------------------------------------------------ who is in the party

        /// <summary>Every settler ZDO this machine knows that follows the player.</summary>
        internal static List<ZDO> MemberZdos(long playerId)
        {
            var members = new List<ZDO>();
            if (playerId == 0L || ZDOMan.instance == null) return members;
            var found = new List<ZDO>();
            foreach (string prefab in Places43b.SettlerPrefabs)
            {
                found.Clear();
                int index = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) { }
                foreach (ZDO z in found)
                    if (z != null && z.IsValid() && SettlementServer43.IsPartyMemberOf(
                            z.GetInt(SettlementServer43.StateKey, 0), z.GetLong(SettlementServer43.RecruiterKey, 0L),
                            z.GetBool(SettlementServer43.PartyKey, false), playerId))
                        members.Add(z);
            }
            return members;
        }

        /// <summary>The saga's party rows: each member beside or away from the player, then the
        /// stowed ones.</summary>
        internal static List<SagaPartyRow76> Rows76(Player p)
        {
            var rows = new List<SagaPartyRow76>();
            if (p == null) return rows;
            Vector3 me = p.transform.position;
            foreach (ZDO z in MemberZdos(p.GetPlayerID()))
            {
                Character c = Loaded(z);
                float metres = Vector3.Distance(me, c != null ? c.transform.position : z.GetPosition());
                bool here = c != null && metres <= AwayDistance;
                rows.Add(new SagaPartyRow76
                {
                    Name = NameOf(z, c),
                    StanceToken = Party43.StanceToken((Stance43)z.GetInt(SettlementServer43.StanceKey, 0)),
                    State = here ? VampirePartyState76.Here : VampirePartyState76.Away,
                    HealthPercent = c != null ? Mathf.RoundToInt(c.GetHealthPercentage() * 100f) : 0,
                    Metres = Mathf.RoundToInt(metres),
                });
            }
            foreach (string record in Stowed(p))
            {
                Camps43b.CaptiveRecord r = Camps43b.ParseRecord(record);
                rows.Add(new SagaPartyRow76 { Name = r != null && r.Name.Length > 0 ? r.Name : "$vs_settler", State = VampirePartyState76.Stowed });
            }
            return rows;
        }

        /// <summary>`vg party`: one line a member, worded as the saga's party section words it
        /// (MySaga76.AddParty); the empty party says how many may follow.</summary>
        internal static IEnumerable<string> Describe(Player p)
        {
            var sheet = new SagaSheet76();
            sheet.Sections.Add(new SagaSection76 { Id = "party" });
            MySaga76.AddParty(sheet, Rows76(p), ModConfig.MaxPartySize != null ? ModConfig.MaxPartySize.Value : 0);
            var lines = new List<string>();
            foreach (string line in sheet.Section("party").Lines) lines.Add(VgText.Resolve(line));
            return lines;
        }

        // ------------------------------------------------------------------ recall

        /// <summary>
        /// Brings every away member to the player: a member this machine owns (or, on the server,
        /// any member) is put beside the player; one it can neither move nor see is lost to the
        /// recall (breached).
        /// </summary>
        internal static void Recall(Player p, out int brought, out int breached)
        {
            brought = 0;
            breached = 0;
            if (p == null) return;
            Vector3 me = p.transform.position;
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            int n = 0;
            foreach (ZDO z in MemberZdos(p.GetPlayerID()))
            {
                Character c = Loaded(z);
                Vector3 at = c != null ? c.transform.position : z.GetPosition();
                if (Vector3.Distance(me, at) <= AwayDistance) continue;
                Vector3 spot = Beside(p, n++);
                if (c != null && c.m_nview != null && c.m_nview.IsValid())
                {
                    c.m_nview.ClaimOwnership();
                    c.transform.position = spot;
                    z.SetPosition(spot);
                    brought++;
                }
                else if (z.IsOwner() || server)
                {
                    z.SetPosition(spot);
                    brought++;
                }
                else breached++;
            }
        }

        /// <summary>`vg party recall`: the recall's result as the saga words it.</summary>
        internal static string RecallStragglers(Player p)
        {
            int brought, breached;
            Recall(p, out brought, out breached);
            return VgText.Resolve(MySaga76.RecallText(brought, breached));
        }

        // ------------------------------------------------------------------ stowing

        /// <summary>The stowed member records of the player.</summary>
        internal static List<string> Stowed(Player p)
        {
            var list = new List<string>();
            string text;
            if (p == null || !p.m_customData.TryGetValue(StowedKey, out text) || string.IsNullOrEmpty(text)) return list;
            foreach (string line in text.Split('\n'))
                if (line.Length > 0) list.Add(line);
            return list;
        }

        private static void SetStowed(Player p, List<string> records)
        {
            if (records.Count == 0) p.m_customData.Remove(StowedKey);
            else p.m_customData[StowedKey] = string.Join("\n", records.ToArray());
        }

        /// <summary>
        /// Leaving the world: the members beside the local player go with them as stowed records
        /// (a captive's record, Camps43b.Record, with the thrall tag after it) and leave the world.
        /// </summary>
        internal static void Stow(Player p)
        {
            if (p == null || ZDOMan.instance == null) return;
            List<string> records = Stowed(p);
            Vector3 me = p.transform.position;
            foreach (ZDO z in MemberZdos(p.GetPlayerID()))
            {
                Character c = Loaded(z);
                if (c == null || Vector3.Distance(me, c.transform.position) > AwayDistance) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                var slots = new List<string>();
                foreach (string key in SettlerEquipment.SlotKeys) slots.Add(z.GetString(key, ""));
                string record = Camps43b.Record(prefab != null ? prefab.name : Places43b.SettlerPrefabs[0],
                    z.GetString("vs_settlername", ""), c.GetHealth(), z.GetInt(ZDOVars.s_level, 1),
                    z.GetInt("vs_xp", 0), slots);
                records.Add(Thralls43c1.WithStowTag(record, z.GetLong(Thralls43c1.KeySettlerId, 0L)));
                if (c.m_nview != null && c.m_nview.IsValid()) c.m_nview.ClaimOwnership();
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
            }
            SetStowed(p, records);
        }

        /// <summary>Drops the stowed members whose thrall the server freed; returns how many.</summary>
        internal static int DropStowedThralls(HashSet<long> dismissed)
        {
            Player p = Player.m_localPlayer;
            if (p == null || dismissed == null || dismissed.Count == 0) return 0;
            List<string> records = Stowed(p);
            int taken = records.RemoveAll(r => dismissed.Contains(Thralls43c1.StowedThrallId(r)));
            if (taken > 0) SetStowed(p, records);
            return taken;
        }

        /// <summary>Back in the world: every stowed member stands beside the player again, as a
        /// following member of their party, with its name, health, level, experience and gear.</summary>
        private static void Unstow(Player p)
        {
            List<string> records = Stowed(p);
            if (records.Count == 0 || ZNetScene.instance == null) return;
            int n = 0;
            foreach (string record in records)
            {
                Camps43b.CaptiveRecord r = Camps43b.ParseRecord(record);
                GameObject prefab = r != null ? ZNetScene.instance.GetPrefab(r.Prefab) : null;
                if (prefab == null) continue;
                GameObject go = UnityEngine.Object.Instantiate(prefab, Beside(p, n++), Quaternion.identity);
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                z.Set(SettlementServer43.StateKey, SettlementServer43.StateFollowing);
                z.Set(SettlementServer43.RecruiterKey, p.GetPlayerID());
                z.Set(SettlementServer43.PartyKey, true);
                if (r.Name.Length > 0) z.Set("vs_settlername", r.Name);
                if (r.Level > 1) z.Set(ZDOVars.s_level, r.Level);
                if (r.Hp > 0f) z.Set(ZDOVars.s_health, r.Hp);
                z.Set("vs_xp", r.Xp);
                for (int i = 0; i < SettlerEquipment.SlotKeys.Length && i < r.Slots.Length; i++)
                    if (r.Slots[i].Length > 0) z.Set(SettlerEquipment.SlotKeys[i], r.Slots[i]);
                long thrall = Thralls43c1.StowedThrallId(record);
                if (thrall != 0L) z.Set(Thralls43c1.KeySettlerId, thrall);
            }
            SetStowed(p, new List<string>());
        }

        // ------------------------------------------------------------------ each frame

        /// <summary>
        /// Twice a second: stowed members return once the player stands in the world, and each
        /// member this machine owns keeps its stance: it follows the player, holds its spot, or
        /// falls back when gravely wounded until it has recovered.
        /// </summary>
        internal static void OnUpdate()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting() || Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;
            Unstow(p);
            foreach (ZDO z in MemberZdos(p.GetPlayerID()))
            {
                Character c = Loaded(z);
                if (c == null || c.m_nview == null || !c.m_nview.IsOwner()) continue;
                var stance = (Stance43)z.GetInt(SettlementServer43.StanceKey, 0);
                float health = c.GetHealthPercentage();
                if (Party43.ShouldAutoFallback(health, FellBack.Contains(z.m_uid), stance))
                {
                    FellBack.Add(z.m_uid);
                    stance = Stance43.Fallback;
                    z.Set(SettlementServer43.StanceKey, (int)stance);
                }
                else if (FellBack.Contains(z.m_uid) && Party43.Recovered(health))
                {
                    FellBack.Remove(z.m_uid);
                    if (stance == Stance43.Fallback)
                    {
                        stance = Stance43.Follow;
                        z.Set(SettlementServer43.StanceKey, (int)stance);
                    }
                }
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                if (stance == Stance43.Hold)
                {
                    if (ai.GetFollowTarget() != null)
                    {
                        ai.SetFollowTarget(null);
                        ai.SetPatrolPoint(c.transform.position);
                    }
                }
                else if (ai.GetFollowTarget() != p.gameObject) ai.SetFollowTarget(p.gameObject);
            }
        }

        // ------------------------------------------------------------------ helpers

        private static Character Loaded(ZDO z)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z.m_uid) : null;
            return go != null ? go.GetComponent<Character>() : null;
        }

        private static string NameOf(ZDO z, Character c)
        {
            string own = z.GetString("vs_settlername", "");
            if (own.Length > 0) return own;
            return c != null && c.m_name.Length > 0 ? c.m_name : "$vs_settler";
        }

        /// <summary>The n-th spot on a ring around the player at the join offset.</summary>
        private static Vector3 Beside(Player p, int n)
        {
            float angle = n * 60f * Mathf.Deg2Rad;
            return p.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Thralls43c1.JoinOffset;
        }
    }
}

