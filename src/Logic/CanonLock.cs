/*
 * Declares the enums for name parsing and its terminators, NPC draining and embracing, patch
 * state, path choice, placement, presses, race hooks, rune state, seat forms, sect access, sender
 * scope and verdict, swallowing, targets and clan rank. No member in this file has an explicit
 * value, so each enum counts up from 0 in listed order.
 */
namespace ZaltaVel.Logic
{
    public enum NameParseResult
    {
        Ok,
        NoName,
        MissingArgument
    }

    public enum NameTerminator
    {
        /// <summary>
        /// None, value 0, is the default of an unset NameTerminator.
        /// </summary>
        None,
        Integer,
        Number,
        Keyword,
        SeatId
    }

    public enum NpcDrainOutcome
    {
        NotDonor,
        BloodOnly
    }

    public enum NpcEmbraceVerdict
    {
        /// <summary>
        /// Accept, value 0, is the default of an unset NpcEmbraceVerdict.
        /// </summary>
        Accept,
        Die,
        NoOffer
    }

    public enum PatchClassState
    {
        Installed,
        Skipped,
        Failed
    }

    public enum PathChoice
    {
        Ok,
        NotVampire,
        NoPaths,
        NotClanPath,
        Same,
        NeedAltar,
        Cooldown,
        UnknownPath
    }

    public enum PlaceCheck
    {
        Ok,
        NotVampire,
        NoForge,
        LimitReached,
        UnknownKind,
        NotMortal,
        NotOwnClanLand,
        NotInWater,
        GolemLimit
    }

    public enum PressKind
    {
        Sip,
        Drain
    }

    public enum RaceHook
    {
        WardInteract,
        WardUseItem,
        WardMenu,
        SelectionMenu,
        ResetCommand
    }

    public enum RuneState
    {
        /// <summary>
        /// Hidden, value 0, is the default of an unset RuneState; Ready is 6.
        /// </summary>
        Hidden,
        Unknown,
        Locked,
        Blocked,
        Active,
        Cooldown,
        Ready
    }

    public enum SeatForm
    {
        Old,
        Give,
        Take
    }

    public enum SectAccessTarget
    {
        Container,
        Bed,
        Coffin,
        Land,
        Build,
        Portal
    }

    public enum SenderScope
    {
        /// <summary>
        /// Mod, value 0, is the default of an unset SenderScope.
        /// </summary>
        Mod,
        All,
        Off
    }

    public enum SenderVerdict
    {
        Accept,
        Spoofed
    }

    public enum SwallowResult
    {
        None,
        Resolved,
        MissingArgument
    }

    public enum TargetKind
    {
        Player,
        Tame,
        Raised,
        Other
    }

    public enum VampireClanRank
    {
        /// <summary>
        /// Values run None 0, Member 1, Officer 2, Leader 3.
        /// </summary>
        None,
        Member,
        Officer,
        Leader
    }
}
