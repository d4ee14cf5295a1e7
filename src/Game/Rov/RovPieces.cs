using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ZaltaVel.Game.Rov
{
    /// <summary>
    /// Races of Valheim's Race Menu Ward is taken out of the build menu: Blóðætt decides races
    /// itself. Every reachable piece table is searched, and the removal runs again whenever the
    /// object database is woken or copied, or Jotunn's pieces are registered.
    /// </summary>
    internal static class RovPieces
    {
        /// <summary>
        /// The log line is written once per object database; Reset, or a new database instance,
        /// lets the next removal log again.
        /// </summary>
        private static ObjectDB _loggedFor;

        internal static void Install()
        {
            // Without the race mod nothing is subscribed, so Apply is never reached from Jotunn's
            // event.
            if (!RovInterop.Installed) return;
            // Jotunn adds its pieces later than ObjectDB.Awake, so the removal runs again once they are in.
            Jotunn.Managers.PieceManager.OnPiecesRegistered += () => { Apply("OnPiecesRegistered"); };
        }

        /// <summary>
        /// Takes the wards from every reachable piece table. Safe to run as often as it likes:
        /// once a table's wards are gone there is nothing left to take.
        /// </summary>
        internal static void Apply(string trigger)
        {
            try
            {
                if (!RovInterop.Installed) return;

                // A set, so a table reached both through a build tool and through the
                // loaded-object search is searched once.
                var tables = new HashSet<PieceTable>();

                // Each build tool among the items holds the table of its build menu.
                var db = ObjectDB.instance;
                if (db != null && db.m_items != null)
                    foreach (var item in db.m_items)
                    {
                        if (item == null) continue;
                        var table = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                        if (table != null) tables.Add(table);
                    }

                // And every loaded table that no item references.
                foreach (var table in global::UnityEngine.Resources.FindObjectsOfTypeAll<PieceTable>())
                    if (table != null) tables.Add(table);

                int removed = 0;
                var paths = new List<string>();
                foreach (var table in tables)
                {
                    if (table.m_pieces == null) continue;
                    // Matched by prefab name, and every copy is taken; null entries in the list
                    // are left where they are.
                    int n = table.m_pieces.RemoveAll(p => p != null && p.name == "RaceMenuWard");
                    if (n > 0) { removed += n; paths.Add(table.name); }
                }

                // ReferenceEquals compares identity, so Unity's destroyed-object equality cannot
                // make an old database look like the current one.
                if (removed > 0 && !ReferenceEquals(_loggedFor, db))
                {
                    _loggedFor = db;
                    Plugin.Log.LogInfo("Races of Valheim: RaceMenuWard removed from the build menu (" + string.Join(", ", paths) + "; " + trigger + ").");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Races of Valheim: removing the Race Menu Ward from the build menu failed (" + trigger + "): " + e.Message); }
        }

        /// <summary>
        /// Forgets which database was logged for, so the next removal logs again.
        /// </summary>
        internal static void Reset() => _loggedFor = null;
    }

    // Runs again after the object database wakes or is copied. Every pass fails soft.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyAfter("com.modauthor.racesofvalheim", "com.jotunn.jotunn")]
    internal static class RovPieceAwakePatch { private static bool Prepare() => RovInterop.Installed; [HarmonyPriority(Priority.Last)] private static void Postfix() => RovPieces.Apply("ObjectDB.Awake"); }

    /// <summary>
    /// Prepare returning false makes Harmony skip the class, so nothing is patched without the race
    /// mod.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    [HarmonyAfter("com.modauthor.racesofvalheim", "com.jotunn.jotunn")]
    internal static class RovPieceCopyPatch { private static bool Prepare() => RovInterop.Installed; [HarmonyPriority(Priority.Last)] private static void Postfix() => RovPieces.Apply("ObjectDB.CopyOtherDB"); }
}
