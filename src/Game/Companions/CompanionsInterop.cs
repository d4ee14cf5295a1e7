using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using ZaltaVel.Game.Shared;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Companions
{
    /// <summary>
    /// P-VAMP-24-COM: how to read the installed mod Companions of Northarun without a project reference
    /// to it. Every member is resolved once, by name; a member that is not there is null, and every
    /// step that needs it is simply not taken (absence is not an error).
    /// </summary>
    internal static class CompanionsInterop
    {
        internal const string CompanionTypeName = "Companions.Companion";
        internal const string CompanionAiTypeName = "Companions.CompanionAI";
        internal const string ManagerTypeName = "Companions.Manager";
        internal const string PatchesTypeName = "Companions.Patches";
        internal const string MemberOwnerPlayer = "OwnerPlayer";
        internal const string MemberOwnerId = "OwnerId";
        internal const string MemberAdopt = "Adopt";
        internal const string MemberPickTarget = "PickTarget";
        internal const string MemberTheirDamage = "Damage";
        internal const string MemberTheirRpcDamage = "RpcDamage";

        internal const string RosterTypeName = "Companions.Roster";
        internal const string MemberRoster = "Roster";
        internal const string MemberActive = "Active";
        internal const string MemberHas = "Has";
        internal const string MemberDespawn = "Despawn";
        internal const string MemberMarkDirty = "MarkDirty";
        internal const string MemberSaveNow = "SaveNow";

        private static bool _resolved;
        private static Type _companion;
        private static Type _companionAi;
        private static Type _manager;
        private static Type _patches;
        private static PropertyInfo _ownerPlayer;
        private static PropertyInfo _ownerId;
        private static MethodInfo _adopt;
        private static MethodInfo _pickTarget;
        private static MethodInfo _theirDamage;
        private static MethodInfo _theirRpcDamage;
        private static FieldInfo _rosterField;
        private static FieldInfo _activeField;
        private static MethodInfo _has;
        private static MethodInfo _despawn;
        private static MethodInfo _markDirty;
        private static MethodInfo _saveNow;

        /// <summary>True when the mod is loaded at all.</summary>
        internal static bool Installed
        {
            // Looked up by plugin GUID in BepInEx's table of loaded plugins, so no type from the
            // mod is needed.
            get { return Chainloader.PluginInfos.ContainsKey("jalvazo.valheim.companions"); }
        }

        /// <summary>The installed version, or empty.</summary>
        internal static string Version
        {
            get
            {
                // Any failure reads as an empty version, which SummaryLine leaves out.
                try
                {
                    BepInEx.PluginInfo info;
                    return Chainloader.PluginInfos.TryGetValue("jalvazo.valheim.companions", out info)
                        ? info.Metadata.Version.ToString() : "";
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>P-VAMP-36: the mod's companion component type, or null.</summary>
        internal static Type CompanionType
        {
            get { Resolve(); return _companion; }
        }

        /// <summary>P-VAMP-36: the mod's Adopt method, or null.</summary>
        internal static MethodInfo AdoptMethod
        {
            get { Resolve(); return _adopt; }
        }

        /// <summary>P-VAMP-36: the method that picks what a companion targets, or null.</summary>
        internal static MethodInfo PickTargetMethod
        {
            get { Resolve(); return _pickTarget; }
        }

        /// <summary>P-VAMP-36: the mod's own damage-guard prefix, or null.</summary>
        internal static MethodInfo TheirDamagePrefix
        {
            get { Resolve(); return _theirDamage; }
        }

        /// <summary>P-VAMP-36: the mod's own remote damage-guard prefix, or null.</summary>
        internal static MethodInfo TheirRpcDamagePrefix
        {
            get { Resolve(); return _theirRpcDamage; }
        }

        /// <summary>True when a companion's owner can be read (the hook has anything to do at all).</summary>
        internal static bool CanTellOwner
        {
            // Either owner member is enough. With neither, IsOwner says "owner" for every player,
            // and the enemy patch is not installed.
            get { Resolve(); return _companion != null && (_ownerPlayer != null || _ownerId != null); }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            // Set before any work, so resolving runs at most once per session. Anything it fails
            // to find stays null and is never retried. If the mod is not installed at the first
            // call, nothing is resolved later.
            _resolved = true;
            if (!Installed)
            {
                return;
            }
            try
            {
                // The mod's own assembly is searched first; FindType falls back to a search by
                // name when this stays null.
                System.Reflection.Assembly asm = null;
                try
                {
                    BepInEx.PluginInfo info;
                    asm = Chainloader.PluginInfos.TryGetValue("jalvazo.valheim.companions", out info)
                        && info.Instance != null ? info.Instance.GetType().Assembly : null;
                }
                catch
                {
                }
                _companion = FindType(asm, CompanionTypeName);
                _companionAi = FindType(asm, CompanionAiTypeName);
                _manager = FindType(asm, ManagerTypeName);
                _patches = FindType(asm, PatchesTypeName);
                if (_companion != null)
                {
                    _ownerPlayer = AccessTools.Property(_companion, MemberOwnerPlayer);
                    _ownerId = AccessTools.Property(_companion, MemberOwnerId);
                }
                if (_manager != null)
                {
                    // Adopt must take one string; the check below also requires a string return,
                    // which the adoption prefix writes into __result.
                    _adopt = AccessTools.Method(_manager, MemberAdopt, new Type[] { typeof(string) });
                }
                if (_adopt != null && _adopt.ReturnType != typeof(string))
                {
                    _adopt = null;
                }
                if (_manager != null)
                {
                    _rosterField = AccessTools.Field(_manager, MemberRoster);
                    // The roster is read with a null target, so only a static field will do.
                    if (_rosterField != null && !_rosterField.IsStatic)
                    {
                        _rosterField = null;
                    }
                    // These are invoked with no target and no arguments, so any other shape is
                    // dropped.
                    _despawn = StaticNoArgs(AccessTools.Method(_manager, MemberDespawn, Type.EmptyTypes));
                    _markDirty = StaticNoArgs(AccessTools.Method(_manager, MemberMarkDirty, Type.EmptyTypes));
                    _saveNow = StaticNoArgs(AccessTools.Method(_manager, MemberSaveNow, Type.EmptyTypes));
                }
                Type rosterType = _rosterField != null ? _rosterField.FieldType : null;
                // Active and Has are read only from the expected roster type; otherwise both stay
                // null and dismiss and restore are off.
                if (rosterType != null && rosterType.FullName == RosterTypeName)
                {
                    _activeField = AccessTools.Field(rosterType, MemberActive);
                    // Dismiss and Restore write a string into Active, so a field of another type
                    // is refused.
                    if (_activeField != null && _activeField.FieldType != typeof(string))
                    {
                        _activeField = null;
                    }
                    _has = AccessTools.Method(rosterType, MemberHas, new Type[] { typeof(string) });
                    // HerdHas unboxes the result as a bool.
                    if (_has != null && _has.ReturnType != typeof(bool))
                    {
                        _has = null;
                    }
                }
                if (_companionAi != null)
                {
                    // PickTarget must take a Player; its return type is checked next.
                    _pickTarget = AccessTools.Method(_companionAi, MemberPickTarget, new Type[] { typeof(Player) });
                }
                if (_pickTarget != null && !typeof(Character).IsAssignableFrom(_pickTarget.ReturnType))
                {
                    _pickTarget = null; // a different shape: depend on a shape we know
                }
                if (_patches != null)
                {
                    // Taken only as static bool methods taking (Character, HitData), the shape the
                    // module binds as Func<Character, HitData, bool>.
                    _theirDamage = CheckPrefixSignature(AccessTools.Method(_patches, MemberTheirDamage, new Type[] { typeof(Character), typeof(HitData) }));
                    _theirRpcDamage = CheckPrefixSignature(AccessTools.Method(_patches, MemberTheirRpcDamage, new Type[] { typeof(Character), typeof(HitData) }));
                }
            }
            catch (Exception e)
            {
                // Members resolved before the throw stay set; the rest stay null.
                Plugin.Log.LogWarning("Companions of Northarun: members not readable (" + e.Message + "); companion rules are off.");
            }
        }

        private static Type FindType(System.Reflection.Assembly asm, string name)
        {
            Type t = null;
            try
            {
                if (asm != null)
                {
                    t = asm.GetType(name, false);
                }
            }
            catch
            {
            }
            // A lookup that throws counts as not found in the assembly, and the search by name
            // still runs.
            return t ?? VgReflect.TypeByName(name);
        }

        /// <summary>A static method with no arguments, or null (absence is not an error, it is "not there").</summary>
        private static MethodInfo StaticNoArgs(MethodInfo m)
        {
            // Only such a method can be invoked with a null target and null arguments.
            return m != null && m.IsStatic && m.GetParameters().Length == 0 ? m : null;
        }

        /// <summary>True when the dismiss (clear active, despawn) can be run.</summary>
        internal static bool CanDismiss
        {
            get
            {
                Resolve();
                // Dismiss needs Active to clear and Despawn to remove the companion; MarkDirty and
                // SaveNow are optional.
                return _rosterField != null && _activeField != null && _despawn != null;
            }
        }

        /// <summary>True when the restore can be run.</summary>
        internal static bool CanRestore
        {
            get
            {
                Resolve();
                // Restore needs Has to confirm the herd record before it sets Active.
                return _rosterField != null && _activeField != null && _has != null;
            }
        }

        private static object Roster()
        {
            try
            {
                // Static field, so the target is null.
                return _rosterField != null ? _rosterField.GetValue(null) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The species of the man's active companion, or empty.</summary>
        internal static string ActiveSpecies()
        {
            Resolve();
            object roster = Roster();
            if (roster == null || _activeField == null)
            {
                return "";
            }
            try
            {
                // A null or non-string value reads as "no companion".
                return _activeField.GetValue(roster) as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Whether the man still has a companion in his own herd record of that species.</summary>
        internal static bool HerdHas(string species)
        {
            Resolve();
            object roster = Roster();
            // An empty species gives false without calling the mod.
            if (roster == null || _has == null || string.IsNullOrEmpty(species))
            {
                return false;
            }
            try
            {
                object r = _has.Invoke(roster, new object[] { species });
                // Anything other than a boxed true counts as absent.
                return r is bool && (bool)r;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the man's companion away: clears the active species, saves the herd and despawns it
        /// through the mod's own Despawn. False when that cannot be done or there is no active companion.
        /// </summary>
        internal static bool Dismiss(out string species)
        {
            // ActiveSpecies resolves the members, and species is always set, "" when there is no
            // companion.
            species = ActiveSpecies();
            object roster = Roster();
            if (roster == null || species.Length == 0 || !CanDismiss)
            {
                return false;
            }
            // Active is cleared before saving, so the saved herd names no active companion. This
            // write is outside the try, so a throw reaches the caller.
            _activeField.SetValue(roster, "");
            try
            {
                if (_markDirty != null)
                {
                    _markDirty.Invoke(null, null);
                }
                if (_saveNow != null)
                {
                    _saveNow.Invoke(null, null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Companions: saving the herd failed: " + e.Message);
            }
            // Despawn runs last, once the record no longer names an active companion.
            _despawn.Invoke(null, null);
            return true;
        }

        /// <summary>
        /// Brings the man's own companion back by name: sets it as the active species and saves the
        /// herd. False if the mod cannot, or the man no longer has one of this species in the herd record.
        /// </summary>
        internal static bool Restore(string species)
        {
            object roster = Roster();
            // The herd is checked again here, so a companion that left the record since the tick
            // is not restored.
            if (roster == null || !CanRestore || !HerdHas(species))
            {
                return false;
            }
            // Setting Active is the whole restore; nothing is spawned here.
            _activeField.SetValue(roster, species);
            try
            {
                if (_markDirty != null)
                {
                    _markDirty.Invoke(null, null);
                }
                if (_saveNow != null)
                {
                    _saveNow.Invoke(null, null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Companions: saving the herd failed: " + e.Message);
            }
            return true;
        }

        /// <summary>A static bool-returning method, or null (the signature the mod's own damage guard has).</summary>
        private static MethodInfo CheckPrefixSignature(MethodInfo m)
        {
            return m != null && m.IsStatic && m.ReturnType == typeof(bool) ? m : null;
        }

        /// <summary>
        /// Keyed by Unity instance id. Entries also record a miss (null Comp), so non-companions
        /// cost one lookup every 5 seconds.
        /// </summary>
        private static readonly Dictionary<int, CompanionCache> ByInstance =
            new Dictionary<int, CompanionCache>();

        private sealed class CompanionCache
        {
            public UnityEngine.Component Comp;
            public float At;
        }

        /// <summary>
        /// P-VAMP-36: true when <paramref name="c"/> carries the mod's companion component; fills it in.
        /// The lookup is cached per character instance and read again after 5 seconds; the cache is
        /// cleared when it grows past 256 entries.
        /// </summary>
        internal static bool IsCompanion(Character c, out UnityEngine.Component companion)
        {
            companion = null;
            // A Player is never taken for a companion here, and no lookup is made.
            if (c == null || c is Player)
            {
                return false;
            }
            Type t = CompanionType;
            if (t == null)
            {
                return false;
            }
            int id = c.GetInstanceID();
            float now = UnityEngine.Time.time;
            CompanionCache slot;
            // An entry older than 5 seconds is read again: stored at 12.0, it is reread from about
            // 17.0, so an added or removed component shows within 5 seconds.
            if (!ByInstance.TryGetValue(id, out slot) || now - slot.At > 5f)
            {
                // The clear happens once the count is past 256, before the new entry is added; the
                // cleared entries are simply read again.
                if (ByInstance.Count > 256)
                {
                    ByInstance.Clear();
                }
                UnityEngine.Component gotten = null;
                try
                {
                    // A lookup that throws is cached as "not a companion" for the next 5 seconds.
                    gotten = c.GetComponent(t);
                }
                catch
                {
                }
                slot = new CompanionCache { Comp = gotten, At = now };
                ByInstance[id] = slot;
            }
            companion = slot.Comp;
            return companion != null;
        }

        /// <summary>
        /// True when <paramref name="p"/> is this companion's owner, by Companion.OwnerPlayer or
        /// Companion.OwnerId. A companion with neither readable is treated as owned by the player:
        /// the safe side of "do not attack a man without being sure".
        /// </summary>
        internal static bool IsOwner(UnityEngine.Component companion, Player p)
        {
            if (companion == null || p == null)
            {
                return true; // nothing to attack a player with: fail safe, no attack
            }
            // Only a member that gave a usable value can make the answer "not owner".
            bool answered = false;
            try
            {
                if (_ownerPlayer != null)
                {
                    Player owner = _ownerPlayer.GetValue(companion, null) as Player;
                    if (owner != null)
                    {
                        answered = true;
                        if (owner == p)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // An OwnerPlayer that throws no longer counts as an answer, so OwnerId alone
                // decides.
                answered = false;
            }
            try
            {
                if (_ownerId != null)
                {
                    object ownerId = _ownerId.GetValue(companion, null);
                    // Only a boxed long counts; another type leaves answered as it was.
                    if (ownerId is long)
                    {
                        answered = true;
                        // 0 means no owner and never matches. Otherwise the id must equal the
                        // player id, or the user id of his ZDOID when that is set.
                        if ((long)ownerId != 0L && ((long)ownerId == p.GetPlayerID() || (p.GetZDOID() != ZDOID.None
                            && (long)ownerId == p.GetZDOID().UserID)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return !answered; // nothing readable answered the question: treat as owner, attack nothing
        }

        /// <summary>
        /// The owner's player id the companion holds, by OwnerId or else OwnerPlayer, 0 when none is
        /// readable. P-VAMP-36.
        /// </summary>
        internal static long OwnerIdOf(UnityEngine.Component companion)
        {
            if (companion == null)
            {
                return 0L;
            }
            try
            {
                // OwnerId is read first; zero or unreadable falls back to OwnerPlayer.
                if (_ownerId != null)
                {
                    object ownerId = _ownerId.GetValue(companion, null);
                    if (ownerId is long && (long)ownerId != 0L)
                    {
                        return (long)ownerId;
                    }
                }
            }
            catch
            {
            }
            try
            {
                if (_ownerPlayer != null)
                {
                    Player op = _ownerPlayer.GetValue(companion, null) as Player;
                    if (op != null)
                    {
                        return op.GetPlayerID();
                    }
                }
            }
            catch
            {
            }
            return 0L;
        }

        /// <summary>
        /// True when <paramref name="p"/> is one a companion may treat as an enemy: a revealed vampire
        /// that is not the companion's owner and not dead. This is the single definition of whom a
        /// companion attacks.
        /// </summary>
        internal static bool HostileTo(UnityEngine.Component companion, Player p)
        {
            if (companion == null || p == null)
            {
                return false;
            }
            // Read once and passed on, so the rule sees the same reveal value that gated here.
            bool revealed = VillageClient.HasAnyReveal(p);
            if (!revealed)
            {
                // an unrevealed player is attacked by nobody
                return false;
            }
            // The target is always a player here. An owner question that cannot be answered makes
            // IsOwner true, and so this false.
            return CompanionRules24.HostileTo(true, VgState.IsVampire(p), revealed,
                IsOwner(companion, p), p.IsDead());
        }

        /// <summary>Clears the per-character companion cache.</summary>
        internal static void Reset()
        {
            // Drops every cached lookup, hits and misses alike.
            ByInstance.Clear();
        }
    }
}
