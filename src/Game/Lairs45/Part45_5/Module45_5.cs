/*
 * Binds the admin config for the sealed lair doors, the blood stair, the buy-back and the
 * structure protection, and lists this part's Harmony patch types. Install waits for vanilla
 * prefabs to create the door and stair prefabs, and hooks the totem-broken event. Update runs the
 * door tick every half second on each machine and the server tick every second on the server only;
 * it resets both when no network instance exists. Protect45Game resolves what was hit (kind,
 * network flags, creator, position) and leaves the decision to Protect45. Each patch's Prefix
 * skips the vanilla method only when the object is guarded, and lets vanilla run if the check
 * throws.
 */
using System;
using BepInEx.Configuration;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Settlements;
using UnityEngine;

namespace ZaltaVel.Game.Lairs45.Part45_5
{
    // P-VAMP-45, part 5 (Logic.Lairs45) -- on the starter lairs: the sealed doors, the Blood Moon
    // blood stair, the lair buy-back at the betrayed clan's war totem and the protection of the lair
    // structure. The admin config of all of them is bound here.
    internal static class Module45_5
    {
        /// <summary>
        /// Grouped by what they guard: doors, structure pieces and rocks, ground, and the buy-back.
        /// </summary>
        internal static readonly Type[] Patches = new[]
        {
            // the doors
            typeof(DoorInteractPatch45), typeof(DoorHoverPatch45),
            // protection of a structure
            typeof(WntDamagePatch45), typeof(WntApplyDamagePatch45), typeof(WntDestroyPatch45),
            typeof(WntRemovePatch45), typeof(DestructibleDamagePatch45), typeof(DestructibleRpcDamagePatch45),
            typeof(MineRockDamagePatch45), typeof(MineRockHitPatch45), typeof(MineRock5DamagePatch45),
            typeof(MineRock5RpcDamagePatch45), typeof(RemovePieceCheckPatch45),
            // protection of the ground
            typeof(TerrainOpPatch45), typeof(TerrainCompPatch45),
            // the buy-back
            typeof(TotemAwakePatch45), typeof(TotemHoverPatch45), typeof(HavenInteractPatch45)
        };

