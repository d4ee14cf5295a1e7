// Stand-in for Vampirizm's Blood Hunts: the rounds the server runs (a hunter, the hunt's snapshot and its
// targets, the creatures near the hunter when it starts), the death of a target (the last one drops a jar of the
// hunt's kind for each target), and the hunt menu (a button for each kind) that starts one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Vampirizm.Core;
using Vampirizm.Items;
using Object = UnityEngine.Object;

namespace Vampirizm.Hunts
{
    public class HuntTarget
    {
        public ZDOID Id;
        public bool Killed;
    }

    public class HuntSnapshot
    {
        public string Id;
        public int Type;
        public int Kills;
        public Vector3 Center { get; set; }
    }

    public class HuntRound
    {
        public long Hunter;
        public HuntSnapshot State;
        public List<HuntTarget> Targets = new List<HuntTarget>();
    }

    public static class BloodHuntServer
    {
        // The running rounds by hunter.
        public static Dictionary<long, HuntRound> Rounds = new Dictionary<long, HuntRound>();

        internal const string StartRpc = "Vampirizm_HuntStart";
        private static int _started;

        // A hunter (player id), the hunt's kind and where they stand: up to 3 creatures within 30 m are the targets.
        internal static void OnStart(long sender, ZPackage pkg)
        {
            long hunter = pkg.ReadLong();
            var round = new HuntRound { Hunter = hunter, State = new HuntSnapshot { Id = hunter + "-" + ++_started, Type = pkg.ReadInt(), Center = pkg.ReadVector3() } };
            foreach (Character c in Character.GetAllCharacters())
                if (round.Targets.Count < 3 && !(c is Player) && !c.IsDead() && Vector3.Distance(c.transform.position, round.State.Center) <= 30f)
                    round.Targets.Add(new HuntTarget { Id = c.GetZDOID() });
            if (round.Targets.Count > 0) Rounds[hunter] = round;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BloodHuntMenu.ReplyRpc,
                round.Targets.Count > 0 ? "Blood hunt: " + round.Targets.Count + " " + (BloodEssenceKind)round.State.Type + " prey" : "No prey near");
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)), new HarmonyMethod(typeof(BloodHuntServer), nameof(OnDeath)));
        }

        // A creature's death on the server, its killer the player who hit it last (0 for none).
        private static void OnDeath(Character __instance)
        {
            if (__instance is Player || ZNet.instance == null || !ZNet.instance.IsServer() || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            Player killer = __instance.m_lastHit?.GetAttacker() as Player;
            Death(killer != null ? killer.GetPlayerID() : 0L, __instance.GetZDOID(), Utils.GetPrefabName(__instance.gameObject));
        }

        // A creature died: if it is a target of a round, it counts as that round's kill.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Death(long killer, ZDOID id, string prefab)
        {
            foreach (HuntRound round in Rounds.Values)
            {
                if (round == null || round.Targets == null || round.State == null) continue;
                foreach (HuntTarget target in round.Targets)
                {
                    if (target == null || target.Killed || target.Id != id) continue;
                    target.Killed = true;
                    round.State.Kills++;
                    if (round.Targets.TrueForAll(t => t.Killed)) DropJars(round, ZDOMan.instance.GetZDO(id));
                    return;
                }
            }
        }

        // The round is done: a jar of its kind for each target, where the last one fell.
        private static void DropJars(HuntRound round, ZDO last)
        {
            GameObject jar = ZNetScene.instance.GetPrefab(BloodEssences.Prefix + (BloodEssenceKind)round.State.Type);
            Vector3 at = (last != null ? last.GetPosition() : round.State.Center) + Vector3.up;
            if (jar != null) foreach (HuntTarget t in round.Targets) Object.Instantiate(jar, at, Quaternion.identity);
        }
    }

    public static class BloodHuntMenu
    {
        public static bool IsOpen { get; internal set; }

        internal const string ReplyRpc = "Vampirizm_HuntReply";
        private static GameObject _window;

        // The server's answer to the hunter.
        internal static void OnReply(long sender, string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        // Opens the menu, a button for each kind of hunt, or closes it.
        internal static void Toggle()
        {
            IsOpen = !IsOpen;
            if (!IsOpen)
            {
                Object.Destroy(_window);
                return;
            }
            _window = new GameObject("VampirizmHunts");
            foreach (BloodEssenceKind kind in Enum.GetValues(typeof(BloodEssenceKind)))
            {
                var button = new GameObject("Button");
                button.transform.SetParent(_window.transform, false);
                button.AddComponent<Button>().onClick.AddListener(() => Start(kind));
                var text = new GameObject("Text");
                text.transform.SetParent(button.transform, false);
                text.AddComponent<Text>().text = kind + " hunt";
            }
        }

        // The hunt of that kind, asked of the server.
        private static void Start(BloodEssenceKind kind)
        {
            Toggle();
            Player p = Player.m_localPlayer;
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write((int)kind);
            pkg.Write(p.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), BloodHuntServer.StartRpc, pkg);
        }
    }
}
