// Stand-in for the Companions of Northarun mod (jalvazo.valheim.companions 1.0.0): a player's herd of adopted
// companions (kept with his profile) and the active one, which walks beside him and fights what threatens the
// players around it; a tamed creature is adopted with the alternative Use; its guards keep companions and players
// from hurting each other.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    [BepInPlugin("jalvazo.valheim.companions", "Companions of Northarun", "1.0.0")]
    public class CompanionsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) }), new HarmonyMethod(typeof(Patches), nameof(Patches.Damage)));
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)), new HarmonyMethod(typeof(Patches), nameof(Patches.RpcDamage)));
        }

        private void Update()
        {
            Manager.Update();
            // The alternative Use on a tamed creature adopts it: its species joins the herd and it comes out as the companion.
            Player p = Player.m_localPlayer;
            Character tamed = p != null ? p.GetHoverCreature() : null;
            if (tamed == null || !tamed.IsTamed() || tamed.GetComponent<Companion>() != null || !ZInput.GetButton("AltPlace") || !ZInput.GetButtonDown("Use")) return;
            string species = Utils.GetPrefabName(tamed.gameObject);
            p.Message(MessageHud.MessageType.Center, Manager.Adopt(species));
            if (Manager.Roster.Active == species) ZNetScene.instance.Destroy(tamed.gameObject);
        }
    }

    /// <summary>The species a player has adopted, and the one out with him.</summary>
    public class Roster
    {
        public string Active = "";
        public List<string> Herd = new List<string>();

        public bool Has(string species) { return Herd.Contains(species); }

        internal string Save() { return Active + "|" + string.Join(",", Herd); }

        internal static Roster Load(string text)
        {
            string[] parts = (text ?? "").Split('|');
            return new Roster
            {
                Active = parts[0],
                Herd = parts.Length > 1 ? parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>(),
            };
        }
    }

    public static class Manager
    {
        private const string RosterKey = "companions_roster";

        public static Roster Roster = new Roster();
        private static Player s_loadedFor;
        private static bool s_dirty;
        private static Character s_out;

        /// <summary>Adopts a companion of that species: it joins the herd and comes out; the reply to show.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Adopt(string species)
        {
            GameObject prefab = ZNetScene.instance != null && species != null ? ZNetScene.instance.GetPrefab(species) : null;
            if (Player.m_localPlayer == null || prefab == null || prefab.GetComponent<Character>() == null) return "There is no companion " + species + ".";
            if (!Roster.Has(species)) Roster.Herd.Add(species);
            Despawn();
            Roster.Active = species;
            MarkDirty();
            SaveNow();
            return "Your " + species + " follows you now.";
        }

        /// <summary>Sends the companion that is out away (it stays in the herd).</summary>
        public static void Despawn()
        {
            if (s_out != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(s_out.gameObject);
            s_out = null;
        }

        public static void MarkDirty() { s_dirty = true; }

        public static void SaveNow()
        {
            if (!s_dirty || s_loadedFor == null) return;
            s_loadedFor.m_customData[RosterKey] = Roster.Save();
            s_dirty = false;
        }

        /// <summary>Each frame: the local player's herd is read from his profile; the active companion is out beside him.</summary>
        internal static void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != s_loadedFor)
            {
                s_loadedFor = p;
                s_out = null;
                string saved = null;
                p?.m_customData.TryGetValue(RosterKey, out saved);
                Roster = Roster.Load(saved);
            }
            if (p == null || Roster.Active.Length == 0 || s_out != null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(Roster.Active);
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.right * 2f, Quaternion.identity);
            go.AddComponent<Companion>().OwnerId = p.GetPlayerID();
            go.AddComponent<CompanionAI>();
            s_out = go.GetComponent<Character>();
        }
    }

    /// <summary>Marks a creature as a player's companion.</summary>
    public class Companion : MonoBehaviour
    {
        public long OwnerId { get; set; }

        public Player OwnerPlayer { get { return Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == OwnerId); } }
    }

    /// <summary>The companion's mind: it fights what threatens a player near it, else follows its owner.</summary>
    public class CompanionAI : MonoBehaviour
    {
        public float m_speed = 5f;
        public float m_attackDamage = 10f;
        private Character m_target;
        private float m_nextAttack;

        /// <summary>The nearest creature within the companion's view range that is the player's enemy, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Character PickTarget(Player player)
        {
            BaseAI ai = GetComponent<BaseAI>();
            float best = ai != null ? ai.m_viewRange : 30f;
            Character target = null;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead() || c.GetComponent<Companion>() != null || !BaseAI.IsEnemy(player, c)) continue;
                float d = Vector3.Distance(transform.position, c.transform.position);
                if (d <= best) { target = c; best = d; }
            }
            return target;
        }

        private void Update()
        {
            Character self = GetComponent<Character>();
            Companion comp = GetComponent<Companion>();
            if (self == null || comp == null || self.IsDead() || self.m_nview == null || !self.m_nview.IsOwner()) return;
            if (m_target == null || m_target.IsDead())
            {
                m_target = null;
                foreach (Player p in Player.GetAllPlayers())
                    if ((m_target = PickTarget(p)) != null) break;
            }
            Player owner = comp.OwnerPlayer;
            Vector3 goal = m_target != null ? m_target.transform.position : owner != null ? owner.transform.position : transform.position;
            Vector3 to = goal - transform.position;
            if (to.magnitude > 2f) transform.position += to.normalized * Mathf.Min(m_speed * Time.deltaTime, to.magnitude - 2f);
            else if (m_target != null && Time.time >= m_nextAttack)
            {
                m_nextAttack = Time.time + 2f;
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = m_attackDamage }, m_point = m_target.transform.position, m_dir = to.normalized };
                hit.SetAttacker(self);
                m_target.Damage(hit);
            }
        }
    }

    /// <summary>The guards (prefixes of Character.Damage and RPC_Damage): no hit passes between a companion and a player.</summary>
    public static class Patches
    {
        public static bool Damage(Character __instance, HitData hit) { return !Blocked(__instance, hit); }

        public static bool RpcDamage(Character __instance, HitData hit) { return !Blocked(__instance, hit); }

        private static bool Blocked(Character victim, HitData hit)
        {
            Character attacker = hit != null ? hit.GetAttacker() : null;
            if (victim == null || attacker == null) return false;
            return victim is Player && attacker.GetComponent<Companion>() != null || attacker is Player && victim.GetComponent<Companion>() != null;
        }
    }
}
