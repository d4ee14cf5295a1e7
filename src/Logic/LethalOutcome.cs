/*
 * Seven lethal-hit outcomes, with Normal as the default value.
 */
namespace ZaltaVel.Logic {
    public enum LethalOutcome { Normal, Torpor, StakedSurvive, FinalDeath, MistReturn, NormalDeath, Downed }
}
