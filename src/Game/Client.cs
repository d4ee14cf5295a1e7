/*
 * Harmony patches that change how the local player in a vampire mod dies, takes damage, acts,
 * consumes, trades and sees the controls menu. A lethal hit ends in CheckDeathPatch, which asks
 * DeathRules.Decide for an outcome: survive at 1 HP, go downed, return through the Mist, or die.
 * Static flags on VgHunt link the patches. The sun and silver tick patches set flags only while
 * those controllers tick. IncomingDamage.Staked raises FinalDeathPending, which CheckDeathPatch
 * reads and clears. DamageTargetContextPatch records the character being damaged so
 * SilverScalePatch can find the defender's silver resistance.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Gear;
using ZaltaVel.Game.Torpor28Game;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // ----- Lethal damage --------------------------------------------------------

    /// <summary>
    /// Revive All Allies compatibility.  Vanilla kills characters in
    /// Character.CheckDeath (HP <= 0), which runs at the end of every Damage /
    /// RPC_Damage, so we hook there with priority First.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    static class CheckDeathPatch
    {
        /// <summary>
        /// First priority puts this ahead of other prefixes on CheckDeath. Returning false skips
        /// vanilla CheckDeath, so the player is not killed by it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance)
        {
            // Only the local, still-living player at 0 HP or below is handled here. Everyone else
            // goes straight to vanilla.
            if (!(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || p.GetHealth() > 0f)
                return true;

            // Another mod already downs this (Revive All Allies → companions may
            // revive you).  Leave that pause to the other mod.
            if (ReviveAllies.Loaded && ReviveAllies.IsDowned(p))
                return true;

            // Inside the Mist a lethal hit just clamps health to 1 and skips vanilla, whatever the
            // other flags say.
            if (VgMist.Active)
            {
                p.SetHealth(1f);   // cannot die to anything inside the Mist
                return false;
            }

            // A staked player hit by killing sun or fire damage is flagged in
            // IncomingDamage.Staked. The flag is cleared first so the next CheckDeath does not
            // repeat the final death.
            if (VgHunt.FinalDeathPending)
            {
                VgHunt.FinalDeathPending = false;
                VgClient.FinalDeath(p, VgHunt.FinalDeathCause);
                return DieNow(p);
            }

            // ForcedDeath is one-shot. It is read into ashes and then reset, so only this check
            // sees it.
            bool ashes = VgClient.ForcedDeath || VgClient.AshesInProgress;
            VgClient.ForcedDeath = false;
            bool absBlocked = VgHunt.EscapeBlocked(p) || VgMist.ReturnedRecently;
            // fireOrSun is always false here and lethal is always true, because this path only
            // sees a health total already at or below zero.
            var outcome = DeathRules.Decide(
                VgState.IsVampire(p), lethal: true, attackerIsVampirePlayer: false,
                staked: VgHunt.Staked, fireOrSun: false, absBlocked,
                forcedNormalDeath: ashes, VgClient.InTorpor, downedWindow: true,
                alreadyDowned: DownedModule.LocalDowned);

            // Every outcome except NormalDeath returns false, which keeps the player alive for the
            // downed, Mist or staked handling.
            switch (outcome)
            {
                case LethalOutcome.StakedSurvive:
                    p.SetHealth(1f);
                    return false;
                case LethalOutcome.Downed:
                    DownedModule.Begin(p, Cause(p));
                    return false;
                case LethalOutcome.MistReturn:
                    VgMist.BeginReturn(p, Cause(p));
                    return false;
                case LethalOutcome.NormalDeath:
                default:
                    // Normal deaths go to vanilla unless ashes was set. In that case DieNow runs
                    // the death directly.
                    return ashes ? DieNow(p) : true;
            }
        }

        /// <summary>
        /// Vanilla death finisher for an already-confirmed death; mirrors
        /// vanilla CheckDeath.
        /// </summary>
        static bool DieNow(Player p)
        {
            // Without Revive All Allies this returns true, so vanilla CheckDeath performs the
            // death. With it, the player is marked dead and the death animation or OnDeath runs
            // here, and vanilla is skipped.
            if (!ReviveAllies.Loaded) return true;   // no companion mod → natural death
            p.m_isDead = true;
            if (p.m_deathAnimation)
                p.StartCoroutine(p.OnPreDeathAnim());
            else
                p.OnDeath();
            return false;
        }

        /// <summary>
        /// Builds a cause string from the last hit, e.g. hit type Blunt by an attacker shown as
        /// "Troll" gives "Blunt by Troll". It gives "unknown" when there is no last hit and drops
        /// the " by" part when there is no attacker.
        /// </summary>
        internal static string Cause(Player p)
        {
            HitData hit = p.m_lastHit;
            if (hit == null) return "unknown";
            Character attacker = hit.GetAttacker();
            return hit.m_hitType + (attacker != null ? " by " + attacker.GetHoverName() : "");
        }
    }

    // ----- Incoming damage as the client sees it --------------------------------

    /// <summary>
    /// Client-side adjustments, applied to our own incoming damage.
    /// </summary>
    static class IncomingDamage
    {
        internal static void Adjust(Player p, HitData hit)
        {
            _ = VgConfig5.S;
            // Gear adjustment applies to every player. The steps below apply only to vampires, and
            // each Modify multiplies the damage left by the previous step.
            GearClient.AdjustIncoming(p, hit);

            if (!VgState.IsVampire(p)) return;

            // 1. Bond: damage from your bound partner is scaled.
            if (hit.GetAttacker() is Player attacker &&
                attacker != p &&
                VgState.Zdo(attacker)?.GetLong("vg_bound_to", 0L) == p.GetPlayerID())
            {
                // Only a different player whose ZDO "vg_bound_to" equals this player's ID counts
                // as the bound partner. The factor comes from ReviveRules.BondDamage using the
                // configured bond factor.
                hit.m_damage.Modify(ReviveRules.BondDamage(1f, true, VgConfig9.BondDamageFactor.Value));
            }

            // 2. Silver contact: reduced by the silver resistance.
            if (VgHunt.InSilverTick)
                hit.m_damage.Modify(1f - VgResist.Reduction(ResistType.Silver));

            // 3. Garlic exposure: damage taken scales with the garlic stacks.
            if (VgHunt.GarlicExposed(p))
                hit.m_damage.Modify(Garlic34.DamageTaken(VgHunt.GarlicStacks,
                    0f, VgConfig34.S));
        }

        /// <summary>
        /// The staked can't die from tick or impact damage — UNLESS the damage is
        /// sun or fire, which is deadly even to the staked.
        /// If such damage would kill, the staked dies for real.
        /// </summary>
        internal static bool Staked(Player p, HitData hit, float incoming)
        {
            // InSunTick is true only while the sunlight controller's Tick runs, so the sun counts
            // as the cause only for damage dealt inside that tick.
            bool sun = VgHunt.InSunTick;
            bool fireCaused = sun || hit.m_damage.m_fire > 0f;
            float allow = DeathRules.StakedDamage(p.GetHealth(), incoming, fireOrSun: fireCaused);
            // false means DeathRules allows no damage at all for this hit.
            if (allow <= 0f)
                return false;

            // Scales every damage type by the same ratio, e.g. incoming 50 with 20 allowed gives a
            // factor of 0.4. The incoming > 0 test avoids dividing by zero.
            if (allow < incoming && incoming > 0f)
                hit.m_damage.Modify(allow / incoming);

            // The kill test uses the full incoming amount, not the allowed amount. Sun or fire
            // that would bring health to 0 or below arms the final death that CheckDeathPatch
            // carries out.
            if (fireCaused && p.GetHealth() - incoming <= 0f)
            {
                VgHunt.FinalDeathPending = true;
                VgHunt.FinalDeathCause = sun ? "sun" : "fire";
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Vampirizm.Effects.SunlightController), "Tick")]
    static class SunTickPatch
    {
        /// <summary>
        /// The Finalizer clears the flag even when Tick throws, so it is never left set outside a
        /// tick.
        /// </summary>
        static void Prefix() { VgHunt.InSunTick = true; }
        static void Finalizer() { VgHunt.InSunTick = false; }
    }

    [HarmonyPatch(typeof(Vampirizm.Effects.SilverContactController), "Tick")]
    static class SilverTickPatch
    {
        /// <summary>
        /// Same bracketing as the sun tick. IncomingDamage.Adjust reads InSilverTick to apply
        /// silver resistance.
        /// </summary>
        static void Prefix() { VgHunt.InSilverTick = true; }
        static void Finalizer() { VgHunt.InSilverTick = false; }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyBefore("com.igentuman.vampirizm")]
    static class DamageTargetContextPatch
    {
        /// <summary>
        /// ThreadStatic keeps one target per thread. It holds the character currently inside
        /// Character.Damage, and the Finalizer clears it afterwards.
        /// </summary>
        [System.ThreadStatic] internal static Character Target;

        /// <summary>
        /// HarmonyBefore and First priority set Target before that other mod's Damage patches run,
        /// which is where its damage scale can be computed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Character __instance) => Target = __instance;
        static void Finalizer() => Target = null;
    }

    /// <summary>
    /// Silver resistance softens the silver damage scale.
    /// </summary>
    [HarmonyPatch(typeof(Vampirizm.Combat.VampireDamageRules), nameof(Vampirizm.Combat.VampireDamageRules.Scale))]
    static class SilverScalePatch
    {
        /// <summary>
        /// Leaves the scale alone unless the current damage target is a player and the scale
        /// changes damage. The local player's silver resistance comes from VgResist; other players'
        /// comes from their ZDO.
        /// </summary>
        static void Postfix(ref Vampirizm.Combat.DamageScale __result)
        {
            if (!(DamageTargetContextPatch.Target is Player defender) ||
                __result.IsIdentity) return;
            float b = ReferenceEquals(defender, Player.m_localPlayer)
                ? VgResist.Local.Silver
                : VgState.Resist(VgState.Zdo(defender)).Silver;
            // No silver resistance means no change. Otherwise both the Whole and Spirit factors go
            // through ResistRules.SilverMultiplier with the configured maximum reduction.
            if (b <= 0f) return;
            float cap = VgConfig5.S.MaxReduction;
            __result = new Vampirizm.Combat.DamageScale(
                ZaltaVel.Logic.ResistRules.SilverMultiplier(__result.Whole, b, cap),
                ZaltaVel.Logic.ResistRules.SilverMultiplier(__result.Spirit, b, cap));
        }
    }

    // ----- Abilities while affected ---------------------------------------------

    /// <summary>
    /// Orb casting fails while abilities are blocked.
    /// </summary>
    [HarmonyPatch(typeof(Vampirizm.Abilities.Orb.OrbCaster), "TryCast")]
    static class OrbBlockPatch
    {
        static bool Prefix(ref bool __result)
        {
            // While abilities are blocked, TryCast is skipped and reports failure through
            // __result.
            if (Player.m_localPlayer == null || !VgClient.AbilitiesBlocked) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Blocked actions and frenzy stop world interactions.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    static class InteractBlockPatch
    {
        /// <summary>
        /// Other players always pass through. The local player is stopped while actions are blocked
        /// or frenzy blocks interaction.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance) =>
            __instance != Player.m_localPlayer ||
            (!VgClient.ActionsBlocked && !FrenzyClient28.BlocksInteract());
    }

    // ----- Secondary attack with the stake in hand ------------------------------

    /// <summary>Secondary attack with the stake in the right hand tries to stake.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class StakeAttackPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Only the local player's secondary attack is considered. Anything else starts the
            // attack normally.
            if (__instance is not Player p || p != Player.m_localPlayer || !secondaryAttack)
                return true;
            if (!VgItems.Is(p.GetRightItem(), "VG_WoodenStake")) return true;
            // If TryStake does not succeed, the secondary attack goes ahead as usual. A successful
            // stake cancels the attack.
            if (!VgHunt.TryStake(p)) return true;
            __result = false;
            return false;
        }
    }

    // ----- Blood items: not for vampires, and Fen-Touched Remedy -----------------

    /// <summary>Our brews and remedies are never treated as forbidden
    /// consumables.</summary>
    [HarmonyPatch(typeof(Vampirizm.Feeding.BloodItemRegistry), nameof(Vampirizm.Feeding.BloodItemRegistry.IsForbiddenConsumable))]
    static class ForbiddenConsumablePatch
    {
        static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // This postfix only clears the forbidden flag for these items and never sets it.
            if (__result && (VgItems.IsBrew(item) || VgItems.Is(item, "VG_FenCure") || ZaltaVel.Game.Powers24.GraveBrew24.Is(item)))
                __result = false;
        }
    }

    /// <summary>
    /// Vanilla refuses to consume a brew again while its effect is active
    /// ("already affected"), which would make a second consume a silent no-op
    /// with the jar still destroyed.  Force vanilla to re-run ConsumeItem — our
    /// prefix then removes that brew's effect so it can be reapplied at its
    /// normal durations (re-consuming only refreshes time, never strengthens).
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
    static class BrewRefreshPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Any brew is reported as consumable while alive, bypassing vanilla's checks.
            // ConsumePatch then removes the running effect so it can apply afresh.
            if (!VgItems.IsBrew(item) || __instance.IsDead()) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    static class ConsumePatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player's consumption is changed. Other players and null items go to
            // vanilla.
            if (__instance != Player.m_localPlayer || item == null) return true;
            var S = VgConfig5.S;

            if (VgItems.Is(item, "VG_FenCure"))
            {
                // The cure's effect is requested from the server for vampires only. Non-vampires
                // just get a message.
                if (VgState.IsVampire(__instance))
                    VgNet.ToServer("VG_FenCure", VgNet.Pkg());
                else
                    __instance.Message(MessageHud.MessageType.Center, ZaltaVel.Logic.VgLang.T("$vg_msg_hunt_nothing_happens"));
                __result = false; // the item is not used up here
                return false;
            }

            // Sets the shared status effect's duration in seconds before vanilla applies it, e.g.
            // 5 configured minutes gives 300 s.
            if (VgItems.Is(item, "VG_Garlic") && VgEffects5.GarlicBreathSE != null)
                VgEffects5.GarlicBreathSE.m_ttl = S.GarlicBreathMinutes * 60f;

            if (VgItems.IsBrew(item))
            {
                // VgItems.Brews, VgEffects5.BrewSE and VgEffects5.BrewHashes are indexed in
                // parallel, so the brew's position picks its effect and hash.
                int i = System.Array.IndexOf(VgItems.Brews, item.m_dropPrefab.name);
                if (i >= 0 && VgEffects5.BrewSE[i] != null)
                {
                    VgEffects5.BrewSE[i].m_ttl = S.BrewMinutes * 60f;
                    var sem = __instance.GetSEMan();
                    // Removing the running effect lets vanilla apply a fresh copy, which resets
                    // its time instead of stacking.
                    if (sem.HaveStatusEffect(VgEffects5.BrewHashes[i]))
                        sem.RemoveStatusEffect(VgEffects5.BrewHashes[i], true);
                }
            }
            // Vanilla ConsumeItem still runs for garlic, brews and every other item.
            return true;
        }
    }

    /// <summary>Vampires cannot place the consecrated font.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    static class FontPlacementPatch
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null) return true;
            // Placement of any other piece, by non-vampires or by other players, goes to vanilla.
            if (Utils.GetPrefabName(piece.gameObject) != "VG_ConsecratedFont") return true;
            if (!VgState.IsVampire(__instance)) return true;
            __instance.Message(MessageHud.MessageType.Center, ZaltaVel.Logic.VgLang.T("$vg_msg_hunt_cannot_place"));
            __result = false;
            return false;
        }
    }

    // ----- Holy water ------------------------------------------------------------

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class HolyWaterHitPatch
    {
        static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            try
            {
                // Runs before OnHit, so m_didHit is still false on the first hit and the splash
                // happens at most once per projectile.
                if (__instance == null) return;
                if (__instance.m_owner == null || __instance.m_owner != Player.m_localPlayer) return;
                if (__instance.m_didHit) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "VG_HolyWater_projectile")
                    return;
                VgHunt.HolySplash(hitPoint);
            }
            catch (System.Exception ex)
            {
                // A failing splash is logged and swallowed, so OnHit still runs.
                Plugin.Log.LogWarning("Holy water splash failed: " + ex.Message);
            }
        }
    }

    // ----- Trader stock ----------------------------------------------------------

    internal static class Traders
    {
        internal const string Haldor = "Haldor", BogWitch = "BogWitch";

        /// <summary>
        /// A null trader maps to an empty name that matches neither constant.
        /// </summary>
        internal static string Of(Trader t) =>
            t == null ? "" : Utils.GetPrefabName(t.gameObject);

        internal static Trader.TradeItem Item(string prefab, int stack, int price)
        {
            // Returns null when ObjectDB is not ready or the prefab has no ItemDrop. The stock
            // lists filter these nulls out.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return null;
            // An empty required global key makes the entry available without any world progress
            // key.
            return new Trader.TradeItem
            {
                m_prefab = drop, m_stack = stack, m_price = price,
                m_requiredGlobalKey = ""
            };
        }

        /// <summary>
        /// Silver arrows are sold in stacks of 20, and every other entry in stacks of 1.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Trader.TradeItem> HaldorStock() =>
            new[] { Item("VG_WoodenStake", 1, 20), Item("VG_Garlic", 1, 5),
                    Item("VG_GarlicSeeds", 1, 10), Item("VG_HolyWater", 1, 40),
                    Item("ArrowSilver", 20, 40) }
            .Where(i => i != null);

        internal static System.Collections.Generic.IEnumerable<Trader.TradeItem> BogWitchStock() =>
            new[] { Item("VG_HolyWater", 1, 50),
                    Item(VgItems.Brews[0], 1, 60), Item(VgItems.Brews[1], 1, 60),
                    Item(VgItems.Brews[2], 1, 60), Item(VgItems.Brews[3], 1, 60),
                    Item("VG_FenCure", 1, 200) }
            .Where(i => i != null);
    }

    /// <summary>Haldor refuses to trade with vampires when configured to.</summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    static class TraderRefusalPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Held interactions and every trader other than Haldor are never refused.
            if (hold || Traders.Of(__instance) != Traders.Haldor) return true;
            if (!VgConfig5.S.HaldorRefusesVampires) return true;
            // Refusal applies only to the local player, and only if that player is a vampire.
            if (!(character is Player p) || p != Player.m_localPlayer || !VgState.IsVampire(p)) return true;
            p.Message(MessageHud.MessageType.Center, ZaltaVel.Logic.VgLang.T("$vg_msg_client_haldor_refuses"));
            __result = false;
            return false;
        }
    }

    /// <summary>Add the vampire gear to the two humans-side merchants.</summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    static class TraderStockPatch
    {
        static void Postfix(Trader __instance, ref System.Collections.Generic.List<Trader.TradeItem> __result)
        {
            try
            {
                string name = Traders.Of(__instance);
                if (name == Traders.Haldor)
                {
                    // With vanilla stock turned off, Haldor's list is replaced by a new empty one,
                    // so only the vampire gear is offered.
                    if (!VgConfig5.S.HaldorKeepVanillaStock)
                        __result = new System.Collections.Generic.List<Trader.TradeItem>();
                    __result.AddRange(Traders.HaldorStock());
                }
                else if (name == Traders.BogWitch)
                {
                    // The Bog Witch's list is copied before appending, so the list vanilla
                    // returned is left unchanged.
                    __result = new System.Collections.Generic.List<Trader.TradeItem>(__result);
                    __result.AddRange(Traders.BogWitchStock());
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed. The list built so far is kept as the result.
                Plugin.Log.LogWarning("Trader stock patch failed: " + ex.Message);
            }
        }
    }

    // ----- Main Menu → Controls: our buttons ------------------------------------

    [HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.Initialize))]
    [HarmonyAfter("com.igentuman.vampirizm")]
    static class ControlsMenuPatch
    {
        /// <summary>
        /// Runs before Initialize and after that mod's patches, so its rows are already in m_keys
        /// and the added rows follow them.
        /// </summary>
        static void Prefix(KeyboardMouseSettings __instance)
        {
            try
            {
                var keys = __instance.m_keys;
                // Two rows are needed to measure the spacing between rows.
                if (keys == null || keys.Count < 2) return;

                var template = keys[keys.Count - 1];
                var prior = keys[keys.Count - 2];
                if (template?.m_keyTransform == null || prior?.m_keyTransform == null) return;

                // The step is the offset from the second-to-last row to the last one. Each new row
                // is placed one step below the one before it.
                Vector2 step = template.m_keyTransform.anchoredPosition - prior.m_keyTransform.anchoredPosition;
                // A step that is near zero or mostly horizontal is replaced by a move down of one
                // row height plus 4, e.g. a height of 30 gives (0, -34).
                if (step.sqrMagnitude < 1f || Mathf.Abs(step.x) > Mathf.Abs(step.y))
                    step = new Vector2(0f, -template.m_keyTransform.rect.height - 4f); // stack vertically

                KeySetting previous = template;
                for (int i = 0; i < VgInput.RowButtons.Length; i++)
                {
                    string button = VgInput.RowButtons[i];
                    string label = VgText.L(VgInput.RowLabels[i]);
                    // Buttons already in the list are skipped, so calling Initialize again does
                    // not add duplicate rows.
                    if (keys.Any(k => k.m_keyName == button)) continue;

                    var go = Object.Instantiate(previous.m_keyTransform.gameObject,
                        previous.m_keyTransform.parent);
                    go.name = "VgControl_" + button;
                    var rt = (RectTransform)go.transform;
                    rt.anchoredPosition = previous.m_keyTransform.anchoredPosition + step;
                    var clonedButton = go.GetComponentInChildren<Button>();
                    foreach (var text in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    {
                        // Text under the cloned button shows the bound key and is left unchanged.
                        // Every other text gets the action label.
                        if (clonedButton != null && text.transform.IsChildOf(clonedButton.transform))
                            continue;   // keep the clicked key name as its label

                        // Remove copied localization components too: Localize
                        // can otherwise overwrite this action row.
                        foreach (var component in text.GetComponents<MonoBehaviour>())
                        {
                            if (component != null && component.GetType().Name == "Localize")
                                Object.DestroyImmediate(component);
                        }
                        text.text = label;
                    }

                    // The new row shares the template row's blocked buttons.
                    var setting = new KeySetting
                    {
                        m_keyName = button,
                        m_keyTransform = rt,
                        m_blockedButtons = template.m_blockedButtons
                    };
                    keys.Add(setting);
                    previous = setting;
                }

                // Recompute the row count so the new rows can be scrolled to.
                int columns = Mathf.Max(1, __instance.m_keyCols);
                // Row count is the key count divided by the columns, rounded up, e.g. 23 keys in 2
                // columns gives 12 rows. Max(1, ...) guards against zero columns.
                __instance.m_keyRows = Mathf.CeilToInt(keys.Count / (float)columns);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not add controls menu rows: " + ex.Message);
            }
        }
    }
}
