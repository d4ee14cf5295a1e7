/*
 * Decides whether a raid loot chest may be opened and keeps that decision stored per chest.
 * ChestGuard58 holds the rules: the chest stays shut while its totem stands or while a live camp
 * raider is inside the guard radius, and is open otherwise. ChestGuardDirector58.Tick walks the
 * chests, throttles each one by id, and calls Look, which computes the verdict and writes it back
 * only when the stored value differs.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village58
{
    public sealed class GuardRaider58
    {
        public float X;
        public float Z;
        public bool Alive = true;
        public bool OfCamp = true;
    }

    public sealed class GuardChest58
    {
        public float X;
        public float Z;
        public float CampX;
        public float CampZ;
        public string Id = "";
    }

    public static class ChestGuard58
    {
        public const string ChestPrefab = "VG_LootChest58";
        public const string SourcePrefab = "piece_chest_wood";
        public const string KeyGuard = "vg_l58chest_guard";

        public static readonly string[] ZdoKeys = { KeyGuard };
        public static readonly string[] Tokens = { TokName, TokTotem, TokGuarded };

        public const string TokName = "$vg_l58chest_name";
        public const string TokTotem = "$vg_l58chest_msg_totem";
        public const string TokGuarded = "$vg_l58chest_msg_guarded";

        public const string Section = "CaravanRaidLoot";

        public const float DefaultGuardRadius = 30f;
        public const float MinGuardRadius = 0f;
        public const float MaxGuardRadius = 200f;

        public const float StepSeconds = 1f;
        public const float CampBelong = 40f;
        public const float ScanMargin = 16f;

        public const float MessageSeconds = 2f;

        public static float ClampRadius(float r)
        {
            // NaN falls back to the 30 m default; other values are pinned to 0..200, so 250
            // becomes 200 and -5 becomes 0.
            if (float.IsNaN(r)) return DefaultGuardRadius;
            return Math.Max(MinGuardRadius, Math.Min(MaxGuardRadius, r));
        }

        public static bool Guards(GuardRaider58 r, float x, float z, float radius)
        {
            // A raider counts only if non-null, alive and of the camp, and the radius test is
            // inclusive.
            return r != null && r.Alive && r.OfCamp && Camps43b.Flat(r.X, r.Z, x, z) <= radius;
        }

        public static ChestGuardVerdict58 Verdict(bool totemBroken, IEnumerable<GuardRaider58> raiders, float x, float z, float radius)
        {
            // The totem is checked first, so raiders are ignored until it breaks; one guarding
            // raider is enough, and a null list reads as Open.
            if (!totemBroken) return ChestGuardVerdict58.TotemStands;
            if (raiders != null)
                foreach (var r in raiders)
                    if (Guards(r, x, z, radius)) return ChestGuardVerdict58.Guarded;
            return ChestGuardVerdict58.Open;
        }

        public static bool OfCamp(bool hasBase, float baseX, float baseZ, bool hasOrigin, float originX, float originZ, float campX, float campZ)
        {
            // Either the base or the origin point, when present, within 40 of the camp is enough.
            return (hasBase && Camps43b.Flat(baseX, baseZ, campX, campZ) <= CampBelong)
                || (hasOrigin && Camps43b.Flat(originX, originZ, campX, campZ) <= CampBelong);
        }

        public static ChestGuardVerdict58 FromStored(int stored)
        {
            // Only 0 means Open; every value other than 0 and 2 is read as TotemStands, so Refuse
            // is true for unknown values.
            switch (stored)
            {
                case 2: return ChestGuardVerdict58.Guarded;
                case 0: return ChestGuardVerdict58.Open;
                default: return ChestGuardVerdict58.TotemStands;
            }
        }

        public static bool Refuse(int stored)
        {
            return FromStored(stored) != ChestGuardVerdict58.Open;
        }

        public static string MessageToken(ChestGuardVerdict58 v)
        {
            switch (v)
            {
                case ChestGuardVerdict58.Guarded: return TokGuarded;
                case ChestGuardVerdict58.TotemStands: return TokTotem;
                default: return "";
            }
        }

        public static bool NoHammer(string prefab)
        {
            return prefab == ChestPrefab;
        }
    }

    public sealed class ChestGuardDirector58
    {
        /// <summary>
        /// Per chest id, the world time at which that chest is next due for a look.
        /// </summary>
        private readonly Dictionary<string, double> _next = new Dictionary<string, double>(StringComparer.Ordinal);

        public int Looks;
        public int Writes;

        public void Reset()
        {
            _next.Clear();
            Looks = 0;
            Writes = 0;
        }

        public void Tick(IChestGuardWorld58 w)
        {
            if (w == null) return;
            var chests = w.Chests();
            // With no chests the schedule is dropped, so ids of vanished chests do not linger.
            if (chests == null || chests.Count == 0) { if (_next.Count > 0) _next.Clear(); return; }
            double now = w.Now;
            float radius = ChestGuard58.ClampRadius(w.GuardRadius);
            foreach (var c in chests)
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                float delta = VillageLife54.TickSeconds(ChestGuard58.StepSeconds, w.NearestPlayer(c.X, c.Z));
                // A non-positive step skips the chest without scheduling it.
                if (delta <= 0f) continue;
                double due;
                if (_next.TryGetValue(c.Id, out due) && now < due) continue;
                // Scheduling before Look means a chest is rechecked at most once per delta.
                _next[c.Id] = now + delta;
                Looks++;
                Look(w, c, radius);
            }
            // Entries of removed chests are not deleted one by one; past twice the chest count
            // plus 16 (over 36 for 10 chests) the map is cleared, making every chest due next
            // tick.
            if (_next.Count > chests.Count * 2 + 16) _next.Clear();
        }

        public ChestGuardVerdict58 Look(IChestGuardWorld58 w, GuardChest58 c, float radius)
        {
            bool broken = w.TotemBroken(c);
            var v = ChestGuard58.Verdict(broken, broken ? w.RaidersNear(c, radius) : null, c.X, c.Z, radius);
            // Only a changed value is written and counted in Writes.
            if (w.GuardOf(c.Id) != (int)v) { w.SetGuard(c.Id, v); Writes++; }
            return v;
        }
    }
}
