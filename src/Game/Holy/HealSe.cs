/*
 * Tracks who caused a healing status effect and carries that caster to the target's owner. On the
 * casting client, the AddStatusEffect prefixes call HealSe.OnAdding. It either stores an entry in
 * Book directly or sends a note that HealServer.OnSeCaster checks and forwards to HealSe.OnNote on
 * the owner. On the owner, the add patches take the entry from Book and bind it to the effect
 * instance through OnOwnerAdd, EndAdd and OnOwnerAddHash. The Setup, ResetTime and
 * UpdateStatusEffect scopes then expose it through Enter and TryCaster. HealServer also gates
 * heal-damage reports, and HealModule installs the patches, RPCs and resets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy;

// Who caused a healing status effect on someone else, consumed on the target's owner.
//
// A heal added inside a HealApi scope is noted in the book: directly when this
// client owns the target, else through the server, which forwards the note to
// the owner. The owner binds the note to the effect it adds and reads it back
// while that effect sets up, resets or ticks.
internal static class HealSe
{
    /// <summary>
    /// Set by the first binding and cleared only by Reset; while false and no add is pending, Enter
    /// skips the table lookup.
    /// </summary>
    private static bool _anyBound;
    /// <summary>
    /// _char and _entry are the target and caster entry of the innermost open scope; TryCaster
    /// reads them.
    /// </summary>
    private static Character _char;
    private static HealSeBook.Entry _entry;
    /// <summary>
    /// The direct entry of the add in progress, matched by character and name hash; OnOwnerAdd
    /// saves the previous values in AddState and EndAdd restores them, so nested adds unwind.
    /// </summary>
    private static Character _addChar;
    private static int _addHash;
    private static HealSeBook.Entry _addEntry;
    internal static StatusEffect Ticking;

    internal static HealSeKey Key(Character c, int hash)
    {
        try
        {
            // A null character or a failing ZDOID read yields the default key, which OnAdding
            // rejects through IsEmpty.
            if (c == null) return default;
            var z = c.GetZDOID();
            return new HealSeKey(z.UserID, z.ID, hash);
        }
        catch { return default; }
    }

    internal static HealSeKey Key(ZDOID id, int hash)
    {
        return new HealSeKey(id.UserID, id.ID, hash);
    }

    // The field lookup behind the type check is cached per type.
    /// <summary>True when the status effect restores health: an 'SE_Stats' with healing on it, or any type with an m_HealAmount field.</summary>
    internal static bool Heals(StatusEffect se)
    {
        if (se == null) return false;
        // Any positive over-time, per-tick or up-front health on an SE_Stats counts; an SE_Stats
        // without these still falls through to the field check below.
        if (se is SE_Stats stats && (stats.m_healthOverTime > 0f || stats.m_healthPerTick > 0f || stats.m_healthUpFront > 0f))
            return true;
        var t = se.GetType();
        // The cache is keyed by runtime type and never cleared, so reflection runs once per type;
        // a throwing lookup is cached as false.
        if (!HealAmountTypes.TryGetValue(t, out bool h))
        {
            try { h = t.GetField("m_HealAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null; }
            catch { h = false; }
            HealAmountTypes[t] = h;
        }
        return h;
    }

    /// <summary>Remembers who cast the healing status effect that is about to be added, so 'HealApi' can tell a caster's self-cast from someone else's.</summary>
    internal static void OnAdding(Character target, StatusEffect se)
    {
        if (!HealApi.InScope || target == null || se == null) return;
        var c = HealApi.Top;
        // Only a caster on this client is recorded here; remote casters arrive through OnNote.
        if (!c.Local || !Heals(se)) return;
        bool self = ReferenceEquals(target, c.Who);
        // Plain is the inverse of RecordSeCaster for this self, vampire-caster and vampire-target
        // combination, and travels with the entry.
        bool plain = !HealRules24.RecordSeCaster(self, c.Vampire, !self && HolyNpc.IsVampire(target));
        int hash = se.NameHash();
        var view = target.m_nview;
        // This return comes before the reveal, so a target without a valid view is neither
        // revealed nor noted.
        if (view == null || !view.IsValid()) return;
        if (!plain && c.Vampire && !(target is Player) && HealApi.Decide(c, target) == HealOutcome.DarkMendingDamage)
            DarkMendReveal.OnLocalCaster(target);
        // The owner stores the entry at once, timed with Time.timeAsDouble; otherwise the server
        // checks the note and forwards it to the owner.
        if (view.IsOwner())
        {
            var key = Key(target, hash);
            if (key.IsEmpty) return;
            Book.Put(key, new HealSeBook.Entry
            {
                Plain = plain,
                CasterVampire = c.Vampire,
                Holy = c.Holy,
                CasterLocal = true,
                CasterUser = c.AttackerId.UserID,
                CasterId = c.AttackerId.ID
            }, Time.timeAsDouble);
            return;
        }
        // The fifth value is a self-cast slot that is always false here; both
        // HealServer.OnSeCaster and OnNote read it and drop it, so the five-value layout must stay
        // in step.
        VgNet.ToServer("VG_HealSeCaster", VgNet.Pkg(target.GetZDOID(), hash, c.Vampire, c.Holy, false, plain));
    }

    private static void SetBound(StatusEffect se, HealSeBook.Entry e)
    {
        if (se == null) return;
        // ConditionalWeakTable.Add throws on an existing key, so the old binding is removed first;
        // a null entry just unbinds.
        _bound.Remove(se);
        if (e == null) return;
        _bound.Add(se, e);
        _anyBound = true;
    }

    internal static void OnOwnerAddHash(SEMan seman, Character c, int hash, bool resetTime)
    {
        if (Book.Count == 0 || seman == null || c == null) return;
        var existing = seman.GetStatusEffect(hash);
        if (existing == null) return;
        // Taking the entry removes it from Book even when Rebind then declines to bind it.
        var taken = Book.Take(Key(c, hash), Time.timeAsDouble);
        if (HealSeBook.Rebind(false, resetTime, taken, out var indirect)) SetBound(existing, indirect);
    }

    internal static AddState OnOwnerAdd(SEMan seman, Character c, StatusEffect se, bool resetTime)
    {
        // The returned state carries the current add fields so EndAdd can restore them; Active
        // stays false unless this call installs a new direct entry.
        var st = new AddState { Active = false, Char = _addChar, Hash = _addHash, Entry = _addEntry };
        if (Book.Count == 0 || seman == null || c == null || se == null) return st;
        int hash = se.NameHash();
        var existing = seman.GetStatusEffect(hash);
        // The book entry is consumed here whether the effect already exists or is new.
        var taken = Book.Take(Key(c, hash), Time.timeAsDouble);
        if (existing != null)
        {
            // An effect of the same name already on the character is rebound in place; Rebind gets
            // false for an existing effect and true for a new one.
            if (HealSeBook.Rebind(false, resetTime, taken, out var indirect)) SetBound(existing, indirect);
            return st;
        }
        HealSeBook.Rebind(true, resetTime, taken, out var direct);
        if (direct == null) return st;
        // The new effect does not exist yet, so its entry waits in the add fields until Enter or
        // EndAdd binds it.
        st.Active = true; _addChar = c; _addHash = hash; _addEntry = direct;
        return st;
    }

    internal static void EndAdd(AddState prev, StatusEffect added)
    {
        if (!prev.Active) return;
        // Enter may already have bound the effect during its Setup; only an unbound result is
        // bound here.
        if (added != null && _addEntry != null && !_bound.TryGetValue(added, out _))
            SetBound(added, _addEntry);
        _addChar = prev.Char;
        _addHash = prev.Hash;
        _addEntry = prev.Entry;
    }

    internal static Scope Enter(StatusEffect se, Character c)
    {
        // Entered is true so Exit restores these values; a default Scope, with Entered false,
        // restores nothing.
        var prev = new Scope { Entered = true, Char = _char, Entry = _entry, Ticking = Ticking };
        Ticking = se;
        HealSeBook.Entry match = null;
        // With nothing bound and no add pending, no effect can match, so the lookup is skipped.
        if (se != null && c != null && (_anyBound || _addEntry != null))
        {
            if (!_bound.TryGetValue(se, out match))
            {
                match = null;
                // An effect still being added binds on its first scope when its
                // character and name are the ones being added.
                if (_addEntry != null && ReferenceEquals(_addChar, c) && se.NameHash() == _addHash)
                {
                    match = _addEntry;
                    SetBound(se, match);
                }
            }
        }
        // An effect with no caster entry clears _char and _entry for this scope, so an outer
        // scope's caster does not leak into it.
        _char = match != null ? c : null;
        _entry = match;
        return prev;
    }

    internal static void Exit(Scope prev)
    {
        if (!prev.Entered) return;
        _char = prev.Char;
        _entry = prev.Entry;
        Ticking = prev.Ticking;
    }

    internal static bool TryCaster(Character target, out HealApi.Caster caster)
    {
        caster = default;
        var e = _entry;
        // Only the character whose effect is in scope gets a caster, so heals on others inside the
        // same tick are not attributed.
        if (e == null || !ReferenceEquals(target, _char)) return false;
        caster = new HealApi.Caster
        {
            Who = e.CasterLocal ? Player.m_localPlayer : null,
            Vampire = e.CasterVampire,
            Holy = e.Holy,
            Local = e.CasterLocal,
            AttackerId = new ZDOID(e.CasterUser, e.CasterId)
        };
        return true;
    }

    /// <summary>Target owner's client: remembers the caster note the server forwarded.</summary>
    internal static void OnNote(long sender, ZPackage pkg)
    {
        ZDOID target = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        bool casterVampire = pkg.ReadBool();
        bool casterHoly = pkg.ReadBool();
        // Self-cast slot, ignored.
        pkg.ReadBool();
        bool plain = pkg.ReadBool();
        // Appended by HealServer.OnSeCaster from the sender's own ZDO, not taken from the client's
        // fields.
        ZDOID caster = pkg.ReadZDOID();
        Book.Put(Key(target, hash), new HealSeBook.Entry
        {
            Plain = plain,
            CasterVampire = casterVampire,
            Holy = casterHoly,
            CasterLocal = false,
            CasterUser = caster.UserID,
            CasterId = caster.ID
        }, Time.timeAsDouble);
    }

    internal static void Reset()
    {
        Book.Clear();
        // The table is replaced rather than emptied, which drops every binding at once.
        _bound = new ConditionalWeakTable<StatusEffect, HealSeBook.Entry>();
        _anyBound = false;
        _char = null;
        _entry = null;
        Ticking = null;
        _addChar = null;
        _addHash = 0;
        _addEntry = null;
    }

    internal static readonly HealSeBook Book = new HealSeBook();
    /// <summary>
    /// Weakly keyed, so a binding does not keep a destroyed status effect alive.
    /// </summary>
    private static ConditionalWeakTable<StatusEffect, HealSeBook.Entry> _bound = new ConditionalWeakTable<StatusEffect, HealSeBook.Entry>();
    private static readonly Dictionary<Type, bool> HealAmountTypes = new Dictionary<Type, bool>();

    internal struct AddState { internal bool Active; internal Character Char; internal int Hash; internal HealSeBook.Entry Entry; }
    internal struct Scope { internal bool Entered; internal Character Char; internal HealSeBook.Entry Entry; internal StatusEffect Ticking; }
}

internal static class HealServer
{
    /// <summary>
    /// Maximum distance between the sender's player ZDO and the target ZDO for both heal-damage
    /// reports and caster notes.
    /// </summary>
    private const float MaxSenderDistance = 80f;
    private static HashSet<int> _consumables;

    internal static void Reset()
    {
        Budget.Clear();
        NoteEffects.Clear();
        _consumables = null;
    }

    /// <summary>Finds an online player by his uid or player id and skips a player it cannot see in the world; 'all' is the whole online list.</summary>
    private static VgServer.ModuleOnline Find(long uid, long playerId, out List<VgServer.ModuleOnline> all)
    {
        all = new List<VgServer.ModuleOnline>();
        VgServer.ModuleOnline hit = null;
        // Every online entry is collected into all; when several entries match, the last one wins.
        foreach (var m in VgServer.OnlineForModules())
        {
            all.Add(m);
            if ((uid != 0 && m.Uid == uid) || (playerId != 0 && m.PlayerId == playerId)) hit = m;
        }
        // A player found but without a world ZDO counts as not found.
        return hit == null || hit.Zdo == null ? null : hit;
    }

    /// <summary>Checks a heal-damage report on the server and forwards the allowed damage to the victim's client.</summary>
    internal static void OnHarm(long sender, ZPackage pkg)
    {
        var kind = (HealOutcome)pkg.ReadInt();
        float damage = HolyRules.ClampDamage(pkg.ReadSingle(), 5000f);
        ZDOID target = pkg.ReadZDOID();
        // Only the two damage outcomes are forwarded; a non-positive clamped damage is dropped
        // before any rate check.
        if (damage <= 0f || (kind != HealOutcome.DarkMendingDamage && kind != HealOutcome.MortalHealDamage)) return;
        if (!VgServer.AllowReport(sender, "heal-harm")) return;
        var healer = Find(sender, 0, out var all);
        if (healer == null) return;
        var tz = ZDOMan.instance?.GetZDO(target);
        if (tz == null) return;
        // The victim is resolved by the s_playerID stored on the target ZDO; a ZDO without one has
        // no online victim.
        long targetPlayerId = tz.GetLong(ZDOVars.s_playerID, 0L);
        var victim = targetPlayerId != 0 ? Find(0, targetPlayerId, out all) : null;
        float dist = Vector3.Distance(healer.Zdo.GetPosition(), tz.GetPosition());
        if (!HealRules24.ServerOk(kind, ClassModGate.ClassesOff(healer.Zdo), victim != null,
            ClassModGate.ClassesOff(tz), VgState.InMist(tz), dist, MaxSenderDistance)) return;
        // The budget is per healer and victim pair; allowed may be less than damage, and throttled
        // flags reports over the limit.
        float allowed = Budget.Allow(healer.PlayerId, victim.PlayerId, damage, Time.timeAsDouble, out bool throttled);
        if (throttled)
            Plugin.Log.LogWarning("Healing: " + healer.Name + "'s heal-damage reports exceed the server limit; extra ones are dropped.");
        if (allowed <= 0f) return;
        // The package holds only kind and damage, because HealHarm.OnHit applies the hit to the
        // receiving client's local player.
        VgNet.ToPeer(victim.Uid, "VG_HealHarmHit", VgNet.Pkg((int)kind, allowed));
        Plugin.Log.LogInfo(string.Format("Healing: {0}'s heal on {1} became {2:0.#} damage (", healer.Name, victim.Name, allowed) +
            (kind == HealOutcome.DarkMendingDamage ? "dark mending" : "a mortal's heal on a vampire") + ").");
    }

    /// <summary>Whether a caster note may name this effect: a known heal that is neither another module's effect nor a consumable's; cached per hash.</summary>
    private static bool NoteEffectOk(int hash)
    {
        if (NoteEffects.TryGetValue(hash, out bool ok)) return ok;
        var db = ObjectDB.instance;
        // Without an ObjectDB the answer is false and is not cached, so a later call checks again.
        if (db == null) return false;
        var se = db.GetStatusEffect(hash);
        bool modded = false;
        if (se != null)
        {
            var asm = se.GetType().Assembly;
            var legend = Game.Legends.LegendsInterop.Asm;
            // An effect counts as another module's when its type comes from the legends assembly,
            // its type name is in the legends healing list, or NdPowers24 claims it.
            modded = (legend != null && asm == legend)
                     || Array.IndexOf(Legends.LegendsInterop.HealingEffectTypes, se.GetType().Name) >= 0
                     || Game.ClanPaths.NdPowers24.IsNdEffect(se);
        }
        ok = HealRules24.SeNoteAllowed(se != null, HealSe.Heals(se), modded, Consumables(db).Contains(hash));
        // The cache is emptied once it holds more than 1024 hashes, bounding memory against
        // arbitrary hashes from clients.
        if (NoteEffects.Count > 1024) NoteEffects.Clear();
        NoteEffects[hash] = ok;
        return ok;
    }

    /// <summary>The hashes of every consumable item's status effect; built once and dropped on reset.</summary>
    private static HashSet<int> Consumables(ObjectDB db)
    {
        if (_consumables != null) return _consumables;
        var set = new HashSet<int>();
        try
        {
            foreach (var go in db.m_items)
            {
                var se = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect : null;
                // Items without ItemDrop, item data or a consume effect are skipped by the null
                // chain.
                if (se != null) set.Add(se.NameHash());
            }
        }
        catch { }
        // The set is cached even if the loop threw partway; Reset drops it so the next call
        // rebuilds it.
        return _consumables = set;
    }

    /// <summary>Checks a status-effect caster note from a client on the server and forwards it to the target's owner.</summary>
    internal static void OnSeCaster(long sender, ZPackage pkg)
    {
        ZDOID target = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        bool casterVampire = pkg.ReadBool();
        bool casterHoly = pkg.ReadBool();
        // Kept only to consume the slot so the following plain flag is read at the right offset.
        pkg.ReadBool(); // selfCast: not used here
        bool plain = pkg.ReadBool();
        if (!VgServer.AllowReport(sender, "heal-se")) return;
        var caster = Find(sender, 0, out _);
        // The vampire flag must match the sender's own class state.
        if (caster == null || ClassModGate.ClassesOff(caster.Zdo) != casterVampire) return;
        if (!NoteEffectOk(hash)) return;
        var tz = ZDOMan.instance?.GetZDO(target);
        if (tz == null || Vector3.Distance(caster.Zdo.GetPosition(), tz.GetPosition()) > MaxSenderDistance) return;
        long owner = tz.GetOwner();
        // An unowned target, or one the sender owns himself, needs no note, because an owning
        // sender stores it locally in OnAdding.
        if (owner == 0 || owner == sender) return;
        VgNet.ToPeer(owner, "VG_HealSeCasterNote",
            VgNet.Pkg(target, hash, casterVampire, casterHoly, false, plain, caster.Zdo.m_uid));
    }

    private static readonly HolyBudget Budget = new HolyBudget();
    private static readonly Dictionary<int, bool> NoteEffects = new Dictionary<int, bool>();
}

[HarmonyPatch(typeof(Character), "Heal")]
internal static class HealDirectionPatch
{
    /// <summary>
    /// High priority makes this prefix run early among other Character.Heal prefixes.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Character __instance, float __0)
    {
        // Returning false skips the original heal; on an exception it returns true so the heal
        // stays a vanilla heal.
        try { return HealApi.OnHeal(__instance, __0); }
        catch (Exception e)
        {
            HealApi.WarnOnce("heal-prefix", "Healing: heal check failed (not reported again): " + e.Message);
            return true;
        }
    }
}

[HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
internal static class HealSeCastPatch
{
    // The hash overload only runs the caster side; the owner side for hash adds is handled in the
    // Internal_AddStatusEffect patch.
    private static void Prefix(int __0, Character ___m_character)
    {
        if (!HealApi.InScope) return;
        try
        {
            if (ObjectDB.instance != null)
                HealSe.OnAdding(___m_character, ObjectDB.instance.GetStatusEffect(__0));
        }
        catch (Exception e)
        {
            HealApi.WarnOnce("se-cast", "Healing: status-effect caster check failed (not reported again): " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
internal static class HealSeCastObjectPatch
{
    private static void Prefix(SEMan __instance, StatusEffect __0, bool __1, Character ___m_character, out HealSe.AddState __state)
    {
        __state = default;
        try
        {
            if (HealApi.InScope) HealSe.OnAdding(___m_character, __0);
            // The owner side runs only when Book has entries; its state tells Postfix and
            // Finalizer whether add fields must be restored.
            if (HealSe.Book.Count > 0) __state = HealSe.OnOwnerAdd(__instance, ___m_character, __0, __1);
        }
        catch (Exception e)
        {
            HealApi.WarnOnce("se-cast", "Healing: status-effect caster check failed (not reported again): " + e.Message);
        }
    }

    private static void Postfix(StatusEffect __result, HealSe.AddState __state)
    {
        // Postfix runs only when AddStatusEffect returned normally; Finalizer below covers the
        // throwing case.
        if (!__state.Active) return;
        try { HealSe.EndAdd(__state, __result); }
        catch { }
    }

    private static Exception Finalizer(HealSe.AddState __state, Exception __exception)
    {
        // On an exception the add fields are restored without binding anything, so a failed add
        // cannot leave its entry pending.
        if (__exception != null && __state.Active)
        {
            try { HealSe.EndAdd(__state, null); }
            catch { }
        }
        return __exception;
    }
}

[HarmonyPatch]
internal static class HealSeOwnerAddPatch
{
    private static MethodBase TargetMethod()
    {
        // Resolved by name because the method is not public; a failed lookup ends up in
        // InstallPatches' failure report.
        return AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect",
            new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) });
    }

    private static void Prefix(SEMan __instance, int __0, bool __1, Character ___m_character)
    {
        if (HealSe.Book.Count == 0) return;
        // Hash adds reach here with an existing effect or none; only an existing effect can be
        // rebound, so new ones are not bound through this path.
        try { HealSe.OnOwnerAddHash(__instance, ___m_character, __0, __1); }
        catch (Exception e)
        {
            HealApi.WarnOnce("se-owner", "Healing: status-effect caster note failed (not reported again): " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect", new[] { typeof(float) })]
internal static class HealSeUpdateScopePatch
{
    private static void Prefix(StatusEffect __instance, out HealSe.Scope __state)
    {
        // Enter and Exit bracket each tick so TryCaster sees the caster of the effect being
        // updated.
        __state = HealSe.Enter(__instance, __instance.m_character);
    }

    private static Exception Finalizer(HealSe.Scope __state, Exception __exception)
    {
        // A Harmony finalizer runs whether or not the original threw, so Exit always pairs with
        // Enter.
        HealSe.Exit(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(SE_Stats), "Setup", new[] { typeof(Character) })]
internal static class HealSeSetupScopePatch
{
    private static void Prefix(StatusEffect __instance, Character __0, out HealSe.Scope __state)
    {
        // The Setup argument is used because it is the character being set up.
        __state = HealSe.Enter(__instance, __0);
    }

    private static Exception Finalizer(HealSe.Scope __state, Exception __exception)
    {
        HealSe.Exit(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(SE_Stats), "ResetTime")]
internal static class HealSeResetTimeScopePatch
{
    private static void Prefix(StatusEffect __instance, out HealSe.Scope __state)
    {
        __state = HealSe.Enter(__instance, __instance.m_character);
    }

    private static Exception Finalizer(HealSe.Scope __state, Exception __exception)
    {
        HealSe.Exit(__state);
        return __exception;
    }
}

internal static class HealModule
{
    internal static Type[] Patches
    {
        get
        {
            // Nine patch classes, also counted in the report below.
            return new[] { typeof(HealDirectionPatch), typeof(HealSeCastPatch),
                typeof(HealSeCastObjectPatch), typeof(HealSeOwnerAddPatch),
                typeof(HealSeUpdateScopePatch), typeof(HealSeSetupScopePatch),
                typeof(HealSeResetTimeScopePatch), typeof(MeadRegenPatch),
                typeof(DarkMendEnemyPatch) };
        }
    }

    internal static void InstallPatches(Harmony harmony)
    {
        var failures = new List<string>();
        foreach (var t in Patches)
        {
            // Each class is patched on its own, so one failure leaves the others installed.
            try { harmony.CreateClassProcessor(t).Patch(); }
            catch (Exception e)
            {
                failures.Add(t.Name + " (" + e.GetBaseException().GetType().Name + ")");
                Plugin.Log.LogError("Healing patch " + t.Name + " failed: " + e.GetBaseException().Message);
            }
        }
        // For example, two failures out of nine report 7/9 installed with both names and exception
        // types.
        if (failures.Count > 0)
            Game.Health.HealthHooks.Report("patches", "Heal direction hooks: " + (Patches.Length - failures.Count) + "/" +
                Patches.Length + " installed; failed: " + string.Join(", ", failures) +
                " (those heals stay vanilla heals).");
    }

    internal static void RegisterRpcs(ZRoutedRpc rpc)
    {
        // Server handlers check and forward, and client handlers apply; each report name pairs
        // with its forwarded hit or note name.
        VgNet.Server(rpc, "VG_HealHarm", HealServer.OnHarm);
        VgNet.Server(rpc, "VG_HealSeCaster", HealServer.OnSeCaster);
        VgNet.Client(rpc, "VG_HealHarmHit", HealHarm.OnHit);
        VgNet.Client(rpc, "VG_HealSeCasterNote", HealSe.OnNote);
        VgNet.Server(rpc, "VG_DarkMendNpc", DarkMendNpcServer.OnReport);
        VgNet.Client(rpc, "VG_DarkMendNpcHit", DarkMendNpc.OnHit);
    }

    internal static void Reset()
    {
        // Clears caster scopes, server caches and budgets, dark-mend server state and mead heal
        // state together.
        HealApi.Reset();
        HealServer.Reset();
        DarkMendNpcServer.Reset();
        MeadHeal.Reset();
    }
}