        /// <summary>
        /// Every entry is null until Bind runs; ProtectEnabled is read below with a true fallback
        /// for that case.
        /// </summary>
        internal static ConfigEntry<float> DoorAutoCloseSeconds, DoorInsideMargin;
        internal static ConfigEntry<bool> StairEnabled;
        internal static ConfigEntry<float> StairRiseSeconds, StairFallSeconds, StairStepRise, StairStepRun, StairWidth, StairYawOffset;
        internal static ConfigEntry<int> StairMaxSteps;
        internal static ConfigEntry<bool> BuybackEnabled;
        internal static ConfigEntry<int> OfferCoins, OfferVials;
        internal static ConfigEntry<int> RescuesNeeded;
        internal static ConfigEntry<string> VialItem;
        internal static ConfigEntry<float> OfferReach;
        internal static ConfigEntry<bool> ProtectEnabled;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The range on each entry limits the value that is accepted, e.g. AutoCloseSeconds
            // stays between 2 and 300.
            DoorAutoCloseSeconds = cfg.Bind("LairDoor", "AutoCloseSeconds", 10f, Admin("P-VAMP-45: a sealed lair door that stands open while the doors are shut (opened from inside, or found open after dawn) closes after this many seconds. Untuned.", new AcceptableValueRange<float>(2f, 300f)));
            DoorInsideMargin = cfg.Bind("LairDoor", "InsideMargin", 0.25f, Admin("P-VAMP-45: how far past the door's plane, on the altar side, a player must stand to open a shut sealed door from inside (metres). Untuned.", new AcceptableValueRange<float>(0f, 3f)));
            StairEnabled = cfg.Bind("BloodStair", "Enabled", true, Admin("P-VAMP-45: Enoch's blood stair rises during a Blood Moon (vg sky stair still works when this is false)."));
            StairRiseSeconds = cfg.Bind("BloodStair", "RiseSeconds", 30f, Admin("P-VAMP-45: seconds the blood stair takes to rise, step by step, from the courtyard to the city gate. Untuned.", new AcceptableValueRange<float>(0f, 600f)));
            StairFallSeconds = cfg.Bind("BloodStair", "FallSeconds", 30f, Admin("P-VAMP-45: seconds the blood stair takes to sink at dawn (from the top down; players on it are set down at its foot first). Untuned.", new AcceptableValueRange<float>(0f, 600f)));
            StairStepRise = cfg.Bind("BloodStair", "StepRise", 1f, Admin("P-VAMP-48: the most one step of the spiral blood stair may rise over the one below it (metres; the vanilla stair piece rises 1 m over its 2 m run, so a player walks up without jumping).", new AcceptableValueRange<float>(0.25f, 1f)));
            StairStepRun = cfg.Bind("BloodStair", "StepRun", 2f, Admin("P-VAMP-48: how far apart two pieces of the spiral blood stair are along it (metres; the vanilla stair piece's own 2 m run).", new AcceptableValueRange<float>(0.25f, 10f)));
            StairWidth = cfg.Bind("BloodStair", "Width", 4f, Admin("P-VAMP-45: how wide the stair counts for setting players down at dawn (metres; the pieces are 2 m wide). Untuned.", new AcceptableValueRange<float>(1f, 20f)));
            StairMaxSteps = cfg.Bind("BloodStair", "MaxSteps", 600, Admin("P-VAMP-48: at most this many pieces of the spiral blood stair, steps and landing slabs together (a taller stair gets steeper steps).", new AcceptableValueRange<int>(1, 1000)));
            StairYawOffset = cfg.Bind("BloodStair", "YawOffset", 0f, Admin("P-VAMP-45: turns every stair piece by this many degrees (0 = as planned: each step faces the climber, P-VAMP-48).", new AcceptableValueRange<float>(-360f, 360f)));
            BuybackEnabled = cfg.Bind("Buyback", "Enabled", true, Admin("P-VAMP-45: a betrayed vampire can buy the clan's forgiveness early (an offering at the clan's war totem, or freeing captives from the other clans' camps)."));
            OfferCoins = cfg.Bind("Buyback", "OfferCoins", 500, Admin("P-VAMP-45: coins an offering at the betrayed clan's war totem costs. Untuned.", new AcceptableValueRange<int>(0, 100000)));
            OfferVials = cfg.Bind("Buyback", "OfferVials", 5, Admin("P-VAMP-45: blood vials (VialItem) an offering costs. Untuned.", new AcceptableValueRange<int>(0, 1000)));
            VialItem = cfg.Bind("Buyback", "VialItem", "Bloodbag", Admin("P-VAMP-45: the item prefab an offering takes as blood vials (Vampirizm's Bloodbag by default)."));
            RescuesNeeded = cfg.Bind("Buyback", "RescuesNeeded", 3, Admin("P-VAMP-45: captives a betrayed vampire must free from camps of the other two clans to be forgiven (0 = this way is off). Untuned.", new AcceptableValueRange<int>(0, 100)));
            OfferReach = cfg.Bind("Buyback", "OfferReach", 6f, Admin("P-VAMP-45: how close to the war totem the offering vampire must stand (metres, the server's check). Untuned.", new AcceptableValueRange<float>(1f, 50f)));
            ProtectEnabled = cfg.Bind("LairProtection", "Enabled", true, Admin("P-VAMP-45: the structure of the elder lairs and sky islands cannot be damaged or taken apart by anyone (chests and creatures behave normally)."));
        }

        internal static void Install()
        {
            // CreatePrefabs removes itself from the event, so it runs once for this subscription.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
            HookEvents();
        }

