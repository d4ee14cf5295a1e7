/*
 * Declares two enums with no explicit values: TestAsVerdict78, whose default is NotAdmin, and
 * PanelPart82, whose members run from Open (0) to Close (14).
 */
namespace ZaltaVel.Logic.Admin78
{
    public enum TestAsVerdict78
    {
        NotAdmin,
        Report,
        SetPlayer,
        SetAdmin,
        Usage
    }

    public enum PanelPart82
    {
        Open,
        BackToAdmin,
        TestAsPlayer,
        TestAsAdmin,
        Make,
        Apply,
        Cure,
        Torpor,
        Wake,
        Frenzy,
        ResetSpawn,
        UnlockList,
        UnlockGive,
        UnlockTake,
        Close
    }
}
