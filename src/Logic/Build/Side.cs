namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// A side of a rectangular room. The values run 0 to 3 in the room's corner walk (MinusZ,
    /// PlusX, PlusZ, MinusX), so (side + 2) % 4 is the opposite side. North, East and West name
    /// the same sides by the compass (+Z is north, +X east).
    /// </summary>
    public enum Side
    {
        MinusZ = 0,
        PlusX = 1,
        PlusZ = 2,
        MinusX = 3,
        North = PlusZ,
        East = PlusX,
        West = MinusX,
    }

    /// <summary>A roof's shape and pitch in degrees; None is a flat top.</summary>
    public enum RoofKind { None, Gable26, Gable45, Gable67, Hip26, Hip45 }
}
