using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Party;

namespace ZaltaVel.Tests
{
    // The settlement core and the village reveal on the game side: the party as `vg party` and the
    // saga show it, stowing and recalling it, the hits a member takes, and the revealed list.
    public class Game12bTests
    {
        private const long Me = 7L;

        // A world of one: the object store, a scene that knows the settler, and the local player.
        private sealed class World : System.IDisposable
        {
            public readonly GameObject Prefab;
            public readonly Player Player;
            private readonly GameObject _scene;
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "vg-12b-" + Path.GetRandomFileName());

            public World()
            {
                ZDOMan.instance = null;
                Prefab = new GameObject("VS_Settler");
                Prefab.AddComponent<ZNetView>();
                Prefab.AddComponent<Humanoid>();
                Prefab.AddComponent<SettlerRecruitable>();
                new ZDOMan(1L);
                _scene = new GameObject("scene");
                _scene.AddComponent<ZNetScene>().m_prefabs.Add(Prefab);
                var body = new GameObject("Player");
                body.AddComponent<ZNetView>();
                Player = body.AddComponent<Player>();
                Player.SetPlayerID(Me, "Ana");
                Player.OnSpawned(false);
                Directory.CreateDirectory(_dir);
                ModConfig.Init(new ConfigFile(Path.Combine(_dir, "test.cfg"), false));
            }

            public ZDO Member(string name, Vector3 at, bool loaded)
            {
                ZDO z = loaded
                    ? Object.Instantiate(Prefab, at, Quaternion.identity).GetComponent<ZNetView>().GetZDO()
                    : ZDOMan.instance.CreateNewZDO(at, "VS_Settler".GetStableHashCode());
                z.Set(SettlementServer43.StateKey, SettlementServer43.StateFollowing);
                z.Set(SettlementServer43.RecruiterKey, Me);
                z.Set(SettlementServer43.PartyKey, true);
                z.Set("vs_settlername", name);
                return z;
            }

            public void Dispose()
            {
                Object.DestroyImmediate(Player.gameObject);
                Object.DestroyImmediate(_scene);
                ZDOMan.instance = null;
                if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void VgPartyDescribesTheMembersBesideAndAwayAndTheEmptyParty()
        {
            using (var w = new World())
            {
                Assert.Equal(new[] { "No party (up to 4)." }, PartySystem.Describe(w.Player).ToArray());

                w.Member("Asa", new Vector3(3f, 0f, 0f), true);
                w.Member("Bjorn", new Vector3(100f, 0f, 0f), false);
                ZDO wild = w.Member("Cnut", new Vector3(2f, 0f, 0f), true);
                wild.Set(SettlementServer43.StateKey, SettlementServer43.StateWild);

                List<string> lines = PartySystem.Describe(w.Player).ToList();
                Assert.Equal(2, lines.Count);
                Assert.Contains("Asa", lines[0]);
                Assert.Contains("following", lines[0]);
                Assert.Contains("100%", lines[0]);
                Assert.Contains("Bjorn", lines[1]);
                Assert.Contains("away", lines[1]);
                Assert.Contains("100 m", lines[1]);
            }
        }

        [Fact]
        public void StowedMembersLeaveWithThePlayerAndComeBackAndAFreedThrallIsDropped()
        {
            using (var w = new World())
            {
                ZDO near = w.Member("Asa", new Vector3(3f, 0f, 0f), true);
                near.Set(Thralls43c1.KeySettlerId, 42L);
                w.Member("Bjorn", new Vector3(100f, 0f, 0f), true);

                PartySystem.Stow(w.Player);

                Assert.False(near.IsValid());
                string stowed = Assert.Single(PartySystem.Stowed(w.Player));
                Assert.Equal(42L, Thralls43c1.StowedThrallId(stowed));
                Assert.Contains(PartySystem.Describe(w.Player), l => l.Contains("Asa") && l.Contains("stowed"));

                Assert.Equal(0, PartySystem.DropStowedThralls(new HashSet<long> { 9L }));
                Assert.Equal(1, PartySystem.DropStowedThralls(new HashSet<long> { 42L }));
                Assert.Empty(PartySystem.Stowed(w.Player));
            }
        }

        [Fact]
        public void RecallBringsAwayMembersBesideThePlayer()
        {
            using (var w = new World())
            {
                Assert.Equal("Your party is all here.", PartySystem.RecallStragglers(w.Player));
                ZDO far = w.Member("Bjorn", new Vector3(100f, 0f, 0f), true);

                int brought, breached;
                PartySystem.Recall(w.Player, out brought, out breached);

                Assert.Equal(1, brought);
                Assert.Equal(0, breached);
                Assert.True(Vector3.Distance(far.GetPosition(), w.Player.transform.position) <= PartySystem.AwayDistance);
            }
        }

        [Fact]
        public void PartyMemberTakesNoPlayerHitAndAWildSettlerDoes()
        {
            using (var w = new World())
            {
                ZDO z = w.Member("Asa", new Vector3(3f, 0f, 0f), true);
                Character asa = ZNetScene.instance.FindInstance(z.m_uid).GetComponent<Character>();
                var byPlayer = new HitData { m_attacker = w.Player.GetZDOID() };

                Assert.False(PartyDamageContract.AllowDamage(asa, byPlayer));

                z.Set(SettlementServer43.StateKey, SettlementServer43.StateWild);
                Assert.True(PartyDamageContract.AllowDamage(asa, byPlayer));
            }
        }

        [Fact]
        public void RevealedListMarksThePlayerAndRaidsKeepOutOfKnownVillages()
        {
            using (var w = new World())
            {
                var pkg = new ZPackage();
                pkg.Write("9,5");
                pkg.SetPos(0);
                VillageClient.OnRevealed(0L, pkg);

                Assert.True(VillageClient.HasAnyReveal(w.Player));
                Assert.True(VillageClient.IsRevealedTo(w.Player, 9L));
                Assert.False(VillageClient.IsRevealedTo(w.Player, 4L));
                Assert.Equal("9,5", w.Player.m_nview.GetZDO().GetString("vg_revealed", ""));

                VillageSense.Remember(ZDOID.None, 9L, new Vector3(500f, 0f, 500f), 40f, "Hof");
                Assert.False(VillageSense.RaidAllowed(new Vector3(520f, 0f, 500f), Vector3.zero));
                Assert.True(VillageSense.RaidAllowed(new Vector3(600f, 0f, 500f), Vector3.zero));
                VillageSense.Reset();
                VillageClient.Reset();
            }
        }
    }
}
