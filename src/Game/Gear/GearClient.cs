/*
 * Computes the local player's gear-derived vampire resistances and hunter bonuses, and applies
 * them to silver burns, item factors, crafting and incoming hits. Update runs a full Refresh at
 * most once per second of game time and runs SilverBurn on every call. Refresh maps equipped items
 * to gear defs, combines them with Epic Loot effect values through GearRules, counts silver
 * pieces, then Mirror writes the hunter values into the player's ZDO. AdjustIncoming reads an
 * attacker's bonuses from that attacker's ZDO, so they only take effect once the attacker's owning
 * client has mirrored them. Holy mace hits counted in AdjustIncoming are spent later by
 * HunterWeaponTick38.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Downed;
using ZaltaVel.Logic;
namespace ZaltaVel.Game.Gear
{
    internal static class GearClient
    {
        /// <summary>
        /// Snapshot from the last Refresh, so it can lag the player's real state by up to a second;
        /// Reset clears it back to defaults.
        /// </summary>
        internal static bool LocalVampire;
        internal static int LocalGeneration;
        internal static Ratings VampireGear;
        internal static Ratings EpicLoot;
        internal static HunterBonuses Hunter;
        /// <summary>
        /// Equipped pieces whose prefab is on the configured silver list; SilverBurn uses it both
        /// to decide whether to burn and how hard.
        /// </summary>
        private static int _silverPieces;
        private static readonly List<GearDef> Equipped = new List<GearDef>();
        private static readonly List<string> EquippedPrefabs = new List<string>();
        /// <summary>
        /// Unity instance ID to gear def; a null def is stored too, so objects that are not gear
        /// skip GearCatalog.Find on later lookups.
        /// </summary>
        private static readonly Dictionary<int, GearDef> DefByObject = new Dictionary<int, GearDef>();
        /// <summary>
        /// Game time at which the next Refresh is due; zero makes the next Update refresh at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Holy-kind hits taken since the last HunterWeaponTick38, which clears it.
        /// </summary>
        private static int _maceHits38;
        internal static void Update(Player p)
        {
            if (p == null) { return; }
            if (Time.time >= _next)
            {
                // Measured from the current time rather than added to the old deadline, so a long
                // frame or pause leads to one refresh and not a burst of catch-up refreshes.
                _next = Time.time + 1f;
                Refresh(p);
            }
            // Runs every call, outside the one-second throttle, because its interval timer decides
            // when damage is due.
            SilverBurn(p);
        }
        internal static void Reset()
        {
            LocalVampire = false;
            LocalGeneration = 0;
            VampireGear = EpicLoot = default;
            Hunter = default;
            _silverPieces = 0;
            _next = 0f;
            _burning = false;
            BurnTimer.Reset();
        }
        private static void Refresh(Player p)
        {
            var c = VgConfig19.S;
            LocalVampire = VgState.IsVampire(p);
            LocalGeneration = VgState.Generation(p);
            // Both lists are rebuilt from scratch, so items taken off since the last refresh drop
            // out; items with no gear def are skipped below.
            Equipped.Clear();
            EquippedPrefabs.Clear();
            var inv = p.GetInventory();
            foreach (var item in inv.GetEquippedItems())
            {
                var d = DefOf(item);
                if (d == null) { continue; }
                Equipped.Add(d);
                EquippedPrefabs.Add(d.Prefab);
            }
            VampireGear = GearRules.VampireGearResist(
                Equipped, LocalVampire, LocalGeneration, c);
            // Each Read yields 0 when Epic Loot is not bridged, so these ratings then come only
            // from the vampire flag.
            EpicLoot = GearRules.EpicLootResist(
                LocalVampire,
                GearEpicLootGame.Read(p, "VG_SunResist"),
                GearEpicLootGame.Read(p, "VG_GarlicResist"),
                GearEpicLootGame.Read(p, "VG_SilverResist"),
                GearEpicLootGame.Read(p, "VG_HolyResist"));
            // A vampire's own magic gear would otherwise give itself the hunter gear's ward,
            // silver boost and vamp-hunting bonus.
            Hunter = GearRules.Hunter(Equipped, LocalVampire, c,
                LocalVampire ? 0f : GearEpicLootGame.Read(p, "VG_HolyWard"),
                LocalVampire ? 0f : GearEpicLootGame.Read(p, "VG_BonusVsVampires"),
                LocalVampire ? 0f : GearEpicLootGame.Read(p, "VG_SilverStrike"));
            // Compares prefab names against the configured silver list, not the gear defs
            // themselves.
            _silverPieces = GearRules.SilverPieceCount(EquippedPrefabs, VgConfig19.SilverPieces);
            // Runs after Hunter is recomputed, so the ZDO always carries this refresh's values.
            Mirror(p);
        }
        /// <summary>Publish what the server must know for body damage.</summary>
        private static void Mirror(Player p)
        {
            // Only the owning client writes; other clients return here and leave the values to the
            // owner.
            var z = VgState.Zdo(p);
            if (z == null || !p.m_nview.IsOwner()) { return; }
            void F(string key, float v)
            {
                // Writes only on a change, so unchanged values do not produce a ZDO update every
                // second. When a key is missing and the value is 0, nothing is written, because
                // the read default is also 0.
                if (!Mathf.Approximately(z.GetFloat(key, 0f), v)) { z.Set(key, v); }
            }
            F("vg_gear_drain_red", Hunter.DrainReduction);
            F("vg_gear_vs_vamp", Hunter.VsVampireBonus);
            F("vg_gear_silver_strike", Hunter.SilverStrike);
            F("vg_gear_garlic_boost", Hunter.GarlicBoost);
            if (z.GetBool("vg_gear_mist_ward", false) != Hunter.MistWard)
            {
                z.Set("vg_gear_mist_ward", Hunter.MistWard);
            }
        }
        // ------------------------------------------------------------ silver
        private static readonly IntervalTimer BurnTimer = new IntervalTimer();
        private static bool _burning;
        private static void SilverBurn(Player p)
        {
            // Burning needs a vampire wearing silver pieces who is alive, not in mist, not in
            // torpor and not downed; leaving any of these states stops the burn.
            bool want = GearRules.Burns(LocalVampire, _silverPieces)
                && !p.IsDead() && !VgMist.Active && !VgClient.InTorpor
                && !DownedModule.LocalDowned;
            // The message shows only when the burn starts, not on every frame while it lasts.
            if (want && !_burning) { p.Message(MessageHud.MessageType.Center, "$vg_msg_silver_burn"); }
            // Remembered so the next frame can tell a start of burning from an ongoing burn.
            _burning = want;
            // A result of 0 means no burn is due on this frame, either because burning is off or
            // because the interval has not passed.
            if (BurnTimer.Due(want, Time.timeAsDouble, VgConfig19.SilverBurnInterval.Value) == 0)
            {
                return;
            }
            // One burn per interval regardless of frame rate.
            float dmg = GearRules.SilverBurnDamage(VgConfig19.SilverBurnDamage.Value, _silverPieces, VgResist.Local.Silver, VgConfig5.S.MaxReduction);
            float health = p.GetHealth();
            // Also skips players already at 1 health or less.
            if (dmg <= 0f || health <= 1f) { return; }
            // Health is clamped to 1, so silver burn can wound but never kill.
            p.SetHealth(Mathf.Max(1f, health - dmg));
            try { DamageText.instance?.ShowText(DamageText.TextType.Normal, p.GetTopPoint(), dmg, true); }
            catch { /* cosmetic */ }
        }
        // ------------------------------------------------------------ weapon / craft hooks
        private static bool Active(GearDef d)
        {
            // Bonuses stay off without a local player; gates are checked against the snapshot
            // vampire flag and generation.
            return d != null && Player.m_localPlayer != null
                && GearRules.BonusActive(d, LocalVampire, LocalGeneration, VgConfig19.S.Gates);
        }
        internal static float ArmorFactor(ItemDrop.ItemData item)
        {
            var d = DefOf(item);
            // Items that are not gear get a neutral factor of 1.
            return d == null ? 1f : GearRules.ArmorFactor(d, Active(d), VgConfig19.S);
        }
        internal static float WeaponFactor(ItemDrop.ItemData item)
        {
            var d = DefOf(item);
            return d == null ? 1f : GearRules.WeaponFactor(d, Active(d), VgConfig19.S);
        }
        /// <summary>VG gear def for an item; resolved by the item's shared name, falling back to the drop prefab.</summary>
        internal static GearDef DefOf(ItemDrop.ItemData item)
        {
            // Lookup by the shared name token comes first; the drop prefab path goes through the
            // instance cache.
            if (item == null) { return null; }
            string token = item.m_shared?.m_name;
            if (token != null && GearItems.ByToken.TryGetValue(token, out GearDef byToken)) { return byToken; }
            var prefab = item.m_dropPrefab;
            return prefab != null ? DefOfObject(prefab) : null;
        }
        /// <summary>VG gear def for any object (item prefab / recipe item); cached by instance.</summary>
        internal static GearDef DefOfObject(UnityEngine.Object o)
        {
            if (o == null) { return null; }
            int id = o.GetInstanceID();
            // A cached null also returns here, as a known non-gear object.
            if (DefByObject.TryGetValue(id, out GearDef cached)) { return cached; }
            var def = GearCatalog.Find(o.name);
            // When the cache grows past MaxCacheEntries it is emptied in one step instead of
            // evicting single entries, and then refills on later lookups.
            if (DefByObject.Count > MaxCacheEntries) { DefByObject.Clear(); }
            DefByObject[id] = def;
            return def;
        }
        /// <summary>Hide a vampire-only recipe from a hunter's crafting list (InventoryGui.SetupCrafting).</summary>
        internal static GearCraftCheck CraftCheck(Recipe r)
        {
            var p = Player.m_localPlayer;
            // A missing recipe, item or local player counts as NotGear, which MayCraft treats as
            // craftable.
            if (r == null || r.m_item == null || p == null) { return GearCraftCheck.NotGear; }
            var def = DefOfObject(r.m_item);
            if (def == null) { return GearCraftCheck.NotGear; }
            // Reads the vampire flag and generation live rather than from the snapshot, so the
            // crafting list matches the player's current state.
            return GearRules.CraftCheck(def, VgState.IsVampire(p), VgState.Generation(p), VgConfig19.S.Gates);
        }
        internal static bool MayCraft(Recipe r)
        {
            var c = CraftCheck(r);
            // Every other check result blocks crafting.
            return c == GearCraftCheck.Ok || c == GearCraftCheck.NotGear;
        }
        // ------------------------------------------------------------ incoming damage
        internal static void AdjustIncoming(Player p, HitData hit)
        {
            try
            {
                if (p == null || hit == null) { return; }
                var attacker = hit.GetAttacker() as Player;
                // Only hits from another player are adjusted; damage from creatures and self-hits
                // are left unchanged.
                if (attacker == null || attacker == p) { return; }
                bool victimVamp = VgState.IsVampire(p);
                bool attackerVamp = VgState.IsVampire(attacker);
                // The victim is a hunter, so the local player's snapshot Hunter supplies the
                // reduction against a vampire attacker.
                if (!victimVamp)
                {
                    float f = GearRules.DamageFromVampire(false, attackerVamp, Hunter.VampireDamageReduction);
                    if (f != 1f) { hit.m_damage.Modify(f); }
                    return;
                }
                // Vampire-on-vampire hits are left unchanged.
                if (attackerVamp) { return; }
                // Damage dealt TO a vampire by a hunter: their chosen weapon vs the victim's reduction and the hunter mult.
                var az = VgState.Zdo(attacker);
                if (az == null) { return; }
                var d = VgConfig5.S;
                float f2 = GearRules.VsVampireMultiplier(true, false, az.GetFloat("vg_gear_vs_vamp", 0f));
                // When a config entry is missing, both crossbow-as-silver and mace-as-holy default
                // to on.
                var k = HunterWeapons38.ForHit(AttackWeaponOf(az), true, false, VgConfig38.CrossbowSilver?.Value ?? true, VgConfig38.DawnMaceHoly?.Value ?? true);
                if (k == HunterWeapons38.Kind.Silver)
                {
                    float w = VampirizmWeakness();
                    float cover = GearRules.VampirizmScales(true, true, VgConfig19.VampirizmCover) ? w : 1f;
                    // The silver multiplier weighs the Vampirizm weakness against this vampire's
                    // silver resistance, capped at MaxReduction.
                    f2 *= HunterWeapons38.SilverMultiplier(w, cover, VgResist.Local.Silver, d.MaxReduction);
                }
                else if (k == HunterWeapons38.Kind.Holy)
                {
                    // Holy hits only change the counter here; the exposure and holy damage are
                    // applied later in HunterWeaponTick38.
                    _maceHits38++;
                }
                float strike = az.GetFloat("vg_gear_silver_strike", 0f);
                // Whether the Epic Loot silver strike stacks on top depends on the weapon kind
                // found above.
                if (strike > 0f && !HunterWeapons38.SkipEpicSilverStrike(k))
                {
                    f2 *= SilverStrike(az, strike, d.MaxReduction);
                }
                // All multipliers are combined into a single Modify call.
                if (f2 != 1f) { hit.m_damage.Modify(f2); }
                float gb = az.GetFloat("vg_gear_garlic_boost", 0f);
                if (gb > 0f && VgHunt.GarlicExposed(p))
                {
                    float boosted = Garlic34.DamageTaken(VgHunt.GarlicStacks, gb, VgConfig34.S);
                    float plain = Garlic34.DamageTaken(VgHunt.GarlicStacks, 0f, VgConfig34.S);
                    // The hit is scaled by the ratio of boosted to plain garlic damage, so only
                    // the boost's extra share is added. For example, plain 1.2 and boosted 1.5
                    // modify the hit by 1.25. A plain value of 0 is skipped to avoid dividing by
                    // zero.
                    if (plain > 0f && boosted != plain) { hit.m_damage.Modify(boosted / plain); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gear: hit adjustment failed: " + ex.Message); }
        }
        /// <summary>Owner-side: a hunter had a mace hit on a vampire last frame; apply the holy extras once.</summary>
        internal static void HunterWeaponTick38(Player p)
        {
            // Only the local player's tick consumes the count.
            if (_maceHits38 == 0 || p == null || p != Player.m_localPlayer) { return; }
            // At most 5 hits are applied per tick.
            int hits = Math.Min(_maceHits38, 5);
            // The counter is cleared before the state checks, so hits counted while the player is
            // dead, not a vampire or in mist are dropped.
            _maceHits38 = 0;
            if (p.IsDead() || !VgState.IsVampire(p) || VgMist.Active) { return; }
            // When a config entry is missing, defaults of 5 seconds of exposure and 20 holy damage
            // apply.
            float expose = VgConfig38.DawnMaceExposureSeconds?.Value ?? 5f;
            if (expose > 0f) { VgHunt.Expose(p, "holy", expose); }
            float holy = VgConfig38.DawnMaceHolyDamage?.Value ?? 20f;
            // Holy damage is dealt once per counted hit; a damage setting of 0 or less deals none.
            for (int i = 0; i < hits && holy > 0f; i++) { VgHunt.HolyDamage(p, holy); }
        }
        private static float SilverStrike(ZDO az, float strike, float maxReduction)
        {
            string prefab = AttackWeaponOf(az);
            // Weapons that are not silver get a neutral factor of 1.
            if (!IsSilverWeapon(prefab)) { return 1f; }
            // Whether the weapon is in the gear catalog decides whether the Vampirizm weakness
            // scales the strike.
            bool customMeta = GearCatalog.Find(prefab) != null;
            float weak = GearRules.VampirizmScales(true, customMeta, VgConfig19.VampirizmCover) ? VampirizmWeakness() : 1f;
            return GearRules.SilverStrikeOnTop(true, false, true, VgConfig19.SilverStrikeWeakness.Value, strike, weak, VgResist.Local.Silver, maxReduction);
        }
        /// <summary>Prefab name of the item the attacker is using (right hand, else left).</summary>
        private static string AttackWeaponOf(ZDO az)
        {
            var db = ObjectDB.instance;
            if (az == null || db == null) { return null; }
            var right = PrefabOf(db, az.GetInt(ZDOVars.s_rightItem, 0));
            var left = PrefabOf(db, az.GetInt(ZDOVars.s_leftItem, 0));
            // A shield in the left hand is flagged so GearRules.AttackWeapon can tell it apart
            // from a weapon.
            bool shieldLeft = left != null && left.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            return GearRules.AttackWeapon(right?.name, left?.name, shieldLeft);
        }
        private static GameObject PrefabOf(ObjectDB db, int hash)
        {
            // Hash 0 means the hand holds no item.
            return hash != 0 ? db.GetItemPrefab(hash) : null;
        }
        /// <summary>Weapon silveriness per the configured rule (config lists and/or recipe resources).</summary>
        internal static bool IsSilverWeapon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }
            bool recipeRule = VgConfig19.SilverStrikeRecipeRule.Value;
            // The recipe scan runs only when the recipe rule is on.
            return GearRules.IsSilverWeapon(prefab, VgConfig19.SilverPieces, VgConfig19.StrikeWeapons, recipeRule, recipeRule && RecipeUsesSilver(prefab));
        }
        private static readonly Dictionary<string, bool> RecipeSilverCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static bool _cacheHooked;
        private const int MaxCacheEntries = 8192;
        private static bool RecipeUsesSilver(string prefab)
        {
            // The config-change hook is attached on the first call only, so every config change
            // empties the cache once.
            if (!_cacheHooked)
            {
                _cacheHooked = true;
                VgConfig19.Changed += () => RecipeSilverCache.Clear();
            }
            if (RecipeSilverCache.TryGetValue(prefab, out bool cached)) { return cached; }
            var db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) { return false; /* do not cache: may retry once ready */ }
            bool uses = false;
            foreach (var r in db.m_recipes)
            {
                // Only recipes that produce this prefab are checked; a single recipe that uses
                // silver is enough.
                if (r == null || r.m_item == null || r.m_item.name != prefab || r.m_resources == null) { continue; }
                if (GearRules.RecipeUsesSilver(r.m_resources.Where(q => q != null && q.m_resItem != null).Select(q => q.m_resItem.name)))
                {
                    uses = true;
                    break;
                }
            }
            // A false result is cached as well, until the next config change.
            RecipeSilverCache[prefab] = uses;
            return uses;
        }
        internal static float VampirizmWeakness()
        {
            try
            {
                var cfg = Vampirizm.Plugin.Instance?.Settings;
                // The setting is read from the other plugin's settings; any exception while
                // reading is logged at debug level.
                if (cfg != null) { return cfg.WeaknessMultiplier.Value; }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Gear: Vampirizm weakness not read: " + ex.Message); }
            return VgConfig19.SilverStrikeWeakness.Value; // Vampirizm not loaded: our own weakness setting
        }
        internal static string Describe()
        {
            // Invariant culture keeps the numbers stable across locales; the 0% format turns 0.25
            // into 25%.
            return string.Format(CultureInfo.InvariantCulture,
                "Gear: vampire gear resist {0}; Epic Loot resist {1}; hunter: drain -{2:0%}, vampire damage -{3:0%}, garlic boost {4:0%}, mist ward {5}, vs vampires +{6:0%}, silver strike {7:0%}; silver pieces {8}",
                VampireGear, EpicLoot, Hunter.DrainReduction, Hunter.VampireDamageReduction, Hunter.GarlicBoost, Hunter.MistWard, Hunter.VsVampireBonus, Hunter.SilverStrike, _silverPieces);
        }
    }
}
