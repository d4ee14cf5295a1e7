namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>The kinds a layout file may name (spec \u00a7 9).</summary>
    public static class LayoutKinds47
    {
        public static readonly string[] All = { "addition", "lair", "settlement", "camp", "sky-island", "stone-template" };
    }

    /// <summary>The marker types a layout file may carry (spec \u00a7 9).</summary>
    public static class MarkerTypes47
    {
        public static readonly string[] All =
        {
            "altar", "sealed-door", "chest", "spawn", "gateway", "stair-base", "stair-top", "ladder",
            "island-spawner", "heart", "home", "work-spot", "totem", "trader", "seer", "board",
            "stone-marker", "flatten", "street", "bp-house"
        };
    }
}
