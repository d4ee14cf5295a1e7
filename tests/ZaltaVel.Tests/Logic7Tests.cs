/*
 * Covers several logic modules through their public entry points. These are layout JSON read and
 * write, blueprint export and import, and the layout checks that LayoutSet47 runs. They also
 * include village life selection, the tower lair builder and its door override, and runtime
 * collapse checks. The rest are village planning and layout, city levels and build verdicts, the
 * photo queue's save format and the sectored prefab scan. Most tests feed in a small hand-built
 * input. They compare one pass through the code, or a round trip, with a known result.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Perf101;
using ZaltaVel.Logic.Photo94;

namespace ZaltaVel.Tests
{
    public class Logic7LayoutTests
    {
        /// <summary>
        /// The text is compared character for character with what Write produces, so its key order,
        /// spacing and number formats must be the writer's own.
        /// </summary>
        private const string Hut =
            "{\n" +
            "  \"schema\": 1,\n" +
            "  \"name\": \"hut\",\n" +
            "  \"kind\": \"addition\",\n" +
            "  \"biome\": \"Meadows\",\n" +
            "  \"origin\": [0, 0, 0],\n" +
            "  \"radius\": 8,\n" +
            "  \"ground\": \"flat\",\n" +
            "  \"floorLight\": [],\n" +
            "  \"notes\": [],\n" +
            "  \"locations\": [],\n" +
            "  \"markers\": [\n" +
            "    {\"type\": \"chest\", \"pos\": [1, 0.5, 2], \"rot\": [0, 90, 0], \"data\": \"piece_chest_wood\", \"floor\": 0}\n" +
            "  ],\n" +
            "  \"pieces\": [\n" +
            "    {\"prefab\": \"wood_floor\", \"pos\": [0, 0, 0]},\n" +
            "    {\"prefab\": \"woodwall\", \"pos\": [0, 1, -1], \"rot\": [0, 180, 0], \"scale\": 1.5, \"part\": \"walls\", \"floor\": 0, \"noCollapse\": true}\n" +
            "  ]\n" +
            "}\n";

        [Fact]
        public void LayoutFileIsReadAndWrittenBackUnchanged()
        {
            var problems = new List<string>();
            LayoutFile47 l = LayoutJson47.Read(Hut, problems);
            Assert.Empty(problems);
            Assert.Equal(2, l.Pieces.Count);
            Assert.Equal("piece_chest_wood", l.Markers.Single().Data);
            // The round trip holds only if Read keeps every field, including the optional rot,
            // scale, part, floor and noCollapse.
            Assert.Equal(Hut, LayoutJson47.Write(l));
        }

        [Fact]
        public void TextThatIsNoLayoutReadsAsNothingWithItsProblem()
        {
            var problems = new List<string>();
            // Read returns null for an unknown schema number and names that number in the problems
            // list.
            Assert.Null(LayoutJson47.Read("{\"schema\": 2}", problems));
            Assert.Contains(problems, p => p.Contains("schema 2"));
        }

        [Fact]
        public void ExportedBlueprintImportsAsTheSameLayout()
        {
            LayoutFile47 l = LayoutJson47.Read(Hut, new List<string>());
            // Export goes from layout to blueprint to text. WrittenByUs must then recognise that
            // output as its own.
            string text = Blueprint47.Write(Blueprint47.FromLayout(l));
            Assert.True(Blueprint47.WrittenByUs(text));

            var problems = new List<string>();
            var stats = new ImportStats47();
            // The text is read back in the Blueprint format and turned into a layout named hut,
            // with stats gathering the import counts.
            LayoutFile47 back = Blueprint47.ToLayout(Blueprint47.Read(text, BlueprintFormat47.Blueprint, problems), "hut", null, stats);
            Assert.Empty(problems);
            // Pieces are compared as joined strings of prefab, position, rotation and scale, so
            // the order of the pieces must also survive the round trip.
            Assert.Equal(l.Pieces.Select(p => p.Prefab + " " + string.Join(",", p.Pos) + " " + string.Join(",", p.Rot) + " " + p.Scale),
                         back.Pieces.Select(p => p.Prefab + " " + string.Join(",", p.Pos) + " " + string.Join(",", p.Rot) + " " + p.Scale));
            LayoutMarker47 chest = back.Markers.Single();
            // The chest marker comes back with its type, data and floor intact. Floor is compared
            // as text so that one string array can hold all three.
            Assert.Equal(new[] { "chest", "piece_chest_wood", "0" }, new[] { chest.Type, chest.Data, chest.Floor.ToString() });
            // A header with a different creator line is not taken as this code's own output.
            Assert.False(Blueprint47.WrittenByUs("#Name:hut\n#Creator:someone else\n#Pieces\n"));
        }

        [Fact]
        public void WallInASealedDoorIsAnErrorOfTheLayoutChecks()
        {
            // The wall stands at the sealed-door marker's own spot, which is the case the
            // door-collider check flags.
            var l = new LayoutFile47 { Name = "vault", Kind = "addition", Radius = 8f };
            l.Markers.Add(new LayoutMarker47 { Type = "sealed-door", Pos = new[] { 0f, 0f, 0f } });
            l.Pieces.Add(new LayoutPiece47 { Prefab = "woodwall", Pos = new[] { 0f, 1f, 0f }, Rot = new[] { 0f, 90f, 0f } });
            // Load takes file name and text pairs, so the layout goes through JSON and is read
            // back by the same path as a file on disk.
            LayoutSet47 set = LayoutSet47.Load(new[] { new KeyValuePair<string, string>("vault.json", LayoutJson47.Write(l)) }, null, null, 1000);
            // The layout set runs the checks on the file it reads; with RefuseAtLoad off the error is a warning.
            LayoutEntry47 e = set.ByName["vault"];
            Assert.True(e.Valid);
            // Each warning starts with the check's code in brackets, followed by the marker's
            // one-based number.
            Assert.StartsWith("[" + ChecksExt50Door.DoorCollider + "] marker 1", Assert.Single(e.CheckWarnings));
            // The set's log gets one summary line per checked layout. It starts with the layout
            // name and ends with a count for each check, split by severity.
            Assert.Contains(set.Log, line => line.StartsWith("checks vault (default): 1 finding") && line.EndsWith(": 1 door-collider (1 error)"));
        }

        [Fact]
        public void VillageLifeKeepsItemsOnlyUpToTheFillShare()
        {
            var l = new LayoutFile47 { Name = "life-t" };
            // Three flatten markers, each a garden life item with share 0.08, are placed 10 units
            // apart so each is distinct.
            for (int i = 1; i <= 3; i++)
                l.Markers.Add(new LayoutMarker47 { Type = "flatten", Pos = new[] { i * 10f, 0f, 0f }, Data = "part=life56#" + i + " garden;life=garden;share=0.08" });
            // With the default share of 0.2, two items of 0.08 fit and a third would pass it.
            Assert.Equal(2, ZaltaVel.Logic.Village56.VillageLife56_2.Selection(l, new ZaltaVel.Logic.Village56.LifeSettings56_2()).Count);
        }
    }

    public class Logic7LairTests
    {
        [Fact]
        public void TowerLairIsBuiltFromTheCatalogue()
        {
            // Every structure part must come from the catalogue. The door and altar use the prefab
            // names passed in.
            Catalogue cat = KitCatalogue49A.Default;
            TowerLayout45 t = ZillahTower45.Build(TowerSettings45.Default, cat, "VG_Altar_Zillah", "VG_LairDoor45");
            Assert.Equal("VG_LairDoor45", t.Door.Prefab);
            Assert.Equal("VG_Altar_Zillah", t.Altar.Prefab);
            List<TowerPart45> structure = t.Parts.Where(p => p.Kind == TowerPartKind45.Structure).ToList();
            Assert.NotEmpty(structure);
            Assert.All(structure, p => Assert.True(cat.Contains(p.Prefab), p.Prefab));
        }

        [Fact]
        public void LairDoorCommandOverridesTheBloodMoonUntilReset()
        {
            string elder;
            LairCommand45 open = Lairs45P5.ParseLair(new[] { "lair", "door", "open" }, out elder);
            // DoorOverrideFor folds a command into the current override. Open gives a held
            // override that keeps the door open even when ShouldBeOpen's first argument is false.
            DoorOverride45 held = Lairs45P5.DoorOverrideFor(open, DoorOverride45.None);
            Assert.True(Door45.ShouldBeOpen(false, held));
            // Reset drops the held override, so ShouldBeOpen again follows its first argument:
            // false means closed and true means open.
            DoorOverride45 reset = Lairs45P5.DoorOverrideFor(Lairs45P5.ParseLair(new[] { "lair", "door", "reset" }, out elder), held);
            Assert.False(Door45.ShouldBeOpen(false, reset));
            Assert.True(Door45.ShouldBeOpen(true, reset));
        }
    }

    public class Logic7VillageTests
    {
        /// <summary>
        /// Three pieces where only the beam's height changes: at 2.2 the check finds the building
        /// standing, and at 9 exactly one piece falls.
        /// </summary>
        private static BlueprintFile47 Shed(float beamY)
        {
            var bp = new BlueprintFile47 { Name = "shed" };
            bp.Pieces.Add(new BlueprintPiece47 { Name = "wood_floor", PosX = 0f, PosY = 0f, PosZ = 0f });
            bp.Pieces.Add(new BlueprintPiece47 { Name = "wood_pole2", PosX = 1f, PosY = 1f, PosZ = 1f });
            bp.Pieces.Add(new BlueprintPiece47 { Name = "wood_beam", PosX = 1f, PosY = beamY, PosZ = 1f });
            return bp;
        }

        [Fact]
        public void BuildingThatWouldCollapseIsRefusedAndOneThatStandsIsUsed()
        {
            // Check models all three pieces with the vanilla materials and reports whether any
            // would fall.
            RuntimeCheck96 standing = RuntimeBuildings96.Check("rt:shed", Shed(2.2f), CollapseMaterials93.Vanilla());
            Assert.False(standing.Collapses);
            Assert.Equal(3, standing.Modelled);

            RuntimeCheck96 floating = RuntimeBuildings96.Check("rt:shed", Shed(9f), CollapseMaterials93.Vanilla());
            Assert.True(floating.Collapses);
            Assert.Equal(1, floating.FallCount);
        }

        [Fact]
        public void VillagePlanForAKindAndBiomeIsLaidOutWithTheCatalogue()
        {
            // A fixed seed and a flat height of 30 make the plan the same on every run, so its
            // size, walls and yard gate sides can be asserted.
            var req = new VillageRequest51 { Kind = VillageKind51.Steading, Biome = VillageBiome51.Plains, Seed = 4303, Height = (x, z) => 30f };
            VillagePlan51 plan = VillagePlanner.Plan(req);
            Assert.Equal(VillageSize51.Medium, plan.Size);
            Assert.True(plan.Walled);
            // The building count lies within the bounds that the plan's own size table gives for
            // its size.
            Assert.InRange(plan.Buildings, plan.Sizes.MinBuildings(plan.Size), plan.Sizes.MaxBuildings(plan.Size));

            LayoutFile47 l = VillageLayout51.Build(plan, KitCatalogue49A.Default);
            // Each planned building becomes one bp-house marker in the layout.
            Assert.Equal(plan.Buildings, l.Markers.Count(m => m.Type == "bp-house"));
            Assert.All(l.Pieces, p => Assert.True(KitCatalogue49A.Default.Contains(p.Prefab), p.Prefab));
        }

        [Fact]
        public void YardGateStandsOnTheFenceEdgeOfItsGateSide()
        {
            var req = new VillageRequest51 { Kind = VillageKind51.Steading, Biome = VillageBiome51.Plains, Seed = 4303, Height = (x, z) => 30f };
            VillagePlan51 plan = VillagePlanner.Plan(req);
            LayoutFile47 l = VillageLayout51.Build(plan, KitCatalogue49A.Default);
            Assert.Contains(plan.Yards, y => y.GateSide == Side.MinusZ);
            Assert.All(plan.Yards, y =>
            {
                // Each yard's gate is the single wood_gate whose Part tag is the yard kind and
                // index joined by "#".
                LayoutPiece47 gate = Assert.Single(l.Pieces, p => p.Part == y.Kind + "#" + y.Index && p.Prefab == "wood_gate");
                // The fence edge is the side of the rectangle named by GateSide: Z0 or Z1 for the
                // Z sides, X0 or X1 for the X sides.
                float edge = y.GateSide == Side.MinusZ ? y.Rect.Z0 : y.GateSide == Side.PlusZ ? y.Rect.Z1 : y.GateSide == Side.MinusX ? y.Rect.X0 : y.Rect.X1;
                // The gate's matching coordinate, Z for the Z sides and X for the X sides, must
                // equal that edge to two decimal places.
                Assert.Equal(edge, y.GateSide == Side.MinusZ || y.GateSide == Side.PlusZ ? gate.Pos[2] : gate.Pos[0], 2);
            });
        }
    }

    public class Logic7CityAndPhotoTests
    {
        [Fact]
        public void DvergrBuildOnlyInTheLivingHallsOfTheCity()
        {
            // The same point is read at the living floor and at the market floor, so only the
            // floor argument decides the level.
            CityLevel100 halls = City100.LevelAt(96f, 32f, 100f, City100.LivingFloor, 30f);
            CityLevel100 market = City100.LevelAt(96f, 32f, 100f, City100.MarketFloor, 30f);
            Assert.Equal(CityLevel100.LivingHalls, halls);
            Assert.Equal(Climate100.Mild, City100.ClimateOf(halls));
            // Verdict's third argument says whether the level is the living halls. With the second
            // argument false, Verdict gives Outsider even inside the halls.
            Assert.Equal(BuildVerdict100.Allowed, BuildRules100.Verdict(true, true, halls == CityLevel100.LivingHalls));
            Assert.Equal(BuildVerdict100.NotLivingHalls, BuildRules100.Verdict(true, true, market == CityLevel100.LivingHalls));
            Assert.Equal(BuildVerdict100.Outsider, BuildRules100.Verdict(true, false, true));
        }

        [Fact]
        public void PhotoRunQueueSurvivesASave()
        {
            var designs = new[] { new PhotoDesignRow94 { Key = "pb:Long Hall", Name = "Long Hall", Own = true } };
            var buildings = new[] { new KeyValuePair<string, string>("vv:Smithy", "Vikings Village") };
            var layouts = new[] { new KeyValuePair<string, string>("vs-village", "") };
            // One own design, one building and one layout go into the queue. The test later
            // expects three distinct sheets.
            List<PhotoItem94> items = PhotoQueue94.Build(designs, null, buildings, layouts, "", new List<string>());
            // New gets a fixed UTC start time, so the saved state is the same on every run.
            PhotoState94 state = PhotoState94.New("all", items, new System.DateTime(2026, 12, 15, 9, 0, 0, System.DateTimeKind.Utc));
            // Marking the first sheet done makes the next index 1, and that must survive Write and
            // Read.
            state.MarkDone(items[0].Sheet);

            PhotoState94 back = PhotoState94.Read(state.Write());
            Assert.Equal(items.Select(i => i.Kind + " " + i.Sheet), back.Items.Select(i => i.Kind + " " + i.Sheet));
            Assert.Equal(1, back.NextIndex());
            Assert.Equal(3, items.Select(i => i.Sheet).Distinct().Count());
        }

        /// <summary>
        /// Lets ints stand as scanned objects: each int is its own prefab and every one counts as
        /// valid.
        /// </summary>
        private struct IntAccess : IPrefabAccess101<int>
        {
            public int Prefab(int o) { return o; }
            public bool Valid(int o) { return true; }
        }

        // More filled sectors than one call's budget, the first one filled too: each object once.
        [Fact]
        public void PrefabScanFindsEachObjectOnce()
        {
            // Two more sectors than SectorsPerCall push the scan past one call's budget. Every
            // sector holds the same two objects.
            var sectors = new List<int>[PrefabScan101.SectorsPerCall + 2];
            for (int i = 0; i < sectors.Length; i++) { sectors[i] = new List<int> { 7, 8 }; }
            // Only prefab 7 is asked for, so found[0] gathers the sevens. One per sector means
            // none was counted twice or skipped.
            List<int>[] found = PrefabScan101.All(new IntAccess(), sectors, null, new[] { 7 });
            Assert.Equal(sectors.Length, found[0].Count);
        }
    }
}
