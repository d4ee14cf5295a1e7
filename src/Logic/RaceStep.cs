/*
 * Declares race step, gate, placement and veto enums; the defaults are Reset, Allow, None and
 * Allow.
 */
namespace ZaltaVel.Logic
{
    public enum RaceStep
    {
        Reset,
        Select
    }

    public enum RaceGate
    {
        Allow,
        Refuse,
        Silent
    }

    public enum RacePlacement
    {
        None,
        Wait,
        MarkPlaced,
        Join,
        Move
    }

    public enum RaceVeto
    {
        Allow,
        InviteOtherRace,
        JoinOtherRace,
        RaceClanCannotDisband,
        RaceClanLookFixed,
        LeaveLastOfRaceClan
    }
}
