/*
 * Data holders for codex entries: per-race text with power and weakness lists, extra settings with
 * the truce flag on by default, and named sections that start enabled. The lists start empty
 * rather than null.
 */
using System.Collections.Generic;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>Codex (ROV) models.</summary>
    public sealed class RovRaceData60
    {
        public string RaceId;
        public bool Read;
        public string About;
        public List<string> Powers = new List<string>();
        public List<string> Weaknesses = new List<string>();
    }

    public sealed class RovExtras60
    {
        public string PeaceWith;
        public bool TruceOn = true;
        public List<string> Stations = new List<string>();
    }

    public sealed class RovSection60
    {
        public string Name;
        public bool Enabled = true;
    }
}
