/*
 * Lists Behead check results: Ok, the default, or one of eight failed conditions.
 */
namespace ZaltaVel.Logic {
    public enum BeheadCheck {
        Ok,
        NotHeavyAttack,
        WrongWeapon,
        SamePlayer,
        TargetNotVampire,
        TargetNotTorpid,
        TargetDead,
        OutOfRange,
        AttackerHelpless,
    }
}
