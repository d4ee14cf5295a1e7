using System.Collections.Generic;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Seasons67
{
    /// <summary>
    /// Defaults for seasons. The server clamps LengthDays and DailyHour when reading them.
    /// </summary>
    public sealed class SeasonSettings67
    {
        public const int DefaultLengthDays = 56;
        public const int DefaultDailyHour = 18;
        public const int DefaultTopPlayers = 10;
        public const float DefaultRaidHelpRadius = 60f;

        /// <summary>How long a season runs, whole days of world time.</summary>
        public int LengthDays = DefaultLengthDays;

        /// <summary>Announce the standing once a day.</summary>
        public bool DailyMessage = true;

        /// <summary>The hour of the day, world time, after which the message may go out.</summary>
        public int DailyHour = DefaultDailyHour;

        /// <summary>Show a held title's plate above a man's name.</summary>
        public bool NameTags = true;

        /// <summary>How many men the player board lists, and how many (at least three) the archive of a finished season keeps.</summary>
        public int TopPlayers = DefaultTopPlayers;

        /// <summary>The configurable point values, one per rated kind.</summary>
        public readonly Dictionary<FeatKind67, int> Points = SeasonRules67.DefaultPoints();
    }
}
