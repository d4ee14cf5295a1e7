namespace ZaltaVel.Logic.Build
{
    /// <summary>How the collapse evaluator treats a piece: modelled with a material, or ignored (no row for it).</summary>
    public enum CollapseKind93 { Modelled, Ignored }

    /// <summary>What a building does under the game's support rules.</summary>
    public enum CollapseVerdict93 { Ok, TurnsRed, Collapses }

    /// <summary>The colour band a piece's support shows in: blue (grounded), green, yellow or red.</summary>
    public enum SupportBand93 { Blue, Green, Yellow, Red }
}
