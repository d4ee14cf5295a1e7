/*
 * Connects the vampire rules to the Legends class mod: it installs the Harmony patches, removes
 * refused classes from a vampire, and marks the local player's casts so their heals and hits can
 * be handled as holy. Ability and heal methods open a LegendsScope for the local caster.
 * Projectiles and area effects created inside a scope are remembered in LegendsTracked, so their
 * later hits open it again. A Purge records in LegendsPurge which characters its heals reached,
 * then burns the vampires it missed. ClientUpdate runs each client tick and GuardNow after each
 * Legends class write; both end in Guard, which resets the class, clears its effects and
 * re-registers the player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Holy;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Legends
{
    // Valheim Legends support: keeps refused classes off vampires and turns holy class heals into damage against them.
    internal static class LegendsModule
    {
        /// <summary>
        /// Turns the per-tick vampire flag into transitions; only Embraced is used here, to
        /// timestamp the embrace.
        /// </summary>
        private static readonly VampireStatusTracker Status = new VampireStatusTracker();
        /// <summary>
        /// The class value Publish last wrote to the ZDO; Publish writes only when the class it
        /// reads differs from this.
        /// </summary>
        private static int _publishedClass = int.MinValue;
        /// <summary>
        /// Negative infinity makes Time.time minus this infinite, so no embrace window is open
        /// before the first embrace. Example: embraced at 100 s, a check at 108 s gives 8 &lt;= 10,
        /// inside the window; a check at 111 s falls outside it.
        /// </summary>
        private static float _embracedAt = float.NegativeInfinity;

        /// <summary>
        /// Label under which the Dying Light reorder appears in the skipped list of the summary.
        /// </summary>
        internal const string DyingLightLabel = "Dying Light first";
        // True while this mod rewrites Legends' class; the rewrite and its postfix must not loop.
        private static bool _rewriting;
        // True while a vampire's class is being removed, so clearing the class's own skills cannot raise another removal.
        private static bool _guarding;
        /// <summary>
        /// Guards the HealApi.Converted subscription, so repeated InstallPatches calls add
        /// LegendsPurge.Note only once.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Seconds after an embrace during which Guard tells the class rules that the embrace is
        /// recent.
        /// </summary>
        private const float EmbraceWindow = 10f;

        /// <summary>
        /// Every patch class this module installs; InstallPatches counts these plus one for the
        /// Dying Light reorder when it builds its summary.
        /// </summary>
        internal static System.Type[] Patches
        {
            get
            {
                return new System.Type[]
                {
                    typeof(LegendsOfferingPatch), typeof(LegendsCheatClassPatch), typeof(LegendsClassWriteGuardPatch),
                    typeof(LegendsAbilityScopePatch), typeof(LegendsHealScopePatch), typeof(LegendsPurgeKeepPatch),
                    typeof(LegendsProjectileSetupPatch), typeof(LegendsProjectileHitPatch), typeof(LegendsAoeSetupPatch),
                    typeof(LegendsAoeHitPatch), typeof(LegendsEnemyPatch), typeof(LegendsHolyDamagePatch), typeof(LegendsHealingEffectPatch),
                    typeof(LegendsDebuffPvpPatch), typeof(LegendsDebuffPvpObjectPatch)
                };
            }
        }

        internal static void InstallPatches(HarmonyLib.Harmony harmony)
        {
            // Heal patches are installed first and on their own, so a failure there is logged
            // without stopping the Legends patches.
            try { HealModule.InstallPatches(harmony); }
            catch (Exception e) { Plugin.Log.LogError("Heal direction patches failed: " + e.Message); }

            if (!_subscribed) { HealApi.Converted += LegendsPurge.Note; _subscribed = true; }

            System.Type[] all = Patches;
            if (!LegendsInterop.Installed)
            {
                // Without Legends nothing is patched, and the summary reports zero of all.Length +
                // 1 hooks.
                HealthHooks.Report("patches", LegendsHookRules.SummaryLine(false, "", all.Length + 1, 0, null));
                return;
            }

            int on = 0;
            foreach (System.Type t in all)
            {
                // Each class is patched separately so one failure doesn't stop the rest; it counts
                // as on only if its Prepare recorded it as installed, because a Prepare returning
                // false makes Patch do nothing.
                try { harmony.CreateClassProcessor(t).Patch(); if (LegendsInterop.HookInstalled(t.Name)) on++; }
                catch (Exception e) { LegendsInterop.HookFailed(t.Name, e); }
            }

            List<string> skipped = LegendsInterop.Skipped();
            // A missing config entry is treated as on.
            if (VgConfig24C.DyingLightFirst == null || VgConfig24C.DyingLightFirst.Value)
            {
                string why = RaiseDyingLight(harmony);
                // A null reason means the reorder either succeeded or was not needed, and it
                // counts as one more active hook.
                if (why == null) on++; else skipped.Add(DyingLightLabel + " (" + why + ")");
            }
            else skipped.Add(DyingLightLabel + " (off: [Legends] DyingLightFirst = false)");

            string line = LegendsHookRules.SummaryLine(true, LegendsInterop.Version, all.Length + 1, on, skipped);
            HealthHooks.Report("patches", line);
            // The summary is logged as a warning whenever any hook was skipped.
            if (skipped.Count > 0) Plugin.Log.LogWarning(line); else Plugin.Log.LogInfo(line);

            // Compared with true, so a null answer (the option could not be read) adds no report.
            if (LegendsInterop.EnforceConfigClass() == true)
                HealthHooks.Report("patches", "Valheim Legends: its server option vl_svr_enforceConfigClass is ON (P-VAMP-24 C9 says it stays off); Blóðætt still removes Priest and Valkyrie from vampires.");
        }

        // Moves Legends' Character.CheckDeath prefix ahead of ours when the rules ask for it. The lift unpatches and
        // re-registers it Harmony's way, keeping its Before and After; if re-registering fails it is put back at its old priority.
        private static string RaiseDyingLight(HarmonyLib.Harmony ours)
        {
            // Returns null on success or when no move is needed; otherwise it returns a short
            // reason that InstallPatches adds to the skipped list.
            System.Reflection.MethodInfo theirs = LegendsInterop.OnDeathPrefix;
            if (theirs == null) return "member not found";
            System.Reflection.MethodInfo target = HarmonyLib.AccessTools.DeclaredMethod(typeof(Character), "CheckDeath");
            if (target == null) return "Character.CheckDeath not found";
            HarmonyLib.Patch entry = null;
            // Highest priority among this mod's own prefixes on CheckDeath; it stays int.MinValue
            // when there are none.
            int ourPriority = int.MinValue;
            try
            {
                // If the patch info can't be read, the move is abandoned before anything changes.
                HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(target);
                if (info != null)
                    foreach (HarmonyLib.Patch p in info.Prefixes)
                    {
                        // Their entry is found by reference equality on the MethodInfo; every
                        // other prefix owned by this Harmony id feeds the maximum.
                        if (p.PatchMethod == theirs) entry = p; else if (p.owner == ours.Id) ourPriority = Math.Max(ourPriority, p.priority);
                    }
            }
            catch (Exception e) { return "patch info unreadable: " + e.GetBaseException().Message; }
            // Nothing can be moved when their prefix isn't on CheckDeath.
            if (entry == null) return "its prefix is not installed";
            // The rules compare their priority with ours; when no raise is needed, that counts as
            // success.
            if (!LegendsDyingLightRules24.NeedsRaise(entry.priority, ourPriority)) return null;
            // A Harmony instance with their id, so the unpatch removes only their method and the
            // new patch is recorded under their owner again.
            HarmonyLib.Harmony owner = new HarmonyLib.Harmony(entry.owner);
            try { owner.Unpatch(target, theirs); }
            catch (Exception e) { return "could not lift it: " + e.GetBaseException().Message; }
            try
            {
                // Harmony runs higher-priority prefixes first, and 1000 is above its named
                // priorities; Before and After are carried over from the old entry.
                owner.Patch(target, prefix: new HarmonyLib.HarmonyMethod(theirs, 1000, entry.before, entry.after));
                Plugin.Log.LogInfo(string.Format("Valheim Legends: Dying Light now runs before Blóðætt's death hooks (priority {0} -> {1}).", entry.priority, 1000));
                return null;
            }
            catch (Exception e)
            {
                // Puts the prefix back at its old priority; if that also fails, the error is
                // dropped and the returned reason reports the first failure.
                try { owner.Patch(target, prefix: new HarmonyLib.HarmonyMethod(theirs, entry.priority, entry.before, entry.after)); }
                catch { }
                return "re-registering failed, left where it was: " + e.GetBaseException().Message;
            }
        }

        // ---- watching & guarding ----

        private static Player Local { get { return Player.m_localPlayer; } }

        // Client tick: react to vampirism and to whatever the other mod wrote.
        internal static void ClientUpdate(Player p)
        {
            // Does nothing unless Legends is present; LocalClassesOff is read every tick so that
            // Status sees each change.
            if (p == null || !LegendsInterop.Present) return;
            bool on = ClassModGate.LocalClassesOff(p);
            if (Status.Observe(on) == VampireTransition.Embraced) _embracedAt = Time.time;

            object vp = LegendsInterop.VlPlayer();
            int cls = LegendsInterop.ClassOf(vp);
            string name = LegendsInterop.NameOf(vp);
            // Guard runs only for a valid class (>= 0) on a Legends record whose name belongs to
            // this player.
            if (vp != null && cls >= 0 && LegendsClassRules24.BelongsTo(name, p.GetPlayerName())) Guard(p, vp, name, cls, on);

            // The class is read again because Guard may just have reset it to 0; a missing record
            // publishes -1.
            Publish(p, vp == null ? -1 : LegendsInterop.ClassOf(vp));
        }

        // Immediate path: called when a Legends class write ends, so the removal lands in the same call.
        internal static void GuardNow()
        {
            Player p = Local;
            if (p == null) return;
            object vp = LegendsInterop.VlPlayer();
            string name = LegendsInterop.NameOf(vp);
            // Same ownership check as ClientUpdate, but the vampire flag is read now rather than
            // taken from the tick.
            if (vp == null || !LegendsClassRules24.BelongsTo(name, p.GetPlayerName())) return;
            Guard(p, vp, name, LegendsInterop.ClassOf(vp), ClassModGate.LocalClassesOff(p));
        }

        private static void Guard(Player p, object vp, string name, int current, bool vampire)
        {
            // _guarding stops re-entry: Rewrite calls UpdateVLPlayer, and the write-guard
            // finalizer on that method calls GuardNow again.
            if (_guarding || current < 0) return;
            // Example: an embrace 4 s ago passes true as the third argument, since 4 <= 10; the
            // rules then decide whether the class is removed.
            LegendsGuardStep step = LegendsClassRules24.Guard(vampire, current, Time.time - _embracedAt <= EmbraceWindow);
            if (step.Action != LegendsGuardAction.Remove) return;

            _guarding = true;
            try
            {
                // Class 0 is the no-class value elsewhere here (see LocalClass and
                // LocalHealIsHoly); it is written first so the later steps see no class.
                LegendsInterop.SetClassEverywhere(vp, name, 0);
                RemoveClassEffects(p, step.Removed);
                // Legends' channeling and dash-charge flags are forced off along with the class.
                LegendsInterop.SetBool(LegendsInterop.IsChannelingField, false);
                LegendsInterop.SetBool(LegendsInterop.IsChargingDashField, false);
                // Re-registers the player through UpdateVLPlayer once the class and its effects
                // are cleared.
                Rewrite(p);
                LegendsMessages.Show(step.Message);
                Plugin.Log.LogInfo("Valheim Legends: vampire, class " + LegendsClasses.Name(step.Removed) + " removed for good (vampires cannot be Priest or Valkyrie; choose another class at the altar).");
            }
            catch (Exception e) { LegendsInterop.WarnOnce("guard", "Valheim Legends: removing a Priest/Valkyrie class from a vampire failed (not reported again): " + e.GetBaseException().Message); }
            finally { _guarding = false; }
        }

        /// <summary>
        /// Removes each status effect whose Legends effect type the rules tie to the removed class;
        /// any error is swallowed so that Guard carries on.
        /// </summary>
        private static void RemoveClassEffects(Player p, int removed)
        {
            try
            {
                SEMan se = p.GetSEMan();
                // Snapshot before mutating.
                foreach (StatusEffect e in new List<StatusEffect>(se.GetStatusEffects()))
                    if (LegendsClassRules24.BelongsToRemovedClass(removed, LegendsInterop.LegendsEffectType(e)))
                        se.RemoveStatusEffect(e, true);
            }
            catch { }
        }

        private static void Rewrite(Player p)
        {
            MethodInfo update = LegendsInterop.UpdateVLPlayer;
            // _rewriting blocks a nested Rewrite; a missing UpdateVLPlayer or a missing player
            // makes this a no-op.
            if (_rewriting || update == null || p == null) return;
            _rewriting = true;
            // A static method invoked by reflection with the player as its only argument; its
            // exceptions arrive wrapped, so GetBaseException is used for the message.
            try { update.Invoke(null, new object[] { p }); }
            catch (Exception e) { LegendsInterop.WarnOnce("rewrite", "Valheim Legends: re-registering the class failed (not reported again): " + e.GetBaseException().Message); }
            finally { _rewriting = false; }
        }

        private static void Publish(Player p, int cls)
        {
            // An unchanged class costs nothing.
            if (cls == _publishedClass) return;
            ZDO z = VgState.Zdo(p);
            // Only the owner of the ZDO writes to it; otherwise _publishedClass stays as it was,
            // so the next tick tries again.
            if (z == null || !z.IsOwner()) return;
            z.Set("vg_legends_class", cls);
            _publishedClass = cls;
        }

        /// <summary>
        /// Returns every static piece of this module to its start state; clearing _holyText and
        /// _debuffText makes the next HolyClasses and Debuffs read parse again.
        /// </summary>
        internal static void Reset()
        {
            Status.Reset();
            _publishedClass = int.MinValue;
            _embracedAt = float.NegativeInfinity;
            LegendsScope.Reset();
            LegendsTracked.Clear();
            LegendsPurge.Reset();
            _holyText = null;
            _debuffText = null;
        }

        internal static void Release()
        {
            // Only closes open scopes and any Purge, and swallows errors.
            try { LegendsScope.Reset(); LegendsPurge.Reset(); } catch { }
        }

        // ---- the cleric's classes ----

        // Parsed once per setting text; unknown names are reported, so a typo is never silent.
        private static HashSet<int> _holy = new HashSet<int>();
        private static string _holyText;

        internal static HashSet<int> HolyClasses
        {
            get
            {
                // A missing config entry falls back to the default list text, which is parsed and
                // cached like a configured value.
                string t = VgConfig23V.HolyClasses?.Value ?? "Priest, Valkyrie, Shaman";
                // The text is parsed again only when it changes; the first read always parses
                // because _holyText starts as null.
                if (t != _holyText)
                {
                    List<string> unknown = new List<string>();
                    _holy = LegendsClasses.ParseList(t, unknown);
                    _holyText = t;
                    if (unknown.Count > 0) Plugin.Log.LogWarning("[Legends] HolyClasses: unknown class name(s) ignored: " + string.Join(", ", unknown));
                }
                return _holy;
            }
        }

        /// <summary>
        /// A missing config entry counts as true.
        /// </summary>
        internal static bool SpiritIsHoly { get { return VgConfig23V.SpiritDamageIsHoly == null || VgConfig23V.SpiritDamageIsHoly.Value; } }

        internal static int LocalClass()
        {
            int c = LegendsInterop.ClassOf(LegendsInterop.VlPlayer());
            // Negative class values collapse to 0, the no-class value.
            return (c >= 0) ? c : 0;
        }

        /// <summary>
        /// Returns 0 unless the local player counts as human.
        /// </summary>
        internal static int LocalHumanClass() { return ClassModGate.LocalIsHuman(Local) ? LocalClass() : 0; }

        // The heal direction is decided from the caster's own class.
        internal static bool LocalHealIsHoly()
        {
            int c = LocalClass();
            // Class 0 is never holy, whatever the parsed set holds.
            return c != 0 && HolyClasses.Contains(c);
        }

        internal static HashSet<string> Debuffs
        {
            get
            {
                string t = VgConfig24C.DebuffEffects?.Value ?? "SE_Weaken, SE_Charm, SE_Slow";
                // Uses the same cache-by-text approach as HolyClasses, without the warning for
                // unknown names.
                if (t != _debuffText) { _debuffs = LegendsBuffRules24.ParseTypeList(t); _debuffText = t; }
                return _debuffs;
            }
        }
        /// <summary>
        /// Ordinal comparison, so effect type names must match case exactly.
        /// </summary>
        private static HashSet<string> _debuffs = new HashSet<string>(System.StringComparer.Ordinal);
        private static string _debuffText;
    }

    // ---- ability effect scopes ----

    // Scope entered by whole-ability and heal patches for the local player's own casts.
    internal static class LegendsScope
    {
        /// <summary>
        /// Nesting depth of open scopes; _heal counts how many of them are heal scopes.
        /// </summary>
        private static int _depth;
        private static int _heal;
        internal static bool Active { get { return _depth > 0; } }
        internal static bool Heal { get { return _heal > 0; } }

        internal static void Enter(bool heal) { _depth++; if (heal) _heal++; }
        /// <summary>
        /// Both counters stop at zero, so an extra Exit can't push them negative.
        /// </summary>
        internal static void Exit(bool heal) { if (_depth > 0) _depth--; if (heal && _heal > 0) _heal--; }
        internal static void Reset() { _depth = 0; _heal = 0; }

        // The local player only. Returns whether it was entered, for the saved state the Finalizer's pop reads.
        internal static bool EnterFor(Player local, bool heal)
        {
            // Compares by reference with the current local player; any other caster enters nothing
            // and gets false, so its finalizer closes nothing.
            if (local == null || (object)local != (object)Player.m_localPlayer) return false;
            Enter(heal);
            // Paired with HealApi.End in ExitFor; the holy flag comes from the caster's class at
            // the moment of entry.
            HealApi.Begin(local, LegendsModule.LocalHealIsHoly());
            return true;
        }

        internal static void ExitFor(bool heal)
        {
            // Closes in the reverse order of EnterFor.
            HealApi.End();
            Exit(heal);
        }
    }

    // Objects raised inside a scope, by instance id; stale entries are pruned once the table grows large.
    internal static class LegendsTracked
    {
        /// <summary>
        /// Maps an instance id to the Time.time at which it was last added.
        /// </summary>
        private static readonly Dictionary<int, float> Ids = new Dictionary<int, float>();

        internal static void Add(UnityEngine.Object o)
        {
            if (o == null) return;
            float now = Time.time;
            // Pruning runs only past 256 entries. Entries older than 60 s go first, and if more
            // than 256 still remain the whole table is cleared. Example: 300 entries with 50 old
            // leave 250; with only 20 old, 280 remain and all are dropped.
            if (Ids.Count > 256)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> kv in Ids) if (now - kv.Value > 60f) stale.Add(kv.Key);
                foreach (int id in stale) Ids.Remove(id);
                if (Ids.Count > 256) Ids.Clear();
            }
            // Adding an object again refreshes its timestamp.
            Ids[o.GetInstanceID()] = now;
        }

        /// <summary>
        /// Unity's null check also treats destroyed objects as null; an empty table answers without
        /// a lookup.
        /// </summary>
        internal static bool Has(UnityEngine.Object o) { return o != null && Ids.Count > 0 && Ids.ContainsKey(o.GetInstanceID()); }

        internal static void Clear() { Ids.Clear(); }
    }

    // A Purge's area: vampires in range that no heal reached are burned once the Purge ends.
    internal static class LegendsPurge
    {
        private static int _depth;
        private static Vector3 _center;
        private static float _radius;
        /// <summary>
        /// Instance ids of characters that a heal reached during the open Purge, filled by Note
        /// through HealApi.Converted.
        /// </summary>
        private static readonly HashSet<int> Reached = new HashSet<int>();

        internal static bool Active { get { return _depth > 0; } }

        internal static void Begin(Vector3 center, float radius)
        {
            // A nested Begin only deepens the count; the center and radius come from the outermost
            // Begin.
            if (_depth++ > 0) return;
            _center = center;
            // NaN becomes 0 and the radius is held to the range 0..60; for example, 75 becomes 60
            // and -3 becomes 0.
            _radius = float.IsNaN(radius) ? 0f : Mathf.Clamp(radius, 0f, 60f);
            Reached.Clear();
        }

        internal static void Note(Character c, HealOutcome o)
        {
            // The outcome is not checked: any conversion reported while a Purge is open marks that
            // character as reached.
            if (_depth > 0 && c != null) Reached.Add(c.GetInstanceID());
        }

        internal static void End(Player caster)
        {
            // Only the outermost End runs Light; an End without a matching Begin does nothing.
            if (_depth == 0 || --_depth > 0) return;
            try { Light(caster); }
            catch (Exception e) { LegendsInterop.WarnOnce("purge", "Valheim Legends: Purge light on vampires failed (not reported again): " + e.Message); }
            // Cleared even after a failed Light, so the next Purge starts empty.
            Reached.Clear();
        }

        private static void Light(Player caster)
        {
            // Needs a human caster with a holy class and a positive radius; a radius of 0 from NaN
            // or clamping stops here.
            if (caster == null || !ClassModGate.LocalIsHuman(caster) || !LegendsModule.LocalHealIsHoly() || !(_radius > 0f)) return;
            float heal = LegendsInterop.PurgeHeal();
            // The negated comparison also rejects NaN.
            if (!(heal > 0f)) return;
            HealApi.Caster source = HealApi.Make(caster, true);
            List<Character> around = new List<Character>();
            Character.GetCharactersInRange(_center, _radius, around);
            int hurt = 0;
            foreach (Character c in around)
            {
                // The caster and every character a heal already reached are skipped.
                if (c == null || (object)c == (object)caster || Reached.Contains(c.GetInstanceID())) continue;
                Player pl = c as Player;
                // Players use the client-side holy test, and other characters use the NPC one.
                if ((object)pl != null ? HolyClient.IsHolyTarget(pl) : HolyNpc.IsHolyTarget(c))
                {
                    // The Purge's heal amount is dealt as holy damage instead.
                    HealApi.Deliver(source, c, heal, HealOutcome.HolyDamage);
                    hurt++;
                }
            }
            if (hurt > 0) Plugin.Log.LogInfo(string.Format("Valheim Legends: Purge light hurt {0} vampire(s) it did not heal.", hurt));
        }

        internal static void Reset() { _depth = 0; Reached.Clear(); }
    }

    // Messages shown at most once a second.
    internal static class LegendsMessages
    {
        private static float _next;

        internal static void Show(string token)
        {
            // Calls made within a second of the last shown message are dropped, not queued.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            VgClient.Show(token);
        }
    }

    /// <summary>
    /// Opens a non-heal scope around each Legends ability method the lookup resolves, for the local
    /// caster only.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendsAbilityScopePatch
    {
        private static IEnumerable<MethodBase> Targets()
        {
            foreach (AbilityEntry a in LegendsInterop.AbilityEntries)
            {
                // Entries the lookup can't resolve are skipped.
                MethodInfo m = LegendsInterop.M(a.Type, a.Method, a.Params, typeof(Player));
                if (m != null) yield return m;
            }
        }

        private static bool Prepare()
        {
            bool any = false;
            foreach (AbilityEntry a in LegendsInterop.AbilityEntries)
            {
                bool present = LegendsInterop.M(a.Type, a.Method, a.Params, typeof(Player)) != null;
                // Each missing ability is reported on its own; the patch as a whole counts as
                // installed when any one of them exists.
                if (!present) LegendsInterop.Hook("ability scope " + a.Type + "." + a.Method, false);
                any |= present;
            }
            return LegendsInterop.Hook("LegendsAbilityScopePatch", any);
        }
        private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }

        /// <summary>
        /// __state tells the finalizer whether a scope was actually entered.
        /// </summary>
        private static void Prefix(Player __0, out bool __state) { __state = LegendsScope.EnterFor(__0, false); }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            // The finalizer runs even when the ability throws, so the scope is always closed, and
            // the exception is passed on.
            if (__state) LegendsScope.ExitFor(false);
            return __exception;
        }
    }

    /// <summary>
    /// Opens a heal scope around the Legends heal and Purge area methods; a Purge also opens a
    /// LegendsPurge area.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendsHealScopePatch
    {
        private static IEnumerable<MethodBase> Targets()
        {
            if (LegendsInterop.HealNearby != null) yield return LegendsInterop.HealNearby;
            if (LegendsInterop.PurgeNearby != null) yield return LegendsInterop.PurgeNearby;
        }

        private static bool Prepare()
        {
            return LegendsInterop.Hook("LegendsHealScopePatch", LegendsInterop.HealNearby != null || LegendsInterop.PurgeNearby != null);
        }
        private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }

        private static void Prefix(MethodBase __originalMethod, Player __0, float __1, out bool __state)
        {
            __state = LegendsScope.EnterFor(__0, true);
            // Uses __1 as the Purge radius and the caster's position as its center, only when a
            // scope was entered.
            if (__state && __originalMethod == LegendsInterop.PurgeNearby) LegendsPurge.Begin(__0.transform.position, __1);
        }

        private static Exception Finalizer(MethodBase __originalMethod, Player __0, bool __state, Exception __exception)
        {
            // Nothing was entered, so nothing is closed.
            if (!__state) return __exception;
            // The scope must close even if our own bookkeeping throws.
            try { if (__originalMethod == LegendsInterop.PurgeNearby) LegendsPurge.End(__0); } catch { }
            LegendsScope.ExitFor(true);
            return __exception;
        }
    }

    // While a Purge runs, a vampire's status effects are not removed by it.
    [HarmonyPatch(typeof(SEMan), "RemoveStatusEffect", new Type[] { typeof(int), typeof(bool) })]
    internal static class LegendsPurgeKeepPatch
    {
        private static bool Prepare() { return LegendsInterop.Hook("LegendsPurgeKeepPatch", true); }

        // ___m_character is the SEMan's own character; setting __result to false tells the caller
        // that nothing was removed.
        private static bool Prefix(Character ___m_character, ref bool __result)
        {
            if (!LegendsPurge.Active) return true;
            if (!HolyNpc.IsVampire(___m_character)) return true;
            __result = false;
            return false;
        }
    }

    // Projectiles and area effects the local player raises inside a scope are tracked, so their later hits run in a scope too.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class LegendsProjectileSetupPatch
    {
        private static bool Prepare() { return LegendsInterop.Hook("LegendsProjectileSetupPatch", true); }

        private static void Postfix(Projectile __instance, Character __0)
        {
            // __0 is the projectile's owner; only projectiles created by the local player while a
            // scope is open are tracked.
            if (LegendsScope.Active && __0 != null && __0 == Player.m_localPlayer) LegendsTracked.Add(__instance);
        }
    }

    [HarmonyPatch]
    internal static class LegendsProjectileHitPatch
    {
        /// <summary>
        /// Resolved by its exact parameter list; when that overload is absent, Prepare declines the
        /// patch.
        /// </summary>
        private static MethodBase Target { get { return AccessTools.DeclaredMethod(typeof(Projectile), "OnHit", new Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }); } }

        private static bool Prepare() { return LegendsInterop.Hook("LegendsProjectileHitPatch", Target != null); }

        private static MethodBase TargetMethod() { return Target; }

        private static void Prefix(Projectile __instance, out bool __state)
        {
            // Short-circuit evaluation means untracked projectiles never call EnterFor, so __state
            // stays false and no scope is closed later.
            __state = LegendsTracked.Has(__instance) && LegendsScope.EnterFor(Player.m_localPlayer, false);
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state) LegendsScope.ExitFor(false);
            return __exception;
        }
    }

    /// <summary>
    /// Tracks area effects the same way the projectile setup patch tracks projectiles.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class LegendsAoeSetupPatch
    {
        private static bool Prepare() { return LegendsInterop.Hook("LegendsAoeSetupPatch", true); }

        private static void Postfix(Aoe __instance, Character __0)
        {
            if (LegendsScope.Active && __0 != null && __0 == Player.m_localPlayer) LegendsTracked.Add(__instance);
        }
    }

    [HarmonyPatch]
    internal static class LegendsAoeHitPatch
    {
        private static IEnumerable<MethodBase> Targets()
        {
            // Both the hit and its should-hit check are scoped, so a tracked area effect is inside
            // the scope for its target filtering too.
            MethodInfo hit = AccessTools.DeclaredMethod(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) });
            MethodInfo should = AccessTools.DeclaredMethod(typeof(Aoe), "ShouldHit", new Type[] { typeof(Collider) });
            if (hit != null) yield return hit;
            if (should != null) yield return should;
        }

        private static bool Prepare()
        {
            // True when at least one of the two methods exists.
            foreach (MethodBase mb in Targets()) return LegendsInterop.Hook("LegendsAoeHitPatch", true);
            return LegendsInterop.Hook("LegendsAoeHitPatch", false);
        }
        private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }

        private static void Prefix(Aoe __instance, out bool __state)
        {
            // The same as the projectile hit prefix: only a tracked area effect enters a scope.
            __state = LegendsTracked.Has(__instance) && LegendsScope.EnterFor(Player.m_localPlayer, false);
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state) LegendsScope.ExitFor(false);
            return __exception;
        }
    }

    // ---- enemy ----

    // Inside a non-heal scope, a holy target may be forced to count as the local caster's enemy.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class LegendsEnemyPatch
    {
        private static bool Prepare() { return LegendsInterop.Hook("LegendsEnemyPatch", true); }

        private static void Postfix(Character __0, Character __1, ref bool __result)
        {
            // Only a false result can be changed, and only inside an open non-heal scope.
            if (__result || !LegendsScope.Active || LegendsScope.Heal) return;
            try
            {
                Player local = Player.m_localPlayer;
                // Only the local player as the first argument is considered.
                if (local == null || __0 != local) return;
                int human = LegendsModule.LocalHumanClass();
                // The rules decide from whether the caster is human, whether the target is holy,
                // and whether the caster's class qualifies; any error leaves the result false.
                __result = LegendsHolyRules.ForceEnemy(false, true, false,
                    human != 0, HolyClient.IsHolyTarget(__1),
                    LegendsHolyRules.CasterQualifies(human, LegendsModule.HolyClasses, LegendsModule.SpiritIsHoly));
            }
            catch { }
        }
    }
}
