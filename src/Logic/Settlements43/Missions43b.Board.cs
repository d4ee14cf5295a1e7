using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Missions and the board that offers them: rolling, the seed, what there is to claim and
    /// what the board says back. Pure, with no Unity in it.
    /// </summary>
    public static class Missions43b
    {
        public const string RpcRead = "VG_MissionRead";
        public const string RpcDeliver = "VG_MissionDeliver";
        public const string RpcBoard = "VG_MissionBoard";
        public const string RpcResult = "VG_MissionResult";
        public const string BoardPrefab = "VS_BountyBoard";
        public const string KeyState = "vg_s43_mission";
        public const string CommandWord = "mission";
        public static readonly string[] Rpcs = { RpcRead, RpcDeliver, RpcBoard, RpcResult, "VG_CaravanRoute", "VG_CaravanAmbush", "VG_CaravanRouteReply" };

        /// <summary>
        /// Parsed by ParseDeliveries as item:count:coins.
        /// </summary>
        public const string DefaultDeliveries = "Wood:20:30,Stone:15:30,CookedMeat:8:40,DeerHide:6:40,Honey:4:40,FishRaw:5:40";
        public const int DefaultCampCoins = 150;
        public const float DefaultCampChance = 0.5f;
        public const float DefaultCampRange = 1500f;
        public const float DefaultPersonalShare = 0.5f;
        public const int DefaultPersonalStanding = 2;
        public const float DefaultTownRadius = 80f;
        /// <summary>How near the brought totem must lie to the totem that was taken.</summary>
        public const float DefaultTotemMatch = 40f;
        public const int DefaultHunterStanding = 10;
        public const int DefaultHunterBoardDays = 3;
        public const float DefaultHunterRadius = 300f;
        public const float MaxBoardDistance = 10f;
        public const float ResetBoardRange = 30f;

        /// <summary>
        /// One config line's worth of deliveries: item:count:coins, comma separated. Pure; a broken
        /// entry is skipped and added to errors.
        /// </summary>
        public static List<MissionDelivery43> ParseDeliveries(string text, List<string> errors)
        {
            List<MissionDelivery43> list = new List<MissionDelivery43>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return list;
            }
            foreach (string raw in text.Split(','))
            {
                string e = raw.Trim();
                if (e.Length == 0)
                {
                    continue;
                }
                string[] p = e.Split(':');
                // A count must be 1-999 and coins 0-100000; an entry with more or fewer than two
                // colons fails.
                if (p.Length == 3 && IsName(p[0].Trim())
                    && int.TryParse(p[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0 && count <= 999
                    && int.TryParse(p[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int coins) && coins >= 0 && coins <= 100000)
                {
                    list.Add(new MissionDelivery43(p[0].Trim(), count, coins));
                }
                else
                {
                    // With a null errors list, broken entries are dropped silently.
                    errors?.Add(e);
                }
            }
            return list;
        }

        /// <summary>A plain ASCII name: a letter first, then letters, digits or underscores.</summary>
        public static bool IsName(string s)
        {
            // char.IsLetter also accepts non-ASCII letters, so the c > 127 test below is what
            // keeps names ASCII. "Wood_2" passes; "2Wood" fails.
            if (string.IsNullOrEmpty(s) || !char.IsLetter(s[0]))
            {
                return false;
            }
            foreach (char c in s)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_') || c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The seed for an offer: FNV-1a over the board, the day, the generation and the player,
        /// so a DEV reset (a new generation) is a new seed.
        /// </summary>
        public static int Seed(long board, int day, int gen, long player)
        {
            unchecked
            {
                // 64-bit FNV-1a offset basis and prime. Each value is fed as eight bytes, low byte
                // first; day and gen are widened to long, so a negative one gives 0xFF bytes.
                ulong hashValue = 14695981039346656037UL;
                foreach (long arg in new long[] { board, day, gen, player })
                {
                    for (int i = 0; i < 8; i++)
                    {
                        hashValue ^= (byte)(arg >> (i * 8));
                        hashValue *= 1099511628211UL;
                    }
                }
                // Folding the high half into the low half lets all 64 bits affect the int seed.
                return (int)(hashValue ^ (hashValue >> 32));
            }
        }

        /// <summary>A step of the seed as [0,1).</summary>
        public static double Unit(int seed, int step)
        {
            unchecked
            {
                // The step is multiplied by a large odd constant, so steps 1 and 2 of one seed
                // start far apart.
                uint x = (uint)seed ^ (uint)(step * 2654435769L);
                // Xorshift maps 0 to 0 forever, so a zero state is replaced by a fixed nonzero
                // one.
                if (x == 0u)
                {
                    x = 1831565813u;
                }
                for (int i = 0; i < 2; i++)
                {
                    x ^= x << 13;
                    x ^= x >> 17;
                    x ^= x << 5;
                }
                // Keeps 24 bits and divides by 2^24, so the result is in [0,1) and never reaches
                // 1.
                return (x & 0xFFFFFFu) / 16777216.0;
            }
        }

        /// <summary>
        /// Today's offer. The totem comes up when the camp is open, in range and the roll says
        /// so; otherwise a delivery off the list. A personal job takes a share of the same kind,
        /// with the count rounded up so a delivery always asks at least one.
        /// </summary>
        public static MissionJob43 Make(int seed, MissionSettings43 s, bool campOpen, float campDistance, float campX, float campZ, bool personal)
        {
            if (s == null)
            {
                return null;
            }
            // A NaN distance means no camp is known. The camp roll uses step 1 and the delivery
            // pick step 2, so the two draws differ.
            bool camp = campOpen && !float.IsNaN(campDistance) && campDistance <= s.CampRange && Unit(seed, 1) < Clamp01(s.CampChance);
            float share = Clamp01(s.PersonalShare);
            if (camp)
            {
                // Rounded down: 150 coins at share 0.5 give 75, and 151 also give 75.
                int coins = personal ? (int)Math.Floor(s.CampCoins * share) : s.CampCoins;
                return new MissionJob43 { Kind = MissionKind43.Totem, Coins = Math.Max(0, coins), Standing = personal ? s.PersonalStanding : s.CampStanding, CampX = campX, CampZ = campZ };
            }
            if (s.Deliveries == null || s.Deliveries.Count == 0)
            {
                return null;
            }
            // Unit is below 1, so the product is already below Count; the % only guards the index.
            MissionDelivery43 d = s.Deliveries[(int)(Unit(seed, 2) * s.Deliveries.Count) % s.Deliveries.Count];
            // Example: 15 at share 0.5 asks ceil(7.5) = 8. At share 0 it still asks 1 item, while
            // the coins floor to 0.
            int count = personal ? Math.Max(1, (int)Math.Ceiling(d.Count * share)) : d.Count;
            int coins2 = personal ? (int)Math.Floor(d.Coins * share) : d.Coins;
            return new MissionJob43 { Kind = MissionKind43.Deliver, Item = d.Item, Count = count, Coins = Math.Max(0, coins2), Standing = personal ? s.PersonalStanding : s.DeliveryStanding };
        }

        /// <summary>
        /// A NaN setting counts as 0, so a NaN CampChance never brings up the totem.
        /// </summary>
        private static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));

        /// <summary>
        /// What handing the job over (or bringing the totem back) pays: the coins always, the
        /// standing only at a VS place and with standing on. Pure.
        /// </summary>
        public static void Reward(MissionJob43 job, MissionPlace43 place, bool standingOn, out int coins, out int standing)
        {
            coins = job != null ? Math.Max(0, job.Coins) : 0;
            // At a VV town the coins are paid and the standing is 0.
            standing = job != null && place == MissionPlace43.VsPlace && standingOn ? job.Standing : 0;
        }

        /// <summary>
        /// Which settlement a board is at: a heart near, else a town near, else none.
        /// </summary>
        public static MissionPlace43 PlaceOf(bool heartNear, bool townNear)
        {
            // When both are near, the heart wins.
            return heartNear ? MissionPlace43.VsPlace : townNear ? MissionPlace43.VvTown : MissionPlace43.None;
        }

        /// <summary>
        /// A read: the board must exist at a place, the sender must be within reach of it, and
        /// the place's services must be running.
        /// </summary>
        public static MissionVerdict43 CheckRead(bool boardExists, MissionPlace43 place, float senderDistance, PlaceState43 state)
        {
            if (!boardExists || place == MissionPlace43.None)
            {
                return MissionVerdict43.NoBoard;
            }
            // NaN counts as too far; exactly MaxBoardDistance is still in reach.
            if (float.IsNaN(senderDistance) || senderDistance > MaxBoardDistance)
            {
                return MissionVerdict43.TooFar;
            }
            return Places43b.ServicesRunning(state) ? MissionVerdict43.Ok : MissionVerdict43.Closed;
        }

        /// <summary>
        /// A handing over: the read's refusal first, then no job, the wrong kind, a common job
        /// already won, a personal one already finished, and too few items. Pure.
        /// </summary>
        public static MissionVerdict43 CheckDeliver(MissionVerdict43 read, MissionBoardState43 st, MissionSlot43 slot, long player, int countReported)
        {
            // The read's refusal passes through unchanged, so a closed board says Closed and not
            // NoJob.
            if (read != MissionVerdict43.Ok)
            {
                return read;
            }
            if (st == null || player == 0)
            {
                return MissionVerdict43.NoJob;
            }
            MissionJob43 j = st.JobOf(slot, player);
            if (j == null)
            {
                return MissionVerdict43.NoJob;
            }
            // A totem job is never handed over here; TotemMatches decides it.
            if (j.Kind != MissionKind43.Deliver)
            {
                return MissionVerdict43.WrongKind;
            }
            // These run before the count check, so someone with too few items for a job already
            // won hears Taken. This only checks; the claim itself is MissionBoardState43.Claim.
            if (slot == MissionSlot43.Shared && st.Winner != 0)
            {
                return st.Winner == player ? MissionVerdict43.AlreadyDone : MissionVerdict43.Taken;
            }
            if (slot == MissionSlot43.Personal && st.PersonalFinished(player))
            {
                return MissionVerdict43.AlreadyDone;
            }
            return countReported < j.Count ? MissionVerdict43.NotEnough : MissionVerdict43.Ok;
        }

        /// <summary>
        /// A totem brought back is that job: a totem job, and the totem within match of where
        /// the job placed it.
        /// </summary>
        public static bool TotemMatches(MissionJob43 job, float totemX, float totemZ, float match)
        {
            if (job == null || job.Kind != MissionKind43.Totem)
            {
                return false;
            }
            float dx = job.CampX - totemX;
            float dz = job.CampZ - totemZ;
            // Squared distances are compared: a match of 40 accepts up to 1600.
            return dx * dx + dz * dz <= match * match;
        }

        /// <summary>The localization key of a refused ask; empty when there is none.</summary>
        public static string RefusalToken(MissionVerdict43 v)
        {
            // Every other verdict, Ok, NoBoard and TooFar among them, gets the empty key.
            switch (v)
            {
                case MissionVerdict43.Closed:
                    return "$vg_msg_p43b3_board_closed";
                case MissionVerdict43.Taken:
                    return "$vg_msg_p43b3_job_taken";
                case MissionVerdict43.AlreadyDone:
                    return "$vs_bounty_tomorrow";
                case MissionVerdict43.NotEnough:
                    return "$vs_bounty_needitems";
                case MissionVerdict43.WrongKind:
                    return "$vs_bounty_notdone";
                case MissionVerdict43.NoJob:
                    return "$vs_bounty_none";
                default:
                    return "";
            }
        }

        // The hunter record's verdict, pure: a record still in its window counts only when it
        // was read at a VS place; without such a record, the nearest heart may count.
        public static BountyStandingPlace43 HunterPlace(bool hasRecord, MissionPlace43 recordPlace, int recordDay, int today, int maxDays, bool nearestHeartFound)
        {
            // The window is inclusive at both ends: a record read on day 5 with maxDays 3 counts
            // on days 5-8. A record dated after today never counts, and a negative maxDays acts as
            // 0.
            if (hasRecord && today - recordDay <= Math.Max(0, maxDays) && today >= recordDay)
            {
                // A record in its window but not from a VS place gives None, even when a heart is
                // near.
                return recordPlace == MissionPlace43.VsPlace ? BountyStandingPlace43.BoardRead : BountyStandingPlace43.None;
            }
            return nearestHeartFound ? BountyStandingPlace43.NearestHeart : BountyStandingPlace43.None;
        }

        // A client refuses to apply standing changes with the server's bounty reasons.
        public static bool ClientStandingAllowed(StandingReason reason) => !SettlementServer43.IsBounty(reason);

        /// <summary>
        /// The admin's DEV word: "reset", "reset board" or "reset all"; anything else is usage.
        /// </summary>
        public static MissionCommand43 ParseCommand(string[] a)
        {
            // a[0] is not checked here, and the words match case-insensitively.
            if (a == null || a.Length < 2 || a.Length > 3 || (a[1] ?? "").ToLowerInvariant() != "reset")
            {
                return MissionCommand43.Usage;
            }
            // A bare "reset" is the same as "reset board".
            if (a.Length == 2)
            {
                return MissionCommand43.ResetBoard;
            }
            switch ((a[2] ?? "").ToLowerInvariant())
            {
                case "board":
                    return MissionCommand43.ResetBoard;
                case "all":
                    return MissionCommand43.ResetAll;
                default:
                    return MissionCommand43.Usage;
            }
        }
    }
}
