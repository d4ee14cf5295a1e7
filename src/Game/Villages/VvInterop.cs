/*
 * Finds Vikings Village's types and members by name through reflection and caches them in static
 * fields. It then offers them as plain calls on Character, ZDO and Vector3 values. Resolve runs
 * once per process behind the _resolved flag, and most entry points reach it through Loaded,
 * VillagerType or StoneKeysKnown. IsGuard, ReadVillager and ReputationApiFound read the cached
 * fields without resolving, so they report false until another call has run Resolve. Villages are
 * read either from live VillageMarker stones through FromStone, or straight from ZDO fields whose
 * key names were copied from the mod's own static strings. LowerReputation goes through
 * VillageServer and Saga, and falls back to writing Saga.Rep itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.Villages
{
    /// <summary>
    /// The calls ZaltaVel makes on Vikings Village, made by reflection so the DLL
    /// loads where VV is absent and the rules simply don't run (<c>Installed</c>). Four things the
    /// rules need: is this Character a Viking Village villager, is it a guard, which village's
    /// grounds is it standing on, and lowering a vampire's reputation with one of those villages.
    /// </summary>
    internal static class VvInterop
    {
        /// <summary>
        /// Asks the BepInEx chainloader's plugin table on every call, so it does not depend on
        /// Resolve and is never cached.
        /// </summary>
        internal static bool Installed { get { return Chainloader.PluginInfos.ContainsKey(Ids15D.VikingsVillageGuid); } }

        /// <summary>
        /// Set before any lookup, so a partial or failed resolve is never retried; any handle left
        /// null stays null for the rest of the process.
        /// </summary>
        static bool _resolved;
        /// <summary>
        /// Each handle stays null when its member was not found, and every caller tests the ones it
        /// uses before invoking.
        /// </summary>
        static Type _villager, _village, _marker, _identity, _server, _saga, _villagerAi;
        static FieldInfo _villagerAll, _villageCenter, _villageRadius, _villageName, _villageStone, _markerAll, _sagaRep;
        static MethodInfo _villageOf, _markerStoneFor;
        static MethodInfo _isGuard, _markerKey, _markerRadius, _markerName, _markerZdo;
        static MethodInfo _serverEnsureLoaded, _serverGet, _serverGrantRep, _serverMarkDirty, _serverSendState;
        /// <summary>
        /// ZDO key names copied from static string fields; a key is null when its field is missing,
        /// not static, not a string or empty, and the ZDO readers skip any check whose key is null.
        /// </summary>
        internal static string VillagerKeyZ { get; private set; }
        internal static string VillagerHomeZ { get; private set; }
        internal static string IdentityRoleZ { get; private set; }
        internal static string IdentityNameZ { get; private set; }
        internal static string StoneKeyZ { get; private set; }
        internal static string StoneNameZ { get; private set; }
        internal static string StoneRadiusZ { get; private set; }

        /// <summary>VV's Villager type (validation that the interop resolved).</summary>
        internal static Type VillagerType { get { Resolve(); return _villager; } }

        /// <summary>
        /// Null when VillagerAI was not found or Vikings Village is absent.
        /// </summary>
        internal static Type VillagerAiType { get { Resolve(); return _villagerAi; } }

        /// <summary>True when Vikings Village is loaded with every member the rules need.</summary>
        internal static bool Loaded
        {
            get
            {
                // Only this minimum set is required: the villager list, Village.Of, Village.Stone,
                // the marker's Key, Radius and Zdo, and the two stone key names. Village centre,
                // radius and name, the marker name, IsGuard and the reputation members are all
                // optional.
                Resolve();
                return _villager != null && _villagerAll != null && _villageOf != null
                    && _villageStone != null && _markerKey != null && _markerRadius != null
                    && _markerZdo != null && StoneKeyZ != null && StoneRadiusZ != null;
            }
        }

        /// <summary>
        /// Needs only the two ZDO key names, so ReadStone can work from raw ZDOs even when
        /// live-object members are missing.
        /// </summary>
        internal static bool StoneKeysKnown { get { Resolve(); return StoneKeyZ != null && StoneRadiusZ != null; } }

        static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            // Setting the flag first also stops recursion: Loaded, checked further down, calls
            // Resolve again, which now returns at once.
            _resolved = true;
            // Without the plugin every handle stays null, so Loaded is false and all queries
            // return their empty results.
            if (!Installed)
            {
                return;
            }
            try
            {
                // Villager, Village and VillageMarker are required; Identity, VillageServer, Saga
                // and VillagerAI are optional and only gate the lookups that use them.
                _villager = VgReflect.TypeByName("VikingsVillage.Villager");
                _village = VgReflect.TypeByName("VikingsVillage.Village");
                _marker = VgReflect.TypeByName("VikingsVillage.VillageMarker");
                _identity = VgReflect.TypeByName("VikingsVillage.Identity");
                _server = VgReflect.TypeByName("VikingsVillage.VillageServer");
                _saga = VgReflect.TypeByName("VikingsVillage.Saga");
                _villagerAi = VgReflect.TypeByName("VikingsVillage.VillagerAI");
                if (_villager == null || _village == null || _marker == null)
                {
                    Plugin.Log.LogWarning("Vikings Village: Villager/Village/VillageMarker types not found; village rules are off.");
                    return;
                }
                _villagerAll = AccessTools.Field(_villager, "All");
                _isGuard = AccessTools.PropertyGetter(_villager, "IsGuard");
                // Matched by the exact parameter list (Villager), so an overload with another
                // signature is not picked; it is invoked as a static method with a null target.
                _villageOf = AccessTools.Method(_village, "Of", new[] { _villager });
                _villageCenter = AccessTools.Field(_village, "Center");
                _villageRadius = AccessTools.Field(_village, "Radius");
                _villageName = AccessTools.Field(_village, "Name");
                _villageStone = AccessTools.Field(_village, "Stone");
                // Static StoneFor(Vector3), used only by StoneAt and not counted in Loaded.
                _markerStoneFor = AccessTools.Method(_marker, "StoneFor", new[] { typeof(Vector3) });
                _markerAll = AccessTools.Field(_marker, "All");
                _markerKey = AccessTools.PropertyGetter(_marker, "Key");
                _markerRadius = AccessTools.PropertyGetter(_marker, "Radius");
                _markerName = AccessTools.PropertyGetter(_marker, "VillageName");
                _markerZdo = AccessTools.PropertyGetter(_marker, "Zdo");
                VillagerKeyZ = StaticString(_villager, "ZKey");
                VillagerHomeZ = StaticString(_villager, "ZHomeU");
                IdentityRoleZ = _identity != null ? StaticString(_identity, "ZRole") : null;
                IdentityNameZ = _identity != null ? StaticString(_identity, "ZName") : null;
                StoneKeyZ = StaticString(_marker, "ZKey");
                StoneNameZ = StaticString(_marker, "ZVName");
                StoneRadiusZ = StaticString(_marker, "ZVRadius");
                // GrantRep and SendState take a Saga parameter, so the reputation members can only
                // be looked up when both VillageServer and Saga were found.
                if (_server != null && _saga != null)
                {
                    _serverEnsureLoaded = AccessTools.Method(_server, "EnsureLoaded", Type.EmptyTypes);
                    _serverGet = AccessTools.Method(_server, "Get", new[] { typeof(long), typeof(string) });
                    _serverGrantRep = AccessTools.Method(_server, "GrantRep", new[] { typeof(long), _saga, typeof(int), typeof(List<string>), typeof(bool) });
                    _serverMarkDirty = AccessTools.Method(_server, "MarkDirty", Type.EmptyTypes);
                    _serverSendState = AccessTools.Method(_server, "SendState", new[] { typeof(long), _saga });
                    _sagaRep = AccessTools.Field(_saga, "Rep");
                }
                if (!Loaded)
                {
                    Plugin.Log.LogWarning("Vikings Village: some members were not found (All " + (_villagerAll != null) +
                        ", Village.Of " + (_villageOf != null) + ", Stone " + (_villageStone != null) +
                        ", Key " + (_markerKey != null) + ", ZKey " + (StoneKeyZ != null) +
                        ", ZVRadius " + (StoneRadiusZ != null) + "); village rules are off.");
                    return;
                }
                // The reputation API is reported but does not gate the village rules; a missing
                // API only makes LowerReputation return false.
                Plugin.Log.LogInfo("Vikings Village found: village rules installed (reputation API " + (ReputationApiFound ? "found" : "missing") + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Vikings Village interop failed: " + ex.Message);
                // Clearing the Villager type makes Loaded and IsVillager false after any
                // exception, even if other handles were already filled.
                _villager = null;
            }
        }

        /// <summary>
        /// Reads a static string field, and treats a missing, instance, non-string or empty field
        /// as null. Reflection errors are swallowed, so one missing key cannot abort Resolve.
        /// </summary>
        static string StaticString(Type t, string field)
        {
            try
            {
                FieldInfo fi = AccessTools.Field(t, field);
                string v = fi != null && fi.IsStatic ? fi.GetValue(null) as string : null;
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        internal static bool IsVillager(Character c)
        {
            if (c == null) return false;
            Type t = VillagerType;
            // IsInstanceOfType also accepts subclasses of Villager; before resolution, or when
            // Vikings Village is absent, the type is null and the answer is false.
            return t != null && t.IsInstanceOfType(c);
        }

        internal static bool IsLiveVillager(Character c)
        {
            // Any exception from IsDead reads as not live.
            try { return IsVillager(c) && !c.IsDead(); } catch { return false; }
        }

        internal static bool IsGuard(Character villager)
        {
            // _isGuard is tested before IsVillager, so this returns false until Resolve has
            // already run from another call.
            if (villager == null || _isGuard == null || !IsVillager(villager))
            {
                return false;
            }
            try
            {
                object v = _isGuard.Invoke(villager, null);
                // A null or non-bool result from the getter counts as not a guard.
                return v is bool && (bool)v;
            }
            catch { return false; }
        }

        internal static IEnumerable<Character> AllVillagers()
        {
            // This is an iterator, so Loaded is checked only when the caller starts enumerating,
            // not when AllVillagers is called.
            if (!Loaded)
            {
                yield break;
            }
            IList list = null;
            try { list = _villagerAll.GetValue(null) as IList; } catch { }
            if (list == null)
            {
                yield break;
            }
            // The caller's code between yields runs over this copy, not over Villager.All itself;
            // entries that are not Characters are dropped.
            var snapshot = new List<Character>();
            foreach (object o in list)
            {
                Character c = o as Character;
                if (c != null && c != null)
                {
                    snapshot.Add(c);
                }
            }
            foreach (Character c in snapshot)
            {
                yield return c;
            }
        }

        /// <summary>The village a Viking Village villager belongs to: its stone's id and key,
        /// taken from the village stone, with the village's own centre, radius and name where
        /// it has them.</summary>
        internal static VillageInfo VillageOf(Character villager)
        {
            if (!Loaded || villager == null)
            {
                return null;
            }
            try
            {
                // Village.Of returns null for a villager with no village, and the whole result is
                // then null.
                object vv = _villageOf.Invoke(null, new object[] { villager });
                if (vv == null)
                {
                    return null;
                }
                // FromStone supplies the stone id, the key and default centre, radius and name;
                // the village's own fields below override those defaults. If the stone is invalid,
                // the villager gets no VillageInfo at all.
                VillageInfo info = FromStone(_villageStone.GetValue(vv));
                if (info == null)
                {
                    return null;
                }
                if (_villageCenter != null)
                {
                    object v = _villageCenter.GetValue(vv);
                    if (v is Vector3)
                    {
                        info.Center = (Vector3)v;
                    }
                }
                if (_villageRadius != null)
                {
                    object v = _villageRadius.GetValue(vv);
                    // Only a positive Village.Radius overrides the stone's radius; a value of 0
                    // keeps the stone's.
                    if (v is float && (float)v > 0f)
                    {
                        info.Radius = (float)v;
                    }
                }
                if (_villageName != null)
                {
                    string n = _villageName.GetValue(vv) as string;
                    // A null or empty Village.Name keeps the stone's name.
                    if (n != null && n.Length > 0)
                    {
                        info.Name = n;
                    }
                }
                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a VillageInfo from a VillageMarker object through its Zdo, Key, Radius and
        /// VillageName getters. It returns null when there is no ZDO, when Key is not a nonzero
        /// long, or when Radius is not a positive float. For example, Key 42 with Radius 0 gives
        /// null.
        /// </summary>
        static VillageInfo FromStone(object stone)
        {
            if (stone == null)
            {
                return null;
            }
            try
            {
                ZDO z = _markerZdo.Invoke(stone, null) as ZDO;
                if (z == null)
                {
                    return null;
                }
                object keyObj = _markerKey.Invoke(stone, null);
                long key = keyObj is long ? (long)keyObj : 0L;
                object radiusObj = _markerRadius.Invoke(stone, null);
                float radius = radiusObj is float ? (float)radiusObj : 0f;
                if (key == 0L || radius <= 0f)
                {
                    return null;
                }
                // A missing name getter, or a null name, becomes an empty string.
                string name = _markerName != null ? (_markerName.Invoke(stone, null) as string ?? "") : "";
                // The centre comes from the Unity transform when the stone is a Component, and
                // from the ZDO's stored position otherwise.
                Component comp = stone as Component;
                return new VillageInfo
                {
                    Stone = z.m_uid,
                    Key = key,
                    Center = comp != null ? comp.transform.position : z.GetPosition(),
                    Radius = radius,
                    Name = name
                };
            }
            catch { return null; }
        }

        /// <summary>The village stone covering a point.</summary>
        internal static VillageInfo StoneAt(Vector3 p)
        {
            // Needs StoneFor as well as Loaded, because StoneFor is not part of the Loaded check.
            if (!Loaded || _markerStoneFor == null)
            {
                return null;
            }
            try { return FromStone(_markerStoneFor.Invoke(null, new object[] { p })); }
            catch { return null; }
        }

        /// <summary>Every village stone in VillageMarker.All, one per village key.</summary>
        internal static List<VillageInfo> LoadedStones()
        {
            // Returns an empty list, never null, when nothing can be read.
            var result = new List<VillageInfo>();
            if (!Loaded || _markerAll == null)
            {
                return result;
            }
            IList all = null;
            try { all = _markerAll.GetValue(null) as IList; } catch { }
            if (all == null)
            {
                return result;
            }
            // Copies the non-null entries first, so FromStone's calls run over a copy rather than
            // over VillageMarker.All.
            var snapshot = new List<object>();
            foreach (object o in all)
            {
                if (o != null)
                {
                    snapshot.Add(o);
                }
            }
            foreach (object stone in snapshot)
            {
                VillageInfo info = FromStone(stone);
                // Deduplicates by village key and keeps the first: two markers both keyed 42 give
                // one entry, taken from the earlier one in All.
                if (info != null && !result.Exists(v => v.Key == info.Key))
                {
                    result.Add(info);
                }
            }
            return result;
        }

        /// <summary>Reads the village stone's own ZDO by Vikings Village's keys: the village key,
        /// the radius, the name.</summary>
        internal static bool ReadStone(ZDO stone, out long key, out float radius, out string name)
        {
            // The outs are set to 0, 0 and an empty string first, so every false return leaves
            // these defaults behind.
            key = 0L;
            radius = 0f;
            name = "";
            // Needs only StoneKeysKnown, not Loaded, so a stone ZDO can be read with no live
            // marker object.
            if (stone == null || !StoneKeysKnown)
            {
                return false;
            }
            try
            {
                key = stone.GetLong(StoneKeyZ, 0L);
                radius = stone.GetFloat(StoneRadiusZ, 0f);
                name = StoneNameZ != null ? stone.GetString(StoneNameZ, "") : "";
                // Uses the same validity rule as FromStone: a nonzero key and a positive radius.
                return key != 0L && radius > 0f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Decides from a ZDO alone whether it belongs to a villager. It tries, in order, the
        /// village key, the identity role, the identity name and the home value, and stops at the
        /// first that is set. villageKey comes only from the first check, so a ZDO with key 0 but a
        /// non-empty role returns true with villageKey 0. Every key name is null before Resolve has
        /// run, so the answer is then false.
        /// </summary>
        internal static bool ReadVillager(ZDO zdo, out long villageKey)
        {
            villageKey = 0L;
            if (zdo == null)
            {
                return false;
            }
            try
            {
                // A ZDO carrying a nonzero Valheim player ID is a player, and is rejected before
                // any village key is read.
                if (zdo.GetLong(ZDOVars.s_playerID, 0L) != 0L)
                {
                    return false;
                }
                bool villager = false;
                if (VillagerKeyZ != null)
                {
                    villageKey = zdo.GetLong(VillagerKeyZ, 0L);
                    villager |= villageKey != 0L;
                }
                if (!villager && IdentityRoleZ != null)
                {
                    villager |= zdo.GetString(IdentityRoleZ, "").Length > 0;
                }
                if (!villager && IdentityNameZ != null)
                {
                    villager |= zdo.GetString(IdentityNameZ, "").Length > 0;
                }
                if (!villager && VillagerHomeZ != null)
                {
                    villager |= zdo.GetLong(VillagerHomeZ, 0L) != 0L;
                }
                return villager;
            }
            catch { return false; }
        }

        /// <summary>One village's grounds: its stone, its key, its centre, the outer edge of the
        /// grounds and its name.</summary>
        internal sealed class VillageInfo
        {
            /// <summary>
            /// The uid of the marker's ZDO.
            /// </summary>
            public ZDOID Stone;
            /// <summary>
            /// Every VillageInfo built here has a nonzero Key; LoadedStones deduplicates by it.
            /// </summary>
            public long Key;
            public Vector3 Center;
            /// <summary>Where the grounds end.</summary>
            public float Radius;
            public string Name = "";
        }

        /// <summary>
        /// Only Get and Saga.Rep are required, because LowerReputation treats EnsureLoaded,
        /// GrantRep, MarkDirty and SendState as optional. This does not call Resolve.
        /// </summary>
        internal static bool ReputationApiFound { get { return _serverGet != null && _sagaRep != null; } }

        /// <summary>Lower the vampire's reputation with the villages by <paramref name="amount"/>,
        /// on the player's Saga. GrantRep is tried first; where it did not lower Saga.Rep, the loss
        /// is written to Saga.Rep directly. MarkDirty and SendState then push the change out.
        /// Returns false (with a reason in <paramref name="how"/>) when nothing changed.</summary>
        internal static bool LowerReputation(long peerUid, long playerId, string playerName, int amount, out string how)
        {
            how = "";
            // Resolve is called here because the reputation handles are filled only by it.
            Resolve();
            if (!Installed || _serverGet == null || _sagaRep == null)
            {
                how = "reputation API not found";
                return false;
            }
            // Zero and negative amounts are rejected before any saga is touched.
            if (amount <= 0)
            {
                how = "amount 0";
                return false;
            }
            try
            {
                // A failure here is only logged, and Get is tried anyway.
                try { _serverEnsureLoaded?.Invoke(null, null); } catch (Exception ex) { Plugin.Log.LogDebug("VillageServer.EnsureLoaded: " + ex.Message); }
                // The saga is looked up by player ID and name; a null name is passed as an empty
                // string.
                object saga = _serverGet.Invoke(null, new object[] { playerId, playerName ?? "" });
                if (saga == null)
                {
                    how = "no saga";
                    return false;
                }
                object repObj = _sagaRep.GetValue(saga);
                // A Rep value that is not an int is read as 0.
                int before = repObj is int ? (int)repObj : 0;
                bool viaGrant = false;
                if (_serverGrantRep != null)
                {
                    try
                    {
                        // Passes the negated amount, a null list and false, with peerUid
                        // unchanged; reflection wraps any exception, which the catch below
                        // handles.
                        _serverGrantRep.Invoke(null, new object[] { peerUid, saga, -amount, null, false });
                        repObj = _sagaRep.GetValue(saga);
                        // When Rep cannot be read back as an int, probe falls back to before.
                        // VillageRules.GrantApplied then decides from the two values whether the
                        // grant counts.
                        int probe = repObj is int ? (int)repObj : before;
                        viaGrant = VillageRules.GrantApplied(before, probe);
                    }
                    catch (Exception ex)
                    {
                        // A rejected GrantRep call can throw, and the apply must not be lost to it.
                        Plugin.Log.LogDebug("VillageServer.GrantRep refused: " + ex.GetBaseException().Message);
                    }
                }
                // A direct write with VillageRules.ApplyLoss(before, amount) happens when GrantRep
                // was not found, threw, or was judged not applied.
                if (!viaGrant)
                {
                    _sagaRep.SetValue(saga, VillageRules.ApplyLoss(before, amount));
                }
                // Read again so the report shows the value actually stored.
                repObj = _sagaRep.GetValue(saga);
                int after = repObj is int ? (int)repObj : before;
                try { _serverMarkDirty?.Invoke(null, null); }
                catch (Exception ex) { Plugin.Log.LogDebug("VillageServer.MarkDirty: " + ex.Message); }
                // MarkDirty runs in every case, but SendState only for a nonzero peer uid.
                try { if (peerUid != 0L) { _serverSendState?.Invoke(null, new object[] { peerUid, saga }); } }
                catch (Exception ex) { Plugin.Log.LogDebug("VillageServer.SendState: " + ex.Message); }
                // For example, a grant that took Rep from 50 to 40 produces "GrantRep: 50 -> 40".
                how = (viaGrant ? "GrantRep" : "direct write (GrantRep refused the negative amount)") + $": {before} -> {after}";
                // True is returned whenever a saga was found and no outer exception occurred; how
                // carries the before and after values.
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection puts
                // around the called method's own error.
                how = "failed: " + ex.GetBaseException().Message;
                return false;
            }
        }

        internal static void Reset()
        {
            // nothing cached per world besides the type lookups above
        }
    }
}
