/*
 * Exercises the settlement houses engine on a small site. Site builds a plan with Houses53_2.Plan
 * and then adds one house by hand. Seen and Input turn plan pieces into the world snapshot that
 * Step reads. The upgrade test calls Post, Deliver and Start in that order, then runs two Steps:
 * the first reports the wall swap as remove and create actions, and the second, once the world
 * matches the plan, finishes the tier. The ruin test leaves the bed out of the snapshot and
 * expects a ruin, a rebuild and a repair from one Step, then recovery once the pieces reappear.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Tests
{
    // The settlement houses engine as VgServer.HousesAndUpgrades drives it: plan, step, post, deliver, start.
    public class HousesTests
    {
        // A site of one layout piece (a fence) and one wooden house at plot 0 with a bed.
        static SitePlan53_2 Site(SiteRecord53_2 rec)
        {
            // The layout has one fence piece at local (1, 0, 2). With the frame origin at X 100,
            // the upgrade test expects that part at X 101, so Plan shifts layout positions by the
            // frame.
            var file = new LayoutFile47 { Name = "t" };
            file.Pieces.Add(new LayoutPiece47 { Prefab = "fence", Pos = new[] { 1f, 0f, 2f } });
            bool changed;
            SitePlan53_2 plan = Houses53_2.Plan("t@100,50", false, file, VillageBiome51.Meadows, rec, null, 1,
                new Houses53_2.Frame { X = 100f, Z = 50f }, null, out changed);
            // The house is added after Plan returns, so it is not laid out from the layout file.
            // Its bed is marked Key, and the ruin test relies on that: losing this piece is what
            // ruins the house.
            var house = new HousePlan53_2 { Plot = 0, X = 110f, Z = 50f };
            house.Pieces.Add(new PlanPiece53_2 { Prefab = "bed", X = 110f, Z = 50f, Key = true });
            house.Pieces.Add(new PlanPiece53_2 { Prefab = "wood_wall", X = 112f, Z = 50f });
            plan.Houses.Add(house);
            // GetOrAdd(0) makes the record entry for plot 0. The upgrade test later sees this
            // Source replaced by the value passed to Start.
            rec.GetOrAdd(0).Source = "bp:hut";
            return plan;
        }

        static SeenPiece53_2 Seen(long id, PlanPiece53_2 p)
        {
            // Only prefab and position are copied, so a seen entry matches its plan piece by
            // prefab and coordinates. Id is the handle that Step gives back in RemoveId.
            return new SeenPiece53_2 { Id = id, Prefab = p.Prefab, X = p.X, Y = p.Y, Z = p.Z };
        }

        static StepInput53_2 Input(SitePlan53_2 plan, SiteRecord53_2 rec, List<SeenPiece53_2> seen, double seconds)
        {
            // Settlers 2 and one player at (105, 50), five units from the house, are the same for
            // every step. Only the snapshot and the elapsed seconds change between calls.
            return new StepInput53_2
            {
                Plan = plan, Record = rec, Seen = seen, Settlers = 2, Seconds = seconds,
                Players = new List<float[]> { new[] { 105f, 50f } },
            };
        }

        [Fact]
        public void An_upgrade_is_posted_delivered_started_and_moves_the_house_to_its_tier()
        {
            var rec = new SiteRecord53_2();
            SitePlan53_2 plan = Site(rec);
            Assert.Equal(101f, plan.Parts.Single().X);
            var s = new HouseSettings53_2();

            StepEvent53_2 posted;
            // The last delegate answers true for every house and tier, so nothing is filtered out.
            // A posted job leaves its target tier on rec.Job.
            Assert.True(Houses53_2.Post(plan, rec, 1, 2, true, s, out posted, (h, t) => true));
            Assert.Equal("upgrade_posted", posted.Kind);
            Assert.Equal(1, rec.Job.ToTier);
            Dictionary<string, int> taken;
            int coins, standing;
            // 60 Stone and 30 Wood fill the job in one delivery, as Full then shows. The taken
            // items and payouts are not checked here.
            Houses53_2.Deliver(rec.Job, new Dictionary<string, int> { { "Stone", 60 }, { "Wood", 30 } }, out taken, out coins, out standing);
            Assert.True(rec.Job.Full);
            // Start uses up the full job: it clears rec.Job, puts plot 0 into the Move phase and
            // carries the new source along.
            StepEvent53_2 started = Houses53_2.Start(rec, "ub:stonehut");
            Assert.Equal("upgrade_started", started.Kind);
            Assert.Null(rec.Job);
            Assert.Equal(Phase53.Move, rec.Get(0).Phase);

            // As Plan gives it while moving: the old wall comes down, the stone wall goes up.
            HousePlan53_2 house = plan.Houses[0];
            PlanPiece53_2 bed = house.Pieces[0], wood = house.Pieces[1];
            var stone = new PlanPiece53_2 { Prefab = "stone_wall", X = 112f, Z = 50f };
            // Old holds pieces to be torn down and Pieces holds the ones that should stand. Step
            // uses this split to tell removals from creations.
            house.Old.Add(wood);
            house.Pieces.Remove(wood);
            house.Pieces.Add(stone);
            // The snapshot still has the wooden wall (id 3) and lacks the stone one, so Step must
            // ask for exactly one removal and one creation.
            var seen = new List<SeenPiece53_2> { Seen(1, plan.Parts[0]), Seen(2, bed), Seen(3, wood) };
            StepResult53_2 r = Houses53_2.Step(Input(plan, rec, seen, 1.0));
            Assert.Equal(3, r.Actions.Single(a => !a.Create).RemoveId);
            Assert.Equal("stone_wall", r.Actions.Single(a => a.Create).Piece.Prefab);

            // Index 2 is the wall with id 3. Swapping it for the stone wall makes the world match
            // the plan, so this Step ends the move.
            seen.RemoveAt(2);
            seen.Add(Seen(4, stone));
            r = Houses53_2.Step(Input(plan, rec, seen, 1.0));
            Assert.Equal("upgraded", r.Events.Single().Kind);
            Assert.True(r.RecordChanged);
            Assert.Equal(1, rec.Get(0).Tier);
            Assert.Equal("ub:stonehut", rec.Get(0).Source);
            Assert.False(rec.AnyUpgrading);
            // No tier above the world's highest is posted.
            Assert.False(Houses53_2.Post(plan, rec, 1, 2, true, s, out posted, null));
            Assert.Null(posted);
        }

        [Fact]
        public void A_house_that_loses_its_bed_is_ruined_rebuilt_by_its_settlers_and_parts_are_repaired()
        {
            var rec = new SiteRecord53_2();
            SitePlan53_2 plan = Site(rec);
            PlanPiece53_2 bed = plan.Houses[0].Pieces[0];
            // Only the wooden wall is in view. The bed and the fence part are both absent, which
            // brings on both the ruin and the repair.
            var seen = new List<SeenPiece53_2> { Seen(1, plan.Houses[0].Pieces[1]) };

            StepResult53_2 r = Houses53_2.Step(Input(plan, rec, seen, 15.0));
            // On the plot record, State 1 marks the ruin and 0 the restored house. Actions refer
            // to their plan pieces by reference, so Same checks identity.
            Assert.Equal("ruined", r.Events[0].Kind);
            Assert.Equal(1, rec.Get(0).State);
            Assert.Same(bed, r.Actions.Single(a => a.Why == "rebuild").Piece);
            Assert.Same(plan.Parts[0], r.Actions.Single(a => a.Why == "repair").Piece);

            seen.Add(Seen(2, bed));
            seen.Add(Seen(3, plan.Parts[0]));
            // With every piece seen again, Step reports a single rebuilt event, clears the state
            // and asks for no more actions.
            r = Houses53_2.Step(Input(plan, rec, seen, 1.0));
            Assert.Equal("rebuilt", r.Events.Single().Kind);
            Assert.Equal(0, rec.Get(0).State);
            Assert.Empty(r.Actions);
        }
    }
}
