/*
 * Declares torpor sources, wake kinds and the outcomes of stake and revive checks.
 */
namespace ZaltaVel.Logic
{
    public enum TorporSource
    {
        None,
        Vampire,
        /// <summary>A torpor entered on death: the lethal blow of a vampire, as Vampire.</summary>
        Death = Vampire,
        /// <summary>
        /// Death shares value 1 with Vampire, so Stake is 2, Elder 3, Hunger 4 and Admin 5, and a
        /// switch cannot list Death and Vampire as separate cases.
        /// </summary>
        Stake,
        Elder,
        Hunger,
        Admin
    }

    public enum WakeKind
    {
        None,
        Timer,
        StakeRemoved,
        Blood,
        Admin
    }

    public enum StakeCheck
    {
        Ok,
        StakerNotHuman,
        TargetNotVampire,
        OutOfRange,
        HealthTooHigh,
        AlreadyStaked,
        TargetInMist,
        TargetDead,
        SamePlayer,
        NoStake
    }

    public enum ReviveCheck
    {
        Ok,
        ReviverNotVampire,
        TargetNotVampire,
        NotEnoughBlood,
        TargetNotDown,
        SamePlayer,
        HolyExposed
    }
}
