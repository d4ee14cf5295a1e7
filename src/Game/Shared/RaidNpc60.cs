using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game.Shared
{
    /// <summary>
    /// Looks up the game's custom locations by name.
    /// </summary>
    internal static class CustomLocations
    {
        /// <summary>
        /// The registry is a non-public property of the zone manager: its
        /// PropertyInfo is resolved once and kept. When it cannot be read,
        /// GetCustomLocation is the fallback.
        /// </summary>
        private static System.Reflection.PropertyInfo _locations;
        /// <summary>
        /// This is set before the lookup, so a property that cannot be found is not searched for
        /// again, and every later call goes straight to GetCustomLocation.
        /// </summary>
        private static bool _resolved;

        internal static Jotunn.Entities.CustomLocation Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            ZoneManager zm = ZoneManager.Instance;
            if (zm == null) return null;
            try
            {
                if (!_resolved)
                {
                    _resolved = true;
                    _locations = typeof(ZoneManager).GetProperty("Locations",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic);
                }
                if (_locations != null)
                {
                    var dict = _locations.GetValue(zm, null)
                        as IDictionary<string, Jotunn.Entities.CustomLocation>;
                    if (dict != null)
                    {
                        Jotunn.Entities.CustomLocation cl;
                        // Once the dictionary is read, its answer is final. A missing name returns
                        // null without the fallback.
                        return dict.TryGetValue(name, out cl) ? cl : null;
                    }
                }
            }
            catch (Exception) { }
            // This is reached only when the property is absent, not that dictionary type, or
            // threw.
            try { return zm.GetCustomLocation(name); }
            catch (Exception) { return null; }
        }

        internal static bool Exists(string name)
        {
            return Find(name) != null;
        }
    }

    /// <summary>
    /// Shared body for a game-placed NPC: the player rig re-pointed at the
    /// enemy AI and a faction of its own, a drop table, and one marker
    /// component raid bodies are filed under.
    /// </summary>
    internal static class NpcBody
    {
        /// <summary>ZDO key set on every spawned raid NPC.</summary>
        internal const string SlsNoCloneKey = "SLS_MULT";

        /// <summary>The body, unspawned: name, health, group, default items and drops.</summary>
        internal static GameObject Create(string name, string kind, string displayName,
            string aiDonor, Character.Faction faction, float health, IEnumerable<string> defaultItems, string drops)
        {
            GameObject body = PlayerBody.Create(name, aiDonor, false, faction);
            Humanoid h = body.GetComponent<Humanoid>();
            if (h != null)
            {
                // A null display name falls back to the prefab name.
                h.m_name = displayName ?? name;
                h.m_health = health;
                // Own group, one per kind.
                h.m_group = "vg_raid_" + kind;
                var items = new List<GameObject>();
                // A null item list gives no default items. An entry without an ItemDrop is skipped
                // with a warning.
                foreach (string item in defaultItems ?? new string[0])
                {
                    GameObject prefabItem = PrefabManager.Instance.GetPrefab(item);
                    if (prefabItem != null && prefabItem.GetComponent<ItemDrop>() != null) items.Add(prefabItem);
                    else Plugin.Log.LogWarning("NPC " + name + ": default item " + item + " not found.");
                }
                h.m_defaultItems = items.ToArray();
            }
            body.AddComponent<VgRaidNpc>().Kind = kind;
            SetDrops(body, drops);
            return body;
        }

        internal static void SetDrops(GameObject go, string table)
        {
            // An existing CharacterDrop from the rig is reused, but its drops are replaced, not
            // added to.
            var drop = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
            foreach (DropTable.Entry entry in DropTable.Parse(table))
            {
                GameObject it = PrefabManager.Instance.GetPrefab(entry.Item);
                // Unknown drop items are skipped, so the table can come out shorter than the line.
                if (it == null) { Plugin.Log.LogWarning("NPC " + go.name + ": drop " + entry.Item + " not found."); continue; }
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = it, m_amountMin = entry.Min, m_amountMax = entry.Max,
                    m_chance = entry.Chance, m_levelMultiplier = true,
                });
            }
        }

        /// <summary>
        /// Instantiate one NPC of <paramref name="kind"/>: kind, raid id and
        /// <see cref="SlsNoCloneKey"/> are written to its ZDO, then `init`
        /// for whatever else the caller wants set.
        /// </summary>
        /// <returns>the spawned character, or null on failure</returns>
        internal static Character Spawn(string prefabName, Vector3 pos, Quaternion rot,
            string kind, long raidId, Action<ZDO> init = null)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Plugin.Log.LogError("Raid NPC prefab missing: " + prefabName); return null; }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            Character ch  = go.GetComponent<Character>();
            var view      = go.GetComponent<ZNetView>();
            // Without a valid view, nothing is written to a ZDO. KindNow then falls back to the
            // component's Kind field, and RaidId reads 0.
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set("vg_npc_kind", kind ?? "");
                zdo.Set("vg_npc_raid", raidId);
                zdo.Set(SlsNoCloneKey, true);
                // init runs after the standard keys, so it can overwrite them.
                if (init != null) init.Invoke(zdo);
            }
            return ch;
        }
    }

    /// <summary>
    /// The raid apparatus' mark on its NPCs - one component per instance:
    /// Awake registers, OnDestroy unregisters, and lookups go by the
    /// character's instance id.
    /// </summary>
    internal sealed class VgRaidNpc : MonoBehaviour
    {
        public string Kind = "";
        internal static readonly List<VgRaidNpc> Loaded = new List<VgRaidNpc>();
        private static readonly Dictionary<int, VgRaidNpc> ByCharacter = new Dictionary<int, VgRaidNpc>();

        private int _characterId;
        private string _cachedKind;

        internal Character Character { get; private set; }
        internal ZNetView NView { get; private set; }

        private void Awake()
        {
            Character = GetComponent<Character>();
            NView = GetComponent<ZNetView>();
            Loaded.Add(this);
            if (Character != null)
            {
                _characterId = Character.GetInstanceID();
                // A later component on the same character takes over this slot.
                ByCharacter[_characterId] = this;
            }
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            VgRaidNpc registered;
            // Only the entry that still points at this component is removed, so a newer
            // registration under the same id survives.
            if (_characterId != 0 && ByCharacter.TryGetValue(_characterId, out registered)
                && ReferenceEquals(registered, this))
                ByCharacter.Remove(_characterId);
        }

        internal ZDO Zdo
        {
            get
            {
                if (NView == null || !NView.IsValid()) return null;
                return NView.GetZDO();
            }
        }

        internal string KindNow
        {
            get
            {
                // Only a non-empty normalized kind is cached. Until the ZDO carries one, the Kind
                // field answers and the ZDO is read again on each call.
                if (_cachedKind != null) return _cachedKind;
                ZDO z = Zdo;
                string k = z != null ? RaidRules.NormalizeKind(z.GetString("vg_npc_kind", "")) : "";
                if (k.Length > 0)
                {
                    _cachedKind = k;
                    return k;
                }
                return Kind;
            }
        }

        internal long RaidId { get { return Zdo?.GetLong("vg_npc_raid", 0L) ?? 0L; } }

        internal static string KindOf(Character c)
        {
            // Players are never raid NPCs, and an empty Loaded list answers without a lookup.
            if (Loaded.Count == 0 || c == null || c is Player) return null;
            VgRaidNpc rn;
            if (!ByCharacter.TryGetValue(c.GetInstanceID(), out rn) || rn == null) return null;
            return rn.KindNow;
        }

        internal static bool Is(Character c) { return KindOf(c) != null; }

        /// <summary>A raid NPC of the "raiders" kind.</summary>
        internal static bool IsNpcVampire(Character c)
        {
            return KindOf(c) == "raiders";
        }

        /// <summary>A player still choosing his race.</summary>
        internal static bool IsChoosing(Character c)
        {
            ZDO z = c is Player ? VgState.Zdo(c) : null;
            // Choosing lasts while the stored deadline in ticks is still ahead of now.
            return z != null && z.GetLong("vg_embrace_choice_until", 0L) > VgState.NowTicks();
        }
    }

    /// <summary>The "name:min-max:chance, ..." drop-table line, parsed.</summary>
    internal static class DropTable
    {
        internal struct Entry { public string Item; public int Min, Max; public float Chance; }

        internal static List<Entry> Parse(string table)
        {
            var list = new List<Entry>();
            if (string.IsNullOrEmpty(table)) return list;
            // Example: "Coins:2-5:0.5, Amber" gives Coins 2 to 5 at chance 0.5, and Amber 1 to 1
            // at chance 1. Segments after the third are ignored.
            foreach (string part in table.Split(','))
            {
                string[] p = part.Trim().Split(':');
                if (p.Length < 1 || p[0].Trim().Length == 0) continue;
                var e = new Entry { Item = p[0].Trim(), Min = 1, Max = 1, Chance = 1f };
                if (p.Length > 1)
                {
                    string[] range = p[1].Split('-');
                    // An unparsable amount drops the whole entry. So does "3-", because its empty
                    // upper bound fails to parse.
                    if (!int.TryParse(range[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Min)) continue;
                    e.Max = e.Min;
                    if (range.Length > 1 && !int.TryParse(range[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Max)) continue;
                }
                if (p.Length > 2 && !float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out e.Chance)) continue;
                // Negative minimums, reversed ranges and a chance of zero or less are dropped.
                if (e.Min < 0 || e.Max < e.Min || e.Chance <= 0f) continue;
                // A chance above 1 is clamped, so 1.5 becomes 1.
                if (e.Chance > 1f) e.Chance = 1f;
                list.Add(e);
            }
            return list;
        }
    }

    // ===================================================================
    // The combat verdict for raid NPCs - a postfix on the game's
    // hostility test.
    // ===================================================================
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class RaidNpcEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null || a == b) return;
            // No loaded raid NPC means no change to the game's verdict.
            if (VgRaidNpc.Loaded.Count == 0) return;
            try
            {
                string ka = VgRaidNpc.KindOf(a);
                string kb = VgRaidNpc.KindOf(b);
                // When neither side is a raid NPC, the game's verdict stands.
                if (ka == null && kb == null) return;

                // A player is hostile to a raid NPC.
                if (ka == null && a is Player)
                {
                    // This holds whatever the player's state. The reverse direction, with the raid
                    // NPC as a, goes through the rules instead.
                    __result = true;
                    return;
                }

                // The verdict is always decided from the raid NPC's side. When only b is a raid
                // NPC, a is not a player here.
                if (ka != null) Decide(ka, a, b, kb, ref __result);
                else Decide(kb, b, a, ka, ref __result);
            }
            catch (Exception) { }
        }

        private static void Decide(string npcKind, Character npc, Character other, string otherKind, ref bool result)
        {
            bool otherIsPlayer = other is Player;

            // Villagers: the rules decide by the NPC's kind.
            if (!otherIsPlayer && otherKind == null
                && Villages.VvInterop.IsVillager(other))
            {
                result = RaidNpcRules.IsEnemy(npcKind, false, false, false, null, true);
                return;
            }

            // Raiders against the townsfolk of the town they set out for.
            if (!otherIsPlayer && otherKind == null
                && Vcb52.Vcb52Game.RaiderVsTownsfolk(npcKind, other))
            {
                result = true;
                return;
            }

            // Vanilla mobs keep the game's own verdict.
            if (!otherIsPlayer && otherKind == null) return;
            result = RaidNpcRules.IsEnemy(npcKind, otherIsPlayer,
                otherIsPlayer && VgState.IsVampire(other),
                otherIsPlayer && VgRaidNpc.IsChoosing(other),
                otherKind, false);

            // A raider hunts a player it has marked, whatever the rules say.
            if (!result && otherIsPlayer && npcKind == "raiders" && Betrayals43b4.Hunts(npc, other))
                result = true;
        }
    }
}
