/*
 * Declares mist escape results, Ok or eight refusals, and the gravestone outcomes below.
 */
namespace ZaltaVel.Logic {
    public enum MistEscapeCheck { Ok, NotVampire, HealthTooHigh, EscapeBlocked, OnCooldown, AlreadyInMist, HolyExposure, Dead, Downed }
    // The Mist Final Death gravestone.
    public enum MistGraveOutcome { Nothing, Grave, RefuseEscape, CarryOnReturn, Lost }
}
