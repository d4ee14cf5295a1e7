/*
 * Runs the settlement party, the bite target, haven tiers and the village reveal against a small
 * in-process world. Each test builds a fresh World. World clears the object store and creates it
 * again, registers a settler prefab with the scene, spawns a local player with id Me, and binds a
 * temporary config file. Member adds settler records tied to that player, either with a live
 * object or as a record alone. Dispose destroys the objects and clears ZDOMan.instance, so no test
 * sees another's records. Static stores touched by a test are reset inside it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZaltaVel.Game;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43c2;
using ZaltaVel.Settlements.Party;
using ZaltaVel.Settlements.Settlements;

namespace ZaltaVel.Tests
{
    // The settlement core and the village reveal on the game side: the party as `vg party` and the
    // saga show it, stowing and recalling it, the hits a member takes, and the revealed list.
    public class Game12bTests
    {
        /// <summary>
        /// Used both as the player's id and as each member's recruiter value, which is what ties
        /// members to this player.
        /// </summary>
        private const long Me = 7L;

        // A world of one: the object store, a scene that knows the settler, and the local player.
        private sealed class World : System.IDisposable
        {
            public readonly GameObject Prefab;
            public readonly Player Player;
            public ConfigFile Config;
            private readonly GameObject _scene;
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "vg-12b-" + Path.GetRandomFileName());

            public World()
            {
                // Cleared before construction; the new ZDOMan is reached afterwards only through
                // ZDOMan.instance, as Member does.
                ZDOMan.instance = null;
                Prefab = new GameObject("VS_Settler");
                Prefab.AddComponent<ZNetView>();
                Prefab.AddComponent<Humanoid>();
                Prefab.AddComponent<SettlerRecruitable>();
                new ZDOMan(1L);
                _scene = new GameObject("scene");
                // The scene lists the settler prefab, so instances of it and records made with its
                // hash are known to it.
                _scene.AddComponent<ZNetScene>().m_prefabs.Add(Prefab);
                var body = new GameObject("Player");
                body.AddComponent<ZNetView>();
                Player = body.AddComponent<Player>();
                Player.SetPlayerID(Me, "Ana");
                Player.OnSpawned(false);
                Directory.CreateDirectory(_dir);
                // Lives in a random temp folder that Dispose deletes. Modules bound to it in the
                // tests share it through w.Config.
                Config = new ConfigFile(Path.Combine(_dir, "test.cfg"), false);
                ModConfig.Init(Config);
            }

            public ZDO Member(string name, Vector3 at, bool loaded)
            {
                // A loaded member is an instantiated prefab with a live ZNetView and its record.
                // An unloaded one is only a record with the prefab's hash, with no object in the
                // scene.
                ZDO z = loaded
                    ? Object.Instantiate(Prefab, at, Quaternion.identity).GetComponent<ZNetView>().GetZDO()
                    : ZDOMan.instance.CreateNewZDO(at, "VS_Settler".GetStableHashCode());
                // Each member starts as following, recruited by Me and in the party. Tests change
                // the state key to make exceptions.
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
                // Cleared again so the next World does not inherit this one's records.
                ZDOMan.instance = null;
                if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void VgPartyDescribesTheMembersBesideAndAwayAndTheEmptyParty()
        {
            using (var w = new World())
            {
                // With no members, the description is a single line that also gives the party cap
                // of 4.
                Assert.Equal(new[] { "No party (up to 4)." }, PartySystem.Describe(w.Player).ToArray());

                w.Member("Asa", new Vector3(3f, 0f, 0f), true);
                w.Member("Bjorn", new Vector3(100f, 0f, 0f), false);
                ZDO wild = w.Member("Cnut", new Vector3(2f, 0f, 0f), true);
                // Cnut is set wild after being made a member, so only Asa and Bjorn are listed:
                // two lines.
                wild.Set(SettlementServer43.StateKey, SettlementServer43.StateWild);

                List<string> lines = PartySystem.Describe(w.Player).ToList();
                Assert.Equal(2, lines.Count);
                Assert.Contains("Asa", lines[0]);
                Assert.Contains("following", lines[0]);
                // Asa is 3 m from the player at the origin and loaded, so the line reads as
                // beside, with 100%.
                Assert.Contains("100%", lines[0]);
                Assert.Contains("Bjorn", lines[1]);
                Assert.Contains("away", lines[1]);
                // Bjorn's record is at (100, 0, 0) and the player is at the origin, so the line
                // reads away, at 100 m.
                Assert.Contains("100 m", lines[1]);
            }
        }

        [Fact]
        public void StowedMembersLeaveWithThePlayerAndComeBackAndAFreedThrallIsDropped()
        {
            using (var w = new World())
            {
                ZDO near = w.Member("Asa", new Vector3(3f, 0f, 0f), true);
                // Gives Asa a thrall id, so the stowed entry can later be matched by
                // DropStowedThralls.
                near.Set(Thralls43c1.KeySettlerId, 42L);
                w.Member("Bjorn", new Vector3(100f, 0f, 0f), true);

                // Only Asa at 3 m is stowed. Bjorn at 100 m stays, which Assert.Single confirms.
                PartySystem.Stow(w.Player);

                // Stowing removes Asa's record from the world, so its ZDO is no longer valid.
                Assert.False(near.IsValid());
                string stowed = Assert.Single(PartySystem.Stowed(w.Player));
                Assert.Equal(42L, Thralls43c1.StowedThrallId(stowed));
                Assert.Contains(PartySystem.Describe(w.Player), l => l.Contains("Asa") && l.Contains("stowed"));

                // A set without 42 drops nothing. The set with 42 drops Asa's entry, which leaves
                // the stowed list empty.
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
                // With no members there is nobody away, so the plain message is returned.
                Assert.Equal("Your party is all here.", PartySystem.RecallStragglers(w.Player));
                ZDO far = w.Member("Bjorn", new Vector3(100f, 0f, 0f), true);

                int brought, breached;
                // Bjorn at 100 m counts as away, so one member is brought and none is breached.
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
                // Finds the live object behind the record, because the damage rule is asked about
                // a Character.
                Character asa = ZNetScene.instance.FindInstance(z.m_uid).GetComponent<Character>();
                // The hit names the local player as attacker.
                var byPlayer = new HitData { m_attacker = w.Player.GetZDOID() };

                Assert.False(PartyDamageContract.AllowDamage(asa, byPlayer));

                z.Set(SettlementServer43.StateKey, SettlementServer43.StateWild);
                // The same hit is allowed once Asa's state is wild, so the state, not the object,
                // decides.
                Assert.True(PartyDamageContract.AllowDamage(asa, byPlayer));
            }
        }

        [Fact]
        public void ABiteTakesASettlerAndNoOtherCreature()
        {
            using (var w = new World())
            {
                // Keeps an existing log source and creates one only when none is set, before the
                // modules below install.
                Plugin.Log = Plugin.Log ?? new BepInEx.Logging.ManualLogSource("test");
                SettlementsModule43.Install(w.Config);
                VgConfig15C.Bind(w.Config);
                VillagesModule.Install(w.Config);
                ZDO z = w.Member("Asa", new Vector3(1f, 0f, 0f), true);
                Character asa = ZNetScene.instance.FindInstance(z.m_uid).GetComponent<Character>();
                var boar = new GameObject("Boar");
                boar.AddComponent<ZNetView>();
                // The boar stands 1 m from Asa and has a ZNetView, like the settler, so the
                // refusal is not due to a missing network view.
                boar.transform.position = new Vector3(1f, 0f, 1f);

                w.Player.SetHover(asa.gameObject, asa);
                // Hovering Asa yields Asa as the target, and villager is reported true.
                Assert.Same(asa, FeedClient.FindTarget(w.Player, out bool villager, out _, out _));
                Assert.True(villager);
                w.Player.SetHover(boar, boar.AddComponent<Character>());
                // Hovering the boar yields no target at all.
                Assert.Null(FeedClient.FindTarget(w.Player, out villager, out _, out _));
                Object.DestroyImmediate(boar);
                // Clears the feed state this test set up.
                FeedHooks.Reset();
            }
        }

        [Fact]
        public void AHavenRisesATierWithItsThrallsAndAWorkbench()
        {
            using (var w = new World())
            {
                Module43c2.Bind(w.Config);
                var prefab = new GameObject("VG_HavenBanner");
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<PlayerSettlement>();
                ZNetScene.instance.m_prefabs.Add(prefab);
                var haven = Object.Instantiate(prefab, new Vector3(10f, 0f, 0f), Quaternion.identity).GetComponent<PlayerSettlement>();
                // Five members are made assigned thralls whose home is the haven's position.
                for (int i = 0; i < 5; i++)
                {
                    ZDO z = w.Member("Thrall" + i, new Vector3(12f, 0f, i), true);
                    z.Set(SettlementServer43.StateKey, SettlementServer43.StateAssigned);
                    z.Set(SettlementServer43.HomeKey, haven.transform.position);
                }
                // One loop frame with 3f lets the haven count its thralls: five give tier 1.
                StandInLoop.Frame(3f);
                Assert.Equal(1, haven.Tier);

                var bench = new GameObject("piece_workbench");
                // A workbench piece at (20, 0, 0), 10 m from the haven, lifts it to tier 2 on the
                // next frame.
                bench.AddComponent<Piece>().transform.position = new Vector3(20f, 0f, 0f);
                StandInLoop.Frame(3f);
                Assert.Equal(2, haven.Tier);
                Assert.Equal("$vg_s43c2_haven_tier2", HavenBanner43c2.TierToken(haven, haven.Tier));
                Object.DestroyImmediate(bench);
                Object.DestroyImmediate(haven.gameObject);
                Object.DestroyImmediate(prefab);
            }
        }

        [Fact]
        public void RevealedListMarksThePlayerAndRaidsKeepOutOfKnownVillages()
        {
            using (var w = new World())
            {
                var pkg = new ZPackage();
                // The package holds one string of comma-separated village ids, 9 and 5, read from
                // position 0 as if received from sender 0.
                pkg.Write("9,5");
                pkg.SetPos(0);
                VillageClient.OnRevealed(0L, pkg);

                Assert.True(VillageClient.HasAnyReveal(w.Player));
                Assert.True(VillageClient.IsRevealedTo(w.Player, 9L));
                Assert.False(VillageClient.IsRevealedTo(w.Player, 4L));
                // The revealed list is also written to the player's record under "vg_revealed",
                // unchanged.
                Assert.Equal("9,5", w.Player.m_nview.GetZDO().GetString("vg_revealed", ""));

                // Village 9 is remembered at (500, 0, 500) with 40f.
                VillageSense.Remember(ZDOID.None, 9L, new Vector3(500f, 0f, 500f), 40f, "Hof");
                // A raid point 20 m from the village is refused, and one 100 m away is allowed.
                Assert.False(VillageSense.RaidAllowed(new Vector3(520f, 0f, 500f), Vector3.zero));
                Assert.True(VillageSense.RaidAllowed(new Vector3(600f, 0f, 500f), Vector3.zero));
                // Both stores are static, so they are cleared before the next test.
                VillageSense.Reset();
                VillageClient.Reset();
            }
        }
    }
}
