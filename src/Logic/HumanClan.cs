/*
 * Declares a human leader's three exit plans, the HunterBonuses values, and four hunter phases
 * from Fight to Despawn.
 */
namespace ZaltaVel.Logic {
    public enum HumanClanExit { Leave, HandOverThenLeave, LeaveEmpty } // a human leader's plan by membership
    public struct HunterBonuses {
        public float DrainReduction, VampireDamageReduction, GarlicBoost;
        public bool MistWard;
        public float VsVampireBonus, SilverStrike;
    }
    public enum HunterPhase { Fight, StartFlee, Flee, Despawn }
}
