using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Settlements43
{
    // Reputation: a number per camp, the token it prints, and what it changes.
    public static class Standing43
    {
        public const int Min = -100;
        public const int Max = 100;

        /// <summary>Hitting a camp member.</summary>
        public const int Hit = -5;
        public const float HitCooldownSeconds = 5f;
        /// <summary>Killing a camp member.</summary>
        public const int Kill = -25;
        /// <summary>A death is attributed to whoever hit that member within this long.</summary>
        public const float KillWindowSeconds = 10f;
        /// <summary>Defending a camp.</summary>
        public const int Defend = 1;
        public const float DefendCooldownSeconds = 60f;
        public const float DefenderRange = 40f;
        /// <summary>Recruiting a citizen away.</summary>
        public const int Recruit = -2;
        /// <summary>Clearing an abandoned site.</summary>
        public const int CampBounty = 15;

        /// <summary>Delivering what a camp asked for, once per delivery.</summary>
        public const int DeliveryBounty = 5;

        public const int HonoredAt = 50;
        public const int FriendlyAt = 20;
        public const int DistrustedAt = -20;
        public const int HatedAt = -50;

        /// <summary>Adding clamps to -100..100, the range every consequence is stated in.</summary>
        public static int Apply(int current, int delta)
        {
            // Summing in long keeps int extremes from wrapping before the clamp. For example, 90 +
            // 25 gives 100 and -90 - 25 gives -100.
            long sum = (long)current + delta;
            if (sum < Min) return Min;
            if (sum > Max) return Max;
            return (int)sum;
        }

        /// <summary>The localization token of the standing's tier.</summary>
        public static string TierToken(int rep)
        {
            // Order matters: honored is checked before friendly and hated before distrusted, so 60
            // is honored and -60 is hated. The limits are inclusive: 20 is friendly, -20 is
            // distrusted, and 19 and -19 are neutral.
            if (rep >= HonoredAt) return "$vs_rep_honored";
            if (rep >= FriendlyAt) return "$vs_rep_friendly";
            if (rep <= HatedAt) return "$vs_rep_hated";
            if (rep <= DistrustedAt) return "$vs_rep_distrusted";
            return "$vs_rep_neutral";
        }

        /// <summary>What building costs relative to neutral: the camp supports its friends.</summary>
        public static float CostMultiplier(int rep)
        {
            if (rep >= HonoredAt) return 0.5f;
            if (rep >= FriendlyAt) return 0.75f;
            // Hated falls here too, since -50 <= -20, so both pay 1.5 times; honored pays half.
            if (rep <= DistrustedAt) return 1.5f;
            return 1f;
        }

        /// <summary>Hated camps do not agree to the citizen trade.</summary>
        public static bool RefusesRecruits(int rep)
        {
            return rep <= HatedAt;
        }
    }

    /// <summary>One placed piece of a saved camp, pure data.</summary>
    public sealed class StoneMarker43b
    {
        public string Prefab = "";
        public float X, Y, Z, RotY;
        public string Data = "";
    }

    public sealed class StoneTemplate43b
    {
        /// <summary>
        /// This is the first piece with that prefab, or null if there is none. The list is searched
        /// on every read.
        /// </summary>
        public StoneMarker43b Stone
        { get { return Markers.FirstOrDefault(m => m.Prefab == "VV_Mark_stone"); } }

        public StoneMarker43b Board
        { get { return Markers.FirstOrDefault(m => m.Prefab == "VV_Board"); } }

        public string Location = "";

        /// <summary>The saved camp's placed pieces.</summary>
        public readonly List<StoneMarker43b> Markers = new List<StoneMarker43b>();

        public string Text = "";

        public int Dropped;

        /// <summary>Settlement radius.</summary>
        public float Radius;

        /// <summary>Bed and workstation slot counts of the original.</summary>
        public int Homes;
        public int WorkSpots;

        public bool HasBoard;
    }
}
