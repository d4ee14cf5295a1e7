namespace ZaltaVel.Logic
{
    // The bear den, on the hunters' side.
    public static class Spawners34
    {
        public const string Bear = "Bjorn";

        // Wood, stone and bear hides.
        public const string DefaultBearDenRecipe = "Wood:10,Stone:10,BjornHide:4";

        /// <summary>
        /// A hunters' kind that is not one-time, so it raises on the timer and waits on no route.
        /// </summary>
        public static readonly SpawnerDef[] New = new[]
        {
            new SpawnerDef
            {
                // Built from Spawners32.P, so it shares the common prefix.
                Kind = SpawnerKind.BearDen, Prefab = Spawners32.P + "BearDen",
                Clan = "", Tier = 2, Creature = Bear, Creatures = new[] { Bear },
                BasePrefab = "BonePileSpawner",
                BaseCandidates = new[] { "BonePileSpawner", "Spawner_DraugrPile" },
                LookPrefabs = new[] { "TrophyBjorn", "BjornHide" },
                Hunters = true, OneTime = false,
                NameToken = "$vg_piece_p34_bear_den", DescToken = "$vg_piece_p34_bear_den_desc",
            },
        };

        // A bear raised by a den drops nothing.
        public static bool Drops(bool raisedBySpawner) { return !raisedBySpawner; }
    }
}
