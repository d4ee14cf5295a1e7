/*
 * Plans the "life" items of a walled village, such as wells, gardens, pens, stalls, piles and
 * lamps, on the open ground between its wall and its buildings, builds their pieces with a Kit and
 * writes them into one or two life layout files. OpenGround rasterises the area inside the wall
 * into one-metre cells and blocks everything that must stay clear. Plan places stalls first, then
 * repeats the biome's cycle of kinds, scoring candidate cells until room, piece budget or planned
 * share runs out, and records each item as a flatten marker whose data carries kind, share, level
 * and pen animals. On the game side, Entries reads those markers back, CacheOf picks the items the
 * current settings keep from the head of the list, and the pen helpers place and respawn animals.
 * Two static caches are shared across callers: Cache of plans, guarded by CacheLock, and Caches of
 * selections, locked on itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Logic.Village58;

namespace ZaltaVel.Logic.Village56 {
  #region P-VAMP-56 2 village life
  /// <summary>
  /// All members are static; the mutable state is Settings plus the plan cache and the per-layout
  /// selection cache, so calls from several threads meet only at those locked dictionaries.
  /// </summary>
  public static class VillageLife56_2 {
    #region Prefixes
    /// <summary>
    /// Part names take the form PartPrefix + item number + space + kind, for example "life56#3
    /// well"; KindOf and Entries parse them back by splitting at the first space and the '#'.
    /// </summary>
    public const string PartPrefix = "life56#";           // life parts start here
    /// <summary>
    /// In Plan this value weights the street distance in the score of kinds that are neither
    /// stalls, enclosures nor roadside items.
    /// </summary>
    public const float DefaultFillShare = 0.2f;
    /// <summary>
    /// Plan sets full once the summed item shares reach this value, and lp.Why then reads "planned
    /// share reached".
    /// </summary>
    public const float PlanShare = 0.50f;        // what the plan stops at: at most half of it
    public const float DefaultAnimalTickSeconds = 300f;
    public const string LayoutPrefix = "life-";
    #endregion
    #region Clearances
    /// <summary>
    /// OpenGround shrinks the wall rectangle by this on every side; if what remains is under 4 m
    /// wide or deep, the village gets no open ground.
    /// </summary>
    public const float WallBand = 6f;            // kept clear inside the village wall
    public const float PlotKeep = 1.5f;          // = FlattenMargin + 1.5
    public const float StreetKeep = 1.5f;
    public const float CentreKeep = 2f;          // ring and market extend to it
    public const float PieceKeep = 1f;
    public const float AnnexKeep = 1.5f;         // in front of the annex
    public const float DoorPath = 3f;            // kept clear from each door to its street
    public const float CoreKeep = 3f;            // and from around the mountain core
    public const float Margin = 1f;
    /// <summary>
    /// Applied to each item's box when its flatten marker is written, so the levelled pad reaches a
    /// little past the item.
    /// </summary>
    public const float PadGrow = 0.5f;           // each flatten pad grows by this much before laying
    /// <summary>
    /// Quoted in the two-layout note as each layout's piece limit; the split itself is decided by
    /// LifeSplit58_life.Fits.
    /// </summary>
    public const int PieceCeiling = 1790;
    #endregion
    #region Reach
    /// <summary>
    /// Measured against the centre rectangle, not its middle: a cell inside the rectangle has a
    /// negative distance and is always within reach.
    /// </summary>
    public const float StallReach = 16f;         // stalls stay this close to the centre
    /// <summary>
    /// Cart, lamp, banner and signpost skip candidate cells whose distance to the nearest street
    /// edge exceeds this.
    /// </summary>
    public const float StreetReach = 8f;         // lamps line the roadside
    /// <summary>
    /// Gardens, fields and pens skip candidate cells farther than this from a street edge.
    /// </summary>
    public const float EnclosureReach = 20f;
    #endregion
    #region Numbers
    public const string PenHen = "VG_PenHen56";
    public const string PenBoar = "VG_PenBoar56";
    public const string PenLox = "VG_PenLox56";
    public const string PenHenSource = "Hen";
    public const string PenBoarSource = "Boar";
    public const string PenLoxSource = "Lox_Calf";
    /// <summary>
    /// Also the number of animal spots AnimalSpot lays out in the pen's grid.
    /// </summary>
    public const int HensPerPen = 4;
    public const int BoarsPerPen = 2;
    public const int LoxPerPen = 1;
    /// <summary>
    /// PenStep spawns nothing while a player stands this close or closer.
    /// </summary>
    public const float SpawnClear = 24f;
    public const float PenScan = 40f;
    #endregion
    #region Scratch keys
    public const string KeyLife = "vg_l562_life";
    public const string KeyBuilt = "vg_l562_built";
    public const string KeyPen = "vg_l562_pen";
    public static readonly string[] ZdoKeys = new[] { KeyLife, KeyBuilt, KeyPen };
    /// <summary>
    /// The default used by Keep(l, part) and by TickSeconds when it is passed null settings.
    /// </summary>
    public static LifeSettings56_2 Settings = new LifeSettings56_2();     // refreshed from [VillageFill]
    #endregion
    #region Part naming and ownership
    /// <summary>
    /// For example PartOf(12, "well") gives "life56#12 well"; the invariant culture keeps the
    /// digits free of locale formatting so the number parses back the same way.
    /// </summary>
    public static string PartOf(int no, string kind) => PartPrefix + no.ToString(CultureInfo.InvariantCulture) + " " + kind;

    /// <summary>
    /// Null is never a life part; parts belonging to the deck planner count as life parts too, so
    /// the filters below treat both alike.
    /// </summary>
    public static bool IsLifePart(string part) => part != null && (part.StartsWith(PartPrefix, StringComparison.Ordinal) || DeckLife58_life.IsDeckPart(part));

    /// <summary>
    /// Returns the text after the first space, for example "pen-hen" from "life56#3 pen-hen"; a
    /// non-life part, or one without a space, gives "".
    /// </summary>
    public static string KindOf(string part) {
      if (!IsLifePart(part)) return "";
      var sp = part.IndexOf(' ');
      return sp >= 0 ? part.Substring(sp + 1) : "";
    }
    #endregion
    #region Rules
    /// <summary>
    /// Requires a wall, a size and a kind, and excludes swamp and ashlands; OpenGround returns null
    /// when this fails.
    /// </summary>
    public static bool Fills(VillagePlan51 plan)
      => plan != null && plan.Walled && plan.Size != VillageSize51.None && plan.Request.Biome != VillageBiome51.Swamp && plan.Request.Biome != VillageBiome51.Ashlands && plan.Request.Kind != VillageKind51.None;

    /// <summary>The crops a garden (or, with <paramref name="field"/>, a field) of the biome grows.</summary>
    public static string[] Crops(VillageBiome51 b, bool field) {
      // An empty array means the biome has no such enclosure: Cycle drops "garden" or "field"
      // entirely in that case, as it does for Mountain, DeepNorth and Mistlands fields.
      switch (b) {
        case VillageBiome51.Meadows: return field ? new[] { "Pickable_Carrot" } : new[] { "Pickable_Carrot", "Pickable_Turnip" };
        case VillageBiome51.BlackForest: return field ? new[] { "Pickable_Turnip" } : new[] { "Pickable_Turnip", "Pickable_Carrot" };
        case VillageBiome51.Plains: return field ? new[] { "Pickable_Barley", "Pickable_Flax" } : new[] { "Pickable_Barley", "Pickable_Carrot" };
        case VillageBiome51.Mountain: case VillageBiome51.DeepNorth: return field ? new string[0] : new[] { "Pickable_Turnip" };
        case VillageBiome51.Mistlands: return field ? new string[0] : new[] { "sapling_jotunpuffs", "sapling_magecap" };
        default: return new string[0];
      }
    }

    /// <summary>Which animals the biome's village keeps.</summary>
    public static string[] PenKinds(VillageBiome51 b) {
      // The order matters: Cycle places the first kind early in each round and the rest after the
      // banner.
      switch (b) {
        case VillageBiome51.Meadows: return new[] { "pen-hen", "pen-boar" };
        case VillageBiome51.BlackForest: return new[] { "pen-boar", "pen-hen" };
        case VillageBiome51.Plains: return new[] { "pen-lox", "pen-hen" };
        case VillageBiome51.Mountain: case VillageBiome51.DeepNorth: return new[] { "pen-hen" };
        default: return new string[0];
      }
    }

    /// <summary>
    /// Non-pen kinds map to "" and 0 in these two helpers; Plan only reads them for pens.
    /// </summary>
    public static string AnimalOf(string kind) => kind == "pen-hen" ? PenHen : kind == "pen-boar" ? PenBoar : kind == "pen-lox" ? PenLox : "";

    public static int AnimalCount(string kind) => kind == "pen-hen" ? HensPerPen : kind == "pen-boar" ? BoarsPerPen : kind == "pen-lox" ? LoxPerPen : 0;

    /// <summary>
    /// Gates "beehives" in Cycle.
    /// </summary>
    public static bool Bees(VillageBiome51 b) => b == VillageBiome51.Meadows || b == VillageBiome51.BlackForest || b == VillageBiome51.Plains;
    #endregion
    #region The pieces
    /// <summary>
    /// The two names are passed to Piles56_2 as its first and second prefab.
    /// </summary>
    static string[] WoodPiles(VillageBiome51 b) {           // wood gathered in a pile
      if (b == VillageBiome51.Mistlands) return new[] { "wood_fine_stack", "wood_stack" };
      if (b == VillageBiome51.Meadows || b == VillageBiome51.Plains) return new[] { "wood_stack", "wood_stack" };
      return new[] { "wood_core_stack", "wood_stack" };
    }
    static string[] StonePiles(VillageBiome51 b) => new[] { b == VillageBiome51.Mistlands ? "blackmarble_pile" : "stone_pile", "stone_pile" };
    /// <summary>
    /// DeepNorth and every other unlisted biome fall through to the default banner.
    /// </summary>
    static string BannerOf(VillageBiome51 b) => b switch {
      VillageBiome51.Plains => "piece_banner05",
      VillageBiome51.BlackForest => "piece_banner02",
      VillageBiome51.Mistlands => "piece_banner08",
      VillageBiome51.Mountain => "piece_banner03",
      _ => "piece_banner01",
    };

    /// <summary>The kinds the plan cycles through, in order.</summary>
    public static List<string> Cycle(VillageBiome51 b) {
      // For Meadows the cycle is well, garden, woodpile, pen-hen, cart, field, bench, beehives,
      // stonepile, banner, pen-boar, dryingrack, garden, lamp, signpost, field, woodpile; for
      // Mountain it loses the fields, bees and the second pen. Kinds that appear twice can be
      // placed twice per round, within their Cap.
      var list = new List<string> { "well" };
      if (Crops(b, false).Length != 0) list.Add("garden");
      list.Add("woodpile");
      list.AddRange(PenKinds(b).Take(1));
      list.Add("cart");
      if (Crops(b, true).Length != 0) list.Add("field");
      list.Add("bench");
      if (Bees(b)) list.Add("beehives");
      list.Add("stonepile");
      list.Add("banner");
      list.AddRange(PenKinds(b).Skip(1));
      list.Add("dryingrack");
      if (Crops(b, false).Length != 0) list.Add("garden");
      list.Add("lamp");
      list.Add("signpost");
      if (Crops(b, true).Length != 0) list.Add("field");
      list.Add("woodpile");
      return list;
    }

    /// <summary>How many of a kind a village keeps.</summary>
    public static int Cap(string kind, VillageSize51 size) {
      // Any size other than Large takes the smaller cap; pen-lox is 1 regardless, and unknown
      // kinds share the 1000 default with gardens and fields.
      var large = size == VillageSize51.Large;
      switch (kind) {
        case "stall": return large ? 4 : 2;
        case "pen-hen": case "pen-boar": return large ? 2 : 1;
        case "pen-lox": return 1;
        case "well": return large ? 4 : 2;
        case "cart": return large ? 4 : 2;
        case "signpost": return large ? 4 : 2;
        case "banner": return large ? 6 : 3;
        case "lamp": return large ? 8 : 4;
        case "dryingrack": return large ? 4 : 2;
        case "beehives": return large ? 4 : 2;
        case "bench": return large ? 6 : 3;
        case "woodpile": return large ? 14 : 10;
        case "stonepile": return large ? 8 : 6;
        default: return 1000;                   // gardens and fields: as many as fit
      }
    }

    /// <summary>Ground an enclosure needs (width x depth).</summary>
    public static void EnclosureSize(string kind, out float w, out float d) {
      // The default also covers pen-hen, so a hen pen takes the same 6 x 6 m as a garden.
      switch (kind) {
        case "field": w = 10f; d = 8f; break;            // farm plot scale
        case "pen-boar": w = 8f; d = 6f; break;
        case "pen-lox": w = 10f; d = 10f; break;
        default: w = 6f; d = 6f; break;                 // garden
      }
    }

    /// <summary>Builds one item of a kind at (cx, cz) and returns its pieces.</summary>
    public static List<PlacedPiece> BuildItem(Kit k, string kind, VillageBiome51 b, float cx, float cz, bool turned, Side front) {
      switch (kind) {
        // Enclosure56_2 appends to k.Result, so the item's pieces are the ones added after the
        // count taken beforehand; turned swaps width and depth, and pens pass null crops.
        case "garden": case "field": case "pen-hen": case "pen-lox": case "pen-boar": {
          EnclosureSize(kind, out float w, out float d);
          if (turned) { var t = w; w = d; d = t; }
          var field = kind == "field";
          var crops = kind == "garden" || field ? Crops(b, field) : null;
          var before = k.Result.Pieces.Count;
          k.Enclosure56_2(cx, cz, w, d, front, crops, field ? 2.5f : 2f);
          return k.Result.Pieces.Skip(before).ToList();
        }
        case "stall": return k.Stall56_2(cx, cz, turned);
        case "cart": return new List<PlacedPiece> { k.Cart56_2(cx, cz, turned) };
        case "woodpile": { var s = WoodPiles(b); return k.Piles56_2(cx, cz, turned, s[0], s[1], 3f); }
        case "stonepile": { var s = StonePiles(b); return k.Piles56_2(cx, cz, turned, s[0], s[1], 2f); }
        case "well": return k.Well56_2(cx, cz, turned);
        case "bench": return new List<PlacedPiece> { k.Bench56_2(cx, cz, front) };
        case "banner": return k.BannerPost56_2(cx, cz, front, BannerOf(b));
        // A lamp is one light at ground height with yaw 0; turned and front do not affect it.
        case "lamp": return new List<PlacedPiece> { k.Light(VillageLayout51.LightOf(b), new PieceVec(cx, 0, cz), 0) };
        case "signpost": return k.Signpost56_2(cx, cz, front);
        case "dryingrack": return new List<PlacedPiece> { k.DryingRack56_2(cx, cz, turned) };
        case "beehives": return k.Beehives56_2(cx, cz, turned);
        // Plan catches this ArgumentException and treats the kind as not placeable.
        default: throw new ArgumentException("village life: unknown kind " + kind);
      }
    }

    /// <summary>The footprint of a placed item (author-frame box), for the pad and the ground mask.</summary>
    static KitRect Template(Catalogue cat, string kind, VillageBiome51 b, bool turned, Side front)
      => KitExt56_2.Box(BuildItem(new Kit(cat, null), kind, b, 0f, 0f, turned, front));
    #endregion
    #region The open ground
    /// <summary>The open ground: the wall band inside, minus the plots, streets, ring, and every footprint it must keep clear.</summary>
    public static Ground56_2 OpenGround(VillagePlan51 plan, LayoutFile47 l, Catalogue cat) {
      // Returns null when the village gets no life, the layout or catalogue is missing, or the
      // band is too small.
      if (!Fills(plan) || l == null || cat == null) return null;
      var band = plan.WallRect.Shrink(WallBand);
      if (band.Width < 4f || band.Depth < 4f) return null;

      // The grid origin is floored to whole metres and the counts rounded up so the cells cover
      // the band; for a band from -23.4 to 23.4 in x, X0 is -24 and Nx is ceil(47.4) = 48.
      var g = new Ground56_2 { X0 = (float)Math.Floor(band.X0), Z0 = (float)Math.Floor(band.Z0) };
      g.Nx = (int)Math.Ceiling(band.X1 - g.X0);
      g.Nz = (int)Math.Ceiling(band.Z1 - g.Z0);
      g.Blocked = new bool[g.Nx * g.Nz];
      g.Inside = new bool[g.Nx * g.Nz];
      // A cell is inside when its centre lies in the band (tested with a -0.5 margin) and, when
      // the plan has a mountain core, farther from the frame origin than CoreRadius + CoreKeep.
      for (var j = 0; j < g.Nz; j++)
        for (var i = 0; i < g.Nx; i++)
          g.Inside[j * g.Nx + i] = band.Contains(g.Cx(i), g.Cz(j), -0.5f) && (plan.CoreRadius <= 0f || Math.Sqrt(g.Cx(i) * g.Cx(i) + g.Cz(j) * g.Cz(j)) > plan.CoreRadius + CoreKeep);

      var sizes = plan.Sizes;
      // Each plot is masked by its footprint grown on every side by its flatten margin plus
      // PlotKeep.
      foreach (var p in plan.Plots) Mark(g, Obb2.Of(p.Centre, p.Width + 2f * (sizes.FlattenMargin + PlotKeep), p.Depth + 2f * (sizes.FlattenMargin + PlotKeep), p.Yaw));
      // Squares and zero-length streets are skipped; their ground is covered by other masks or has
      // no extent.
      foreach (var st in plan.Streets) if (st.Kind != "square" && st.Length >= 0.01f) Mark(g, VillagePlanner.StreetBox(st, StreetKeep));
      var r = plan.Centre.Grow(CentreKeep);
      Mark(g, Obb2.Of(new PieceVec(r.CentreX, 0, r.CentreZ), r.Width, r.Depth, 0f));
      // Each tower is taken as an 8 m square grown by PieceKeep per side, so a 10 m square is
      // blocked.
      foreach (var t in plan.Towers) Mark(g, Obb2.Of(t, 2 * (4f + PieceKeep), 2 * (4f + PieceKeep), 0f));
      foreach (var yd in plan.Yards) { var yr = yd.Rect.Grow(2f); Mark(g, Obb2.Of(new PieceVec(yr.CentreX, 0, yr.CentreZ), yr.Width, yr.Depth, 0f)); }
      // A strip DoorPath wide runs from each door to its street point, DoorPath longer than the
      // gap so it overhangs half of DoorPath at each end; when door and street point coincide
      // there is no strip.
      foreach (var p in plan.Plots) {
        var door = new PieceVec(p.Door.X, 0, p.Door.Z);
        var end = new PieceVec(p.StreetPoint.X, 0, p.StreetPoint.Z);
        var gap = KitMath.Flat(end - door).Length;
        if (gap > 0.01f) Mark(g, Obb2.Of((door + end) * 0.5f, DoorPath, gap + DoorPath, KitMath.YawOfForward(KitMath.Unit(KitMath.Flat(end - door)))));
      }

      // Life parts are skipped so that replanning is not blocked by an earlier plan's items; plot
      // pieces other than lights are skipped because their plot rectangle is already masked.
      foreach (var mk in l.Pieces) {
        if (IsLifePart(mk.Part)) continue;
        var pre = mk.Part != null && mk.Part.StartsWith("plot#", StringComparison.Ordinal) && !(cat.TryGet(mk.Prefab, out var o) && o.IsLight);
        if (pre) continue;
        if (cat.TryGet(mk.Prefab, out var inf) && inf.HasBounds) {
          // Every other piece with bounds is masked by its catalogue box plus PieceKeep per side,
          // its box centre offset rotated by the piece's yaw.
          var box = KitMath.FullBox(inf);
          var yaw = mk.Rot != null && mk.Rot.Length > 1 ? mk.Rot[1] : 0f;
          var pcx = (box.Min.X + box.Max.X) * 0.5f;
          var pcz = (box.Min.Z + box.Max.Z) * 0.5f;
          var centreAt = new PieceVec(mk.Pos[0], 0, mk.Pos[2]) + KitMath.Rot(new PieceVec(pcx, 0, pcz), yaw);
          Mark(g, Obb2.Of(centreAt, box.Max.X - box.Min.X + 2 * PieceKeep, box.Max.Z - box.Min.Z + 2 * PieceKeep, yaw));
        }
      }
      foreach (var mk in l.Markers) {
        if (mk.Pos == null || mk.Pos.Length < 3) continue;
        // Flatten pads that carry no life= field are masked one metre wider; pads that do belong
        // to life items and are ignored like life parts.
        if (mk.Type == "flatten") {
          var kv = BpHouse51R.Fields(mk.Data);
          if (!kv.ContainsKey("life")) { var pad = PadBox(mk, kv, 1f); if (pad != null) Mark(g, pad.Value); }
        } else if (mk.Type == "home" || mk.Type == "work-spot" || mk.Type == "spawn" || mk.Type == "chest" || mk.Type == "heart" || mk.Type == "board" || mk.Type == "trader" || mk.Type == "seer" || mk.Type == "totem") {
          // These markers are points that get walked to, so a 4 x 4 m square around each stays
          // free.
          Mark(g, Obb2.Of(new PieceVec(mk.Pos[0], 0, mk.Pos[2]), 4f, 4f, 0f));          // walked to, so never under a build
        }
      }
      // Annex sites are grown by AnnexKeep on each half extent, keeping their orientation axes.
      foreach (var site in AnnexSites(l, plan.Request.Biome)) { var ob = site.Box(); Mark(g, new Obb2 { Cx = ob.Cx, Cz = ob.Cz, Hw = ob.Hw + AnnexKeep, Hd = ob.Hd + AnnexKeep, Ux = ob.Ux, Uz = ob.Uz, Vx = ob.Vx, Vz = ob.Vz }); }

      // Open counts cells that are inside and unblocked; every item's share is divided by it.
      var open = 0;
      for (var c = 0; c < g.Blocked.Length; c++) if (g.Inside[c] && !g.Blocked[c]) open++;
      g.Open = open;
      return g;
    }

    public static List<AnnexSite53_3> AnnexSites(LayoutFile47 l, VillageBiome51 biome) => new List<AnnexSite53_3>();

    #region Footprint of a flatten pad
    /// <summary>
    /// A "rect" pad uses its w and d fields (default 2) grown by grow on every side, so w=4 d=3
    /// grow=1 gives 6 x 5. Other shapes use r (default 1) plus grow as a half-size; only "square"
    /// keeps the marker's yaw.
    /// </summary>
    static Obb2? PadBox(LayoutMarker47 mk, Dictionary<string, string> kv, float grow) {
      float G(string key, float def) => kv.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
      kv.TryGetValue("shape", out var shape);
      var centre = new PieceVec(mk.Pos[0], 0, mk.Pos[2]);
      var yaw = mk.Rot != null && mk.Rot.Length > 1 ? mk.Rot[1] : 0f;
      if (shape == "rect") return Obb2.Of(centre, G("w", 2f) + 2 * grow, G("d", 2f) + 2 * grow, yaw);
      var r = G("r", 1f) + grow;
      return Obb2.Of(centre, 2 * r, 2 * r, shape == "square" ? yaw : 0f);
    }
    #endregion

    /// <summary>Blocks every cell of the ground whose centre lies in the box, half a cell grown.</summary>
    static void Mark(Ground56_2 g, Obb2 o) {
      // ex and ez are the half extents of the box's axis-aligned bound plus half a cell; the cell
      // loops are clamped to that bound and to the grid.
      var ex = o.Hw * Math.Abs(o.Ux) + o.Hd * Math.Abs(o.Vx) + 0.5f;
      var ez = o.Hw * Math.Abs(o.Uz) + o.Hd * Math.Abs(o.Vz) + 0.5f;
      var i0 = Math.Max(0, (int)Math.Floor(o.Cx - ex - g.X0));
      var i1 = Math.Min(g.Nx - 1, (int)Math.Ceiling(o.Cx + ex - g.X0));
      var j0 = Math.Max(0, (int)Math.Floor(o.Cz - ez - g.Z0));
      var j1 = Math.Min(g.Nz - 1, (int)Math.Ceiling(o.Cz + ez - g.Z0));
      // Each cell centre is projected on the box's two axes and tested against half extents grown
      // by 0.5, so a cell whose centre lies up to half a metre outside the box is blocked too; an
      // axis-aligned box with Hw 2 blocks centres within 2.5 m along x.
      var hw = o.Hw + 0.5f;
      var hd = o.Hd + 0.5f;
      for (var j = j0; j <= j1; j++)
        for (var i = i0; i <= i1; i++) {
          var dx = g.Cx(i) - o.Cx;
          var dz = g.Cz(j) - o.Cz;
          if (Math.Abs(dx * o.Ux + dz * o.Uz) <= hw && Math.Abs(dx * o.Vx + dz * o.Vz) <= hd) g.Blocked[j * g.Nx + i] = true;
        }
    }
    #endregion
    #region The life layout
    public static string LayoutOf(string placeLayout) => LayoutPrefix + placeLayout;

    public static bool IsLifeLayout(string name) => PlaceOf(name) != null;

    /// <summary>The place behind a life layout name.</summary>
    public static string PlaceOf(string lifeLayout) {
      if (lifeLayout == null || !lifeLayout.StartsWith(LayoutPrefix, StringComparison.Ordinal)) return null;
      var place = lifeLayout.Substring(LayoutPrefix.Length);
      if (Settlements51R.ByLayout(place) != null) return place;
      var bare = LifeSplit58_life.FirstOf(place);
      return bare != null && LifeSplit58_life.Splits(bare) ? bare : null;
    }

    /// <summary>The places that receive village life: sized and peopled, neither swamp nor ashlands.</summary>
    public static bool Fills(SettlementDef51R d)
      => d != null && d.Size != VillageSize51.None && d.Kind != VillageKind51.None && d.Biome != VillageBiome51.Swamp && d.Biome != VillageBiome51.Ashlands;

    /// <summary>Every life layout the game must load, one or two per place with village life.</summary>
    public static IEnumerable<string> LayoutNames() =>
      Settlements51R.Defs.Where(HasLife).SelectMany(d => LifeSplit58_life.LayoutsOf(d.Layout));

    /// <summary>Whatever part of the open ground the village lays: the plan's or the deck's.</summary>
    public static bool HasLife(SettlementDef51R d) => Fills(d) || DeckLife58_life.Fills(d);

    #region The plan and the file
    /// <summary>The place's life plan, cached when planned with the default sizes.</summary>
    public static LifePlan56_2 PlanFor(SettlementDef51R d, Catalogue cat, VillageSizes51 sizes = null) {
      // Places without life get an empty plan whose Why says so.
      if (!HasLife(d) || cat == null) return new LifePlan56_2 { Why = "no village life here" };
      // Only plans made with default sizes are cached, keyed by layout name; custom sizes are
      // planned anew on each call.
      var cacheable = sizes == null;
      // The lock covers only the lookup and the store, so two callers may both plan the same
      // place; the later store replaces the earlier one.
      if (cacheable) { lock (CacheLock) if (Cache.TryGetValue(d.Layout, out var hit)) return hit; }
      var plan = Settlements51R.Plan(d, sizes);
      // Deck places are planned by DeckLife58_life; both paths plan on the freshly built village
      // layout.
      var life = DeckLife58_life.Fills(d) ? DeckLife58_life.Plan(plan, Settlements51R.Build(d, cat, sizes), cat) : Plan(plan, Settlements51R.Build(d, cat, sizes), cat);
      if (cacheable) { lock (CacheLock) Cache[d.Layout] = life; }
      return life;
    }

    /// <summary>
    /// Entries are only ever added, at PlanFor's store.
    /// </summary>
    static readonly Dictionary<string, LifePlan56_2> Cache = new Dictionary<string, LifePlan56_2>(StringComparer.Ordinal);
    static readonly object CacheLock = new object();

    public static LayoutFile47 LifeLayout(SettlementDef51R d, Catalogue cat, VillageSizes51 sizes = null) => LifeLayout(d, cat, sizes, 1);

    /// <summary>The life layout behind a life layout name.</summary>
    public static LayoutFile47 LifeLayoutNamed(string name, Catalogue cat)
      => LifeLayout(Settlements51R.ByLayout(PlaceOf(name)) ?? throw new ArgumentException("not a life layout: " + name), cat, null, LifeSplit58_life.NumberOf(name));

    /// <summary>One life part: the items of that part with their pads.</summary>
    public static LayoutFile47 LifeLayout(SettlementDef51R d, Catalogue cat, VillageSizes51 sizes, int part) {
      if (d == null) throw new ArgumentNullException(nameof(d));
      var life = PlanFor(d, cat, sizes);
      // The part names of the items assigned to this layout number; pieces and markers are kept by
      // membership in this set.
      var mine = new HashSet<string>(life.Items.Where(i => i.Layout == part).Select(i => i.Part), StringComparer.Ordinal);
      var file = new LayoutFile47 {
        Name = part == 1 ? LayoutOf(d.Layout) : LifeSplit58_life.SecondOf(d.Layout), Kind = "addition", Biome = VillageLayout51.BiomeName(d.Biome), Ground = "any",
      };
      // Clones keep later edits of the file out of the cached plan's lists.
      file.Pieces.AddRange(life.LayoutPieces.Where(p => mine.Contains(p.Part)).Select(Clone));
      // Markers are matched by the part= field in their data, so markers without one are dropped.
      file.Markers.AddRange(life.Markers.Where(m => mine.Contains(BpHouse51R.Fields(m.Data).TryGetValue("part", out var s) ? s : "")).Select(Clone));
      // Radius is the farthest horizontal distance of any piece or marker from the origin, at
      // least 2, plus 2 and rounded up: a farthest point at (30, 40) gives 52.
      var r = 2f;
      foreach (var p in file.Pieces) r = Math.Max(r, (float)Math.Sqrt(p.Pos[0] * p.Pos[0] + p.Pos[2] * p.Pos[2]));
      foreach (var m in file.Markers) r = Math.Max(r, (float)Math.Sqrt(m.Pos[0] * m.Pos[0] + m.Pos[2] * m.Pos[2]));
      file.Radius = (float)Math.Ceiling(r + 2f);
      if (!DeckLife58_life.Fills(d)) file.Notes.Add(
        "P-VAMP-56 2: the village life of " + d.Layout + " (Evvetia's decision 2): " + life.Items.Count + " items, " + life.Pieces + " pieces, on " + life.OpenCells.ToString(CultureInfo.InvariantCulture) + " m² of open ground, claiming " +
        (life.PlannedShare * 100f).ToString("0.#", CultureInfo.InvariantCulture) + " % of it (" + life.Why + "). Parts "
        + PartPrefix + "1.." + life.Items.Count + " in the place's frame, each on its pad (life= kind, share= its share of the open ground, a pen's animal= and count=).");
      file.Notes.Add("P-VAMP-56 2: the game keeps the items in order up to [VillageFill] FillShare (switched-off kinds left out); the server builds them once the place's houses stand (a scenery place: only what a player uses, each game builds the rest) and keeps the pens' tame animals.");
      // The split note appears only when some item landed in layout 2.
      if (life.Items.Any(i => i.Layout == 2)) file.Notes.Add(
        "P-VAMP-58 life (Evvetia's decision 2): this place's life spans two layouts, " + LayoutOf(d.Layout) + " (items " + Range(life, 1) + ") and " + LifeSplit58_life.SecondOf(d.Layout) + " (items " + Range(life, 2) + "), each at most " + PieceCeiling + " pieces; this one holds " + file.Pieces.Count + ". The game reads both as one, in item order.");
      file.Notes.AddRange(life.Notes);
      return file;
    }

    /// <summary>The village with its life merged in, the life pieces ahead of the plots.</summary>
    public static LayoutFile47 Merged(SettlementDef51R d, Catalogue cat, VillageSizes51 sizes = null) {
      var village = Settlements51R.Build(d, cat, sizes);
      // Without life the built village is returned unchanged.
      if (!HasLife(d)) return village;
      var one = LifeLayout(d, cat, sizes, part: 1);
      // Part 2 is fetched even when empty; adding its empty lists changes nothing.
      var two = LifeLayout(d, cat, sizes, part: 2);
      one.Pieces.AddRange(two.Pieces);
      one.Markers.AddRange(two.Markers);
      // Life pieces go ahead of the first plot piece, or at the end when there is none, so the
      // merged file keeps life before plots.
      var pad = village.Pieces.FindIndex(p => p.Part != null && p.Part.StartsWith("plot#", StringComparison.Ordinal));
      village.Pieces.InsertRange(pad < 0 ? village.Pieces.Count : pad, one.Pieces);
      village.Markers.AddRange(one.Markers);
      village.Name = d.Layout + "-life";
      return village;
    }

    /// <summary>Lays the village life on the open ground: the stalls first, then the biome's cycle of kinds, one item at a time, until the room, the piece budget or the planned share runs out.</summary>
    public static LifePlan56_2 Plan(VillagePlan51 plan, LayoutFile47 l, Catalogue cat) {
      var lp = new LifePlan56_2();
      var g = OpenGround(plan, l, cat);
      // No ground or no free cell leaves an empty plan with that reason.
      if (g == null || g.Open == 0) { lp.Why = "no open ground"; return lp; }
      lp.OpenCells = g.Open;
      var biome = plan.Request.Biome;
      // Without a height function the ground is flat at 0, so every item's level is 0.
      Func<float, float, float> h = plan.Request.Height ?? ((x, z) => 0f);
      var layoutNo = 1;
      var inLayout = 0;
      // The jitter generator is seeded from the request's seed, a fixed salt and the kind, so it
      // depends only on these values.
      var rng = new Rng51(VillagePlanner.Mix(plan.Request.Seed, 5602, (int)plan.Request.Kind));
      var n = g.Nx * g.Nz;
      var occ = (bool[])g.Blocked.Clone();
      // occ starts as the blocked cells plus every cell outside the band, so placement only sees
      // truly free ground.
      for (var c = 0; c < n; c++) if (!g.Inside[c]) occ[c] = true;

      // distance and direction from each cell to its nearest street
      var sd = new float[n];
      var sdx = new float[n];
      var sdz = new float[n];
      var streets = plan.Streets.Where(st => st.Kind != "square" && st.Length > 0.01f).ToList();
      for (var j = 0; j < g.Nz; j++)
        for (var i = 0; i < g.Nx; i++) {
          var at = new PieceVec(g.Cx(i), 0, g.Cz(j));
          var best = float.MaxValue;
          // With no usable street the distance stays float.MaxValue and the direction -Z:
          // enclosures and roadside kinds then find no cell, while stalls and other kinds still
          // place.
          var dir = new PieceVec(0, 0, -1);
          foreach (var st in streets) {
            var v = KitMath.Flat(VillagePlanner.ClosestOnSegment(at, st.From, st.To) - at);
            var dist = v.Length - st.Width / 2f;
            if (dist < best) { best = dist; dir = v; }
          }
          var c = j * g.Nx + i;
          sd[c] = best;
          sdx[c] = dir.X;
          sdz[c] = dir.Z;
        }
      // spread holds each cell's distance to the nearest placed item box, starting at 1000 so the
      // first item sees no neighbour.
      var spread = new float[n];
      for (var c = 0; c < n; c++) spread[c] = 1000f;
      // Summed-area table of occ, rebuilt after every placement because Clear reads it.
      var sat = Sat(occ, g.Nx, g.Nz);
      var counts = new Dictionary<string, int>(StringComparer.Ordinal);
      var templates = new Dictionary<string, KitRect>(StringComparer.Ordinal);
      var kit = new Kit(cat, null);
      var pieces = 0;
      var share = 0f;
      var full = false;

      // Stalls go first, up to their cap, stopping at the first one that finds no spot.
      for (var t = 0; t < Cap("stall", plan.Size); t++) if (!Place("stall")) break;
      var cycle = Cycle(biome);
      // Each round tries every kind of the cycle once; planning ends when a round places nothing,
      // the plan is full, or after 200 rounds.
      for (var round = 0; round < 200 && !full; round++) {
        var any = false;
        foreach (var kind in cycle) if (Place(kind)) any = true;
        if (!any) break;
      }
      // full with the share reached means the planned share stopped it; full otherwise means a
      // layout refused the pieces.
      lp.Why = full ? (share >= PlanShare ? "planned share reached" : "piece budget reached") : "no more room";
      lp.LayoutPieces.AddRange(kit.Result.ToLayoutPieces());
      var mist = biome == VillageBiome51.Mistlands;
      // One flatten marker per item, holding every field Entries reads back; base and level both
      // take the item's averaged height, and gardens and fields get Cultivate paint.
      foreach (var it in lp.Items) {
        var pad = it.Box.Grow(PadGrow);
        var paint = it.Kind == "garden" || it.Kind == "field" ? "Cultivate" : "";
        lp.Markers.Add(new LayoutMarker47 {
          Type = "flatten",
          Pos = new[] { VillagePlanner.Round2(pad.CentreX), 0f, VillagePlanner.Round2(pad.CentreZ) },
          Rot = new float[3],
          Data = "part=" + it.Part + ";base=" + F(it.Level) + ";shape=rect;w=" + F(VillagePlanner.Round2(pad.Width)) + ";d=" + F(VillagePlanner.Round2(pad.Depth))
            + ";level=" + F(it.Level) + ";smooth=" + F(plan.Sizes.FlattenSmooth) + ";paint=" + paint + ";mode=level"
            + (mist ? ";clear=" + F((float)Math.Ceiling(Math.Max(pad.Width, pad.Depth) / 2f + 2f)) : "")
            + ";life=" + it.Kind + ";share=" + it.Share.ToString("0.#####", CultureInfo.InvariantCulture)
            + (it.Animals > 0 ? ";animal=" + it.Animal + ";count=" + it.Animals.ToString(CultureInfo.InvariantCulture) : ""),
        });
      }
      return lp;

      KitRect TemplateOf(string kind, bool turned, Side front) {
        // Templates are cached per kind, turn and front, since the footprint depends on all three.
        var key = kind + (turned ? "|t|" : "|s|") + front;
        if (!templates.TryGetValue(key, out var rect)) templates[key] = rect = Template(cat, kind, biome, turned, front);
        return rect;
      }

      // Returns false when the plan is full, the kind is at its cap, no cell fits, the kind cannot
      // be built, or the layout budget refuses the pieces.
      bool Place(string kind) {
        if (full) return false;
        counts.TryGetValue(kind, out var have);
        if (have >= Cap(kind, plan.Size)) return false;
        var bestScore = float.MaxValue;
        int bi = -1, bj = -1;
        var bTurned = false;
        var bFront = Side.MinusZ;
        var bBox = default(KitRect);
        var enclosure = LifeKinds56_2.IsEnclosure(kind);
        // Eight slots, two turns times the four sides SideOf returns, so each footprint is built
        // at most once per call.
        var shapes = new KitRect[8];
        var known = new bool[8];
        var roadside = kind == "cart" || kind == "lamp" || kind == "banner" || kind == "signpost";
        // Candidates are every second cell in each direction, anchored at the cell's corner rather
        // than its centre.
        for (var zj = 0; zj < g.Nz; zj += 2)
          for (var xi = 0; xi < g.Nx; xi += 2) {
            var cell = zj * g.Nx + xi;
            if (occ[cell]) continue;
            var ax = g.X0 + xi;
            var az = g.Z0 + zj;
            var toStreet = sd[cell];
            // Positive means the distance outside the centre rectangle along the farther axis;
            // negative means inside it.
            var fromCentre = Math.Max(Math.Max(plan.Centre.X0 - ax, ax - plan.Centre.X1), Math.Max(plan.Centre.Z0 - az, az - plan.Centre.Z1));
            if (kind == "stall") { if (fromCentre > StallReach) continue; }
            else if (enclosure && toStreet > EnclosureReach || roadside && toStreet > StreetReach) continue;
            var front = SideOf(sdx[cell], sdz[cell]);
            foreach (var turned in new[] { false, true }) {
              var slot = (turned ? 4 : 0) + (int)front;
              if (!known[slot]) { shapes[slot] = TemplateOf(kind, turned, front); known[slot] = true; }
              var shape = shapes[slot];
              var box = new KitRect(ax + shape.X0, az + shape.Z0, ax + shape.X1, az + shape.Z1);
              // The footprint grown by one metre must lie wholly on the grid over free cells.
              if (!Clear(g, sat, box.Grow(1f))) continue;
              // Lower scores win. Stalls want the centre, with a little weight on room from other
              // items; enclosures want a street and room (capped at 30), and lose 2 when their
              // long side does not run along the street: toStreet 5 and spread 20, lengthwise,
              // score 5 - 12 = -7.
              var near = Math.Min(spread[cell], 30f);
              float score;
              if (kind == "stall") score = fromCentre - 0.3f * Math.Min(spread[cell], 12f);
              else if (enclosure) {
                // A front of ±Z means the street lies along x, so the box is lengthwise when its
                // width is at least its depth; for ±X fronts the depth must be the longer side.
                var lengthwise = front == Side.MinusZ || front == Side.PlusZ ? box.Width >= box.Depth - 0.01f : box.Depth >= box.Width - 0.01f;
                score = toStreet - 0.6f * near + (lengthwise ? 0f : 2f);
              } else if (roadside) score = 0.5f * toStreet - near;
              else score = DefaultFillShare * Math.Max(0f, toStreet) - near;
              // Up to 0.5 of seeded jitter breaks ties and varies layouts between seeds.
              score += 0.5f * (float)rng.NextDouble();
              if (score < bestScore) { bestScore = score; bi = xi; bj = zj; bTurned = turned; bFront = front; bBox = box; }
            }
          }
        if (bi < 0) return false;
        var px = g.X0 + bi;
        var pz = g.Z0 + bj;
        // Items number from 1 in placement order, which is also the order the game later keeps
        // them in.
        var item = new LifeItem56_2 { No = lp.Items.Count + 1, Kind = kind, Turned = bTurned, Front = bFront, Box = bBox };
        // Setting the kit's part first makes every piece built next carry this item's part name.
        kit.Part = item.Part;
        var before = kit.Result.Pieces.Count;
        List<PlacedPiece> built;
        try { built = BuildItem(kit, kind, biome, px, pz, bTurned, bFront); }
        catch (ArgumentException) { return false; }
        // Fits decides through the two ref counters which layout takes the item; when it refuses,
        // the just-built pieces are removed from the kit and the whole plan stops.
        if (!LifeSplit58_life.Fits(ref layoutNo, ref inLayout, built.Count)) {
          kit.Result.Pieces.RemoveRange(before, kit.Result.Pieces.Count - before);
          full = true;
          return false;
        }
        item.Layout = layoutNo;
        item.Pieces = built.Count;
        item.Networked = built.Count(p => Networked(p.Prefab, cat));
        // The cells occupied include the one-metre clearance around the box, so an item's share
        // counts that margin too; cells already occupied are not counted.
        var taken = Fill(g, occ, bBox.Grow(1f));
        sat = Sat(occ, g.Nx, g.Nz);
        item.Share = (float)taken / g.Open;
        var ground = bBox.Grow(0.5f);
        // The level is the average ground height at the four corners and the centre of the box
        // grown by half a metre.
        item.Level = VillagePlanner.Round2(new[] { h(ground.X0, ground.Z0), h(ground.X1, ground.Z0), h(ground.X1, ground.Z1), h(ground.X0, ground.Z1), h(ground.CentreX, ground.CentreZ) }.Average());
        if (LifeKinds56_2.IsPen(kind)) { item.Animal = AnimalOf(kind); item.Animals = AnimalCount(kind); }
        lp.Items.Add(item);
        counts[kind] = have + 1;
        pieces += built.Count;
        share += item.Share;
        // Every cell's spread is lowered to its distance from the new box (0 inside it), a full
        // pass over the grid per item.
        for (var zj = 0; zj < g.Nz; zj++)
          for (var xi = 0; xi < g.Nx; xi++) {
            var dx = Math.Max(0f, Math.Max(bBox.X0 - g.Cx(xi), g.Cx(xi) - bBox.X1));
            var dz = Math.Max(0f, Math.Max(bBox.Z0 - g.Cz(zj), g.Cz(zj) - bBox.Z1));
            var away = (float)Math.Sqrt(dx * dx + dz * dz);
            var cell = zj * g.Nx + xi;
            if (away < spread[cell]) spread[cell] = away;
          }
        if (share >= PlanShare) full = true;
        return true;
      }
    }

    /// <summary>The side an item faces: towards its nearest street.</summary>
    static Side SideOf(float dx, float dz) {
      // The larger component wins and ties go to the z axis; a zero direction gives MinusZ. For dx
      // -3, dz 1 the item faces MinusX.
      if (Math.Abs(dx) > Math.Abs(dz)) return dx > 0f ? Side.PlusX : Side.MinusX;
      return dz > 0f ? Side.PlusZ : Side.MinusZ;
    }

    /// <summary>Summed-area table of the occupied cells.</summary>
    static int[] Sat(bool[] occ, int nx, int nz) {
      // The table has one extra leading row and column of zeros; entry (j+1, i+1) counts occupied
      // cells in rows 0..j and columns 0..i.
      var s = new int[(nx + 1) * (nz + 1)];
      for (var j = 0; j < nz; j++) {
        var row = 0;
        for (var i = 0; i < nx; i++) {
          row += occ[j * nx + i] ? 1 : 0;
          s[(j + 1) * (nx + 1) + i + 1] = s[j * (nx + 1) + i + 1] + row;
        }
      }
      return s;
    }

    static void Cells(Ground56_2 g, KitRect r, out int i0, out int i1, out int j0, out int j1) {
      // The 0.001 nudges keep an edge lying on a whole metre from claiming the next cell: with
      // grid X0 -24, x from 2 to 6 gives cells 26 to 29, four cells.
      i0 = (int)Math.Floor(r.X0 - g.X0 + 0.001f);
      i1 = (int)Math.Ceiling(r.X1 - g.X0 - 0.001f) - 1;
      j0 = (int)Math.Floor(r.Z0 - g.Z0 + 0.001f);
      j1 = (int)Math.Ceiling(r.Z1 - g.Z0 - 0.001f) - 1;
    }

    /// <summary>Whether every cell under the rectangle lies on the ground and is free.</summary>
    static bool Clear(Ground56_2 g, int[] sat, KitRect r) {
      Cells(g, r, out var i0, out var i1, out var j0, out var j1);
      // A rectangle reaching past the grid, or covering no cell, is never clear.
      if (i0 < 0 || j0 < 0 || i1 >= g.Nx || j1 >= g.Nz || i1 < i0 || j1 < j0) return false;
      var w = g.Nx + 1;
      // Inclusion and exclusion over the four table corners gives the occupied count inside the
      // rectangle in constant time.
      return sat[(j1 + 1) * w + i1 + 1] - sat[j0 * w + i1 + 1] - sat[(j1 + 1) * w + i0] + sat[j0 * w + i0] == 0;
    }

    /// <summary>Occupies the cells under the rectangle and returns how many were free.</summary>
    static int Fill(Ground56_2 g, bool[] occ, KitRect r) {
      Cells(g, r, out var i0, out var i1, out var j0, out var j1);
      var taken = 0;
      // Unlike Clear, Fill clamps to the grid instead of refusing.
      for (var j = Math.Max(0, j0); j <= Math.Min(g.Nz - 1, j1); j++)
        for (var i = Math.Max(0, i0); i <= Math.Min(g.Nx - 1, i1); i++) {
          var c = j * g.Nx + i;
          if (!occ[c]) { occ[c] = true; taken++; }
        }
      return taken;
    }

    /// <summary>Whether a piece is one the players can see and use, so the server builds it.</summary>
    public static bool Networked(string prefab, Catalogue cat) {
      if (string.IsNullOrEmpty(prefab)) return false;
      // An empty name is not networked; a prefab the catalogue does not know, or any prefab with
      // no catalogue, counts as networked.
      if (cat == null || !cat.TryGet(prefab, out var info)) return true;
      return HouseRoles51R.IsAnyBed(prefab) || info.IsDoor || info.IsStation || info.IsContainer || info.IsLight || info.SeatAttach.HasValue || info.Door != null || prefab == "sign";
    }
    #endregion
    #endregion
    #region The game's view
    /// <summary>
    /// Clear stays NaN when the marker has no walk field.
    /// </summary>
    public sealed class Entry { public int No; public string Part = ""; public string Kind = ""; public float X, Z; public float Share; public float W, D; public float Level; public string Animal = ""; public int Count; public float Clear = float.NaN; }

    /// <summary>The life items of a layout, read from their flatten markers, in item order.</summary>
    public static List<Entry> Entries(LayoutFile47 l) {
      var e = new List<Entry>();
      if (l == null) return e;
      foreach (var mk in l.Markers) {
        // Only flatten markers whose data contains ";life=" are read; Plan's markers start with
        // part=, so the life field always follows a semicolon.
        if (mk == null || mk.Type != "flatten" || mk.Pos == null || mk.Pos.Length < 3 || mk.Data == null || mk.Data.IndexOf(";life=", StringComparison.Ordinal) < 0) continue;
        var kv = BpHouse51R.Fields(mk.Data);
        if (!kv.TryGetValue("part", out var part) || !IsLifePart(part)) continue;
        var en = new Entry { Part = part, Kind = kv.TryGetValue("life", out var k) ? k : "", X = mk.Pos[0], Z = mk.Pos[2] };
        var sp = part.IndexOf(' ');
        var hash = part.IndexOf('#');
        // The number sits between '#' and the first space, "life56#7 bench" giving 7; when it does
        // not parse, No stays 0.
        int.TryParse(sp > hash && hash >= 0 ? part.Substring(hash + 1, sp - hash - 1) : "", NumberStyles.Integer, CultureInfo.InvariantCulture, out en.No);
        if (kv.ContainsKey("walk")) en.Clear = Num(kv, "walk");
        en.Share = Num(kv, "share");
        en.W = Num(kv, "w");
        en.D = Num(kv, "d");
        en.Level = Num(kv, "level");
        en.Animal = kv.TryGetValue("animal", out var an) ? an : "";
        // Missing or unparsable fields read as 0 through Num.
        en.Count = (int)Num(kv, "count");
        e.Add(en);
      }
      return e.OrderBy(x => x.No).ToList();
    }

    #region Selection and pens
    /// <summary>What one layout's settings keep, computed once per (layout, settings).</summary>
    static LifeCache CacheOf(LayoutFile47 l, LifeSettings56_2 s) {
      // A cache entry is reused only while the settings key matches; when the key changes the
      // parsed entries are kept and only the selection is redone.
      var key = s.Key();
      lock (Caches) {
        if (Caches.TryGetValue(l, out var c) && c.Key == key) return c;
        var entries = c?.Entries ?? Entries(l);
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (s.Enabled) {
          var used = 0f;
          // Items are taken from the head in item order; switched-off or disallowed kinds are
          // skipped, but the first allowed item that would push the total past FillShare ends the
          // selection. With FillShare 0.2 and shares 0.08, 0.07, 0.09, the first two are kept
          // (0.15).
          foreach (var e in entries)
            if (LifeKinds56_2.On(e.Kind, s) && DeckLife58_life.Allowed(e.Clear, s)) {
              if (used + e.Share > s.FillShare + 1e-6f) break;     // at or under the share, from the head
              set.Add(e.Part);
              used += e.Share;
            }
        }
        var pens = new List<LifePen56_2>();
        // Pens come only from kept entries that name an animal and a positive count; disabled
        // settings keep nothing and so no pens.
        if (s.Animals) foreach (var e in entries)
            if (set.Contains(e.Part) && LifeKinds56_2.IsPen(e.Kind) && e.Count > 0 && e.Animal.Length > 0)
              pens.Add(new LifePen56_2 { Part = e.Part, Kind = e.Kind, Animal = e.Animal, Count = e.Count, X = e.X, Z = e.Z, W = e.W, D = e.D, Level = e.Level });
        // Past 64 layouts the whole cache is dropped rather than trimmed, and every layout is then
        // recomputed on demand.
        if (Caches.Count > 64) Caches.Clear();
        Caches[l] = c = new LifeCache { Key = key, Entries = entries, Set = set, Pens = pens };
        return c;
      }
    }

    /// <summary>
    /// Keyed by the layout object; CacheOf and ServerPieces both lock this dictionary.
    /// </summary>
    static readonly Dictionary<LayoutFile47, LifeCache> Caches = new Dictionary<LayoutFile47, LifeCache>();

    /// <summary>What the settings keep from a life layout's items, from their head.</summary>
    public static HashSet<string> Selection(LayoutFile47 l, LifeSettings56_2 s) => l == null || s == null ? new HashSet<string>(StringComparer.Ordinal) : CacheOf(l, s).Set;

    /// <summary>The share of the open ground the kept items cover.</summary>
    public static float KeptShare(LayoutFile47 l, LifeSettings56_2 s) { if (l == null || s == null) return 0f; var c = CacheOf(l, s); return c.Entries.Where(e => c.Set.Contains(e.Part)).Sum(e => e.Share); }

    /// <summary>Whether one life part stays under the settings (non-life pieces pass through).</summary>
    public static bool Keep(LayoutFile47 l, string part) => Keep(l, part, Settings);
    /// <summary>
    /// Pieces that are not life parts are always kept; with no layout or settings every life part
    /// is dropped.
    /// </summary>
    public static bool Keep(LayoutFile47 l, string part, LifeSettings56_2 s) => !IsLifePart(part) || (l != null && s != null && CacheOf(l, s).Set.Contains(part));

    /// <summary>The pens the settings keep.</summary>
    public static List<LifePen56_2> Pens(LayoutFile47 l, LifeSettings56_2 s) => l == null || s == null ? new List<LifePen56_2>() : CacheOf(l, s).Pens;

    /// <summary>Where the i-th animal of a pen stands: a grid up to two wide, kept 2 m inside the fence.</summary>
    public static PieceVec AnimalSpot(LifePen56_2 p, int i) {
      // Spots lie on a grid inside the pen shrunk by 2 m per side (at least 0.5 m), centred on the
      // pen. A 6 x 6 hen pen of four gives a 2 x 2 grid with spots at ±1 m; animal 3 stands at
      // (+1, +1). One animal stands at the centre.
      var w = Math.Max(0.5f, p.W - 4f);
      var d = Math.Max(0.5f, p.D - 4f);
      var n = Math.Max(1, p.Count);
      var cols = n <= 1 ? 1 : 2;
      var rows = (n + cols - 1) / cols;
      var col = i % cols;
      // Indices past the count wrap back through the rows.
      var row = (i / cols) % Math.Max(1, rows);
      var x = cols == 1 ? 0f : -w / 2f + w * col / (cols - 1);
      var z = rows == 1 ? 0f : -d / 2f + d * row / (rows - 1);
      return new PieceVec(p.X + x, p.Level, p.Z + z);
    }

    /// <summary>
    /// True within half a metre inside the fence line on both axes.
    /// </summary>
    public static bool InPen(LifePen56_2 p, float x, float z) => Math.Abs(x - p.X) <= p.W / 2f - 0.5f && Math.Abs(z - p.Z) <= p.D / 2f - 0.5f;

    /// <summary>One pen's step: one more animal per tick while the pen is short and no player stands within SpawnClear.</summary>
    public static int PenStep(int alive, int want, float nearestPlayer) {
      // A NaN distance means no player is near, so the pen may grow; a player at exactly
      // SpawnClear still blocks. For example alive 2, want 4, player at 30 m gives 1.
      if (alive >= want || (!float.IsNaN(nearestPlayer) && !(nearestPlayer > SpawnClear))) return 0;
      return 1;
    }

    /// <summary>The seconds until the next pen tick, from the animal tick setting and the nearest player.</summary>
    public static float TickSeconds(float nearest, LifeSettings56_2 s)
      => ZaltaVel.Logic.Village54.VillageLife54.TickSeconds((s ?? Settings).AnimalTickSeconds, nearest);
    #endregion
    #region The server's pieces and the requirement share
    /// <summary>The kept life pieces the server builds: all of them, or with <paramref name="scenery"/> only the networked ones. Computed once per (part, settings, scenery).</summary>
    public static List<LayoutPiece47> ServerPieces(LayoutFile47 l, LifeSettings56_2 s, bool scenery, Func<string, bool> networked) {
      // Cached per selection, separately with and without scenery; a new selection cache starts
      // with neither list, so both are rebuilt after a settings change.
      if (l == null || s == null) return new List<LayoutPiece47>();
      var c = CacheOf(l, s);
      lock (Caches) {
        var hit = scenery ? c.ServerScenery : c.Server;
        if (hit != null) return hit;
        var list = new List<LayoutPiece47>();
        foreach (var p in l.Pieces) {
          if (!IsLifePart(p.Part) || !c.Set.Contains(p.Part)) continue;
          // The filter given on the first call for a selection fixes the scenery list returned to
          // later calls; with scenery but no filter every kept piece is listed.
          if (!scenery || networked == null || networked(p.Prefab)) list.Add(p);
        }
        if (scenery) c.ServerScenery = list; else c.Server = list;
        return list;
      }
    }

    /// <summary>Adds the kept life pieces of a layout to a place's count.</summary>
    public static void AddCount(PlaceCount55 c, LayoutFile47 life, LifeSettings56_2 s, Func<string, bool, bool> networked) {
      // Null arguments leave the count unchanged, and null settings select nothing, so nothing is
      // added.
      if (c == null || life == null || networked == null) return;
      var kept = Selection(life, s);
      foreach (var p in life.Pieces) if (kept.Contains(p.Part)) { c.LifePieces++; if (networked(p.Prefab, true)) c.LifeNetworked++; }
    }
    #endregion
    /// <summary>
    /// A missing or unparsable field reads as 0.
    /// </summary>
    static float Num(Dictionary<string, string> kv, string k) => kv.TryGetValue(k, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    /// <summary>
    /// The position and rotation arrays are copied so edits to the copy do not reach the source
    /// piece.
    /// </summary>
    static LayoutPiece47 Clone(LayoutPiece47 p) => new LayoutPiece47 { Prefab = p.Prefab, Pos = (float[])p.Pos.Clone(), Rot = (float[])p.Rot.Clone(), Scale = p.Scale, Part = p.Part, Floor = p.Floor, Indestructible = p.Indestructible, NoCollapse = p.NoCollapse };
    static LayoutMarker47 Clone(LayoutMarker47 m) => new LayoutMarker47 { Type = m.Type, Pos = (float[])m.Pos.Clone(), Rot = (float[])m.Rot.Clone(), Data = m.Data, Floor = m.Floor };
    static string F(float v) => VillageLayout51.F(v);
    /// <summary>
    /// Gives the lowest and highest item number in that layout, such as "1..23", or "none".
    /// </summary>
    static string Range(LifePlan56_2 lp, int layout) { var ns = lp.Items.Where(i => i.Layout == layout).Select(i => i.No).ToList(); return ns.Count == 0 ? "none" : ns.Min().ToString(CultureInfo.InvariantCulture) + ".." + ns.Max().ToString(CultureInfo.InvariantCulture); }
    #endregion
    #region Supporting types
    /// <summary>The open ground of one village: one-metre cells, blocked or free.</summary>
    public sealed class Ground56_2 {
      public float X0, Z0;          // southwest corner
      public int Nx, Nz;
      public bool[] Blocked;
      public bool[] Inside;         // inside the band
      public int Open;              // free cells the plan can lay on
      public bool Free(int i, int j) => i >= 0 && j >= 0 && i < Nx && j < Nz && Inside[j * Nx + i] && !Blocked[j * Nx + i];
      /// <summary>
      /// Cell i's centre lies half a metre past its corner, which is where Mark and OpenGround test
      /// cells.
      /// </summary>
      public float Cx(int i) => X0 + i + 0.5f;
      public float Cz(int j) => Z0 + j + 0.5f;
    }
    /// <summary>One layout's life, computed once per (layout, settings).</summary>
    sealed class LifeCache {
      /// <summary>
      /// The settings' Key() value the selection was made with; CacheOf compares it to decide
      /// reuse.
      /// </summary>
      public string Key;
      public List<Entry> Entries;
      public HashSet<string> Set;
      public List<LifePen56_2> Pens;
      public List<LayoutPiece47> Server, ServerScenery;       // the server's pieces, built once
    }
    #endregion
  }
  #endregion
}