        private static void CreatePrefabs()
        {
            // Unsubscribing first means a later raise of the event cannot build the prefabs a
            // second time.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            // Each prefab has its own try, so a failed door prefab still lets the stair prefab be
            // created; the full exception is logged.
            try { LairDoor45.CreatePrefab(); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-45 sealed door prefab not created: " + e); }
            try { BloodStair45.CreatePrefab(); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-45 blood stair prefab not created: " + e); }
        }

        private static void HookEvents()
        {
            // Removing before adding leaves a single handler even if Install runs twice; removing
            // a handler that is not attached does nothing.
            Events43b.TotemBroken -= VgServer.OnTotemBroken45_5;
            Events43b.TotemBroken += VgServer.OnTotemBroken45_5;
        }

        /// <summary>
        /// The Time.time at which each tick may run next. Zero means nothing has been scheduled
        /// since the last reset, which Update uses to tell whether ticks have run.
        /// </summary>
        private static float _nextClient;
        private static float _nextServer;

        internal static void Update()
        {
            // With no network instance (no world loaded), server and door state are reset once:
            // the nonzero check fires only after ticks ran, and zeroing both timers stops the
            // reset from repeating every frame.
            if (ZNet.instance == null) { if (_nextServer != 0f || _nextClient != 0f) { VgServer.Reset45_5(); LairDoor45.Reset(); _nextServer = _nextClient = 0f; } return; }
            float now = Time.time;
            // E.g. at now = 10.2 with _nextClient = 10.0 the tick runs and the next one is due at
            // 10.7. Ticks are at least 0.5 s apart but follow frame timing.
            if (now >= _nextClient)
            {
                _nextClient = now + 0.5f;
                try { LairDoor45.ClientTick(); }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 sealed doors: " + e.Message); }
            }
            // The server tick runs only where this instance is the server, at most once a second.
            if (now >= _nextServer && ZNet.instance.IsServer())
            {
                _nextServer = now + 1f;
                try { VgServer.Tick45_5(); }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 part 5 server tick: " + e.Message); }
            }
        }
    }

    // Game half of the structure protection: the object is resolved here (WearNTear / Destructible /
    // MineRock / MineRock5, its container, spawner or character, its creator and its flags) and the
    // decision is made in Protect45 (Logic.Lairs45).
    internal static class Protect45Game
    {
        /// <summary>
        /// Stable hashes of the object's network bool keys. GetStableHashCode gives the same value
        /// on every machine, so a flag written on one peer reads the same on another.
        /// </summary>
        private static readonly int ProtectHash = "vg_l45_protect".GetStableHashCode();
        private static readonly int SpotHash = "vg_l45_spot".GetStableHashCode();
        private static readonly int IsleHash = "vg_l45_isle".GetStableHashCode();

        /// <summary>
        /// The order of checks decides the result: disabled, then kind resolution, then
        /// never-protected kinds, then the spot flag, the lair door, a player creator, the protect
        /// and isle flags, and finally position.
        /// </summary>
        internal static bool Guarded(Component c, ProtectKind45 kind, ZNetView nview)
        {
            // A null component or disabled protection lets vanilla proceed; an unbound entry
            // counts as enabled. A container wins over a spawner, and a spawner counts only for
            // destructibles; a spawner wins over a character.
            if (c == null || !(Module45_5.ProtectEnabled?.Value ?? true)) return false;
            // a container, spawner or character on the same object decides the kind
            if (c.GetComponent<Container>() != null) kind = ProtectKind45.Container;
            else if (kind == ProtectKind45.Destructible && c.GetComponent<SpawnArea>() != null) kind = ProtectKind45.Spawner;
            else if (c.GetComponent<Character>() != null) kind = ProtectKind45.Character;
            if (Protect45.NeverProtected(kind)) return false;
            // Flags are read only from a valid view; without one, both flag checks are skipped and
            // the decision falls to position.
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // The spot flag exempts the object ahead of every other rule, including the lair-door
            // rule.
            if (zdo != null && zdo.GetBool(SpotHash, false)) return false;
            Piece piece = c.GetComponent<Piece>();
            long creator = piece != null ? piece.GetCreator() : 0;
            // Checked before the creator, so a lair door stays protected even when its piece has a
            // creator.
            if (c.GetComponentInParent<LairDoor45>() != null) return true;   // a lair door is never breakable
            if (creator != 0) return false;                                  // built by a player: vanilla
            // Either flag protects the object regardless of its position.
            if (zdo != null && (zdo.GetBool(ProtectHash, false) || zdo.GetBool(IsleHash, false))) return true;
            var pos = c.transform.position;
            bool walls = Logic.Lairs45.Lairs45.IsProtected(pos.x, pos.y, pos.z, out string lair);
            // The boolean arguments are passed as fixed false values; walls and the lair name come
            // from the position check.
            return Protect45.Protects(kind, false, false, creator, walls, lair, false);
        }

        internal static bool Guarded(WearNTear w)
        {
            // A null piece is not guarded, so vanilla proceeds.
            return w != null && Guarded(w, ProtectKind45.Piece, w.m_nview);
        }

        // The ground cannot be dug, levelled or painted where the lairs are protected.
        internal static bool TerrainGuarded(Vector3 p)
        {
            // Uses the same true fallback as Guarded while the entry is unbound.
            if (!(Module45_5.ProtectEnabled?.Value ?? true)) return false;
            return Protect45.ProtectsTerrain(Logic.Lairs45.Lairs45.IsProtected(p.x, p.y, p.z, out _));
        }
    }

    // TerrainOp: a dig/level/paint op in protected ground is destroyed before it applies, and a
    // player close by is told why.
    [HarmonyLib.HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class TerrainOpPatch45
    {
        /// <summary>
        /// Returning false skips Awake and destroys the op's object, so its change never applies.
        /// Only a local player within 15 m of the op gets the message, and any exception lets
        /// vanilla run.
        /// </summary>
        static bool Prefix(TerrainOp __instance)
        {
            try
            {
                if (__instance == null || !Protect45Game.TerrainGuarded(__instance.transform.position)) return true;
                Player player = Player.m_localPlayer;
                if (player != null && Vector3.Distance(player.transform.position, __instance.transform.position) < 15f)
                    player.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_protected"));
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch { return true; }
        }
    }

    // TerrainComp.DoOperation: no ground change at a protected position.
    [HarmonyLib.HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    internal static class TerrainCompPatch45
    {
        /// <summary>
        /// Harmony binds pos to the patched method's argument by parameter name, so this checks the
        /// position of each individual operation.
        /// </summary>
        static bool Prefix(Vector3 pos)
        {
            try { return !Protect45Game.TerrainGuarded(pos); }
            catch { return true; }
        }
    }

    // ---- the protection of the lair structure (IsProtected) ----

    // WearNTear.Damage: a protected piece takes no damage.
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class WntDamagePatch45
    {
        static bool Prefix(WearNTear __instance)
        {
            try { return !Protect45Game.Guarded(__instance); }
            catch { return true; }
        }
    }

    // WearNTear.ApplyDamage: a protected piece reports no damage applied.
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class WntApplyDamagePatch45
    {
        /// <summary>
        /// Only the check is inside the try: a throw lets vanilla run, and a guarded piece makes
        /// the caller see no damage applied.
        /// </summary>
        static bool Prefix(WearNTear __instance, ref bool __result)
        {
            try { if (!Protect45Game.Guarded(__instance)) return true; }
            catch { return true; }
            __result = false;
            return false;
        }
    }

    // WearNTear.Destroy: a protected piece is never destroyed.
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) })]
    internal static class WntDestroyPatch45
    {
        // The overload is chosen by its (HitData, bool) parameters.
        static bool Prefix(WearNTear __instance)
        {
            try { return !Protect45Game.Guarded(__instance); }
            catch { return true; }
        }
    }

