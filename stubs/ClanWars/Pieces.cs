// Stand-in for ClanWars' pieces: the clan ward that holds ground for its clan (the clan id on its ZDO), a hammer
// piece added through Jötunn, the outpost flag and the battle table.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Server;

namespace ClanWars
{
    public class ClanWard : MonoBehaviour
    {
        internal const string ClanKey = "clanwars.clan";
        internal const string PrefabName = "ClanWars_Ward";

        internal static readonly List<ClanWard> All = new List<ClanWard>();

        private void Awake() { All.Add(this); }
        private void OnDestroy() { All.Remove(this); }

        // The ward on the Hammer's build table, once the game's prefabs exist.
        internal static void AddPiece()
        {
            GameObject ward = PrefabManager.Instance.CreateEmptyPrefab(PrefabName);
            ward.AddComponent<Piece>().m_name = "Clan ward";
            ward.AddComponent<ClanWard>();
            PieceManager.Instance.AddPiece(new CustomPiece(ward, false, new PieceConfig { PieceTable = "Hammer" }));
        }

        // A ward just placed holds ground for its builder's clan while the clan has wards to spare; else it is taken
        // down. The server, which keeps the clans, binds it.
        private void Start()
        {
            ClanServer server = ClanServer.Instance;
            ZNetView view = GetComponent<ZNetView>();
            Piece piece = GetComponent<Piece>();
            if (server == null || view == null || !view.IsValid() || piece == null || ClanId != "") return;
            Clan clan = server.Db.ByPlayer(piece.GetCreator());
            if (clan == null) return;
            if (All.FindAll(w => w != null && w.ClanId == clan.id).Count >= server.Db.WardLimit(clan))
            {
                Player builder = Player.GetAllPlayers().Find(p => p.GetPlayerID() == piece.GetCreator());
                if (builder != null) builder.Message(MessageHud.MessageType.Center, "Your clan has placed all the wards it may.");
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            view.GetZDO().Set(ClanKey, clan.id);
        }

        internal string ClanId
        {
            get
            {
                ZNetView view = GetComponent<ZNetView>();
                return view != null && view.IsValid() ? view.GetZDO().GetString(ClanKey, "") : "";
            }
        }

        public static bool Is(GameObject go) => go != null && go.GetComponent<ClanWard>() != null;

        // The clan whose ward holds the point (only height is ignored), or null.
        internal static string HolderAt(Vector3 pos)
        {
            float r = ModConfig.Float(ModConfig.WardRadius, 32f);
            foreach (ClanWard ward in All)
            {
                if (ward == null) continue;
                string id = ward.ClanId;
                if (string.IsNullOrEmpty(id)) continue;
                Vector3 at = ward.transform.position;
                float dx = pos.x - at.x, dz = pos.z - at.z;
                if (dx * dx + dz * dz <= r * r) return id;
            }
            return null;
        }

        // The ground under the object is held by a clan that a live battle is being fought over.
        public static bool UnderRaid(Component c)
        {
            if (c == null) return false;
            ClanServer server = ClanServer.Instance;
            if (server != null)
            {
                string holder = server.HolderOfGround(c.transform.position);
                Clan clan = holder != null ? server.Db.ById(holder) : null;
                return clan != null && server.RaidLocking(clan) != null;
            }
            ClanClient client = ClanClient.Instance;
            SyncClan held = client != null ? client.FindClan(client.ClanHolding(c.transform.position)) : null;
            return held != null && held.raided;
        }
    }

    public class ClanOutpostFlag : MonoBehaviour
    {
        public static bool Is(GameObject go) => go != null && go.GetComponent<ClanOutpostFlag>() != null;
    }

    public class BattleTable : MonoBehaviour
    {
        public static bool Is(GameObject go) => go != null && go.GetComponent<BattleTable>() != null;
    }
}
