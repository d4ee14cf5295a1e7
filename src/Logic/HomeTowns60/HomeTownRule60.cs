namespace ZaltaVel.Logic.HomeTowns60
{
    /// <summary>The rule a home town's centre ground must pass.</summary>
    public enum HomeTownRule60
    {
        InnerMeadows,
        MountainFoot,
        ForestEdge,
        MeadowsShore,
    }
}
