/*
 * Resolves Valheim Legends types, methods and fields by name through reflection and caches every
 * lookup, hits and misses alike, in per-kind dictionaries keyed by composite strings. T finds a
 * type in the plugin's assembly, which Asm locates once through the BepInEx chainloader; M and F
 * build on T, and the named properties turn those into specific members. ProbeHot compiles
 * expression getters for the player fields read most often, and reflection is the fallback when it
 * cannot. Readers and writers swallow failures and return a neutral value such as null, -1, an
 * empty string, 0 or false, and WarnOnce logs at most once per key. Hook, HookFailed and Skipped
 * keep labelled install outcomes for a diagnostics overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using BepInEx;
using BepInEx.Bootstrap;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Legends
{
    /// Every place this mod calls into Valheim Legends. All of it is reflection:
    /// nothing here references its assembly, so either of the two can update on its own
    /// without breaking building.
    internal static class LegendsInterop
    {
        /// <summary>
        /// T prepends this to every short name, so T("Class_Mage") looks up
        /// "ValheimLegends.Class_Mage" in Legends' assembly.
        /// </summary>
        internal const string Ns = "ValheimLegends.";

        private const string PluginTypeName = "ValheimLegends.ValheimLegends";

        private const BindingFlags All = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Serves twice: as the key into Chainloader.PluginInfos, and through T as the type name
        /// "ValheimLegends.ValheimLegends" whose statics F reads.
        /// </summary>
        private const string PluginT = "ValheimLegends";
        /// <summary>
        /// '+' is reflection's nested-type separator, so through T this names VL_Player nested
        /// inside the ValheimLegends type.
        /// </summary>
        private const string PlayerT = "ValheimLegends+VL_Player";
        private const string ConfigsT = "VL_GlobalConfigs";

        /// <summary>
        /// These three caches store null for members that were not found, so a miss is remembered
        /// and never looked up again.
        /// </summary>
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        /// <summary>
        /// OfferedClass walks this in array order, not key order, and returns the key of the first
        /// getter whose value matches; the keys are the returned values, not array positions.
        /// </summary>
        internal static readonly KeyValuePair<int, string>[] OfferingGetters =
        {
            new KeyValuePair<int, string>(1,  "get_c_berserkerItem"),
            new KeyValuePair<int, string>(2,  "get_c_druidItem"),
            new KeyValuePair<int, string>(9,  "get_c_duelistItem"),
            new KeyValuePair<int, string>(10, "get_c_enchanterItem"),
            new KeyValuePair<int, string>(4,  "get_c_mageItem"),
            new KeyValuePair<int, string>(3,  "get_c_metavokerItem"),
            new KeyValuePair<int, string>(7,  "get_c_monkItem"),
            new KeyValuePair<int, string>(5,  "get_c_priestItem"),
            new KeyValuePair<int, string>(8,  "get_c_rangerItem"),
            new KeyValuePair<int, string>(11, "get_c_rogueItem"),
            new KeyValuePair<int, string>(16, "get_c_shamanItem"),
            new KeyValuePair<int, string>(32, "get_c_valkyrieItem"),
        };

        /// <summary>
        /// Short type names, the same form LegendsEffectType returns from GetType().Name.
        /// </summary>
        internal static readonly string[] HealingEffectTypes = { "SE_Regeneration", "SE_SeedRegeneration" };

        /// <summary>
        /// Each entry gives a type name under Ns, a method name and an arity, the same shape as the
        /// type, name and paramCount arguments M takes.
        /// </summary>
        internal static readonly AbilityEntry[] AbilityEntries =
        {
            new AbilityEntry("Class_Berserker", "Process_Input", 2),
            new AbilityEntry("Class_Berserker", "Execute_Dash", 3),
            new AbilityEntry("Class_Druid", "Process_Input", 2),
            new AbilityEntry("Class_Duelist", "Process_Input", 1),
            new AbilityEntry("Class_Duelist", "Execute_Slash", 1),
            new AbilityEntry("Class_Enchanter", "Process_Input", 2),
            new AbilityEntry("Class_Enchanter", "Execute_Attack", 3),
            new AbilityEntry("Class_Mage", "Process_Input", 2),
            new AbilityEntry("Class_Mage", "Execute_Attack", 1),
            new AbilityEntry("Class_Metavoker", "Process_Input", 3),
            new AbilityEntry("Class_Metavoker", "Execute_Attack", 3),
            new AbilityEntry("Class_Monk", "Process_Input", 4),
            new AbilityEntry("Class_Monk", "Execute_Attack", 3),
            new AbilityEntry("Class_Monk", "Impact_Effect", 2),
            new AbilityEntry("Class_Priest", "Process_Input", 2),
            new AbilityEntry("Class_Ranger", "Process_Input", 1),
            new AbilityEntry("Class_Rogue", "Process_Input", 3),
            new AbilityEntry("Class_Rogue", "Execute_Throw", 1),
            new AbilityEntry("Class_Shaman", "Process_Input", 5),
            new AbilityEntry("Class_Valkyrie", "Process_Input", 1),
            new AbilityEntry("Class_Valkyrie", "Execute_Attack", 3),
            new AbilityEntry("Class_Valkyrie", "Impact_Effect", 2),
        };

        /// <summary>
        /// A list keeps installs in the order they were recorded; the sorted set keeps skip reasons
        /// deduplicated and in ordinal order for display; Warned holds the keys WarnOnce has
        /// already logged.
        /// </summary>
        private static readonly List<string> InstalledLabels = new List<string>();
        private static readonly SortedSet<string> SkippedLabels = new SortedSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Legends is loaded at all.</summary>
        internal static bool Installed
        {
            // Only checks the chainloader's plugin table, so it can be true while the assembly is
            // still unresolved.
            get { return Chainloader.PluginInfos.ContainsKey(PluginT); }
        }

        /// <summary>
        /// Legends is loaded AND its assembly has been resolved.
        /// </summary>
        internal static bool Present
        {
            // Reading Asm here runs its one-time probe if nothing has run it yet.
            get { return Installed && Asm != null; }
        }

        /// <summary>Legends' version, for the diagnostics overlay. Empty when it is not installed.</summary>
        internal static string Version
        {
            get
            {
                try
                {
                    PluginInfo info;
                    if (!Chainloader.PluginInfos.TryGetValue(PluginT, out info))
                    {
                        return "";
                    }

                    // Any missing link in the metadata chain yields an empty string, the same as
                    // an exception.
                    return (info?.Metadata?.Version?.ToString()) ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Legends' own assembly, resolved through BepInEx. It is probed once and the
        /// result is kept for the whole session.
        /// </summary>
        internal static Assembly Asm
        {
            get
            {
                if (_asmProbed)
                {
                    return _asm;
                }

                // The flag is set before the lookup, so a probe that fails or runs before Legends
                // is registered keeps null for the whole session.
                _asmProbed = true;

                try
                {
                    PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue(PluginT, out info) && info != null)
                    {
                        // Prefers the assembly of the running plugin instance; with no instance it
                        // falls back to VgReflect.AssemblyByLocation on the plugin's file
                        // location.
                        _asm = info.Instance != null
                            ? info.Instance.GetType().Assembly
                            : VgReflect.AssemblyByLocation(info.Location);
                    }
                }
                catch
                {
                    _asm = null;
                }

                return _asm;
            }
        }

        private static bool _asmProbed;
        private static Assembly _asm;

        /// <summary>Legends' <c>ValheimLegends.X</c>, if that type exists.</summary>
        internal static Type T(string name)
        {
            Type t;
            if (Types.TryGetValue(name, out t))
            {
                return t;
            }

            try
            {
                // When Legends is not present this stores null, and that null then answers every
                // later call for this name.
                t = Present ? Asm.GetType(Ns + name, false) : null;
            }
            catch
            {
                t = null;
            }

            Types[name] = t;
            return t;
        }

        /// <summary>
        /// A method by name and arity - and, when the first parameter type is given, by that type.
        /// </summary>
        internal static MethodInfo M(string type, string name, int paramCount, Type firstParam = null)
        {
            // For example M("Class_Priest", "HealNearbyPlayers", 3, typeof(Player)) gives the key
            // "Class_Priest.HealNearbyPlayers/3:Player"; without a first-parameter type the colon
            // part is left off.
            string key = type + "." + name + "/" + paramCount + (firstParam != null ? ":" + firstParam.Name : "");
            MethodInfo m;
            if (Methods.TryGetValue(key, out m))
            {
                return m;
            }

            m = null;
            Type t = T(type);
            if (t != null)
            {
                try
                {
                    // The first method passing every filter wins, so among overloads with the same
                    // name, arity and first parameter whichever GetMethods lists first is kept.
                    foreach (MethodInfo c in t.GetMethods(
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Generic method definitions are skipped because they cannot be invoked
                        // without type arguments.
                        if (c.Name != name || c.IsGenericMethodDefinition)
                        {
                            continue;
                        }

                        ParameterInfo[] ps = c.GetParameters();
                        if (ps.Length != paramCount)
                        {
                            continue;
                        }

                        // The length check covers a zero-arity request that still names a
                        // first-parameter type; such a request never matches.
                        if (firstParam != null && (ps.Length == 0 || ps[0].ParameterType != firstParam))
                        {
                            continue;
                        }

                        m = c;
                        break;
                    }
                }
                catch
                {
                    m = null;
                }
            }

            Methods[key] = m;
            return m;
        }

        /// <summary>A field by name, declared exactly on <paramref name="type"/>.</summary>
        internal static FieldInfo F(string type, string name)
        {
            string key = type + "." + name;
            FieldInfo f;
            if (Fields.TryGetValue(key, out f))
            {
                return f;
            }

            f = null;
            Type t = T(type);
            if (t != null)
            {
                try
                {
                    // DeclaredOnly means a field inherited from a base type is not found here and
                    // is cached as null.
                    f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    f = null;
                }
            }

            Fields[key] = f;
            return f;
        }

        /// <summary>
        /// Each of these goes through the cache on every read, and returns null when Legends lacks
        /// the member.
        /// </summary>
        internal static FieldInfo VlPlayerField { get { return F(PluginT, "vl_player"); } }
        internal static FieldInfo VlPlayerListField { get { return F(PluginT, "vl_playerList"); } }
        internal static FieldInfo VlClassField { get { return F(PlayerT, "vl_class"); } }
        internal static FieldInfo VlNameField { get { return F(PlayerT, "vl_name"); } }
        internal static FieldInfo IsChannelingField { get { return F(PluginT, "isChanneling"); } }
        internal static FieldInfo IsChargingDashField { get { return F(PluginT, "isChargingDash"); } }
        internal static FieldInfo EnforceConfigClassField { get { return F(PluginT, "vl_svr_enforceConfigClass"); } }

        /// <summary>
        /// The first-parameter type keeps these from matching a same-named overload with the same
        /// arity but a different first argument.
        /// </summary>
        internal static MethodInfo SetVLPlayer { get { return M(PluginT, "SetVLPlayer", 1, typeof(Player)); } }
        internal static MethodInfo UpdateVLPlayer { get { return M(PluginT, "UpdateVLPlayer", 1, typeof(Player)); } }
        internal static MethodInfo OfferingPrefix { get { return M("ValheimLegends+OfferingForClass_Patch", "Prefix", 6, typeof(OfferingBowl)); } }
        internal static MethodInfo SpawnPostfix { get { return M("ValheimLegends+SetLegendClass_Postfix", "Postfix", 1, typeof(Player)); } }
        internal static MethodInfo RespawnPostfix { get { return M("ValheimLegends+ResetLegendClass_Postfix", "Postfix", 1, typeof(Player)); } }
        internal static MethodInfo CheatChangeClass { get { return M("VL_Console", "CheatChangeClass", 1, typeof(string)); } }
        internal static MethodInfo HealNearby { get { return M("Class_Priest", "HealNearbyPlayers", 3, typeof(Player)); } }
        internal static MethodInfo PurgeNearby { get { return M("Class_Priest", "PurgeStatus_NearbyPlayers", 3, typeof(Player)); } }
        internal static MethodInfo OnDeathPrefix { get { return M("ValheimLegends+OnDeath_Patch", "Prefix", 1, typeof(Character)); } }
        /// <summary>
        /// A property getter is looked up as its compiler-named get_ method with zero parameters
        /// and no first-parameter filter.
        /// </summary>
        internal static MethodInfo PurgeHealGetter { get { return M(ConfigsT, "get_c_priestPurgeHeal", 0); } }

        private static bool _hotProbed;
        private static FieldInfo _vlPlayerF;
        private static FieldInfo _vlClassF, _vlNameF;
        private static Func<object, int> _vlClassFast;
        private static FastGet<object> _vlPlayerGet;
        private static FastGet<string> _vlNameGet;

        /// <summary>
        /// Resolve the fields the recurring reads use - once - and compile a getter for each.
        /// </summary>
        private static void ProbeHot()
        {
            if (_hotProbed)
            {
                return;
            }

            // Set before resolving, so the three fields and their getters are resolved once per
            // session even when all of them come back null.
            _hotProbed = true;

            _vlPlayerF = VlPlayerField;
            _vlClassF = VlClassField;
            _vlNameF = VlNameField;

            // FastGet results are only used after a null check, so a getter that cannot be built
            // leaves the reflection path in use.
            _vlPlayerGet = FastGet<object>.For(_vlPlayerF);
            _vlNameGet = FastGet<string>.For(_vlNameF);
            _vlClassFast = IntGetter(_vlClassF);
        }

        /// <summary>
        /// Builds a compiled reader only for instance fields typed int or an enum backed by int; a
        /// static field, a null field, or a byte-backed enum gets null so callers use reflection.
        /// </summary>
        private static Func<object, int> IntGetter(FieldInfo f)
        {
            try
            {
                if (f == null || f.IsStatic || f.DeclaringType == null)
                {
                    return null;
                }

                Type ft = f.FieldType;
                if (ft != typeof(int) && !(ft.IsEnum && Enum.GetUnderlyingType(ft) == typeof(int)))
                {
                    return null;
                }

                var target = Expression.Parameter(typeof(object), "o");
                // Equivalent to o => (int)((DeclaringType)o).field; the cast throws if the object
                // is not of the declaring type, which callers catch.
                Expression body = Expression.Convert(Expression.Field(Expression.Convert(target, f.DeclaringType), f), typeof(int));
                return Expression.Lambda<Func<object, int>>(body, target).Compile();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---- Legends' own statics / instance reads ------------------------

        /// the local <c>VL_Player</c>, or null when there is none yet
        internal static object VlPlayer()
        {
            ProbeHot();
            try
            {
                if (_vlPlayerGet != null)
                {
                    // Passes null because vl_player is read as a static field, in both the
                    // compiled and the reflection path.
                    return _vlPlayerGet.Get(null);
                }

                // Without a compiled getter this reads the field by reflection, and null when the
                // field was never found.
                return _vlPlayerF != null ? _vlPlayerF.GetValue(null) : null;
            }
            catch
            {
                return null;
            }
        }

        /// the raw value of <c>vl_class</c>, or -1 when it cannot be read;
        /// compiled where possible, reflection otherwise
        internal static int ClassOf(object vlPlayer)
        {
            ProbeHot();
            // Both a null object and a missing field give -1, the same as a failed read.
            if (vlPlayer == null || _vlClassF == null)
            {
                return -1;
            }

            Func<object, int> g = _vlClassFast;
            if (g != null)
            {
                try
                {
                    // The three exception types below drop the compiled getter for the rest of the
                    // session and fall through to reflection; any other exception returns -1 and
                    // keeps the getter.
                    return g(vlPlayer);
                }
                catch (MemberAccessException) { _vlClassFast = null; }
                catch (InvalidProgramException) { _vlClassFast = null; }
                catch (VerificationException) { _vlClassFast = null; }
                catch { return -1; }
            }

            try
            {
                // Convert.ToInt32 unboxes an enum value through IConvertible, so an enum member
                // whose underlying value is 5 returns 5.
                return Convert.ToInt32(_vlClassF.GetValue(vlPlayer));
            }
            catch
            {
                return -1;
            }
        }

        /// the name Legends keeps next to the class, or an empty string
        internal static string NameOf(object vlPlayer)
        {
            ProbeHot();
            if (vlPlayer == null || _vlNameF == null)
            {
                return "";
            }

            try
            {
                if (_vlNameGet != null)
                {
                    // A null name read through the compiled getter becomes an empty string, as
                    // does a non-string value on the reflection path.
                    return (_vlNameGet.Get(vlPlayer)) ?? "";
                }

                return (_vlNameF.GetValue(vlPlayer) as string) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// Write <c>vl_class</c> on ONE object. False when it cannot.
        internal static bool SetClass(object vlPlayer, int cls)
        {
            FieldInfo f = VlClassField;
            // Only an enum-typed field is written; a plain int field makes this return false
            // without trying.
            if (vlPlayer == null || f == null || !f.FieldType.IsEnum)
            {
                return false;
            }

            try
            {
                // Enum.ToObject accepts any int, including one that names no member of the enum,
                // and boxes it as that enum type.
                f.SetValue(vlPlayer, Enum.ToObject(f.FieldType, cls));
                return true;
            }
            catch (Exception e)
            {
                // The fixed key means only the first failure in a session is logged, whatever its
                // message.
                WarnOnce("set-class", "Valheim Legends: could not set the in-memory class (not reported again): " + e.GetBaseException().Message);
                return false;
            }
        }

        /// whether the given object is one of the entries in Legends' own player list.
        internal static string ListShares(object vlPlayer)
        {
            try
            {
                // Rather than a bool, the result is a short description for diagnostics, one of
                // four strings depending on whether the list exists, contains the object, or
                // cannot be read.
                IList list = VlPlayerListField != null ? VlPlayerListField.GetValue(null) as IList : null;
                if (list == null)
                {
                    return "no list";
                }

                foreach (object o in list)
                {
                    // Reference identity only: an entry with the same name but a different object
                    // does not count.
                    if (o == vlPlayer)
                    {
                        return "same object as its vl_playerList entry";
                    }
                }

                return "not in vl_playerList (" + list.Count + " entries)";
            }
            catch (Exception e)
            {
                return "unreadable (" + e.GetBaseException().Message + ")";
            }
        }

        /// <summary>A static bool that Legends reads, set without caring if it is not there.</summary>
        internal static void SetBool(FieldInfo f, bool v)
        {
            try
            {
                // A null field, a non-bool field and a failed write are all ignored without
                // notice.
                if (f != null && f.FieldType == typeof(bool))
                {
                    f.SetValue(null, v);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write <c>vl_class</c> to the given object and to every other entry in Legends'
        /// <c>vl_playerList</c> that carries the same name.
        /// </summary>
        internal static void SetClassEverywhere(object vlPlayer, string name, int cls)
        {
            // The given object is written first, so it is updated even when the list is missing or
            // the name is empty and the method returns early.
            SetClass(vlPlayer, cls);

            try
            {
                IList list = VlPlayerListField != null ? VlPlayerListField.GetValue(null) as IList : null;
                if (list == null || string.IsNullOrEmpty(name))
                {
                    return;
                }

                foreach (object o in list)
                {
                    // The given object is skipped because it was already written; NameOf gives an
                    // empty string for unreadable names, so such entries never match the non-empty
                    // name.
                    if (o != null && o != vlPlayer && string.Equals(NameOf(o), name, StringComparison.Ordinal))
                    {
                        SetClass(o, cls);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop; entries already written keep the new class.
                WarnOnce("set-class-list", "Valheim Legends: could not update its player list (not reported again): " + e.GetBaseException().Message);
            }
        }

        /// <summary>The class this offered item claims, by item prefab or name - or 0 when none.</summary>
        internal static int OfferedClass(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0;
            }

            // Missing prefab or shared data become empty strings, and because empty getter values
            // are skipped below, an empty name never matches.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            string name = item.m_shared != null ? (item.m_shared.m_name ?? "") : "";

            foreach (KeyValuePair<int, string> kv in OfferingGetters)
            {
                string v;
                try
                {
                    // The getters are invoked on every call, so the current config values are
                    // read; only the MethodInfo is cached.
                    v = M(ConfigsT, kv.Value, 0)?.Invoke(null, null) as string;
                }
                catch
                {
                    v = null;
                }

                // For example, if get_c_mageItem returns "Wand" and the item's prefab is named
                // "wand", the case-insensitive match returns 4, unless an earlier getter in the
                // array also matched.
                if (!string.IsNullOrEmpty(v) &&
                    (string.Equals(v, prefab, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(v, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return kv.Key;
                }
            }

            return 0;
        }

        internal static bool OfferingGettersFound
        {
            // Only the priest and valkyrie getters are probed, standing for the whole table.
            get { return M(ConfigsT, "get_c_priestItem", 0) != null && M(ConfigsT, "get_c_valkyrieItem", 0) != null; }
        }

        /// <summary>
        /// Legends' <c>vl_svr_enforceConfigClass</c> config entry: its value,
        /// or <c>null</c> when it cannot be read.
        /// </summary>
        internal static bool? EnforceConfigClass()
        {
            try
            {
                // The field holds a BepInEx config entry; BoxedValue cast with as gives null when
                // the entry is missing or its value is not a bool.
                object b = EnforceConfigClassField?.GetValue(null);

                return (b as BepInEx.Configuration.ConfigEntryBase)?.BoxedValue as bool?;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Legends' own configured Purge heal total, or 0 when it cannot be read.</summary>
        internal static float PurgeHeal()
        {
            try
            {
                object v = PurgeHealGetter?.Invoke(null, null);
                // Zero, negative, infinite and NaN values all return 0, because NaN fails the
                // greater-than test and non-float results fail the pattern.
                if (v is float f && f > 0f && !float.IsInfinity(f))
                {
                    return f;
                }

                return 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// The Legends status-effect type name, or null when this effect is not Legends'.
        /// </summary>
        internal static string LegendsEffectType(StatusEffect se)
        {
            return IsLegendsEffect(se) ? se.GetType().Name : null;
        }

        internal static bool IsLegendsEffect(StatusEffect se)
        {
            // Without a resolved Legends assembly every effect counts as foreign.
            if (se == null || Asm == null)
            {
                return false;
            }

            try
            {
                // Assembly identity decides, so an effect whose type comes from any other assembly
                // is not Legends'.
                return se.GetType().Assembly == Asm;
            }
            catch
            {
                return false;
            }
        }

        // ---- diagnostics bookkeeping --------------------------------------

        /// Record whether a hook was installed (or skipped and why), for the diagnostics overlay.
        internal static bool Hook(string label, bool memberFound)
        {
            // LegendsHookRules.Decide weighs whether Legends is present and the member was found;
            // only the Installed state records an install.
            if (LegendsHookRules.Decide(Present, memberFound) == LegendsHookState.Installed)
            {
                if (!InstalledLabels.Contains(label))
                {
                    InstalledLabels.Add(label);
                }

                SkippedLabels.Remove(label);
                return true;
            }

            // Once a label has been installed, a later miss for it records nothing; the sorted set
            // ignores an identical reason added twice.
            if (!InstalledLabels.Contains(label))
            {
                SkippedLabels.Add(label + " (member not found)");
            }

            return false;
        }

        /// Record a hook install that threw
        internal static void HookFailed(string label, Exception e)
        {
            // For a base exception of type NullReferenceException the entry reads "label
            // (NullReferenceException)", and HookInstalled turns false for that label.
            InstalledLabels.Remove(label);
            SkippedLabels.Add(label + " (" + e.GetBaseException().GetType().Name + ")");
        }

        /// whether a given hook actually went in
        internal static bool HookInstalled(string label)
        {
            return InstalledLabels.Contains(label);
        }

        internal static List<string> Skipped()
        {
            // A copy in sorted order, so callers cannot change the recorded set.
            return new List<string>(SkippedLabels);
        }

        internal static void WarnOnce(string key, string message)
        {
            // The lock covers only the set update; the log call runs outside it, and a later call
            // with the same key returns without logging.
            lock (Warned)
            {
                if (!Warned.Add(key))
                {
                    return;
                }
            }

            Plugin.Log.LogWarning(message);
        }
    }

    /// one Legends ability entry point a Prefix/Postfix is wrapped around
    internal sealed class AbilityEntry
    {
        /// <summary>
        /// The name of a Legends type under Ns, a method on it and that method's arity, matching
        /// M's type, name and paramCount arguments.
        /// </summary>
        internal readonly string Type;
        internal readonly string Method;
        internal readonly int Params;

        /// <summary>
        /// Stores the three values unchanged; nothing here checks that the type or method exists.
        /// </summary>
        internal AbilityEntry(string type, string method, int n)
        {
            Type = type;
            Method = method;
            Params = n;
        }
    }
}
