/*
 * Declares results for Eir choices, elder drain checks and kinds, elder summons and seat grants;
 * each starts at Ok except ElderDrainKind, whose default is Invalid.
 */
namespace ZaltaVel.Logic {
    public enum EirChoice { Ok, Vampire, Already, Disabled }
    public enum ElderDrainCheck { Ok, NotVampire, WrongGeneration, WrongClan }
    public enum ElderDrainKind { Invalid, NotVampire, NoSuchSeat, SeatHeldByPlayer, TookSeat, Stain, WrongGeneration, SeatVacant, WrongClan }
    public enum ElderSummonCheck { Ok, SeatTaken, NotVampire, WrongGeneration, AlreadyHere }
    public enum GiveSeatResult { Ok, NoRecord, NoSuchSeat, AlreadyHolder, WrongClan, NotVampire }
}
