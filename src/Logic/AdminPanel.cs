/*
 * Declares PanelAction, the PanelCheck outcomes and three result enums for clan, generation and
 * sire changes, none with explicit values, so each starts at 0.
 */
namespace ZaltaVel.Logic
{
    public enum PanelAction
    {
        /// <summary>
        /// None is 0, so an unset PanelAction holds None.
        /// </summary>
        None,
        Make,
        Apply,
        Cure,
        Torpor,
        Wake,
        Frenzy
    }

    public enum PanelCheck
    {
        /// <summary>
        /// Ok is first, with value 0, so an unassigned PanelCheck field holds Ok.
        /// </summary>
        Ok,
        NotAdmin,
        NoTarget,
        TargetOffline,
        MakeNeedsMortal,
        MakeVampirizmVampire,
        NeedsVampire,
        BadClan,
        BadGeneration,
        BadSeat,
        BadSire,
        BadPath,
        BadBlood,
        NothingToChange,
        Failed,
        AlreadyTorpid,
        NotTorpid
    }

    public enum SetClanResult
    {
        /// <summary>
        /// SetClanResult, SetGenerationResult and SetSireResult all start with Ok at 0, and share
        /// NoRecord at 1.
        /// </summary>
        Ok,
        NoRecord,
        NotVampire,
        InvalidClan,
        Unchanged,
        HoldsOtherClanSeat
    }

    public enum SetGenerationResult
    {
        Ok,
        NoRecord,
        InvalidGeneration,
        SeatsFull,
        WrongClan,
        NotVampire
    }

    public enum SetSireResult
    {
        Ok,
        NoRecord,
        NotVampire,
        InvalidSire,
        Unchanged
    }
}
