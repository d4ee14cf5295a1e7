/*
 * Serves the server's house catalogue to admin clients over two routed RPCs, and keeps one cached
 * catalogue result built from scanned blueprint folders and a permission file. A request for the
 * index or for one design passes a rate check and an admin check first, and a sender who fails
 * either gets no reply at all. List builds the cache on first use through Rebuild, and Forget
 * drops it so the next List call builds it again. The catalogue command can also force a rebuild.
 * Each rebuild logs refused and unreadable designs and replaces the health report for the
 * catalogue category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Catalogue92;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Catalogue92
{
    // The admins' house catalogue: the server's list of PlanBuild designs, sent to admins
    // on request.
    internal static class Catalogue92Server
    {
        internal const string HealthCategory = "catalogue";
        internal const string CommandWord = "catalogue";

        /// <summary>
        /// Cached result. Null means it has not been built yet or was dropped by Forget, so the
        /// next List call rebuilds it.
        /// </summary>
        private static ZaltaVel.Logic.Catalogue92.CatalogueResult92 _list;

        // The per-design permission file. A missing file is an empty list and is written out as
        // an example; an unreadable one is reported and grants nothing.
        internal static string ZenmeniaConfig { get { return Path.Combine(Paths.ConfigPath, "Zenmenia"); } }
        internal static string PermissionsPath { get { return Path.Combine(ZenmeniaConfig, "blueprint-permissions.json"); } }
        internal static string EvvetiaFolder { get { return CatalogueList92.EvvetiaFolder(Paths.ConfigPath); } }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // Replies to these two requests go back as VG_L92Index and VG_L92Design.
            VgNet.Server(rpc, "VG_L92Ask", OnAsk);
            VgNet.Server(rpc, "VG_L92AskDesign", OnAskDesign);

            // On a server, write the example permission file while the server starts.
            try
            {
                // The example file is written only where this instance is the server. A failure is
                // logged and does not undo the RPC registration done above.
                if (ZNet.instance != null && ZNet.instance.IsServer()) WriteExampleIfMissing();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("House catalogue: the example permission file was not written: " + e.Message);
            }
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            // Either check failing drops the request with no reply.
            if (!VgServer.AllowReport(sender, "l92-ask")) return;
            if (!VgServer.IsAdminSender(sender)) return;

            // With the catalogue switched off, the admin still gets a reply, but its index text is
            // empty.
            var ms = Config92cat.On ? CatalogueWire92.WriteIndex(Entries()) : "";
            VgNet.ToPeer(sender, "VG_L92Index", VgNet.Pkg(ms));
        }

        private static void OnAskDesign(long sender, ZPackage pkg)
        {
            // The key is read before the checks, and a null key becomes empty, which Find answers
            // with null without building the list.
            var key = pkg.ReadString() ?? "";
            if (!VgServer.AllowReport(sender, "l92-design")) return;
            if (!VgServer.IsAdminSender(sender)) return;

            var d = Config92cat.On ? Find(key) : null;
            // A missing design, or one found without a File, gives an empty wire string. The key
            // is still echoed so the client can match the reply.
            var wire = d != null && d.File != null ? Blueprint47.Write(d.File) : "";
            VgNet.ToPeer(sender, "VG_L92Design", VgNet.Pkg(key, wire));
        }

        internal static IEnumerable<CatalogueDesign92> Designs()
        {
            // Each entry key is resolved back through Find, and keys that no longer resolve are
            // dropped. The repeated List() calls return the cached result after the first build.
            return List().Entries.Select(e => List().Find(e.Key)).Where(d => d != null).ToList();
        }

        internal static CatalogueDesign92 Find(string key)
        {
            return string.IsNullOrEmpty(key) ? null : List().Find(key);
        }

        internal static System.Collections.Generic.List<CatalogueEntry92> Entries() { return List().Entries; }

        internal static CatalogueResult92 List()
        {
            return _list ?? Rebuild();
        }

        internal static void Forget() { _list = null; }

        /// <summary>
        /// The result is always stored in the cache, even the empty one made after a failure. A
        /// failing scan is therefore not retried until Forget or a reload.
        /// </summary>
        internal static CatalogueResult92 Rebuild()
        {
            CatalogueResult92 list;
            try
            {
                // PlanBuild's blueprint folders are scanned beside the catalogue's own folder.
                var extra = new List<string>();
                // If PlanBuild's folders cannot be found, extra stays empty and only the
                // catalogue's own folder is scanned.
                try { extra = ZaltaVel.Game.Village51.VillageRuntime51R.PlanBuildFolders(); }
                catch (Exception e) { Plugin.Log.LogWarning("House catalogue: PlanBuild's folders were not found: " + e.Message); }
                // 500 is passed as the scan's limit. The flag returned through capped is kept on
                // the result as Capped.
                var candidates = CatalogueList92.ScanFolders(new[] { EvvetiaFolder }, extra, 500, out var capped);

                string permError = null;
                List<BlueprintPermit92> permits;
                // There are three cases. With no file, permits is an empty list and there is no
                // error. If the file cannot be read or parsed, permits is null and permError holds
                // the reason. Otherwise permits is the parsed list. Parse warnings are logged in
                // every case where the file exists.
                if (File.Exists(PermissionsPath))
                {
                    string text;
                    try { text = File.ReadAllText(PermissionsPath, Encoding.UTF8); }
                    catch (Exception e) { text = null; permError = e.Message; }
                    var warnings = new List<string>();
                    // If the read failed, Parse is skipped and permError already holds the read
                    // error's message.
                    permits = text == null ? null : BlueprintPermissions92.Parse(text, out permError, warnings);
                    if (permits == null)
                    {
                        Plugin.Log.LogWarning("House catalogue: blueprint-permissions.json was not read (" + permError
                            + "); every outside design is refused.");
                    }
                    foreach (var w in warnings) Plugin.Log.LogWarning("House catalogue: blueprint-permissions.json: " + w);
                }
                else permits = new List<BlueprintPermit92>();

                // permError is handed to Build along with the possibly null permits, so the result
                // is built knowing why the permissions are missing.
                list = CatalogueList92.Build(candidates, permits, permError);
                list.Capped = capped;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("House catalogue: the blueprints were not read: " + e.Message);
                list = new CatalogueResult92();
            }
            // The cache is set before any logging, so an exception while logging still leaves it
            // filled.
            _list = list;

            foreach (var x in list.Refused) Plugin.Log.LogInfo(CatalogueList92.RefusedLogLine(x));
            var warning = CatalogueList92.RefusedWarning(list);
            if (warning != null) Plugin.Log.LogWarning(warning);
            foreach (var x in list.Unreadable)
                Plugin.Log.LogWarning("House catalogue: " + x.Name + " was not read (" + x.Reason + "): " + x.Path);

            var health = CatalogueList92.HealthLine(list);
            Plugin.Log.LogInfo(health + ".");

            // The health line replaces this category's earlier report.
            try
            {
                // Clearing first leaves only the newest line in this category. Health errors are
                // swallowed so a rebuild always returns its list.
                HealthHooks.ClearCategory(HealthCategory);
                HealthHooks.Report(HealthCategory, health);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Writes the example permission file once, while it is absent; after that the file
        /// belongs to whoever edits it.
        /// </summary>
        internal static bool WriteExampleIfMissing()
        {
            // An existing file is never overwritten, even if it is empty or invalid.
            if (File.Exists(PermissionsPath)) return false;
            Directory.CreateDirectory(ZenmeniaConfig);
            // Written without a BOM.
            File.WriteAllText(PermissionsPath, BlueprintPermissions92.Example(), new UTF8Encoding(false));
            Plugin.Log.LogInfo("House catalogue: wrote the example permission file "
                + PermissionsPath + " (an empty list).");
            return true;
        }

        /// <summary>`catalogue [reload]`: the catalogue's status from the in-memory list;
        /// reload first re-reads both the blueprints and the permission file.</summary>
        internal static string Command(string[] a)
        {
            // a[0] is the command word and a[1] the optional argument, lowercased. For example,
            // "RELOAD" becomes reload, "x" gives the usage text, and three or more words also give
            // the usage text.
            var word = a != null && a.Length > 1 ? a[1].ToLowerInvariant() : "";
            if ((a != null && a.Length > 2) || (word.Length > 0 && word != "reload"))
                return "$vg_l92cat_cmd_usage";

            CatalogueResult92 list;
            if (word == "reload")
            {
                // The village's own copy of the list is dropped as well.
                ZaltaVel.Game.Village51.VillageRuntime51R.Forget();
                list = Rebuild();
            }
            else list = List();
            // For example, 10 entries of which 7 are Own, with 2 refused, gives a status of 10, 7,
            // 3 and 2.
            var buildable = list.Entries.Count(e => e.Own);
            var status = VgLang.T("$vg_l92cat_cmd_status", list.Entries.Count, buildable, list.Entries.Count - buildable, list.Refused.Count);
            var lines = new List<string>();
            if (word == "reload") lines.Add("$vg_l92cat_cmd_reloaded");
            lines.Add(status);
            if (list.Refused.Count > 0)
                lines.Add(VgLang.T("$vg_l92cat_cmd_refused", string.Join(", ", list.Refused.Select(x => x.Name))));
            if (list.Unreadable.Count > 0)
                lines.Add(VgLang.T("$vg_l92cat_cmd_unreadable", string.Join(", ", list.Unreadable.Select(x => x.Name))));
            // When the catalogue is off, the status is still shown, and a note is added saying the
            // catalogue is off.
            if (!Config92cat.On) lines.Add("$vg_l92cat_cmd_off");
            return LangParts.Concat(lines.ToArray());
        }
    }
}
