using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaltaVel.Game.Admin26;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village57;
using ZaltaVel.Settlements;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game.Village57
{
    /// <summary>
    /// P-VAMP-57: the raiders' walk home with the goods and the camp loot chest on any
    /// client — the walk speed and destination come from the replicated values, and the
    /// chest's take is asked of the server, which answers with the goods for the client
    /// to add to its own inventory.
    /// </summary>
    internal static class CarryClient57
    {
        private static readonly int SpeedHash = StringExtensionMethods.GetStableHashCode("vg_l57_speed");
        private static readonly int WalkHash = StringExtensionMethods.GetStableHashCode("vg_l57_walk");
        private static readonly int FleeHash = StringExtensionMethods.GetStableHashCode("vg_npc_flee_since");
        private static readonly int BaseHash = StringExtensionMethods.GetStableHashCode("vg_npc_base");
        /// <summary>
        /// Each carrier's walk speed from before its carry, so it can be restored when the carry
        /// ends. Keys are Unity objects: a destroyed carrier compares equal to null.
        /// </summary>
        private static readonly Dictionary<Character, float> Normal = new Dictionary<Character, float>();

        /// <summary>P-VAMP-57: a carrier's own think — while it carries goods it walks at the
        /// carry speed, untargeted and calm; once it no longer carries, its own walk speed and
        /// patrol point come back. True while the carrier carries.</summary>
        internal static bool Think(Character c, MonsterAI ai, ZDO z)
        {
            if (c == null || ai == null || z == null) return false;
            var speed = z.GetFloat(SpeedHash, 0f);
            // Zero, a negative value or NaN all mean the carrier is not carrying (the negated test
            // also catches NaN).
            if (!(speed > 0f))
            {
                // The count test skips the lookup for the many creatures that never carried.
                if (Normal.Count > 0 && Normal.TryGetValue(c, out var back))
                {
                    c.m_walkSpeed = back;
                    Normal.Remove(c);
                    // A zero vector means no base was replicated, so the patrol point is left as
                    // it is.
                    var pat = z.GetVec3(BaseHash, Vector3.zero);
                    if (pat != Vector3.zero) ai.SetPatrolPoint(pat);
                }
                return false;
            }
            // Destroyed carriers are swept only past 256 entries. ToList copies the keys first so
            // the dictionary is not changed while it is enumerated.
            if (Normal.Count > 256)
                foreach (var k in Normal.Keys.Where(k => k == null).ToList()) Normal.Remove(k);
            // The speed is saved only on the first carrying think, so later thinks cannot
            // overwrite it with the carry speed.
            if (!Normal.ContainsKey(c)) Normal[c] = c.m_walkSpeed;
            c.m_walkSpeed = speed;
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            ai.SetAlerted(false);
            ai.SetDespawnInDay(false);
            // Clears any flee mark so a carrier does not flee while carrying. It writes only when
            // a mark is set.
            if (z.GetLong(FleeHash, 0L) != 0L) z.Set(FleeHash, 0L);
            return true;
        }

        /// <summary>Walks the carrier toward its replicated destination; stops when there is none.</summary>
        internal static bool Move(MonsterAI ai, float dt, ZDO z)
        {
            if (ai == null || z == null) return false;
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            var dest = z.GetVec3(WalkHash, Vector3.zero);
            // A zero vector means no destination: the carrier stands still, and the move still
            // counts as handled.
            if (dest == Vector3.zero) { ai.StopMoving(); return true; }
            ai.MoveTo(dt, dest, 1f, false);
            return true;
        }

        private static readonly int ChestHash = StringExtensionMethods.GetStableHashCode("vg_l57_chest");
        private static readonly int LootHash = StringExtensionMethods.GetStableHashCode("vg_l57_loot");
        private static readonly int FreedHash = StringExtensionMethods.GetStableHashCode("vg_l57_freed");
        private static readonly int ClanHash = StringExtensionMethods.GetStableHashCode("vg_s43_clan");
        /// <summary>
        /// One timestamp for all chests, so the limit is one ask a second in total.
        /// </summary>
        private static float _nextAsk;

        /// <summary>The objective's chest on this client, or null.</summary>
        internal static ZDO LootChest(GameObject go)
        {
            if (go == null || !SettlementsModule43.Active) return null;
            var cont = go.GetComponentInParent<Container>();
            var nv = cont != null ? cont.m_nview : null;
            if (nv == null || !nv.IsValid()) return null;
            var z = nv.GetZDO();
            // Only containers flagged as the loot chest count; for any other, null lets the normal
            // interact go on.
            return z != null && z.GetBool(ChestHash, false) ? z : null;
        }

        /// <summary>Taking goods needs the server to hand the packed goods back: at most one
        /// ask a second.</summary>
        internal static void Ask(ZDOID chest)
        {
            if (Time.time < _nextAsk || chest.IsNone()) return;
            _nextAsk = Time.time + 1f;
            VgNet.ToServer("VG_L57LootTake", VgNet.Pkg(chest));
        }

        private static string _hoverKey;
        private static string _hoverText;

        /// <summary>The chest's goods as one line: count and localized name of each.</summary>
        internal static string GoodsText(string packed)
        {
            var sb = new StringBuilder();
            foreach (var g in RaidLoot57.Unpack(packed))
            {
                if (sb.Length > 0) sb.Append(", ");
                var label = g.Item;
                // A failed lookup or localization falls back to the raw prefab name.
                try
                {
                    var pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(g.Item) : null;
                    var drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
                    if (drop != null)
                        label = Localization.instance != null
                            ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                            : drop.m_itemData.m_shared.m_name;
                }
                catch
                {
                    label = g.Item;
                }
                sb.Append(g.Count).Append(' ').Append(label);
            }
            return sb.ToString();
        }

        internal static string HoverText(ZDO z)
        {
            var packed = z.GetString(LootHash, "");
            var clan = z.GetString(ClanHash, "");
            var freed = z.GetBool(FreedHash, false);
            var key = packed + "|" + clan + "|" + freed;
            // Cached per packed goods, clan and freed flag, so item lookups run only when one of
            // them changes, not every frame.
            if (_hoverText != null && key == _hoverKey) return _hoverText;
            _hoverKey = key;
            var goods = GoodsText(packed);
            if (goods.Length == 0)
                _hoverText = VgText.L("$vg_l57_hover_empty", VampireClans24.DisplayToken(clan));
            else if (freed)
                _hoverText = VgText.L("$vg_l57_hover_freed", goods);
            else
                _hoverText = VgText.L("$vg_l57_hover", VampireClans24.DisplayToken(clan), goods);
            return _hoverText;
        }

        /// <summary>Server answer: the goods, added to this client's inventory; what does not
        /// fit is dropped at the feet.</summary>
        internal static void OnGive(long sender, ZPackage pkg)
        {
            var packed = pkg.ReadString();
            var p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return;
            foreach (var g in RaidLoot57.Unpack(packed))
            {
                // Counts are clamped to 0..999: 1500 becomes 999, and a negative count becomes 0
                // and is skipped.
                var amt = System.Math.Max(0, System.Math.Min(g.Count, 999));
                var pre = ObjectDB.instance.GetItemPrefab(g.Item);
                if (pre == null || amt <= 0) { Plugin.Log.LogWarning("Raid loot: no item prefab " + g.Item + " on this client."); continue; }
                var inv = p.GetInventory();
                // Short-circuit order: the whole stack is dropped at the player when there is no
                // inventory, it cannot fit, or the add fails.
                if (inv == null || !inv.CanAddItem(pre, amt) || inv.AddItem(g.Item, amt, 1, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(-1, -1), false) == null)
                    AdminClient26.Drop(pre, amt, p);
            }
        }
    }
}
