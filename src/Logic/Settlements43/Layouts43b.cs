/*
 * Builds the three biome settlement layouts (swamp, mountain and mistlands) and maps settler
 * prefab names to their name tokens and gear sets. Each builder makes a Layout43 named for its
 * location and adds marker entries directly with l.Add. It then places pieces through a Kit,
 * setting kit.Part to a fresh group before each cluster so the pieces that follow fall under it.
 * Kit49C.AppendTo then copies kit.Result into the layout, and the settler and seer markers are
 * added only after that call. The private helpers repeat this pattern for stilts, bounty boards,
 * trader stalls, torches and stake rings.
 */
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Settlements43
{
    public static class Layouts43b
    {
        public const string SwampSettler = "VG_SwampSettler";
        public const string MountainSettler = "VG_MountainSettler";
        public const string MistlandsSettler = "VG_MistlandsSettler";

        public const float SwampFloorY = 2f;
        public const float LonghouseLength = 12f;

        private static PieceVec V(float x, float y, float z) { return new PieceVec(x, y, z); }

        private static void Stilt(Kit kit, float x, float floorLevel, float z, float depth = 4f)
        {
            // The pole's foot is set depth below floorLevel and it is depth long, so its top meets
            // the floor: with the default depth of 4 and a floor at 2 the pole runs from -2 up to
            // 2.
            kit.Pillar(V(x, floorLevel - depth, z), depth, "wood_pole2", "stilt");
        }

        private static void Board(Kit kit, Layout43 l, float x, float level, float z, float rot)
        {
            // Each board takes a new group from l.NextGroup before its 2 m post is placed.
            kit.Part = l.NextGroup("board");
            kit.Pillar(V(x, level, z), 2f, "wood_pole2", "post");
            // Rotate turns the local offset (0, 0.25) by rot, so the board marker sits a quarter
            // metre off the post in the direction rot gives, 1.4 m above its foot.
            float dx, dz; Layout43.Rotate(rot, 0f, 0.25f, out dx, out dz);
            l.Add("VS_BountyBoard", x + dx, level + 1.4f, z + dz, rot);
        }

        private static void Stall(Kit kit, Layout43 l, string banner, float cx, float level, float surface, float cz, float poleFoot)
        {
            // Four 4 m poles stand at the corners of a 4 x 4 square around (cx, cz), starting at
            // poleFoot, and the canvas floor is laid on their tops at poleFoot + 4. In the
            // mountain plaza poleFoot is -1, so the canvas sits at 3; on the swamp deck it is the
            // floor level 2, giving 6.
            kit.Part = l.NextGroup("stall");
            float canvasBottom = poleFoot + 4f;
            foreach (float px in new[] { -2f, 2f })
                foreach (float pz in new[] { -2f, 2f })
                    kit.Pillar(V(cx + px, poleFoot, cz + pz), 4f, "wood_pole2", "post");
            kit.Floor(Kit.RectPolygon(KitRect.Centred(cx, cz, 4f, 4f)), canvasBottom, "wood_floor");
            // The chest stands on surface, while level is used only for the trader marker at the
            // end.
            kit.Prop("piece_chest_wood", V(cx + 1.2f, surface, cz - 1.2f), 0f, "furniture");
            // Hangs the banner under the canvas: the floor piece's lowest bound is added to the
            // canvas height and the banner collider's top is subtracted, so that top meets the
            // canvas underside.
            float seat = canvasBottom + kit.Info("wood_floor").Bounds.Min.Y - kit.Info(banner).Collider.Max.Y;
            kit.PlaceAt(banner, V(cx - 1.8f, seat, cz + 1f), 0f, "decoration", kit.NewBlock("banner"));
            l.Add("VS_Trader", cx, level, cz, 180f);
        }

        private static void Spiked(Kit kit, string prefab, float x, float y, float z, float yaw = 0f)
        {
            // Each torch or bonfire gets its own new "prop" block instead of going through Prop.
            kit.PlaceAt(prefab, V(x, y, z), yaw, "light", kit.NewBlock("prop"));
        }

        private static void StakeRing(Kit kit, Layout43 l, string stake, float radius, float gapAt, float outYaw)
        {
            kit.Part = l.NextGroup("stakes");
            // The ring is centred on the settlement origin and leaves a single gap at the angle
            // gapAt.
            kit.FittedStakeRing(new PieceVec(0f, 0f, 0f), radius, stake, outYaw, new[] { gapAt }, 2f);
        }

        // ---- swamp: stilts and walkways over the water ----
        public static Layout43 SwampSettlement()
        {
            // All and ByLocation build through these parameterless forms, which use
            // Kit49C.DefaultCatalogue.
            return SwampSettlement(Kit49C.DefaultCatalogue);
        }

        public static Layout43 SwampSettlement(Catalogue cat)
        {
            var l = new Layout43("VG_SwampSettlement");
            var kit = new Kit(cat, null);
            // h is the floor level given to the deck, rails, stilts, walkways, stall poles and
            // every settler marker.
            float h = SwampFloorY;

            l.Add("VS_VillageHeart", 0, 0, 0, 0);

            // The hub: a 10 x 10 timber deck above the water line,
            // carried on a grid of stilts.
            kit.Part = "platform";
            var deck = kit.Floor(Kit.RectPolygon(new KitRect(-5f, -5f, 5f, 5f)), h, "wood_floor");
            // Props stand on deckY, the deck's walkable surface, while rails, stilts and walkways
            // take the floor level h.
            float deckY = deck.Surface;
            // Nine stilts on a 4 m grid, at -4, 0 and 4 on each axis.
            foreach (float sx in new[] { -4f, 0f, 4f })
                foreach (float sz in new[] { -4f, 0f, 4f })
                    Stilt(kit, sx, h, sz);
            void DeckRails(float x0, float z0, float x1, float z1)
            {
                kit.Railing(V(x0, h, z0), V(x1, h, z1), KitMaterials.Wood);
            }
            // Each edge gets two 4 m rail runs, from -5 to -1 and from 1 to 5, leaving a 2 m gap
            // in the middle of every edge. The +Z, +X and -X gaps line up with the 2 m walkways
            // and the -Z gap with the top of the stair at z = -5.
            foreach (float t in new[] { -5f, 1f }) // broken toward an edge walkway
            {
                DeckRails(t, -5f, t + 4f, -5f); DeckRails(t, 5f, t + 4f, 5f);
                DeckRails(-5f, t, -5f, t + 4f); DeckRails(5f, t, 5f, t + 4f);
            }

            kit.Prop("fire_pit", V(2f, deckY, 2f), 0f, "fire");
            kit.Prop("piece_bench01", V(2f, deckY, 3.8f), 180f, "furniture");
            kit.Prop("piece_bench01", V(3.8f, deckY, 2f), 270f, "furniture");
            foreach (var t in new[] { new[] { 4.5f, 4.5f }, new[] { -4.5f, 4.5f }, new[] { 4.5f, -4.5f }, new[] { -4.5f, 1.5f } })
                kit.Prop("piece_groundtorch_green", V(t[0], deckY, t[1]), 0f, "light");

            Stall(kit, l, "piece_banner06", -2.5f, h, deckY, -2.5f, h);
            Board(kit, l, 3f, h, -4f, 0f);

            // ---- the ways to the huts, out over the water ----
            kit.Part = l.NextGroup("walkway");
            // Each walkway is 2 m wide and runs from the deck edge at 5 out to 11, railed from 5
            // to 9 and carried by a pair of stilts at 7.
            kit.Floor(Kit.RectPolygon(new KitRect(-1f, 5f, 1f, 11f)), h, "wood_floor");
            foreach (float x in new[] { -1f, 1f }) { DeckRails(x, 5f, x, 9f); Stilt(kit, x, h, 7f); }
            kit.Part = l.NextGroup("walkway");
            kit.Floor(Kit.RectPolygon(new KitRect(5f, -1f, 11f, 1f)), h, "wood_floor");
            foreach (float z in new[] { -1f, 1f }) { DeckRails(5f, z, 9f, z); Stilt(kit, 7f, h, z); }
            kit.Part = l.NextGroup("walkway");
            kit.Floor(Kit.RectPolygon(new KitRect(-11f, -1f, -5f, 1f)), h, "wood_floor");
            foreach (float z in new[] { -1f, 1f }) { DeckRails(-9f, z, -5f, z); Stilt(kit, -7f, h, z); }

            // ---- huts on their own stilts ----
            StiltHut(kit, l, 0f, 13f, Side.MinusZ, Side.PlusX, 13.35f, Side.MinusX, 12.2f, "TreasureChest_swamp");
            StiltHut(kit, l, 13f, 0f, Side.MinusX, Side.MinusZ, 13.35f, Side.PlusZ, 12.2f, "piece_chest_wood");
            StiltHut(kit, l, -13f, 0f, Side.PlusX, Side.PlusZ, -13.35f, Side.MinusZ, -12.2f, null);

            // one stair climbing back up to the deck
            kit.Part = "stair";
            // The stair climbs from ground level at z = -9 to the deck's floor level at z = -5,
            // where the rails leave their gap.
            kit.Stair(V(0f, 0f, -9f), V(0f, h, -5f), "wood_stair");

            // AppendTo gets null as its skip list here; only the mountain builder collects pieces
            // for it.
            Kit49C.AppendTo(kit.Result, l, null);
            l.Add(SwampSettler, 0.5f, h, 0.3f, 45);
            l.Add(SwampSettler, -1.5f, h, 2.5f, 135);
            l.Add(SwampSettler, 1f, h, -2f, 0);
            l.Add(SwampSettler, 4f, h, 0f, 270);
            l.Add("VS_Seer", -2f, h, 4f, 180);
            return l;
        }

        // One 6 x 4 timber hut up on stilts.
        private static void StiltHut(Kit kit, Layout43 l, float cx, float cz,
            Side door, Side bedWall, float bedAt, Side chestWall, float chestAt, string chest)
        {
            kit.Part = l.NextGroup("stilthut");
            // A door on a Z side makes the hut 6 wide in x and 4 deep in z, and a door on an X
            // side swaps these. The hut is therefore always 6 m along its door wall and 4 m across
            // it.
            bool alongZ = door == Side.MinusZ || door == Side.PlusZ;
            float w = alongZ ? 6f : 4f, d = alongZ ? 4f : 6f;
            // Corner stilts carry the hut at floor level 2, the same value as SwampFloorY.
            foreach (float sx in new[] { -w / 2f, w / 2f })
                foreach (float sz in new[] { -d / 2f, d / 2f })
                    Stilt(kit, cx + sx, 2f, cz + sz);
            // DoorAt takes the hut's centre on the door wall's axis, which centres the door, and
            // the ridge runs along the 6 m side. Only the first storey is kept for furnishing.
            var r = kit.House(new HouseSpec
            {
                Origin = V(cx, 2f, cz), Width = w, Depth = d,
                Roof = RoofKind.Gable45, Material = KitMaterials.Wood,
                DoorSide = door, DoorAt = alongZ ? cx : cz, RidgeAxis = alongZ ? 'x' : 'z',
            }).Storeys[0];
            kit.Bed(r, bedWall, bedAt);
            // A null chest prefab leaves the hut without a chest.
            if (chest != null) kit.Chest(r, chestWall, chestAt, chest);
        }

        // ---- mountain: stone houses, a steading plateau off the hillside ----
        public static Layout43 MountainSettlement()
        {
            return MountainSettlement(Kit49C.DefaultCatalogue);
        }

        public static Layout43 MountainSettlement(Catalogue cat)
        {
            var l = new Layout43("VG_MountainSettlement");
            var kit = new Kit(cat, null);
            // skip gathers the smoke-hole pieces of the hall and both houses for the single
            // AppendTo call at the end.
            var skip = new List<PlacedPiece>();

            l.Add("VS_VillageHeart", 0, 0, 0, 0);
            l.Add("VS_FlattenSteading", 0, 0, 0, 0);

            kit.Part = l.NextGroup("hall12");
            // The hall is 6 m wide (x -3 to 3) and 12 m long (z 2 to 14), with stone walls, its
            // door on the -Z end and a ridge along z.
            var hall = new KitRect(-3f, 2f, 3f, 14f);
            var hallR = kit.Room(hall, 0f, 2f, KitMaterials.Stone,
                new[] { RoomOpening.Door(Side.MinusZ, float.NaN) });
            var roof = kit.GableRoof(hall, hallR.WallTop, 'z', 45, KitMaterials.WoodRoof, 0f);
            // Only entries 0 and 1 of the returned beds are read below, so the row must yield at
            // least two.
            var hallBeds = kit.BedRow(hallR, Side.MinusZ, Side.MinusX, 2);
            var firePit = cat.Get("hearth");
            var bed = cat.Get("bed");
            // Puts the hearth's near edge 1.01 m past the far z edge of the second bed. The
            // minimum z of the hearth's box is subtracted to turn that edge into a centre
            // position. If the bed ended at z = 6 and the box began 0.8 before its centre, hearthZ
            // would be 6 + 1.01 + 0.8 = 7.81.
            float hearthZ = Kit.Footprint(bed, hallBeds[1].Pos, hallBeds[1].Yaw).Z1 + 1f + 0.01f
                - KitMath.FullBox(firePit).Min.Z;
            var hall_fire = kit.FireIn(hallR, "hearth", hall.CentreX, hearthZ);
            // hGap is the near z edge of the hearth as placed. The chair's z puts its box maximum
            // 1.01 m short of that edge, keeping a metre clear before the fire.
            float hGap = Kit.Footprint(firePit, hall_fire.Pos, hall_fire.Yaw).Z0;
            kit.StandIn(hallR, "piece_chair", 1f,
                hGap - 1f - 0.01f - KitMath.FullBox(cat.Get("piece_chair")).Max.Z,
                0f, "chair");
            kit.Prop("rug_wolf", V(1f, hallR.Surface, 6f), 0f, "rug");
            kit.BrazierIfFar(hallR, hallBeds[0], hall_fire);
            // Pieces that SmokeHole returns for the roof above the fire are added to skip.
            skip.AddRange(Kit.SmokeHole(roof, hall_fire, 1f));

            // Both side houses append their own smoke-hole pieces to the same skip list.
            StoneHouse(kit, l, -10, -3, Side.PlusX, "piece_chest_wood", skip);
            StoneHouse(kit, l, 10, -3, Side.MinusX, "TreasureChest_mountains", skip);

            // ---- the plaza ----
            kit.Part = l.NextGroup("plaza");
            // The bonfire sits at z = -4 with benches at x = ±3.4 on either side of it, and
            // torches at the corners of x ±3, z -1 to -8.
            Spiked(kit, "bonfire", 0f, 0f, -4f, 0f);
            kit.Prop("wood_stack", V(4.6f, 0f, -7.4f), 0f, "decoration");
            kit.Prop("piece_bench01", V(-3.4f, 0f, -4f), 90f, "furniture");
            kit.Prop("piece_bench01", V(3.4f, 0f, -4f), 270f, "furniture");
            foreach (var t in new[] { new[] { 3f, -1f }, new[] { -3f, -1f }, new[] { 3f, -8f }, new[] { -3f, -8f } })
                Spiked(kit, "piece_groundtorch", t[0], 0, t[1]);
            Stall(kit, l, "piece_banner02", -6f, 0f, 0f, -11f, -1f);
            Board(kit, l, 5f, 0f, -10f, 0f);

            // A 16 m ring with its single gap at 180.
            StakeRing(kit, l, "piece_sharpstakes", 16f, 180f, 180f);
            // The collected smoke-hole pieces are passed as the skip list.
            Kit49C.AppendTo(kit.Result, l, skip);
            l.Add(MountainSettler, 1.5f, 0, -2f, 200);
            l.Add(MountainSettler, -2f, 0, -2.5f, 160);
            l.Add(MountainSettler, 5f, 0, -6f, 270);
            l.Add(MountainSettler, -5f, 0, -7f, 90);
            l.Add("VS_Seer", 0, 0, -8.5f, 0);
            return l;
        }

        // One 6 x 6 stone house with a fire under its smoke hole.
        private static void StoneHouse(Kit kit, Layout43 l, float cx, float cz, Side door, string chest, List<PlacedPiece> skip)
        {
            kit.Part = l.NextGroup("house6");
            var h = KitRect.Centred(cx, cz, 6f, 6f);
            var rr = kit.Room(h, 0f, 2f, KitMaterials.Stone,
                new[] { RoomOpening.Door(door, float.NaN) });
            var ro = kit.GableRoof(h, rr.WallTop, 'x', 45, KitMaterials.WoodRoof, 0f);
            // pen is the room's inner wall face plus a 0.15 m trim, and furniture is offset from
            // the rect edge by it.
            float pen = rr.InnerFace + 0.15f;
            // The bed wall is +X when the door is on +X and -X in every other case, so for both
            // calls here it is the door wall. The bed sits pen + 0.9 m in from the -Z edge.
            kit.Bed(rr, door == Side.PlusX ? Side.PlusX : Side.MinusX, h.Z0 + pen + 0.9f);
            // The chest goes on the +Z wall at the end nearer the door wall, pen + 0.85 m in from
            // that x edge.
            if (chest != null)
                kit.Chest(rr, Side.PlusZ, door == Side.PlusX ? h.X1 - pen - 0.85f : h.X0 + pen + 0.85f, chest);
            var f = kit.FireIn(rr, "fire_pit", float.NaN, float.NaN);
            // The fire's smoke-hole pieces join the caller's skip list.
            skip.AddRange(Kit.SmokeHole(ro, f, 1f));
        }

        public static Layout43 MistlandsSettlement()
        {
            return MistlandsSettlement(Kit49C.DefaultCatalogue);
        }

        public static Layout43 MistlandsSettlement(Catalogue cat)
        {
            var l = new Layout43("VG_MistlandsSettlement");
            var kit = new Kit(cat, null);

            l.Add("VS_VillageHeart", 0, 0, 0, 0);
            l.Add("VS_FlattenVillage", 0, 0, 0, 0);

            kit.Part = l.NextGroup("plaza");
            // A floor brazier marks the plaza centre at the origin.
            kit.Prop("piece_brazierfloor02", V(0f, 0f, 0f), 0f, "light");

            kit.Part = l.NextGroup("hall10");
            // The 10 x 6 hall stands north of the plaza at z = 9, with its door at x = 0 in the -Z
            // wall, toward the brazier, and its ridge along x.
            var manor = kit.House(new HouseSpec
            {
                Origin = V(0f, 0f, 9f), Width = 10f, Depth = 6f,
                Roof = RoofKind.Gable45, Material = KitMaterials.Wood, RoofMaterial = KitMaterials.DarkwoodRoof,
                DoorSide = Side.MinusZ, DoorAt = 0f, RidgeAxis = 'x',
            }).Storeys[0];
            // Four beds line the +Z wall in two pairs, at x -3.8/-2.05 and 2.1/3.85, leaving the
            // middle of the wall clear.
            foreach (float bx in new[] { -3.8f, -2.05f, 2.1f, 3.85f })
                kit.Bed(manor, Side.PlusZ, bx);
            kit.StandIn(manor, "piece_dvergr_lantern_pole", 0.5f, 10.5f, 0f, "light");
            // The table at x -2.9 and its chair, turned 180 and 0.9 m further in z, mirror the rug
            // at x 2.9.
            kit.StandIn(manor, "piece_table", -2.9f, 7.3f, 0f, "table");
            kit.StandIn(manor, "piece_chair", -2.9f, 8.2f, 180f, "chair");
            kit.Prop("rug_deer", V(2.9f, manor.Surface, 7.3f), 0f, "rug");

            // ---- homes ----
            WoodHouse(kit, l, -10f, -2f, Side.PlusX, "piece_chest_wood");
            WoodHouse(kit, l, 10f, -2f, Side.MinusX, "TreasureChest_dvergrtown");

            kit.Part = l.NextGroup("lights");
            // Ten mist torches: four around the plaza, four at the ±8.5 corners and a pair at z =
            // -14 in front of the gate.
            foreach (var t in new[] { new[] { 3f, -3f }, new[] { -3f, -3f }, new[] { 4f, 2f }, new[] { -4f, 2f },
                                      new[] { 8.5f, 8.5f }, new[] { 8.5f, -8.5f }, new[] { -8.5f, -8.5f }, new[] { -8.5f, 8.5f },
                                      new[] { 2f, -14f }, new[] { -2f, -14f } })
                Spiked(kit, "piece_groundtorch_mist", t[0], 0, t[1]);
            kit.Prop("piece_dvergr_lantern_pole", V(6f, 0f, 4f), 0f, "light");
            kit.Prop("piece_dvergr_lantern_pole", V(-6f, 0f, 4f), 180f, "light");
            Stall(kit, l, "piece_banner11", -5f, 0f, 0f, -10f, -1f);
            Board(kit, l, 5f, 0f, -10f, 0f);
            // A 17 m ring with its gap at 180. The black marble gate posts below stand at z = -17,
            // the ring's radius, 2.4 m either side of x = 0.
            StakeRing(kit, l, "piece_dvergr_sharpstakes", 17f, 180f, 270f);
            kit.Part = l.NextGroup("gate");
            kit.Pillar(V(2.4f, 0f, -17f), 2f, "blackmarble_column_1", "post");
            kit.Pillar(V(-2.4f, 0f, -17f), 2f, "blackmarble_column_1", "post");

            Kit49C.AppendTo(kit.Result, l, null);
            l.Add(MistlandsSettler, 1.5f, 0, -1.5f, 200);
            l.Add(MistlandsSettler, -2f, 0, 1f, 120);
            l.Add(MistlandsSettler, 1f, 0, -4.5f, 0);
            l.Add(MistlandsSettler, 6f, 0, -4f, 270);
            l.Add("VS_Seer", -5f, 0, -5f, 45);
            return l;
        }

        // One 6 x 6 family hut.
        private static void WoodHouse(Kit kit, Layout43 l, float cx, float cz, Side door, string chest)
        {
            kit.Part = l.NextGroup("house6");
            // The door is centred on its wall at z = cz, as both callers use an X-side door, and
            // the ridge runs along z.
            var r = kit.House(new HouseSpec
            {
                Origin = V(cx, 0f, cz), Width = 6f, Depth = 6f,
                Roof = RoofKind.Gable45, Material = KitMaterials.Wood, RoofMaterial = KitMaterials.DarkwoodRoof,
                DoorSide = door, DoorAt = cz, RidgeAxis = 'z',
            }).Storeys[0];
            var rb = r.Rect;
            bool x = door == Side.PlusX;
            const float trim = 0.15f;
            // The same inner-face-plus-trim offset as in StoneHouse.
            float pen = r.InnerFace + trim;
            var bedWall = x ? Side.PlusX : Side.MinusX;
            // Two beds on the door wall, mirrored pen + 0.9 m in from each z end so they flank the
            // door.
            kit.Bed(r, bedWall, rb.Z0 + pen + 0.9f);
            kit.Bed(r, bedWall, rb.Z1 - pen - 0.9f);
            // The lantern stands 1 m from the centre toward the door wall and the rug 0.5 m toward
            // the far wall; the lantern's yaw flips with the side.
            kit.StandIn(r, "piece_dvergr_lantern_pole", x ? cx + 1f : cx - 1f, cz, x ? 0f : 180f, "light");
            // The chest goes on the +Z wall, pen + 0.86 m in from the door-side x edge.
            if (chest != null) kit.Chest(r, Side.PlusZ, x ? rb.X1 - pen - 0.86f : rb.X0 + pen + 0.86f, chest);
            kit.Prop("rug_deer", V(x ? cx - 0.5f : cx + 0.5f, r.Surface, cz), 0f, "rug");
        }

        /// <summary>
        /// Each call builds three new layouts from the default catalogue.
        /// </summary>
        public static Layout43[] All()
        {
            return new[] { SwampSettlement(), MountainSettlement(), MistlandsSettlement() };
        }

        public static Layout43 ByLocation(string location)
        {
            // The keys are the names the builders give their Layout43. Any other string, null
            // included, falls to the default case and returns null.
            switch (location)
            {
                case "VG_SwampSettlement": return SwampSettlement();
                case "VG_MountainSettlement": return MountainSettlement();
                case "VG_MistlandsSettlement": return MistlandsSettlement();
                default: return null;
            }
        }

        // The settlement settlers wear only the kit their biome makes.
        public static readonly string[][] SwampGear =
        {
            new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" },
            new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide" },
        };

        /// <summary>
        /// Like SwampGear, this holds two outfits of item names, and each outfit here has four
        /// entries.
        /// </summary>
        public static readonly string[][] MountainGear =
        {
            new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
            new[] { "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf" },
        };

        public static readonly string[][] MistlandsGear =
        {
            new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
            new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" },
        };

        // --- the settlements' own walkers, their names and gear ---

        public static string NameToken(string settler)
        {
            // Matches by string equality against the three settler constants; any other name, null
            // included, gives null.
            if (settler == SwampSettler) return "$vg_name_p43b_swamp_settler";
            if (settler == MountainSettler) return "$vg_name_p43b_mountain_settler";
            if (settler == MistlandsSettler) return "$vg_name_p43b_mistlands_settler";
            return null;
        }

        public static string[][] GearOf(string settler)
        {
            // Returns the shared static arrays themselves rather than copies, so every caller gets
            // the same instances. Unknown names give null.
            if (settler == SwampSettler) return SwampGear;
            if (settler == MountainSettler) return MountainGear;
            if (settler == MistlandsSettler) return MistlandsGear;
            return null;
        }
    }
}
