using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Ok is just a shorthand for Outcome == EmbraceOutcome.Ok. The other fields are read together
    /// with Outcome.
    /// </summary>
    public sealed class EmbraceResult
    {
        public EmbraceOutcome Outcome;
        public int Generation;
        public string SeatId;
        public string Bloodline;

        public bool Ok => Outcome == EmbraceOutcome.Ok;
    }


    /// <summary>Pure rules of what a successful embrace creates. No Unity types here.</summary>
    public static class EmbraceRules
    {
        /// <summary>Generation one step below the sire; 0 when the sire cannot be embraced.</summary>
        public static int IntendedGeneration(int sireGeneration)
        {
            if (!GenerationRules.CanEmbrace(sireGeneration)) return 0;
            int intended = sireGeneration + 1;
            // Generation 13 is the floor of the ladder. A sire of 12 gives 13, and a sire of 13,
            // if CanEmbrace allows it, also gives 13.
            if (intended > 13) intended = 13;
            return intended;
        }

        /// <summary>Where the new vampire lands, given whether a capped generation still has a free seat.
        /// Escalation only: the answer never moves up the ladder.</summary>
        public static int Decide(int sireGeneration, Func<int, bool> hasFreeSeat, FullGenerationRule rule)
        {
            int intended = IntendedGeneration(sireGeneration);
            if (intended == 0) return 0;
            // An uncapped generation takes the new vampire without asking about seats.
            if (!GenerationRules.IsCapped(intended)) return intended;
            if (hasFreeSeat(intended)) return intended;
            if (rule == FullGenerationRule.Refuse) return 0;
            // Searches only toward larger numbers, that is, younger generations. The first
            // uncapped generation or free seat wins.
            for (int g = intended + 1; g <= 13; g++)
                if (!GenerationRules.IsCapped(g) || hasFreeSeat(g)) return g;
            // NextFree and nothing free further down: the last generation takes the new vampire.
            return 13;
        }

        /// <summary>The bloodline a new vampire takes from its sire.</summary>
        public static string Bloodline(string sireBloodline)
        {
            return VampireClans24.Inherit(sireBloodline);
        }

        /// <summary>The clan a console verb names, as VampireClans24.Parse reads it; null when no clan word
        /// was typed. rest is the already-split command line.</summary>
        public static string AdminClan(string[] rest)
        {
            if (rest == null || rest.Length <= 1) return null;
            return VampireClans24.Parse(rest[1]);
        }

        /// <summary>A sire generation an ordinary player may have.</summary>
        public static bool AdminSireGenerationValid(int sireGeneration)
        {
            return GenerationRules.IsPlayerGeneration(sireGeneration);
        }

        /// <summary>A preview's view of "is there a free seat here". Outside generations 1-3 there is no cap.
        /// Generation one answers from freeAny; generations two and three from whether the sire's own clan
        /// still has one, laid out in freePerClan per generation and clan.</summary>
        public static bool PreviewSeatFree(int generation, string sireClan, bool[] freeAny, bool[] freePerClan)
        {
            // Only generations 1-3 are ever reported as full.
            if (generation < 1 || generation > 3) return true;
            if (generation == 1 || freePerClan == null)
                return freeAny == null || generation >= freeAny.Length || freeAny[generation];
            int clan = System.Array.IndexOf(Contract24.VampireClans, Bloodline(sireClan));
            // A sire clan that is not in Contract24.VampireClans has no seat to offer.
            if (clan < 0) return false;
            // All generation-2 clans come first, then all generation-3 clans. With N clans,
            // generation 3 and clan index 1 read slot N+1.
            int index = (generation - 2) * Contract24.VampireClans.Length + clan;
            return index < freePerClan.Length && freePerClan[index];
        }

        /// <summary>"NextFree" escalates; anything else refuses. The stored value is text of our own making,
        /// so an unreadable one falls on the stricter side rather than quietly moving anybody up the ladder.</summary>
        public static FullGenerationRule ParseRule(string text)
        {
            return string.Equals((text ?? "").Trim(), "NextFree", StringComparison.OrdinalIgnoreCase)
                ? FullGenerationRule.NextFree
                : FullGenerationRule.Refuse;
        }
    }
}
