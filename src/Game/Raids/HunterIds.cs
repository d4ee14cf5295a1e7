/*
 * Declares IRaidKind, the members one raid type exposes: kind name, chance, start and end text,
 * target search, size bounds and client spawn. HunterIds then lists the hunter raids' RPC, key,
 * type, method and prefab names as plain strings.
 */
namespace ZaltaVel.Game.Raids {
    internal interface IRaidKind {
        string Kind { get; }
        float Chance { get; }
        /// <summary>
        /// Fills a list the caller passes in instead of returning a new one.
        /// </summary>
        void FindTargets(System.Collections.Generic.List<RaidTarget> into);
        void SizeRange(out int min, out int max);
        /// <summary>
        /// Takes a raid id, base position, size and seed, and returns a list of ZDOIDs.
        /// </summary>
        System.Collections.Generic.List<ZDOID> ClientSpawn(long raidId, UnityEngine.Vector3 basePos, int size, int seed);
        string StartText { get; }
        string EndText { get; }
    }
    // Network ids, ZDO keys and prefab names of the hunter raids.
    internal static class HunterIds {
        internal const string HunterCrossbow = "VG_HunterCrossbow";
        internal const string HunterBaseKey = "vg_hunter_base";   // ZDO string on the coffin: this fight's base stand point
        internal const string HunterTargetKey = "vg_hunter_target";
        internal const string RpcHunterStake = "VG_HunterStake";
        internal const string VampirizmWoodenCoffin = "VampirizmWoodenCoffin";
        internal const string VampirizmVampireCoffin = "VampirizmVampireCoffin";
        /// <summary>
        /// Type and method names given as text, with the type names fully qualified; they are
        /// strings, not compile-time references.
        /// </summary>
        internal const string SlsRaidManagerType = "StarLevelSystem.modules.Raids.RaidManager";
        internal const string SlsRaidCheckMethod = "CheckForRaidUpdate";
        internal const string SlsRaidControlType = "StarLevelSystem.modules.Raids.RaidControl";
        internal const string SlsDispatchMethod = "DispatchForcedRaid";
        internal const string Torch = "Torch";
        internal const string CrossbowSource = "CrossbowArbalest";
        internal const string Bolts = "BoltBone";
        internal const string ArmorChest = "ArmorLeatherChest";
        internal const string ArmorLegs = "ArmorLeatherLegs";
        internal const string AiDonor = "Charred_Melee"; // the prefab a clone inherits the AI from
    }
}
