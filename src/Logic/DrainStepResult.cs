/*
 * Carries one drain step's new health and whether the target faints or dies.
 */
namespace ZaltaVel.Logic {
    public struct DrainStepResult { public float NewHealth; public bool Faints; public bool Dies; }
}