    // WearNTear.Remove: a protected piece is never removed.
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class WntRemovePatch45
    {
        static bool Prefix(WearNTear __instance)
        {
            try { return !Protect45Game.Guarded(__instance); }
            catch { return true; }
        }
    }

    // CheckCanRemovePiece: a player cannot take apart a protected piece, a lair door or a piece of
    // the blood stair; the player is told why.
    [HarmonyLib.HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class RemovePieceCheckPatch45
    {
        /// <summary>
        /// With a WearNTear, only Guarded decides. The lair-door check and the two stair prefab
        /// names apply only to pieces without one, because the conditional's else branch holds the
        /// whole || chain. The result is false and the player is told why.
        /// </summary>
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (piece == null) return true;
                var w = piece.GetComponent<WearNTear>();
                if (!(w != null ? Protect45Game.Guarded(w) : piece.GetComponentInParent<LairDoor45>() != null
                      || Utils.GetPrefabName(piece.gameObject) == "VG_BloodStair45"
                      || Utils.GetPrefabName(piece.gameObject) == "VG_BloodLanding48")) return true;   // the spiral pieces too
                __instance.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_protected"));
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    // Destructible.Damage / RPC_Damage: a protected destructible takes no damage.
    [HarmonyLib.HarmonyPatch(typeof(Destructible), "Damage")]
    internal static class DestructibleDamagePatch45
    {
        /// <summary>
        /// Destructibles start as the Destructible kind; a spawner, container or character on the
        /// same object changes that in Guarded.
        /// </summary>
        static bool Prefix(Destructible __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.Destructible, __instance.m_nview); }
            catch { return true; }
        }
    }

    /// <summary>
    /// The RPC handler gets the same check as Damage, so damage arriving by RPC is refused as well.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    internal static class DestructibleRpcDamagePatch45
    {
        static bool Prefix(Destructible __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.Destructible, __instance.m_nview); }
            catch { return true; }
        }
    }

    // Mining is MineRock/MineRock5 Damage (RPC_Hit / RPC_Damage the remote paths).
    [HarmonyLib.HarmonyPatch(typeof(MineRock), "Damage")]
    internal static class MineRockDamagePatch45
    {
        /// <summary>
        /// Rocks go through the MineRock kind, unless a container or character on the same object
        /// changes it.
        /// </summary>
        static bool Prefix(MineRock __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.MineRock, __instance.m_nview); }
            catch { return true; }
        }
    }

    /// <summary>
    /// Hits that arrive by RPC get the same check as local Damage.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    internal static class MineRockHitPatch45
    {
        static bool Prefix(MineRock __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.MineRock, __instance.m_nview); }
            catch { return true; }
        }
    }

    /// <summary>
    /// MineRock5 shares the MineRock kind, so both rock types follow one rule in Protect45.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class MineRock5DamagePatch45
    {
        static bool Prefix(MineRock5 __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.MineRock, __instance.m_nview); }
            catch { return true; }
        }
    }

    /// <summary>
    /// The RPC damage path of MineRock5 gets the same check, so rocks are covered on both the local
    /// and the RPC route.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    internal static class MineRock5RpcDamagePatch45
    {
        static bool Prefix(MineRock5 __instance)
        {
            try { return !Protect45Game.Guarded(__instance, ProtectKind45.MineRock, __instance.m_nview); }
            catch { return true; }
        }
    }
}
