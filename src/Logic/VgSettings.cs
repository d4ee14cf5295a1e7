/*
 * Mutable settings for generation rules, torpor, diablerie, stains, spawn-zone protection and
 * inactivity, with per-generation tables of sun factor, health, blood capacity and damage percent
 * filled from GenTable defaults at construction.
 */
namespace ZaltaVel.Logic
{
    public sealed class VgSettings
    {
        public FullGenerationRule FullGenerationRule;
        public bool TakeVictimBloodline;
        public float TorporDurationSeconds = 30f;
        public float DiablerieRange = 2f;
        public float DiablerieChannelSeconds = 10f;
        public float WeakVictimBloodLossFraction = 0.5f;
        public float StainMinutes = 30f;
        public bool SpawnZoneProtectsVampires = true;
        public float InactiveHoursOnline = 50f;
        public int DemoteToGeneration = 4;
        public float[] SunFactor = GenTable.DefaultSun();
        public float[] MaxHealth = GenTable.DefaultMaxHealth();
        public float[] BloodCapacity = GenTable.DefaultBloodCapacity();
        public float[] DamagePercent = GenTable.DefaultDamagePercent();
    }
}
