// Stand-in for ClanWars' clan client: every machine's view of the clans as the server last sent them, the
// questions asked of it (own clan, a player's clan, ground held, relations, ranks) and the commands it sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ClanWars.Model;
using ClanWars.Net;

namespace ClanWars.Client
{
    public class ClanClient
    {
        public static ClanClient Instance;

        internal List<SyncClan> Clans = new List<SyncClan>();
        private ZNetView _greeted;

        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        // Tells the server once per character who this peer plays.
        internal void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ReferenceEquals(p.m_nview, _greeted)) return;
            _greeted = p.m_nview;
            Rpc.SendHello(p.GetPlayerID());
        }

        internal void OnSync(ZPackage pkg)
        {
            var clans = new List<SyncClan>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) clans.Add(SyncClan.Read(pkg));
            Clans = clans;
        }

        internal SyncClan FindClan(string id) => string.IsNullOrEmpty(id) ? null : Clans.Find(c => c.id == id);

        private SyncClan ClanOf(long playerId) => playerId == 0L ? null : Clans.Find(c => c.members.Exists(m => m.playerId == playerId));

        public SyncClan MyClan() => ClanOf(Me);

        public string ClanIdOf(long playerId) => ClanOf(playerId)?.id;

        public string ClanHolding(Vector3 pos)
        {
            string id = ClanWard.HolderAt(pos);
            return FindClan(id) != null ? id : null;
        }

        public bool IsTradePost(long userId, uint id) => Clans.Exists(c => c.posts.Exists(p => p.userId == userId && p.id == id));

        public bool IsClanWarbound(string clanId) => FindClan(clanId)?.warbound ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int MemberLimit(SyncClan clan) => clan != null ? clan.memberLimit : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MyRankAtLeast(ClanRank rank)
        {
            SyncMember me = MyClan()?.members.Find(m => m.playerId == Me);
            return me != null && me.rank >= (int)rank;
        }

        public Relation RelationBetween(long a, long b)
        {
            if (a != 0L && a == b) return Relation.Self;
            SyncClan ca = ClanOf(a), cb = ClanOf(b);
            if (ca == null || cb == null) return Relation.Neutral;
            if (ca == cb) return Relation.SameClan;
            if (ca.allies.Contains(cb.id)) return Relation.Ally;
            return ca.warbound || cb.warbound ? Relation.Rival : Relation.Neutral;
        }

        // A line from the server, shown to the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Print(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(text)) p.Message(MessageHud.MessageType.Center, text);
        }

        internal void Send(string verb, params string[] args)
        {
            Rpc.SendCommand(new CommandRequest { verb = verb, args = new List<string>(args), playerId = Me });
        }
    }

    // The clan panel, opened and closed by the ClanWarsPanel button: a uGUI window holding each frame's labels and
    // buttons in order, a button answering true on the frame after it was clicked. The console's clan <verb> [args]
    // sends the commands whose arguments are typed.
    public static class ClanUI
    {
        public enum Tab
        {
            Panel,
            Roster,
            Diplomacy,
        }

        // The tab shown: Panel the viewer's own clan (its roster and Leave), Roster the other clans' rosters,
        // Diplomacy the own clan's relations.
        public static Tab _tab = Tab.Panel;
        internal static bool Open;

        // The Panel tab holds the founding of one's own clan (the console's clan create) instead of a roster: the
        // viewer is in no clan.
        public static bool OwnPanel => ClanClient.Instance?.MyClan() == null;

        // This frame's labels and buttons ("label: TEXT", "button: TEXT"), the last window's, the window, and
        // the entry whose button was clicked since (-1 for none).
        private static readonly List<string> _drawing = new List<string>();
        private static List<string> _shown = new List<string>();
        private static GameObject _window;
        private static int _clicked = -1;

        internal static void Draw()
        {
            _drawing.Clear();
            DrawPanel();
            Build();
        }

        private static void DrawPanel()
        {
            if (ZInput.GetButtonDown("ClanWarsPanel")) Open = !Open;
            ClanClient client = ClanClient.Instance;
            if (!Open || client == null) return;
            SyncClan mine = client.MyClan();
            if (Btn("Panel")) _tab = Tab.Panel;
            if (Btn("Roster")) _tab = Tab.Roster;
            if (Btn("Diplomacy")) _tab = Tab.Diplomacy;
            switch (_tab)
            {
                case Tab.Panel: if (!OwnPanel) BuildRoster(mine); break;
                case Tab.Roster: foreach (SyncClan other in client.Clans) if (other != mine) BuildRoster(other); break;
                case Tab.Diplomacy: if (mine != null) BuildDiplomacy(mine); break;
            }
        }

        // A clan's name, its members by name and rank (a limit of 0 is none), and for the viewer's own Kick and Leave.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildRoster(SyncClan clan)
        {
            ClanClient client = ClanClient.Instance;
            bool own = clan == client.MyClan();
            int limit = client.MemberLimit(clan);
            Label("[" + clan.tag + "] " + clan.name + ", members: " + clan.members.Count + (limit > 0 ? " / " + limit : ""));
            foreach (SyncMember m in clan.members)
            {
                Label(m.name + " " + (ClanRank)m.rank);
                if (own && client.MyRankAtLeast(ClanRank.Officer) && Btn("Kick")) client.Send("kick", m.playerId.ToString());
            }
            if (own && Btn("Leave")) client.Send("leave");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildDiplomacy(SyncClan clan)
        {
            ClanClient client = ClanClient.Instance;
            foreach (SyncClan other in client.Clans)
            {
                if (other == clan) continue;
                Label("[" + other.tag + "] " + (clan.allies.Contains(other.id) ? "ally" : ""));
                if (client.MyRankAtLeast(ClanRank.Officer) && Btn("Ally")) client.Send("ally", other.tag);
            }
        }

        // The console's clan <verb> [args]: the command as the panel's buttons send it.
        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            ClanClient client = ClanClient.Instance;
            if (args.Length < 2 || client == null)
            {
                args.Context?.AddString("clan <verb> [args]");
                return;
            }
            client.Send(args[1], args.Args.Skip(2).ToArray());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Btn(string label)
        {
            int at = _drawing.Count;
            _drawing.Add("button: " + label);
            if (_clicked != at || at >= _shown.Count || _shown[at] != _drawing[at]) return false;
            _clicked = -1;
            return true;
        }

        private static void Label(string text)
        {
            _drawing.Add("label: " + text);
        }

        // The window anew when this frame drew other labels or buttons than the last; none when nothing was drawn.
        private static void Build()
        {
            if (_drawing.SequenceEqual(_shown)) return;
            _shown = new List<string>(_drawing);
            _clicked = -1;
            if (_window != null) Object.Destroy(_window);
            _window = _shown.Count > 0 ? new GameObject("ClanWarsPanel") : null;
            for (int i = 0; i < _shown.Count; i++)
            {
                var item = new GameObject(_shown[i].StartsWith("button: ") ? "Button" : "Label");
                item.transform.SetParent(_window.transform, false);
                if (item.name == "Button")
                {
                    int at = i;
                    item.AddComponent<Button>().onClick.AddListener(() => _clicked = at);
                    item = new GameObject("Text");
                    item.transform.SetParent(_window.transform.GetChild(i), false);
                }
                item.AddComponent<Text>().text = _shown[i].Substring(_shown[i].IndexOf(": ") + 2);
            }
        }
    }

    // The spawn sanctuary: players inside it cannot hurt each other.
    public static class Sanctuary
    {
        public static float Radius => ModConfig.Float(ModConfig.SanctuaryRadius, 50f);

        public static bool Centre(out Vector3 centre)
        {
            centre = new Vector3(ModConfig.Float(ModConfig.SanctuaryX, 0f), 0f, ModConfig.Float(ModConfig.SanctuaryZ, 0f));
            return ZNet.instance != null;
        }

        public static bool Blocks(Character victim, Character attacker)
        {
            if (!(victim is Player) || !(attacker is Player) || victim == attacker) return false;
            return Inside(victim.transform.position) || Inside(attacker.transform.position);
        }

        private static bool Inside(Vector3 pos)
        {
            float r = Radius;
            Vector3 c;
            if (r <= 0f || !Centre(out c)) return false;
            float dx = pos.x - c.x, dz = pos.z - c.z;
            return dx * dx + dz * dz < r * r;
        }
    }

    // Ships and carts a clan has claimed.
    public static class ClaimLock
    {
        internal const string ClaimKey = "clanwars.claim";

        // The claimed vehicle the object belongs to, or null.
        public static ZNetView Vehicle(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                ZNetView view = t.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !string.IsNullOrEmpty(view.GetZDO().GetString(ClaimKey, ""))) return view;
            }
            return null;
        }
    }
}
