/*
 * Exercises the game's pure rule methods directly, as server and client code would call them, so
 * each rule can be checked without starting the game. Most tests build small local helpers that
 * fix all but a few arguments, then assert the verdict enum each combination produces. The
 * embrace, diablerie and feed tests share state through a GenerationRegister built by Register, so
 * the order of calls inside those tests matters: earlier embraces fill seats and generations that
 * later assertions depend on. The remaining tests are stateless except the frenzy test, which
 * advances one FrenzyState through a timeline.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Tests
{
    // The rules the jobs rest on, called as the server and the client call them, one test a rule.
    public class RulesTests
    {
        /// <summary>
        /// Builds a fresh register for the "Midgard" world and touches players 1 to n as "P1", "P2"
        /// and so on, so ids exist before any embrace; ids start at 1 and none are vampires yet.
        /// </summary>
        private static GenerationRegister Register(int players)
        {
            var reg = new GenerationRegister(GenerationRegister.CreateNew("Midgard", 1));
            for (long id = 1; id <= players; id++) reg.Touch(id, "P" + id, "", 1);
            return reg;
        }

        // ---------- death, staking ----------

        [Fact]
        public void LethalHitDownsAVampireUnlessStakedTorpidBlockedOrHitByAVampire()
        {
            // As the client's lethal check asks: lethal, downed window open, no attacker known.
            LethalOutcome Hit(bool vampire, bool staked = false, bool fire = false, bool blocked = false,
                bool forced = false, bool torpid = false, bool downed = false, bool byVampire = false, bool window = true)
                => DeathRules.Decide(vampire, true, byVampire, staked, fire, blocked, forced, torpid, window, downed);

            // A mortal always dies normally; every case below it varies one or two flags on a
            // vampire.
            Assert.Equal(LethalOutcome.NormalDeath, Hit(false));
            Assert.Equal(LethalOutcome.Downed, Hit(true));
            // With the downed window closed, a vampire that would otherwise be downed returns as
            // mist instead.
            Assert.Equal(LethalOutcome.MistReturn, Hit(true, window: false));
            // A staked vampire in torpor survives the hit, but staking plus fire on the next line
            // is final death.
            Assert.Equal(LethalOutcome.StakedSurvive, Hit(true, staked: true, torpid: true));
            Assert.Equal(LethalOutcome.FinalDeath, Hit(true, staked: true, fire: true));
            // A vampire attacker turns a torpid vampire's death into a normal one, yet on a downed
            // vampire it sends them into torpor.
            Assert.Equal(LethalOutcome.NormalDeath, Hit(true, torpid: true, byVampire: true));
            Assert.Equal(LethalOutcome.Torpor, Hit(true, byVampire: true, downed: true));
            // A blocked downing gives a normal death unless the victim is already downed, which
            // keeps the Downed outcome.
            Assert.Equal(LethalOutcome.NormalDeath, Hit(true, blocked: true));
            Assert.Equal(LethalOutcome.Downed, Hit(true, blocked: true, downed: true));
            Assert.Equal(LethalOutcome.NormalDeath, Hit(true, staked: true, forced: true));
            // The eight-argument overload with the second flag (lethal) false returns Normal even
            // though staked and fire are both set, so no lethal outcome is chosen for a non-lethal
            // hit.
            Assert.Equal(LethalOutcome.Normal, DeathRules.Decide(true, false, false, true, true, false, false, false));
        }

        [Fact]
        public void StakeNeedsAHumanInReachOfAWeakenedVampireAndLeavesOneHealthButToFire()
        {
            // Fixes a living human staker, reach 2, max health 100 and factor 0.25; the caller
            // varies side, distance, current health and whether the target is downed.
            StakeCheck Stake(bool stakerVampire = false, bool targetVampire = true, float distance = 2f, float health = 20f, bool downed = false)
                => StakeRules.CanStake(false, stakerVampire, true, targetVampire, false, false, false,
                    distance, 2f, health, 100f, 0.25f, downed);

            // Health 20 passes; health 26 is refused below, while health 90 passes when the target
            // is downed.
            Assert.Equal(StakeCheck.Ok, Stake());
            Assert.Equal(StakeCheck.StakerNotHuman, Stake(stakerVampire: true, distance: 9f));
            Assert.Equal(StakeCheck.TargetNotVampire, Stake(targetVampire: false));
            // At a reach of 2, a distance of 2.4 is out of range; the human-staker check wins over
            // range when the staker is a vampire at 9.
            Assert.Equal(StakeCheck.OutOfRange, Stake(distance: 2.4f));
            Assert.Equal(StakeCheck.HealthTooHigh, Stake(health: 26f));
            Assert.Equal(StakeCheck.Ok, Stake(health: 90f, downed: true));
            // The first flag marks staker and target as the same player, which is reported before
            // any other reason.
            Assert.Equal(StakeCheck.SamePlayer, StakeRules.CanStake(true, false, true, true, false, false, false, 0f, 2f, 1f, 100f, 0.25f));
            Assert.Equal(StakeCheck.OutOfRange, StakeRules.CheckChannel(1f, 2f, 1.4f, 10f, 100f, 0.25f));

            // With 10 health and a 25-point hit, the stake deals 9 and leaves one health; with
            // fire the full 25 lands.
            Assert.Equal(9f, DeathRules.StakedDamage(10f, 25f, false));
            Assert.Equal(25f, DeathRules.StakedDamage(10f, 25f, true));
            // The time left is saved capped and taken back capped; a human keeps none.
            Assert.Equal(50L, StakeRules.RemainingToSave(true, true, 300L, 100L, false, 0L, 0L, 50L));
            // A saved value of 300 is cut to the cap of 50 on the line above, while 40 here is
            // under the cap and kept as is.
            Assert.Equal(40L, StakeRules.RemainingToSave(true, false, 0L, 100L, true, 40L, 0L, 50L));
            // On restart a vampire resumes at most the cap (80 becomes 50); the next line shows a
            // human gets 0.
            Assert.Equal(50L, StakeRules.ResumeAfterRestart(true, 80L, 50L));
            Assert.Equal(0L, StakeRules.ResumeAfterRestart(false, 80L, 50L));
        }

        [Fact]
        public void ReviveIsRefusedWhileTheReviverIsHolyExposedEvenWithEnoughBlood()
        {
            // As the client's revive hold asks: 50 blood against a cost of 30.
            Assert.Equal(ReviveCheck.Ok, DownedRules.CanRevive(false, true, true, true, 50f, 30f, false));
            // Same blood and cost as the Ok case above; only the last flag (holy exposure)
            // changes, and it outranks enough blood.
            Assert.Equal(ReviveCheck.HolyExposed, DownedRules.CanRevive(false, true, true, true, 50f, 30f, true));
            Assert.Equal(ReviveCheck.NotEnoughBlood, DownedRules.CanRevive(false, true, true, true, 20f, 30f, false));
        }

        // ---------- the embrace, diablerie, feeding and frenzy ----------

        [Fact]
        public void EmbraceTakesAVacantSeatOfTheSiresClanFirstAndAFullGenerationRefusesOrMovesOn()
        {
            // Marks the Fenring Cultist Hildir elder seat vacant so the first embrace must take
            // that seat before any other.
            GenerationRegister reg = Register(4);
            reg.FindSeat("elder_Fenring_Cultist_Hildir").Vacant = true;

            // Sire 2 embracing player 1 into iradites gives generation 3 (the sire's plus one) and
            // the vacant seat; players 2 and 3 then fill the next two seats in the order the
            // assertions show.
            EmbraceResult first = reg.Embrace(1, 2, "iradites", 0, FullGenerationRule.Refuse, 10);
            Assert.Equal((EmbraceOutcome.Ok, 3, "elder_Fenring_Cultist_Hildir"), (first.Outcome, first.Generation, first.SeatId));
            Assert.Equal("elder_gd_king", reg.Embrace(2, 2, "iradites", 0, FullGenerationRule.Refuse, 10).SeatId);
            Assert.Equal("elder_SeekerQueen", reg.Embrace(3, 2, "iradites", 0, FullGenerationRule.Refuse, 10).SeatId);

            // With three seats of generation 3 taken, the fourth embrace under Refuse fails with
            // GenerationFull and leaves player 4 mortal.
            EmbraceResult full = reg.Embrace(4, 2, "iradites", 0, FullGenerationRule.Refuse, 10);
            Assert.Equal((EmbraceOutcome.GenerationFull, 3), (full.Outcome, full.Generation));
            Assert.False(reg.Get(4).IsVampire);
            // Under NextFree the same request succeeds one generation lower, at 4, with no seat.
            EmbraceResult next = reg.Embrace(4, 2, "iradites", 0, FullGenerationRule.NextFree, 10);
            Assert.Equal((EmbraceOutcome.Ok, 4, (string)null), (next.Outcome, next.Generation, next.SeatId));

            Assert.Equal(EmbraceOutcome.AlreadyVampire, reg.Embrace(4, 2, "iradites", 0, FullGenerationRule.NextFree, 10).Outcome);
            reg.Touch(5, "P5", "", 1);
            // Player 5 is touched first so the id exists; a sire of generation 13 cannot embrace,
            // and on the next line "brujah" makes the sire invalid.
            Assert.Equal(EmbraceOutcome.SireCannotEmbrace, reg.Embrace(5, 13, "iradites", 0, FullGenerationRule.NextFree, 10).Outcome);
            Assert.Equal(EmbraceOutcome.InvalidSire, reg.Embrace(5, 6, "brujah", 0, FullGenerationRule.NextFree, 10).Outcome);
        }

        [Fact]
        public void DiablerieChecksItsChannelThenMovesTheDrinkerUpOrStainsHim()
        {
            // Start checks in turn: victim not torpid, distance 2.4 beyond reach 2, and the spawn
            // safe-zone flag.
            Assert.Equal(DiablerieCheck.VictimNotInTorpor, DiablerieRules.CheckStart(true, true, false, false, 1f, 2f, false, false, true));
            Assert.Equal(DiablerieCheck.OutOfRange, DiablerieRules.CheckStart(true, true, true, false, 2.4f, 2f, false, false, true));
            Assert.Equal(DiablerieCheck.InSpawnSafeZone, DiablerieRules.CheckStart(true, true, true, false, 1f, 2f, false, true, true));
            Assert.Equal(DiablerieCheck.DiableristMoved, DiablerieRules.CheckOngoing(true, 1f, 2f, 1.4f));
            // At 9.0 of a 10-second channel completion is too early; 9.9995 of 10 is already
            // accepted.
            Assert.Equal(DiablerieCheck.TooEarly, DiablerieRules.CheckComplete(true, true, true, 1f, 2f, 0f, 9.0, 10f, false, true));
            Assert.Equal(DiablerieCheck.Ok, DiablerieRules.CheckComplete(true, true, true, 1f, 2f, 0f, 9.9995, 10f, false, true));

            // Five players; the trailing comments on the embraces record the generation each one
            // gets (sire's plus one) and that player 3 joins another clan.
            GenerationRegister reg = Register(5);
            reg.Embrace(1, 2, "iradites", 0, FullGenerationRule.Refuse, 10);     // gen 3, elder_gd_king
            reg.Embrace(2, 5, "iradites", 0, FullGenerationRule.Refuse, 10);     // gen 6
            reg.Embrace(3, 5, "zillahites", 0, FullGenerationRule.Refuse, 10);   // gen 6, another clan
            reg.Embrace(4, 8, "iradites", 0, FullGenerationRule.Refuse, 10);     // gen 9
            var s = new VgSettings { StainMinutes = 30f };

            // Player 3 (gen 6, zillahites) drinks player 1 (gen 3, iradites): across clans the
            // drinker rises to 4, gets no seat and elder_gd_king goes back to the elders.
            DiablerieOutcome across = reg.Diablerize(3, 1, s, 1000);
            Assert.Equal((DiablerieKind.StrongerVictim, 4, null, "elder_gd_king"),
                (across.Kind, across.DiableristGenerationAfter, across.DiableristSeatAfter, across.SeatReturnedToElder));
            // Player 5 is embraced by sire 2 into the seat just returned, so the next diablerie
            // has a seated victim of the drinker's own clan.
            reg.Embrace(5, 2, "iradites", 0, FullGenerationRule.Refuse, 10);
            // Player 2 (gen 6, iradites) drinks player 5 (gen 3, iradites): within the clan the
            // drinker takes gen 3 and the seat elder_gd_king itself.
            DiablerieOutcome within = reg.Diablerize(2, 5, s, 1000);
            Assert.Equal((DiablerieKind.StrongerVictim, 3, "elder_gd_king"), (within.Kind, within.DiableristGenerationAfter, within.DiableristSeatAfter));
            // Now gen 3, player 2 drinks player 4 (gen 9): a weaker victim leaves the generation
            // at 3 and stains until 1000 + 30 minutes × 60 = 2800.
            DiablerieOutcome weaker = reg.Diablerize(2, 4, s, 1000);
            Assert.Equal((DiablerieKind.WeakerVictim, 3, 1000L + 1800L), (weaker.Kind, weaker.DiableristGenerationAfter, weaker.StainUntilUtc));
            Assert.False(reg.Get(4).IsVampire);
            // Player 4 was turned mortal by the previous diablerie, so repeating it is Invalid.
            Assert.Equal(DiablerieKind.Invalid, reg.Diablerize(2, 4, s, 1000).Kind);
        }

        [Fact]
        public void BiteNeedsAnUnarmedMortalInReachAndAFeedOnAHumanSealsTheEmbraceOnce()
        {
            // Fixes a crouching living biter and a mortal target; reach 2 with 0.35 passed
            // alongside, varying armed, fainted, distance and whether the target is a vampire.
            FeedCheck Bite(bool armed = false, bool fainted = false, float distance = 1f, bool vampire = false)
                => BiteRules.CanBite(true, false, true, false, vampire, false, armed, fainted, distance, 2f, 0.35f, true);
            Assert.Equal(FeedCheck.Ok, Bite());
            Assert.Equal(FeedCheck.TargetArmed, Bite(armed: true));
            Assert.Equal(FeedCheck.Ok, Bite(armed: true, fainted: true));
            // At reach 2 with 0.35 given, 2.3 still bites and 2.4 is out of reach.
            Assert.Equal((FeedCheck.Ok, FeedCheck.OutOfReach), (Bite(distance: 2.3f), Bite(distance: 2.4f)));
            Assert.Equal(FeedCheck.TargetVampire, Bite(vampire: true));
            // The embrace bite adds a crouch check; with crouching false it refuses before
            // anything else.
            Assert.Equal(FeedCheck.NotCrouching, BiteRules.CanEmbraceBite(true, false, true, false, false, false, false, false, 1f, 2f, 0.35f, true, false));

            // The server's feed report: each channel's reach, then the source, then the seal.
            Assert.Equal((12f, 60f), (FeedRules.MaxDistance(FeedChannel.Drain), FeedRules.MaxDistance(FeedChannel.Swarm)));
            // One player embraced by a gen-5 enochian sire, so player 1 is a vampire with an open
            // embrace to seal.
            GenerationRegister reg = Register(1);
            reg.Embrace(1, 5, "enochians", 0, FullGenerationRule.Refuse, 10);
            // An empty raid kind normalises to a plain creature and "sabbat" to a Sabbat NPC; a
            // player id with the player flag classifies as Player.
            FeedSource wolf = FeedRules.ClassifyTarget(true, 0, RaidRules.NormalizeKind(""), false);
            FeedSource raider = FeedRules.ClassifyTarget(true, 0, RaidRules.NormalizeKind("sabbat"), false);
            Assert.Equal((FeedSource.Creature, FeedSource.SabbatNpc), (wolf, raider));
            Assert.Equal(FeedSource.Player, FeedRules.ClassifyTarget(true, 7, "hunters", true));
            // Feeding on a creature does not seal the embrace; feeding on the Sabbat raider does,
            // and a second seal is refused, so exactly one seal event is recorded.
            Assert.False(reg.SealEmbrace(1, wolf));
            Assert.True(reg.EmbraceOpen(1));
            Assert.True(reg.SealEmbrace(1, raider));
            Assert.False(reg.EmbraceOpen(1));
            Assert.False(reg.SealEmbrace(1, raider));
            Assert.Single(reg.SealEvents);
        }

        [Fact]
        public void FrenzyBeginsOnLowBloodEndsWhenFedOrTimedOutAndWaitsItsCooldown()
        {
            // One FrenzyState carried through the whole timeline; threshold 10, duration 20 and
            // cooldown 120 are fixed in the helper.
            var s = new FrenzyState();
            FrenzyStep Tick(double now, float blood, bool dead = false) => Frenzy28.Tick(s, now, true, true, blood, 10f, 20f, 120f, false, dead);

            // Blood at exactly 10 does not start frenzy and 0 does not either; 5 begins it and
            // sets Until to 0 + 20 = 20.
            Assert.Equal(FrenzyStep.None, Tick(0, 10f));
            Assert.Equal(FrenzyStep.None, Tick(0, 0f));
            Assert.Equal(FrenzyStep.Begin, Tick(0, 5f));
            Assert.Equal(20.0, s.Until);
            // Fed to 30 at time 5 ends it as Fed, with the cooldown at 5 + 120 = 125.
            Assert.Equal(FrenzyStep.End, Tick(5, 30f));
            Assert.Equal((FrenzyEnd.Fed, 125.0), (s.LastEnd, s.CooldownUntil));
            // At 100 the cooldown still holds; at 125 it has run out and frenzy begins again,
            // ending by timeout at 125 + 20 = 145.
            Assert.Equal(FrenzyStep.None, Tick(100, 5f));
            Assert.Equal(FrenzyStep.Begin, Tick(125, 5f));
            Assert.Equal(FrenzyStep.End, Tick(145, 5f));
            Assert.Equal(FrenzyEnd.Timeout, s.LastEnd);

            // A forced burst ignores a fed reading; dying ends it as interrupted.
            Assert.True(Frenzy28.Force(s, 150, 20f, true, false, false));
            // The forced burst from 150 is not ended by a reading of 80, but the dead flag ends it
            // as Interrupted.
            Assert.Equal(FrenzyStep.None, Tick(151, 80f));
            Assert.Equal(FrenzyStep.End, Tick(152, 80f, dead: true));
            Assert.Equal(FrenzyEnd.Interrupted, s.LastEnd);
            // The last flag set refuses a forced burst, which returns false.
            Assert.False(Frenzy28.Force(s, 160, 20f, true, false, true));
            Assert.True(Frenzy28.Allowed(FrenzyAction.Bite));
            Assert.False(Frenzy28.Allowed(FrenzyAction.Portal));
        }

        // ---------- heal turned to harm ----------

        [Fact]
        public void HealOnAVampireByAMortalAndDarkMendingOnAMortalHurtAndTheServerVouchesOnlyForFittingPairs()
        {
            // Builds HealFacts with a known caster; the caller chooses the sides, target kind,
            // holiness and self-heal.
            HealOutcome Heal(bool casterVampire, bool targetVampire, bool player = true, bool human = false, bool holy = false, bool self = false)
                => HealRules24.Decide(new HealFacts { CasterKnown = true, Self = self, CasterVampire = casterVampire,
                    TargetVampire = targetVampire, TargetIsPlayer = player, TargetHumanNpc = human, Holy = holy });

            Assert.Equal(HealOutcome.MortalHealDamage, Heal(false, true));
            Assert.Equal(HealOutcome.HolyDamage, Heal(false, true, holy: true));
            Assert.Equal(HealOutcome.Heal, Heal(false, false));
            // Self-healing counts as a plain heal even for a vampire, and dark mending on a mortal
            // player or human NPC hurts, but on a non-human non-player it heals.
            Assert.Equal(HealOutcome.Heal, Heal(true, true, self: true));
            Assert.Equal(HealOutcome.DarkMendingDamage, Heal(true, false));
            Assert.Equal(HealOutcome.DarkMendingDamage, Heal(true, false, player: false, human: true));
            Assert.Equal(HealOutcome.Heal, Heal(true, false, player: false));
            // With the caster unknown the outcome falls back to a plain Heal even on a vampire.
            Assert.Equal(HealOutcome.Heal, HealRules24.Decide(new HealFacts { TargetVampire = true }));

            // Damage scales the amount: 40 × 1.5 = 60; 10000 × 1 comes back as 5000, and NaN gives
            // 0.
            Assert.Equal(60f, HealRules24.Damage(40f, 1.5f));
            Assert.Equal(5000f, HealRules24.Damage(10000f, 1f));
            Assert.Equal(0f, HealRules24.Damage(float.NaN, 1f));
            // The server accepts the mortal-heal report only in the fitting pair; flipping one
            // flag, a NaN amount or a HolyDamage claim is rejected.
            Assert.True(HealRules24.ServerOk(HealOutcome.MortalHealDamage, false, true, true, false, 5f, 30f));
            Assert.False(HealRules24.ServerOk(HealOutcome.MortalHealDamage, false, true, true, true, 5f, 30f));
            Assert.False(HealRules24.ServerOk(HealOutcome.DarkMendingDamage, true, true, false, false, float.NaN, 30f));
            Assert.False(HealRules24.ServerOk(HealOutcome.HolyDamage, false, true, true, false, 5f, 30f));
            Assert.False(HealRules24.VictimApplies(HealOutcome.DarkMendingDamage, true, false, false));
        }

        // ---------- gear and the forge ----------

        [Fact]
        public void GearAndForgeUpgradesAreGatedBySideGenerationQualityAndSealAndCostScaleWithTheLevel()
        {
            var errors = new List<string>();
            // "Moon" names no tier and "x" is no number, giving the two errors; only the Mistlands
            // gate of 10 is read.
            int[] gates = GearRules.ParseGates("Mistlands=10, Moon=3, Ashlands=x", errors);
            Assert.Equal(2, errors.Count);
            GearDef chest = GearCatalog.Find("VG_VampChest_Mistlands");
            GearDef sword = GearCatalog.Find("VG_HuntSilverSword_Mistlands");

            // A vampire of generation 10 meets the Mistlands gate of 10; generation 11 is too
            // weak.
            Assert.Equal(GearCraftCheck.Ok, GearRules.CraftCheck(chest, true, 10, gates));
            Assert.Equal(GearCraftCheck.GenerationTooWeak, GearRules.CraftCheck(chest, true, 11, gates));
            // The Ashlands chest still passes at generation 12 after its table entry was rejected.
            Assert.Equal(GearCraftCheck.Ok, GearRules.CraftCheck(GearCatalog.Find("VG_VampChest_Ashlands"), true, 12, gates));
            Assert.Equal(GearCraftCheck.VampiresOnly, GearRules.CraftCheck(chest, false, 0, gates));
            Assert.Equal(GearCraftCheck.HumansOnly, GearRules.CraftCheck(sword, true, 5, gates));
            Assert.Equal((ForgeUse.HumansRefused, ForgeUse.NoAltar, ForgeUse.Ok),
                (GearRules.MayUseForge(false, true), GearRules.MayUseForge(true, false), GearRules.MayUseForge(true, true)));

            // Quality 3 is below the needed level, quality 4 unsealed is refused as Sealed, and
            // quality 5 with the seal passes.
            Assert.Equal(ForgeUpgradeCheck.BelowQuality, ForgeUpgradeRules.Check(chest, true, 10, gates, 3, true));
            Assert.Equal(ForgeUpgradeCheck.Sealed, ForgeUpgradeRules.Check(chest, true, 10, gates, 4, false));
            Assert.Equal(ForgeUpgradeCheck.GenerationTooWeak, ForgeUpgradeRules.Check(chest, true, 11, gates, 4, true));
            Assert.Equal(ForgeUpgradeCheck.Ok, ForgeUpgradeRules.Check(chest, true, 10, gates, 5, true));

            var recipe = new[] { new ForgeRecipeItem("Iron", 10), new ForgeRecipeItem("Upgrader5Armor", 1), new ForgeRecipeItem("Bloodbag", 2) };
            var settings = new ForgeUpgradeSettings();
            // For target level 5 the costs come out as Upgrader5Armor 1 → 12, Iron 10 → 40 and
            // Bloodbag 2 → 8, with the upgrader first; the bloodbag line is flagged as blood.
            List<ForgeCostLine> cost = ForgeUpgradeRules.Cost(chest, ForgeUpgradeRules.TargetLevel(5), recipe, settings);
            Assert.Equal(new[] { "Upgrader5Armor:12", "Iron:40", "Bloodbag:8" }, cost.Select(l => l.ToString()));
            Assert.True(cost[2].Blood);
            // With 35 iron and 9 bloodbags, 5 iron and all 12 upgraders are missing, while 9
            // bloodbags cover 8; a level of 4 costs nothing.
            var have = new Dictionary<string, int> { { "Iron", 35 }, { "Bloodbag", 9 } };
            List<ForgeCostLine> missing = ForgeUpgradeRules.Missing(cost, p => have.TryGetValue(p, out int n) ? n : 0);
            Assert.Equal(new[] { "Upgrader5Armor:12", "Iron:5" }, missing.Select(l => l.ToString()));
            Assert.Empty(ForgeUpgradeRules.Cost(chest, 4, recipe, settings));
        }

        // ---------- the clan, sect and race vetoes ----------

        [Fact]
        public void ClanVerbsAreVetoedForVampiresAndVampireClans()
        {
            // Fills a ClanCommandContext from the flags; the verb is matched regardless of case,
            // as "Create" and "create" both show.
            ClanVeto Clan(string verb, bool vampire = false, bool ownSect = false, bool targetSect = false, bool inviteeVampire = false)
                => VampireClanRules.Decide(verb, new ClanCommandContext { RequesterIsVampire = vampire, OwnClanIsVampireClan = ownSect,
                    TargetClanIsVampireClan = targetSect, InviteeIsVampire = inviteeVampire });

            // A vampire may not found a clan, while a human may; joining a vampire clan is refused
            // with a different reason for each side.
            Assert.Equal(ClanVeto.VampireCannotFound, Clan("Create", vampire: true));
            Assert.Equal(ClanVeto.Allow, Clan("create"));
            Assert.Equal(ClanVeto.HumanCannotJoinVampireClan, Clan("join", targetSect: true));
            Assert.Equal(ClanVeto.VampireCannotJoin, Clan("join", vampire: true, targetSect: true));
            Assert.Equal(ClanVeto.VampireClanNoInvite, Clan("invite", vampire: true, ownSect: true));
            Assert.Equal(ClanVeto.VampireCannotJoinHuman, Clan("invite", inviteeVampire: true));
            Assert.Equal(ClanVeto.VampireClanCannotLeave, Clan("leave", vampire: true, ownSect: true));
            Assert.Equal(ClanVeto.Allow, Clan("leave", ownSect: true));
            // A human member of a vampire clan may leave but may not kick, while renaming stays
            // allowed even for a vampire in one.
            Assert.Equal(ClanVeto.VampireClanRanksFixed, Clan("kick", ownSect: true));
            Assert.Equal(ClanVeto.Allow, Clan("rename", vampire: true, ownSect: true));
        }

        [Fact]
        public void ASectClanMateIsKeptFromAnothersChestAndUnclaimedBedButTheKeeperAndOutsidersAreNot()
        {
            // Holder clan c1 is a sect, the piece was built by player 7 who is in it; the caller
            // picks the actor, membership and clan sharing.
            SectAccessFacts Chest(long actor, bool actorInClan, bool shared = false)
                => new SectAccessFacts { HolderClanId = "c1", HolderIsSect = true, PlayerBuilt = true, ClanShared = shared,
                    Creator = 7, CreatorInHolderClan = true, Actor = actor, ActorInHolderClan = actorInClan };

            Assert.True(SectAccessRules.IsSectLand("c1", new[] { "c1" }));
            // Clan-mate 8 is refused the creator's chest; the creator, an outsider and a shared
            // chest are all let in.
            Assert.True(SectAccessRules.ContainerRefused(Chest(8, true)));
            Assert.False(SectAccessRules.ContainerRefused(Chest(7, true)));
            Assert.False(SectAccessRules.ContainerRefused(Chest(9, false)));
            Assert.False(SectAccessRules.ContainerRefused(Chest(8, true, shared: true)));
            Assert.True(SectAccessRules.DamageRefused(SectAccessTarget.Container, Chest(8, true)));
            Assert.True(SectAccessRules.BedClaimRefused(SectAccessTarget.Bed, Chest(8, true)));
            // Giving the bed an owner (5) lifts the claim refusal; sleeping with ids 5 and 8 is
            // still refused.
            SectAccessFacts claimed = Chest(8, true);
            claimed.BedOwner = 5;
            Assert.False(SectAccessRules.BedClaimRefused(SectAccessTarget.Bed, claimed));
            Assert.False(SectAccessRules.MaySleep(5, 8));
            // Waiting on a container in sect land c1 is refused when the middle flag is false.
            Assert.True(SectAccessRules.WaitRefused(SectAccessTarget.Container, false, "c1"));
        }

        [Fact]
        public void RaceClansTakeOnlyTheirOwnRaceAndKeepTheirLastMember()
        {
            // The requester and the own clan are Human; the caller sets the invitee's group, the
            // target clan's groups, whether the own clan is a race clan and its member count.
            RaceVeto Race(string verb, string invitee = null, List<string> target = null, bool raceClan = true, int members = 2)
                => RaceClans24.Decide(verb, new RaceCommandContext { RequesterGroup = "Human", OwnClanIsRaceClan = raceClan,
                    OwnClanMemberCount = members, InviteeGroup = invitee, TargetClanGroups = target,
                    OwnClanGroups = new List<string> { "Human", "Human" } });

            Assert.Equal(RaceVeto.Allow, Race("invite", "Human"));
            Assert.Equal(RaceVeto.InviteOtherRace, Race("invite", "Dvergar"));
            // A target clan holding any group other than Human is refused, and a clan of only
            // Humans is allowed.
            Assert.Equal(RaceVeto.JoinOtherRace, Race("join", target: new List<string> { "Human", "Alfar" }));
            Assert.Equal(RaceVeto.Allow, Race("join", target: new List<string> { "Human" }));
            // The sole member may not leave a race clan; two members may, and a race clan may
            // never disband.
            Assert.Equal(RaceVeto.LeaveLastOfRaceClan, Race("leave", members: 1));
            Assert.Equal(RaceVeto.Allow, Race("leave"));
            Assert.Equal(RaceVeto.RaceClanCannotDisband, Race("disband"));
            Assert.Equal(RaceVeto.Allow, Race("disband", raceClan: false));
        }

        // ---------- the server's trust ----------

        [Fact]
        public void ARoutedMessageClaimingAnotherSenderIsSpoofedWithinTheConfiguredScope()
        {
            // "typo" falls back to Mod, and " ALL " is read as All, so the parse ignores case and
            // surrounding spaces.
            SenderScope mod = Sender22.ParseScope("typo"), all = Sender22.ParseScope(" ALL "), off = Sender22.ParseScope("off");
            Assert.Equal((SenderScope.Mod, SenderScope.All, SenderScope.Off), (mod, all, off));

            // In Mod scope a mod message is spoofed when the ids differ, and also when both are 0.
            Assert.Equal(SenderVerdict.Spoofed, Sender22.CheckRouted(mod, true, 5, 6));
            Assert.Equal(SenderVerdict.Accept, Sender22.CheckRouted(mod, true, 5, 5));
            Assert.Equal(SenderVerdict.Spoofed, Sender22.CheckRouted(mod, true, 0, 0));
            // In Mod scope a non-mod message is accepted with mismatched ids, whereas All scope
            // checks it; Off accepts everything.
            Assert.Equal(SenderVerdict.Accept, Sender22.CheckRouted(mod, false, 5, 6));
            Assert.Equal(SenderVerdict.Spoofed, Sender22.CheckRouted(all, false, 5, 6));
            Assert.Equal(SenderVerdict.Accept, Sender22.CheckRouted(off, true, 5, 6));

            // Who may run the console: verified on a dedicated host, devcommands in single player.
            Assert.False(Sender22.IsAdminCaller(true, true, false, false, true, true));
            Assert.True(Sender22.IsAdminCaller(true, false, false, true, true, false));
            Assert.False(Sender22.IsAdminCaller(true, false, false, true, false, true));
            Assert.True(Sender22.IsAdminCaller(false, true, false, false, false, true));
        }

        [Fact]
        public void ConfigValuesAsWrittenAreCheckedAndTheValueUsedIsNamed()
        {
            // The raw text mixes a comment, a spaced section header and a value containing "=", to
            // check how each is read.
            Dictionary<string, string> raw = ConfigValidation22.ParseCfgFile(
                "# comment\n[Mist]\nMinTravelSeconds = 2,5\n[ Stats ]\nCount = 1.0\n[Server]\nSenderCheck = all\nOn = yes\nKey = A=1\n");

            List<string> w = ConfigValidation22.CheckNumber("Mist", "MinTravelSeconds", raw[ConfigValidation22.RawKey("Mist", "MinTravelSeconds")],
                false, 0, 10, 3, out double used);
            // "2,5" is read as 25 and clamped to the maximum 10, with one warning.
            Assert.Equal(10, used);
            Assert.Contains("read as 25 and clamped to 10", Assert.Single(w));
            // With the integer flag set, "1.0" falls back to the default 4, and "150" is clamped
            // to 100.
            ConfigValidation22.CheckNumber("Stats", "Count", raw[ConfigValidation22.RawKey("Stats", "Count")], true, 0, 100, 4, out used);
            Assert.Equal(4, used);
            ConfigValidation22.CheckNumber("Stats", "Count", "150", true, 0, 100, 4, out used);
            Assert.Equal(100, used);
            // The value keeps everything after the first "=", so "A=1" survives.
            Assert.Equal("A=1", raw[ConfigValidation22.RawKey("Server", "Key")]);
            Assert.Contains("'All' is used", ConfigValidation22.CheckList("Server", "SenderCheck", raw[ConfigValidation22.RawKey("Server", "SenderCheck")], new[] { "All", "Mod", "Off" }));
            Assert.Contains("default false", ConfigValidation22.CheckBool("Server", "On", raw[ConfigValidation22.RawKey("Server", "On")], false));
            Assert.Null(ConfigValidation22.CheckBool("Server", "On", "TRUE", false));

            // Only "Moon=3" is flagged; in the sources list the blank item between commas gives
            // one warning; an unknown key is not checked.
            Assert.Contains("'Moon=3' names no tier", Assert.Single(ConfigValidation22.CheckTable("Gear", "VampireGenerationGates", "Mistlands=10, Moon=3")));
            Assert.Single(ConfigValidation22.CheckTable("Gear", "VampireSources_Meadows", "HelmetRoot, ArmorRootChest, , CapeTrollHide"));
            Assert.Empty(ConfigValidation22.CheckTable("Gear", "Unknown", "anything"));
            // Min 5 above max 3 gives a message; equal bounds give none.
            Assert.NotNull(ConfigValidation22.CheckMinMax("Raids", "RaiderPackMin", 5, "RaiderPackMax", 3, "raised"));
            Assert.Null(ConfigValidation22.CheckMinMax("Raids", "RaiderPackMin", 3, "RaiderPackMax", 3, "raised"));
        }

        [Fact]
        public void AnEmptyEpicLootValueIsReportedAndKeepsItsDefault()
        {
            var errors = new List<string>();
            // Defaults are parsed first from "Rare=3-6"; then "Rare=" is reported and Rare keeps
            // its minimum of 3 instead of being cleared.
            EffectRange[] values = GearEpicLoot.ParseValues("Magic=2-4, Rare=", GearEpicLoot.ParseValues("Rare=3-6", null, null), errors);
            Assert.Contains("'Rare=' is not min-max", Assert.Single(errors));
            Assert.Equal(3f, values[System.Array.IndexOf(GearIds.EpicLootRarities, "Rare")].Min);
        }

        // ---------- villages and lairs ----------

        [Fact]
        public void TributeIsPaidPerNightToTheChestsCapAndTakenOnlyByTheHoldingClan()
        {
            // A place just taken owes nothing back; it records the night it was taken.
            TributeStep54 start = Tribute54_4.Pay(Tribute54_4.NoTribute, 0, 10, 0.9f, 2, 1, 30);
            Assert.Equal((10L, 0, 0), (start.PaidNight, start.Vials, start.Paid));
            Assert.Equal(0, Tribute54_4.Pay(10, 0, 11, 0.5f, 2, 1, 30).Paid);
            // Paid up to night 10 with 25 vials, night 12 gives two nights and 4 vials, taking the
            // chest to 29.
            TributeStep54 two = Tribute54_4.Pay(10, 25, 12, 0.9f, 2, 1, 30);
            Assert.Equal((12L, 2, 4, 29), (two.PaidNight, two.Nights, two.Paid, two.Vials));
            // Starting from 28 the cap of 30 lets only 2 of the 4 be paid.
            TributeStep54 capped = Tribute54_4.Pay(10, 28, 12, 0.9f, 2, 1, 30);
            Assert.Equal((2, 30), (capped.Paid, capped.Vials));

            // Fixes every other condition as met; the caller varies distance, side, both clans and
            // the vials held.
            TributeTakeVerdict Take(float distance = 3f, bool vampire = true, string clan = "iradites", string placeClan = "iradites", int vials = 4)
                => Tribute54_4.CheckTake(true, true, distance, true, true, vampire, clan, placeClan, vials, true);
            Assert.Equal(TributeTakeVerdict.Ok, Take());
            // A NaN distance counts as too far; a "humans" clan is refused as WrongClan even when
            // it matches the place's clan.
            Assert.Equal(TributeTakeVerdict.TooFar, Take(distance: float.NaN));
            Assert.Equal(TributeTakeVerdict.NotVampire, Take(vampire: false));
            Assert.Equal(TributeTakeVerdict.WrongClan, Take(clan: "enochians"));
            Assert.Equal(TributeTakeVerdict.WrongClan, Take(clan: "humans", placeClan: "humans"));
            Assert.Equal(TributeTakeVerdict.Empty, Take(vials: 0));
            Assert.Equal("$vg_l544_refused_clan", Tribute54_4.RefusalToken(TributeTakeVerdict.WrongClan));
        }

        [Fact]
        public void ALairKeepsItsDistanceFromPlacedSpotsAndOtherPlacesFromLairs()
        {
            // Dungeons are kept 500 away; the placed set holds one lair at the origin and one
            // vanilla crypt at 5000.
            var s = new LairSpacingSettings50 { FromDungeons = 500f, FromZenmenia = 2000f };
            var placed = new List<SpacingSpot50>
            {
                new SpacingSpot50(0f, 0f, SpacingRole50.Lair, "VG_Lair_Enoch"),
                new SpacingSpot50(5000f, 0f, SpacingRole50.VanillaDungeon, "Crypt2"),
            };

            // Irad at (1200, 1500) is about 1921 from Enoch and refused, naming Enoch as the
            // blocker; at 2100 it is allowed.
            Assert.True(LairSpacing50.Refuse("VG_Lair_Irad", 1200f, 1500f, placed, s, out SpacingSpot50 blocker));
            Assert.Equal("VG_Lair_Enoch", blocker.Name);
            Assert.False(LairSpacing50.Refuse("VG_Lair_Irad", 2100f, 0f, placed, s));
            // A lair is not blocked by its own placed entry at 100.
            Assert.False(LairSpacing50.Refuse("VG_Lair_Enoch", 100f, 0f, placed, s));
            // Zillah at 4600 is 400 from Crypt2, under the 500 dungeon spacing.
            Assert.True(LairSpacing50.Refuse("VG_Lair_Zillah", 4600f, 0f, placed, s, out blocker));
            Assert.Equal("Crypt2", blocker.Name);
            // A crypt is refused 400 from the lair but allowed at 600, and another crypt near
            // Crypt2 is not refused.
            Assert.True(LairSpacing50.Refuse("Crypt3", 400f, 0f, placed, s));
            Assert.False(LairSpacing50.Refuse("Crypt3", 600f, 0f, placed, s));
            Assert.False(LairSpacing50.Refuse("Crypt3", 5000f, 10f, placed, s));
            // A VG-prefixed place 1900 from the lair is refused, while a lowercase "vg_l45_sky" at
            // the lair's own spot is not.
            Assert.True(LairSpacing50.Refuse("VG_SomePlace", 1900f, 0f, placed, s));
            Assert.False(LairSpacing50.Refuse("vg_l45_sky", 0f, 0f, placed, s));
        }

        [Fact]
        public void VillageRevealNeedsAVampireInTheBandOfTheNamedStoneAndAVillagerWitness()
        {
            // Stone 42 of radius 40 with 30 extra metres; the four witnesses are a player, a
            // villager keyed to village 7, an unkeyed villager 49 from centre, and a village-42
            // villager 60 from centre.
            VillageRules.RevealReportFacts Report(float distance = 50f, long reported = 42, string reason = VillageRules.ReasonFeed)
            {
                var f = new VillageRules.RevealReportFacts { SenderIsVampire = true, Reason = reason, StoneExists = true, StoneKey = 42,
                    ReportedKey = reported, StoneRadius = 40f, VampireDistance = distance, ExtraMeters = 30f };
                f.Witnesses.Add(new VillageRules.WitnessFacts { Exists = true, IsVillager = true, IsPlayer = true, DistanceToCentre = 10f });
                f.Witnesses.Add(new VillageRules.WitnessFacts { Exists = true, IsVillager = true, VillageKey = 7, DistanceToCentre = 10f });
                f.Witnesses.Add(new VillageRules.WitnessFacts { Exists = true, IsVillager = true, DistanceToCentre = 49f });
                f.Witnesses.Add(new VillageRules.WitnessFacts { Exists = true, IsVillager = true, VillageKey = 42, DistanceToCentre = 60f });
                return f;
            }

            // Only one witness counts; removing index 2 (the one at 49) below leaves NoWitness, so
            // that is the one counted.
            Assert.Equal(VillageRules.RevealVerdict.Ok, VillageRules.Validate(Report(), out int witnesses));
            Assert.Equal(1, witnesses);
            // A reason not matching the ReasonFeed constant is unknown, and a reported key other
            // than the stone's is a mismatch.
            Assert.Equal(VillageRules.RevealVerdict.UnknownReason, VillageRules.Validate(Report(reason: "Feed"), out _));
            Assert.Equal(VillageRules.RevealVerdict.KeyMismatch, VillageRules.Validate(Report(reported: 43), out _));
            // At 74 the vampire is beyond the 40 + 30 = 70 band; the count reported is then 0.
            Assert.Equal(VillageRules.RevealVerdict.TooFar, VillageRules.Validate(Report(distance: 74f), out witnesses));
            Assert.Equal(0, witnesses);
            VillageRules.RevealReportFacts alone = Report();
            alone.Witnesses.RemoveAt(2);
            Assert.Equal(VillageRules.RevealVerdict.NoWitness, VillageRules.Validate(alone, out _));
            // The sender flag is changed on the report that already has no witness, and NotVampire
            // is reported in place of NoWitness.
            alone.SenderIsVampire = false;
            Assert.Equal(VillageRules.RevealVerdict.NotVampire, VillageRules.Validate(alone, out _));
        }
    }
}
