/*
 * Runs a photo session on the machine that hosts the world. A command picks or resumes a queue of
 * designs, buildings and layouts, and a coroutine takes each item in turn: it places the pieces as
 * non-persistent network objects at a spot chosen ahead of the player, waits for them to load,
 * renders several views with an off-screen camera, writes a sheet and a JSON and HTML index, and
 * deletes everything it placed. All run state lives in static fields, set up by Start and reset by
 * Finish. Progress is saved to photo-run.json after each item so a later resume can continue.
 * Placed object ids are kept in memory and in photo-placed.txt, keyed by world, so Cleanup,
 * SweepLeftovers and the clean command can remove them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using ZaltaVel.Game.Catalogue92;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Runtime96;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Catalogue92;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Photo94;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Photo94
{
    // Builds each queued design, building or layout as non-persistent objects in front of the
    // player, photographs it from several views onto a sheet, and removes it again. What it
    // places is recorded per world, so that an interrupted run can be cleaned up.
    internal static class PhotoBooth94
    {
        /// <summary>
        /// Working data for one queued item. It holds the counts that go into the sheet and the
        /// log, the chosen spot, the pieces to place, and the objects that placing them produced.
        /// </summary>
        private sealed class Job
        {
            public PhotoItem94 Item;
            /// <summary>
            /// The number of pieces in the source, plus the pieces of each plot house that gets a
            /// building. It also counts pieces Add skipped; Pieces.Count is only what is actually
            /// built.
            /// </summary>
            public int DesignPieces;
            public int NotLoaded;
            public int Plots;
            public int PlotsEmpty;
            /// <summary>
            /// The extent of the pieces' local positions. It is used to size the spot search and as
            /// the fallback frame when no renderer is found.
            /// </summary>
            public Box92 Box;
            /// <summary>
            /// The world point each piece's local offset is added to. Its y is the ground height
            /// that PhotoPlot94.Base returns for the picked spot.
            /// </summary>
            public Vector3 Centre;
            public float Uneven;
            public readonly List<PieceOp> Pieces = new List<PieceOp>();
            /// <summary>
            /// How many pieces were left out, counted per skip reason.
            /// </summary>
            public readonly Dictionary<PhotoSkip94, int> Skipped = new Dictionary<PhotoSkip94, int>();
            /// <summary>
            /// Objects this job created itself. Children holds the objects those created in turn,
            /// as found by CatchChildren.
            /// </summary>
            public readonly List<ZDO> Zdos = new List<ZDO>();
            public readonly List<ZDO> Children = new List<ZDO>();
            public string Collapse = "";
            public string Source = "";
            public string Spot = "";
            /// <summary>
            /// One slot per view, filled from index 0 in the order Frame returns. Slots past the
            /// last view stay null.
            /// </summary>
            public readonly Rgb94[] Views = new Rgb94[5];
        }
        /// <summary>
        /// Go holds the prefab found in Add, not a placed instance. Place reads its ZNetView and
        /// WearNTear from it.
        /// </summary>
        private struct PieceOp
        {
            public string Prefab;
            public Vector3 Local;
            public Quaternion Rot;
            public Vector3 Scale;
            /// <summary>
            /// True for layout and plot-house pieces, whose scale is one number taken from Scale.x.
            /// False for designs and buildings, which keep the full vector.
            /// </summary>
            public bool ScalarScale;
            public GameObject Go;
        }

        /// <summary>
        /// The queue with each item's result, mirrored to StatePath by SaveState.
        /// </summary>
        private static PhotoState94 _state;
        private static bool _running, _stop;
        private static string _stopWhy = "";
        /// <summary>
        /// The peer that started the run. The closing message goes to it.
        /// </summary>
        private static long _host;
        private static Coroutine _co;
        private static Job _job;
        /// <summary>
        /// Non-null while the photo time, weather and HUD are applied. Run also uses it to apply
        /// them only once, at the first item that places successfully.
        /// </summary>
        private static PhotoEnv94 _envBefore;
        /// <summary>
        /// The player's position and flattened forward direction when the run starts. Every spot is
        /// chosen relative to these, so moving during the run does not move the booth. _facing
        /// keeps the horizontal part as is; it is not normalised here.
        /// </summary>
        private static Vector3 _origin, _facing;
        /// <summary>
        /// -1 until the first item starts. After that it is the queue index of the current item,
        /// shown by the status text and the overlay.
        /// </summary>
        private static int _index = -1;
        private static string _now = "";

        // What this run asked the server to make, so unfinished or stopped runs can be cleaned up.
        private static readonly PhotoCleanup94 Created = new PhotoCleanup94();
        /// <summary>
        /// Objects HideAround switched off. ShowHidden switches them on again and empties the list.
        /// </summary>
        private static readonly List<GameObject> Hidden = new List<GameObject>();
        private static GameObject _camGo;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static Texture2D _tex;
        private static GUIStyle _style;
        /// <summary>
        /// Layers removed from the capture camera's culling mask. A name the project lacks gives -1
        /// and is ignored.
        /// </summary>
        private static readonly string[] HiddenLayers = new[]
        {
            "UI", "character", "character_net", "character_ghost", "character_noenv",
            "character_trigger", "hitbox", "ghost",
        };

        internal static bool Running { get { return _running; } }
        internal static string Folder { get { return PhotoNames94.Folder(Paths.ConfigPath); } }
        /// <summary>
        /// The queue file that resume reads back.
        /// </summary>
        private static string StatePath { get { return Path.Combine(Folder, "photo-run.json"); } }

        // -------------------------------------------------------------- the commands --

        internal static string Command(long sender, string[] a)
        {
            // Parses the arguments, asks PhotoRules94 whether this sender may use the verb in the
            // current situation, then handles it. The result is a language key or translated text
            // for the sender.
            var args = PhotoArgs94.Parse(a);
            var z = ZNet.instance;
            // A missing network instance is treated as a dedicated server.
            var dedicated = z == null || z.IsDedicated();
            // The sender is this machine itself when its id equals the local routed RPC id.
            var host = ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;
            var others = OtherPlayers();
            var blocked = PhotoRules94.Refusal(args.Verb, VgServer.IsAdminSender(sender), dedicated, host, others, _running);
            if (blocked != null)
            {
                // Refused status requests are answered but not logged.
                if (args.Verb != PhotoVerb94.Status)
                    Plugin.Log.LogInfo("P-VAMP-94 photo: vg photo " + args.Verb.ToString().ToLowerInvariant()
                        + " refused for peer " + sender + " (dedicated " + dedicated + ", host " + host
                        + ", others online " + others + ", running " + _running + ").");
                return blocked;
            }

            switch (args.Verb)
            {
                case PhotoVerb94.Status:
                    return StatusText();
                case PhotoVerb94.Stop:
                    if (!_running) return "$vg_l94photo_not_running";
                    // Stopping is not immediate. The loop sees the flag at its next check, removes
                    // the current item's objects first, and leaves the item undone so resume
                    // retries it.
                    RequestStop("vg photo stop");
                    return "$vg_l94photo_stopping";
                case PhotoVerb94.Clean:
                    return CleanCommand();
                default:
                    PhotoState94 state;
                    var notes = new List<string>();
                    if (args.Verb == PhotoVerb94.Resume)
                    {
                        state = ReadState();
                        // NextIndex(0) below zero means no item is left to do, so there is nothing
                        // to resume.
                        if (state == null || state.NextIndex(0) < 0) return "$vg_l94photo_no_resume";
                    }
                    else
                    {
                        var all = DesignRows();
                        List<PhotoItem94> items;
                        // All takes the catalogue designs without the refused names, the runtime
                        // buildings and the valid layouts, narrowed by the filter. Notes collects
                        // the reasons items were left out.
                        if (args.Verb == PhotoVerb94.All)
                            items = PhotoQueue94.Build(all,
                                Catalogue92Server.List().Refused.Select(r => r.Name),
                                RuntimeBuildings96Game.PhotoRows(), LayoutRows(), args.Filter, notes);
                        else if (args.Verb == PhotoVerb94.Design)
                        {
                            // A name is looked up among catalogue designs first, and only if none
                            // matches among the runtime buildings.
                            var d = PhotoQueue94.FindDesign(all, args.Name);
                            if (d != null) items = PhotoQueue94.Build(new[] { d }, null, null, "designs", notes);
                            else
                            {
                                var rows = RuntimeBuildings96Game.PhotoRows();
                                var key = PhotoQueue94.FindBuilding(rows.Select(r => r.Key), args.Name);
                                if (key == null) return VgLang.T("$vg_l94photo_no_design", args.Name);
                                items = PhotoQueue94.Build(null, null, rows.Where(r => r.Key == key), null, "buildings", notes);
                            }
                        }
                        else
                        {
                            var rows = LayoutRows();
                            var key = PhotoQueue94.FindLayout(rows.Select(r => r.Key), args.Name);
                            if (key == null) return VgLang.T("$vg_l94photo_no_layout", args.Name);
                            items = PhotoQueue94.Build(null, null, rows.Where(r => r.Key == key), "layouts", notes);
                        }
                        foreach (var x in notes) Plugin.Log.LogInfo("P-VAMP-94 photo: " + x + ".");
                        // An empty queue reports how many notes explain why.
                        if (items.Count == 0) return VgLang.T("$vg_l94photo_nothing", notes.Count);
                        // The mode is the lower-cased verb plus the filter when one was given. For
                        // example, verb All with filter "stone" gives "all stone".
                        state = PhotoState94.New(args.Verb.ToString().ToLowerInvariant()
                            + (args.Filter.Length > 0 ? " " + args.Filter : ""), items, DateTime.UtcNow);
                    }
                    var err = Start(sender, state);
                    return err == null ? VgLang.T("$vg_l94photo_started", state.LeftCount, Config94photo.KeyName, Folder)
                                       : VgLang.T("$vg_cmd_server_failed", err);
            }
        }

        /// <summary>
        /// Counts the connected peers; any exception counts as none. StopNow and the refusal rules
        /// rely on this number.
        /// </summary>
        private static int OtherPlayers()
        {
            try
            {
                return ZNet.instance != null ? ZNet.instance.GetPeers().Count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Flattens catalogue entries into the rows the queue builder filters on.
        /// </summary>
        private static List<PhotoDesignRow94> DesignRows()
        {
            return Catalogue92Server.Entries()
                .Select(e => new PhotoDesignRow94 { Key = e.Key, Name = e.Name, Creator = e.Creator, Own = e.Own })
                .ToList();
        }
        /// <summary>
        /// Lists only layouts marked valid, as name and source pairs.
        /// </summary>
        private static List<KeyValuePair<string, string>> LayoutRows()
        {
            var s = Layouts47Game.Local;
            var rows = new List<KeyValuePair<string, string>>();
            foreach (var n in s.Names)
            {
                var e = s.ByName[n];
                if (e.Valid) rows.Add(new KeyValuePair<string, string>(n, e.Source));
            }
            return rows;
        }

        /// <summary>
        /// While running, it shows the progress and the current item. Otherwise it uses the queue
        /// in memory, or failing that the one on disk.
        /// </summary>
        private static string StatusText()
        {
            if (_running && _state != null)
                return VgLang.T("$vg_l94photo_status_running", PhotoQueue94.Progress(_index, _state.Items.Count), _now);
            var s = _state ?? ReadState();
            if (s == null || s.Items.Count == 0) return "$vg_l94photo_status_none";
            return VgLang.T("$vg_l94photo_status_idle", s.DoneCount, s.Items.Count);
        }

        private static void RequestStop(string why)
        {
            // Only the first request counts. Later ones neither change the recorded reason nor log
            // again.
            if (!_running || _stop) return;
            _stop = true;
            _stopWhy = why;
            Plugin.Log.LogInfo("P-VAMP-94 photo: stop requested (" + why + "); the current design is removed first.");
        }

        // -------------------------------------------------------------- the stop key --

        internal static void ClientUpdate()
        {
            // Each call checks the configured key and asks for a stop while a run is active.
            if (_running && Config94photo.Down()) RequestStop("the stop key " + Config94photo.KeyName);
        }

        internal static void OnGUI()
        {
            if (!_running || _state == null) return;
            // The style is made on first use inside OnGUI, because Unity's GUI.skin is only
            // available there.
            if (_style == null) _style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.9f, 0.6f) },
            };
            var text = VgText.L("$vg_l94photo_progress", PhotoQueue94.Progress(_index, _state.Items.Count), _now, Config94photo.KeyName);
            // An 800-pixel band centred across the screen, 30 pixels from the top.
            GUI.Label(new Rect(Screen.width / 2f - 400f, 30f, 800f, 26f), text, _style);
        }

        // -------------------------------------------------------------- a world closes --

        internal static void Reset()
        {
            // Used when the world closes mid-run. It stops the coroutine, removes the current
            // item's objects and resets the run, but keeps the saved queue so resume can continue.
            if (!_running) return;
            try { if (_co != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_co); } catch { }
            _co = null;
            try { Cleanup(_job); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-94 photo: cleanup at world close failed: " + e.Message); }
            Finish();
            Plugin.Log.LogInfo("P-VAMP-94 photo: the world closed during a run; the current design was removed. vg photo resume goes on.");
        }

        // -------------------------------------------------------------- the run --

        private static string Start(long sender, PhotoState94 state)
        {
            // A run needs a local player, because spots are chosen around them and captures copy
            // their camera.
            var player = Player.m_localPlayer;
            if (player == null || Plugin.Instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
                return "no local player";
            Directory.CreateDirectory(Folder);
            _state = state;
            _host = sender;
            _stop = false;
            _stopWhy = "";
            _running = true;
            _index = -1;
            _now = "";
            _origin = player.transform.position;
            var f = player.transform.forward;
            _facing = new Vector3(f.x, 0f, f.z);
            // The queue is saved before the coroutine begins, so resume has something to read even
            // if the first item fails hard.
            SaveState();
            Plugin.Log.LogInfo("P-VAMP-94 photo: run started (" + state.Mode + "): " + state.LeftCount
                + " of " + state.Items.Count + " to photograph, from (" + _origin.x.ToString("0.0")
                + ", " + _origin.y.ToString("0.0") + ", " + _origin.z.ToString("0.0") + "). Sheets: " + Folder + ".");
            _co = Plugin.Instance.StartCoroutine(Run());
            return null;
        }

        /// <summary>
        /// Turns a peer joining or the player vanishing into a stop request, then reports the flag.
        /// Every wait loop calls it, so either event ends the run at the next frame.
        /// </summary>
        private static bool StopNow()
        {
            if (!_stop && PhotoRules94.MustStop(OtherPlayers())) RequestStop("another player joined");
            if (!_stop && Player.m_localPlayer == null) RequestStop("the player is gone");
            return _stop;
        }

        /// <summary>
        /// Real time, which Unity's time scale does not affect, so the waits hold even if game time
        /// is slowed or paused.
        /// </summary>
        private static float Now { get { return Time.realtimeSinceStartup; } }

        /// <summary>
        /// Handles one item per loop pass: prepare, place, wait for loading, collect spawned
        /// children, frame, capture, write the sheet, then always clean up and record the outcome.
        /// The finally block resets the run and tells the host how it ended.
        /// </summary>
        private static IEnumerator Run()
        {
            int ok = 0, failed = 0;
            try
            {
                // Clears anything an earlier, interrupted run left in this world before placing
                // new objects.
                SweepLeftovers();
                // NextIndex skips finished items. StopNow is checked before each new item starts.
                for (var i = _state.NextIndex(0); i >= 0 && !StopNow(); i = _state.NextIndex(i + 1))
                {
                    var item = _state.Items[i];
                    _index = i;
                    _now = item.Name;
                    // The sheet in progress is saved before any work, so the state file shows
                    // which item was interrupted.
                    _state.Current = item.Sheet;
                    SaveState();

                    var sw = Stopwatch.StartNew();
                    var job = new Job { Item = item };
                    // Kept in a field so Reset and the finally block can clean up the item in
                    // progress.
                    _job = job;
                    string why;
                    try { why = Prepare(job); }
                    catch (Exception e) { why = "could not read it: " + e.Message; }
                    if (why == null)
                    {
                        try { why = Place(job); }
                        catch (Exception e) { why = "placing failed: " + e.Message; }
                    }

                    // The environment is applied at the first item that places successfully,
                    // followed by a two-second wait so the light and weather settle.
                    if (why == null && _envBefore == null)
                    {
                        try { ApplyEnv(); }
                        catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-94 photo: the time and weather were not set: " + e.Message); }
                        for (var t = Now + 2f; Now < t && !StopNow(); ) yield return null;
                    }

                    if (why == null)
                    {
                        // Waits up to 30 seconds for every placed object to get a scene instance.
                        // Those still missing are counted in NotLoaded, and the photos are taken
                        // anyway.
                        for (var t = Now + 30f; CountNotLoaded(job) > 0 && Now < t && !StopNow(); ) yield return null;
                        job.NotLoaded = CountNotLoaded(job);
                        // Children are collected once after loading and again two seconds later,
                        // to catch objects the pieces make a little after they appear.
                        try { CatchChildren(job); }
                        catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-98 photo: the pieces' own parts were not listed: " + e.Message); }
                        for (var t = Now + 2f; Now < t && !StopNow(); ) yield return null;
                        try { CatchChildren(job); } catch { }
                    }

                    List<PhotoView94> views = null;
                    if (why == null && !_stop)
                    {
                        // Frame returns the camera views for this item. Each view is rendered in
                        // its own frame.
                        try { views = Frame(job); } catch (Exception e) { why = "framing failed: " + e.Message; }
                        for (var v = 0; why == null && views != null && v < views.Count && !StopNow(); v++)
                        {
                            try
                            {
                                // Runs before every view. Objects already switched off fail the
                                // active check, so they are not added to Hidden twice.
                                HideAround(job, views);
                                job.Views[v] = Capture(views[v], Radius(job));
                            }
                            catch (Exception e) { why = "photo " + views[v].Name + " failed: " + e.Message; }
                            yield return null;
                        }
                        if (why == null && !_stop)
                        {
                            try { WriteSheet(job); }
                            catch (Exception e) { why = "the sheet was not written: " + e.Message; }
                        }
                    }
                    // A stop that arrives during an item leaves a reason set, so the item is never
                    // marked done.
                    if (why == null && _stop) why = "stopped (" + _stopWhy + ")";

                    // Runs on success, failure and stop alike, so no item's objects outlive its
                    // turn.
                    try { Cleanup(job); }
                    catch (Exception e) { Plugin.Log.LogError("P-VAMP-94 photo: cleanup of " + item.Name + " failed: " + e); }
                    _job = null;

                    // The summary is built after cleanup, from the job's counts only.
                    var sheets = "" + job.Zdos.Count + " pieces built"
                        + (job.Children.Count > 0 ? " (+" + job.Children.Count + " parts they made)" : "")
                        + (job.Skipped.Count > 0 ? ", not built: " + PhotoPieces94.SkippedText(job.Skipped) : "")
                        + (job.NotLoaded > 0 ? ", " + job.NotLoaded + " not loaded in time" : "")
                        + (job.Plots + job.PlotsEmpty > 0 ? "; " + PhotoPlots98.Text(job.Plots, job.PlotsEmpty).ToLowerInvariant() : "")
                        + (job.Spot.Length > 0 ? "; " + job.Spot + ", " + PhotoSpot98.GroundText(job.Uneven).ToLowerInvariant() : "");
                    // There are three outcomes. Done marks the sheet finished. Stopped clears
                    // Current but records no failure, so resume tries the item again. Otherwise
                    // the item is marked failed with its reason.
                    if (why == null)
                    {
                        _state.MarkDone(item.Sheet);
                        ok++;
                        Plugin.Log.LogInfo("P-VAMP-94 photo: " + item.Name + " done: " + PhotoNames94.SheetFile(item.Sheet)
                            + " (" + sheets + "; collapse check: " + job.Collapse + "; " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s).");
                    }
                    else if (_stop)
                    {
                        _state.Current = "";
                        Plugin.Log.LogInfo("P-VAMP-94 photo: " + item.Name + " not finished: " + why + "; its pieces were removed (" + sheets + ").");
                    }
                    else
                    {
                        _state.MarkFailed(item.Sheet, why);
                        failed++;
                        // An item with no buildable piece ends its reason with "(empty)", as
                        // Prepare writes it. That case is logged as information rather than as a
                        // warning.
                        if (why != null && why.EndsWith("(empty)", StringComparison.Ordinal))
                            Plugin.Log.LogInfo("P-VAMP-94 photo: " + item.Name + " skipped: " + why + " (" + sheets + ").");
                        else
                            Plugin.Log.LogWarning("P-VAMP-94 photo: " + item.Name + " failed: " + why + " (" + sheets + ").");
                    }
                    SaveState();
                    yield return null;
                }
            }
            finally
            {
                // After a normal finish _job is already null. Cleanup then only removes what
                // Created still holds and shows any hidden objects.
                try { Cleanup(_job); } catch { }
                // The peer-join message is chosen by exact comparison with the reason StopNow
                // records when a player joins.
                var msg = _stop
                    ? (_stopWhy == "another player joined" ? VgLang.T("$vg_l94photo_stopped_peer", ok, _state.LeftCount)
                                                           : VgLang.T("$vg_l94photo_stopped", ok, _state.LeftCount))
                    : VgLang.T("$vg_l94photo_finished", ok, failed, Folder);
                Plugin.Log.LogInfo("P-VAMP-94 photo: run " + (_stop ? "stopped (" + _stopWhy + ")" : "finished")
                    + ": " + ok + " sheets, " + failed + " failed, " + _state.LeftCount + " of " + _state.Items.Count + " not done.");
                var host = _host;
                // The closing message is sent after Finish, so a host that asks for status at once
                // already sees the run as ended.
                Finish();
                try { VgNet.ToPeer(host, "VG_Message", VgNet.Pkg(msg)); } catch { }
            }
        }

        /// <summary>
        /// Puts back everything the run changed on this machine: hidden objects, time and weather,
        /// and the camera. It then clears the run flags and saves the queue.
        /// </summary>
        private static void Finish()
        {
            ShowHidden();
            RestoreEnv();
            DropCamera();
            _job = null;
            _co = null;
            _running = false;
            _stop = false;
            try { SaveState(); } catch { }
        }

        // -------------------------------------------------------------- preparing a design --

        // Read the design's pieces, with their scales as they are in it.
        private static string Prepare(Job job)
        {
            var item = job.Item;
            if (item.Kind == "building")
            {
                var file = RuntimeBuildings96Game.Load(item.Key);
                if (file == null || file.Pieces.Count == 0) return "it is not in this game (not installed, or no such location)";
                job.DesignPieces = file.Pieces.Count;
                job.Source = item.Source;
                job.Collapse = RuntimeBuildings96Game.Check(item.Key).Words;
                foreach (var p in file.Pieces)
                    Add(job, Blueprint47.CleanName(p.Name), new Vector3(p.PosX, p.PosY, p.PosZ),
                        new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W), new Vector3(p.ScaleX, p.ScaleY, p.ScaleZ), false);
            }
            else if (item.Kind == "design")
            {
                var d = Catalogue92Server.Find(item.Key);
                if (d == null || d.File == null) return "it is no longer in the catalogue";
                job.DesignPieces = d.File.Pieces.Count;
                job.Source = item.Source;
                job.Collapse = VillageGround98.Run(d.File, CollapseMaterials93.Current).Words(0);
                foreach (var p in d.File.Pieces)
                    Add(job, Blueprint47.CleanName(p.Name), new Vector3(p.PosX, p.PosY, p.PosZ),
                        new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W), new Vector3(p.ScaleX, p.ScaleY, p.ScaleZ), false);
            }
            else
            {
                var l = Layouts47Game.Get(item.Key);
                if (l == null) return "the layout is not loaded (or not valid)";
                job.DesignPieces = l.Pieces.Count;
                job.Source = item.Source;
                job.Collapse = Logic.Build.Collapse93.RunDesign(Logic.Build.Collapse93.FromLayout(l.Pieces), CollapseMaterials93.Current).Words(0);
                // The placement plan; a stand-in is not built.
                Frame47 frame;
                // The plan's positions are used directly as the local offsets from the spot
                // centre.
                var plan = RoundTrip47.Placement(l, 0f, 0f, 0f, 0f, out frame);
                foreach (var op in plan)
                {
                    if (op.IsStandIn) continue;
                    Add(job, op.Prefab, new Vector3(op.X, op.Y, op.Z), new Quaternion(op.Rot.X, op.Rot.Y, op.Rot.Z, op.Rot.W),
                        Vector3.one * op.Scale, true);
                }
                for (var i = 0; i < l.Markers.Count; i++)
                {
                    var deco = Layouts100.DecoPrefab(l.Markers[i]);
                    // Marker i is read from plan entry 1 + piece count + i. For example, with 10
                    // pieces marker 2 uses plan[13]. A marker past the end of the plan, or one
                    // with no decoration prefab, is left out.
                    var at = 1 + l.Pieces.Count + i;
                    if (deco == null || at >= plan.Count) continue;
                    var op = plan[at];
                    Add(job, deco, new Vector3(op.X, op.Y, op.Z), new Quaternion(op.Rot.X, op.Rot.Y, op.Rot.Z, op.Rot.W), Vector3.one, true);
                }
                // The buildings on the plots.
                PlotBuildings(job, l);
            }
            // The "(empty)" ending here is what Run matches to log the item as skipped.
            if (job.Pieces.Count == 0) return "no piece can be built (" + (job.Skipped.Count > 0 ? PhotoPieces94.SkippedText(job.Skipped) : "empty") + ")";
            job.Box = Footprint92.Of(job.Pieces.Select(p => new[] { p.Local.x, p.Local.y, p.Local.z }));
            // The box has to be known before a spot can be chosen, because it gives the search its
            // reach and the ground grid its size.
            ChooseSpot(job);
            return null;
        }

        // A village's houses, realised as the village builder does; a plot the realisation
        // leaves empty stays empty here.
        private static void PlotBuildings(Job job, LayoutFile47 l)
        {
            var houses = VillageRealise51R.Houses(l, null);
            if (houses.Count == 0) return;
            var def = Settlements51R.ByLayout(l.Name);
            // With no settlement definition for the layout, the default biome is used.
            var biome = def != null ? (VillageBiome51)(int)def.Biome : default(VillageBiome51);
            var source = VillageRuntime51R.Designs();
            foreach (var h in houses)
            {
                HouseBuild51R hb;
                try { hb = VillageRealise51R.Realise(h, biome, source, 0); }
                catch (Exception e)
                {
                    job.PlotsEmpty++;
                    Plugin.Log.LogWarning("P-VAMP-98 photo: " + l.Name + " " + h.Plot + " (" + h.Role + "): no building, the choice failed: " + e.Message + ".");
                    continue;
                }
                if (!hb.IsDesign || hb.Pieces.Count == 0)
                {
                    job.PlotsEmpty++;
                    Plugin.Log.LogInfo("P-VAMP-98 photo: " + l.Name + " " + h.Plot + " (" + h.Role + "): empty, as in the village ("
                        + (hb.Notes.Count > 0 ? string.Join("; ", hb.Notes.ToArray()) : "no building") + ").");
                    continue;
                }
                job.Plots++;
                job.DesignPieces += hb.Pieces.Count;
                // Pieces are added in Support72's bottom-up order, which is also the order Place
                // creates them in.
                foreach (var p in Support72.BottomUp(hb.Pieces))
                    Add(job, p.Prefab, new Vector3(p.X, p.Y, p.Z), new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W),
                        Vector3.one * p.Scale, true);
                Plugin.Log.LogInfo("P-VAMP-98 photo: " + l.Name + " " + h.Plot + " (" + h.Role + "): " + hb.DesignName + " (" + hb.Pieces.Count + " pieces"
                    + (hb.Notes.Count > 0 ? ": " + string.Join("; ", hb.Notes.ToArray()) : "") + ").");
            }
        }

        // The ground the choice is judged on: the zone system's, then the generator's, then none -
        // ground that cannot be measured is not a slope, and must not be kept because of it.
        private static float GroundAt(float x, float z)
        {
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out g)) return g;
            try { if (WorldGenerator.instance != null) return WorldGenerator.instance.GetHeight(x, z); }
            catch { }
            return float.NaN;
        }

        // Where the design goes: in front of the player, on the evenest ground the candidate
        // spots have - one that is under water only if none is dry.
        private static void ChooseSpot(Job job)
        {
            // Candidate spots lie around the player's start position and facing, spaced according
            // to the box's reach.
            var candidates = PhotoSpot98.Candidates(_origin.x, _origin.z, _facing.x, _facing.z,
                Footprint92.Reach(job.Box));
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
            var grids = new List<List<float>>();
            var uneven = new List<float>();
            var judge = new List<float>();
            foreach (var c in candidates)
            {
                // Samples the ground at grid points over the box's x/z extent, centred on each
                // candidate.
                var gs = PhotoSpot98.GridPoints(c[0], c[1], job.Box.MinX, job.Box.MaxX, job.Box.MinZ, job.Box.MaxZ)
                    .Select(p => GroundAt(p[0], p[1])).ToList();
                var u = PhotoSpot98.Variation(gs);
                // A spot is wet when any measured point lies below the water level. Without a zone
                // system the level is minus infinity, so no spot is ever wet.
                var wet = gs.Any(g => !float.IsNaN(g) && g < water);
                grids.Add(gs);
                uneven.Add(u);
                // A wet spot's score is its variation plus 1000; a NaN variation stays NaN. For
                // example, a dry spot at 0.6 scores 0.6 and a wet one at 0.2 scores 1000.2.
                judge.Add(wet && !float.IsNaN(u) ? u + 1000f : u);
            }
            var pick = PhotoSpot98.Pick(judge);
            float sink;
            // The centre's height comes from the picked spot's grid, with the player's starting
            // height also given to Base.
            var ground = PhotoPlot94.Base(grids[pick], _origin.y, out sink);
            job.Uneven = uneven[pick];
            job.Spot = PhotoSpot98.SpotText(pick, candidates.Count, 8f);
            job.Centre = new Vector3(candidates[pick][0], ground, candidates[pick][1]);
        }

        /// <summary>
        /// Looks up the prefab and asks PhotoPieces94.Skip whether the piece can be built. Missing
        /// prefabs, characters, spawners, terrain modifiers and layout markers are the inputs it
        /// judges. A skipped piece only raises the count for its reason.
        /// </summary>
        private static void Add(Job job, string prefabName, Vector3 local, Quaternion rot, Vector3 scale, bool scalar)
        {
            var prefab = string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefabName);
            var skip = PhotoPieces94.Skip(prefab != null,
                prefab != null && prefab.GetComponent<Character>() != null,
                prefab != null && (prefab.GetComponent<CreatureSpawner>() != null
                    || prefab.GetComponent<SpawnArea>() != null
                    || prefab.GetComponent<LootSpawner>() != null),
                prefab != null && prefab.GetComponentInChildren<TerrainOp>(true) != null,
                RoundTrip47.MarkerForPrefab(prefabName) != null);
            if (skip != PhotoSkip94.None)
            {
                // Reads the current count for the reason, or 0, then stores one more. The first
                // skip of a reason records 1.
                int n; job.Skipped[skip] = job.Skipped.TryGetValue(skip, out n) ? n : 0;
                job.Skipped[skip] = (n) + 1;
                return;
            }
            job.Pieces.Add(new PieceOp { Prefab = prefabName, Local = local, Rot = rot, Scale = scale, ScalarScale = scalar, Go = prefab });
        }

        // -------------------------------------------------------------- placing --

        // Hand every piece to the game's object manager, persistent off, with its scale and the
        // no-collapse flag in the object data.
        private static string Place(Job job)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return "the world is not ready";
            var me = ZDOMan.GetSessionID();
            foreach (var p in job.Pieces)
            {
                var prefab = p.Go;
                var view = prefab.GetComponent<ZNetView>();
                var hash = p.Prefab.GetStableHashCode();
                var zdo = ZDOMan.instance.CreateNewZDO(job.Centre + p.Local, hash);
                // The id is recorded before any field is set, so an object is still removed later
                // if a following step throws.
                Created.Add(PhotoCleanup94.Id(zdo.m_uid.UserID, zdo.m_uid.ID));
                job.Zdos.Add(zdo);
                zdo.Persistent = false;
                zdo.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
                zdo.Distant = view != null && view.m_distant;
                zdo.SetPrefab(hash);
                zdo.SetRotation(p.Rot);
                // A scale is written only when it differs from one. A scalar within 0.0001 of 1,
                // or a vector whose squared distance from (1,1,1) is at most 1e-8, leaves the
                // default. For example, 1.00005 writes nothing.
                if (p.ScalarScale)
                {
                    if (Mathf.Abs(p.Scale.x - 1f) > 0.0001f) zdo.Set(ZDOVars.s_scaleScalarHash, p.Scale.x);
                }
                else if ((p.Scale - Vector3.one).sqrMagnitude > 1e-8f) zdo.Set(ZDOVars.s_scaleHash, p.Scale);
                // Whether a piece with or without WearNTear gets the no-support flag is left to
                // Support72.
                if (Support72.WritesNoCollapse(p.Go.GetComponent<WearNTear>() != null)) zdo.Set("vg_l45_nosupport", true);
                // CleanWorld looks for this marker, so an object missing from the record is still
                // found and removed.
                zdo.Set("vg_p94_photo", true);
                zdo.SetOwner(me);
                Placed.Add(WorldKey(), PhotoCleanup94.Id(zdo.m_uid.UserID, zdo.m_uid.ID), hash);
            }
            SavePlaced();
            return null;
        }

        // During a build the objects can make others themselves - a smelter its pans, a brazier
        // its light. Those belong to the booth: list them for removal too.
        private static void CatchChildren(Job job)
        {
            // Walks every loaded placed object and registers each nested network object not yet
            // known. It takes ownership, makes it non-persistent, marks it and records it. The
            // seen set keeps repeated calls from registering the same object twice.
            if (job == null || ZNetScene.instance == null || ZDOMan.instance == null) return;
            var seen = new HashSet<ZDO>(job.Zdos.Concat(job.Children));
            var me = ZDOMan.GetSessionID();
            // Found under the whole object, at any depth.
            var added = 0;
            foreach (var z in job.Zdos)
            {
                var o = ZNetScene.instance.FindInstance(z);
                if (o == null) continue;
                foreach (var v in o.GetComponentsInChildren<ZNetView>(true))
                {
                    // GetComponentsInChildren also returns the root's own view, which is skipped
                    // here.
                    if (v == null || v == o) continue;
                    var zd = v.GetZDO();
                    if (zd == null || !zd.IsValid() || seen.Contains(zd)) continue;
                    seen.Add(zd);
                    if (!zd.IsOwner()) zd.SetOwner(me);
                    zd.Persistent = false;
                    zd.Set("vg_p94_photo", true);
                    var id = PhotoCleanup94.Id(zd.m_uid.UserID, zd.m_uid.ID);
                    Created.Add(id);
                    Placed.Add(WorldKey(), id, zd.GetPrefab());
                    job.Children.Add(zd);
                    added++;
                }
            }
            if (added > 0)
            {
                SavePlaced();
                Plugin.Log.LogInfo("P-VAMP-98 photo: " + (job.Item != null ? job.Item.Name : null) + ": " + added + " more objects made by the pieces themselves are listed for removal.");
            }
        }

        /// <summary>
        /// With no scene, every placed object counts as not loaded.
        /// </summary>
        private static int CountNotLoaded(Job job)
        {
            var n = 0;
            if (ZNetScene.instance == null) return job.Zdos.Count;
            foreach (var z in job.Zdos) if (ZNetScene.instance.FindInstance(z) == null) n++;
            return n;
        }

        // The design's renderers, straight from them.
        private static Bounds Bounds(Job job)
        {
            var any = false;
            var b = new Bounds();
            if (ZNetScene.instance != null)
                foreach (var z in job.Zdos)
                {
                    var o = ZNetScene.instance.FindInstance(z);
                    if (o == null) continue;
                    foreach (var r in o.GetComponentsInChildren<Renderer>())
                    {
                        if (r == null || !r.enabled) continue;
                        var k = r.GetType().Name;
                        if (k.StartsWith("Particle", StringComparison.Ordinal) || r is TrailRenderer || r is LineRenderer) continue;
                        var rb = r.bounds;
                        if (rb.size.magnitude > 400f || float.IsNaN(rb.center.x)) continue;
                        if (!any) { b = rb; any = true; }
                        else b.Encapsulate(rb);
                    }
                }
            if (any) return b;
            var mn = job.Centre + new Vector3(job.Box.MinX, job.Box.MinY - 1f, job.Box.MinZ);
            var mx = job.Centre + new Vector3(job.Box.MaxX, job.Box.MaxY + 3f, job.Box.MaxZ);
            b.SetMinMax(mn, mx);
            return b;
        }
        /// <summary>
        /// Half the diagonal of those bounds. Capture uses it to size the shadow distance.
        /// </summary>
        private static float Radius(Job job) { return Bounds(job).extents.magnitude; }

        private static List<PhotoView94> Frame(Job job)
        {
            var b = Bounds(job);
            // The 40-degree field of view matches the one Capture gives the camera.
            return PhotoCamera94.Views(new V94(b.min.x, b.min.y, b.min.z), new V94(b.max.x, b.max.y, b.max.z),
                40f, 4f / 3f, 25f, 0.9f);
        }

        // Hide what stands around the design within the views' reach (trees, boulders, other
        // pieces) - turned on again afterwards.
        private static void HideAround(Job job, List<PhotoView94> views)
        {
            if (ZNetScene.instance == null) return;
            var r = PhotoPlot94.HideRadius(views, job.Centre.x, job.Centre.z);
            var r2 = r * r;
            var keep = new HashSet<ZDO>(job.Zdos.Concat(job.Children));
            var hide = new List<GameObject>();
            foreach (var kv in ZNetScene.instance.m_instances)
            {
                var o = kv.Value;
                if (o == null || keep.Contains(kv.Key) || !o.gameObject.activeSelf) continue;
                var p = o.transform.position;
                float dx = p.x - job.Centre.x, dz = p.z - job.Centre.z;
                if (dx * dx + dz * dz > r2) continue;
                var go = o.gameObject;
                var thing = new ClearThing93
                {
                    Prefab = o.GetPrefabName(),
                    TreeBase = go.GetComponent<TreeBase>() != null, TreeLog = go.GetComponent<TreeLog>() != null,
                    MineRock = go.GetComponent<MineRock>() != null, MineRock5 = go.GetComponent<MineRock5>() != null,
                    Destructible = go.GetComponent<Destructible>() != null, Piece = go.GetComponent<Piece>() != null,
                    WearNTear = go.GetComponent<WearNTear>() != null,
                    Creator = kv.Key != null ? kv.Key.GetLong(ZDOVars.s_creator, 0L) : 0L,
                    X = p.x, Z = p.z,
                };
                if (Clear93.Removable(thing)) hide.Add(go);
            }
            foreach (var go in hide)
            {
                go.SetActive(false);
                Hidden.Add(go);
            }
        }
        private static void ShowHidden()
        {
            // Unity's null test skips objects destroyed in the meantime, and one object failing
            // does not stop the rest.
            foreach (var go in Hidden) { try { if (go) go.SetActive(true); } catch { } }
            Hidden.Clear();
        }

        // -------------------------------------------------------------- cleaning up --

        private static void Cleanup(Job job)
        {
            try { CatchChildren(job); } catch { }
            var removed = 0; var gone = 0;
            var remove = Created.TakeAll();
            if (ZDOMan.instance != null)
                foreach (var id in remove)
                {
                    long uid; uint oid;
                    if (!PhotoCleanup94.TryParse(id, out uid, out oid)) continue;
                    var zdo = ZDOMan.instance.GetZDO(new ZDOID(uid, oid));
                    if (zdo == null || !zdo.IsValid()) { gone++; continue; }
                    Remove(zdo);
                    removed++;
                }
            if (remove.Count > 0 && Placed.Remove(WorldKey(), remove) > 0) SavePlaced();
            ShowHidden();
            if (remove.Count > 0)
                Plugin.Log.LogInfo("P-VAMP-94 photo: removed " + removed + " pieces of " + (job?.Item?.Name ?? "the design") + " (" + gone + " were already gone).");
        }
        /// <summary>
        /// Ownership is taken first, so this session is the owner when the object is destroyed.
        /// </summary>
        private static void Remove(ZDO z)
        {
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // A run that was cut short can leave objects behind; the booth's record and marker are
        // searched again before the next run.
        private static void SweepLeftovers()
        {
            int gone;
            var removed = CleanWorld(out gone);
            if (removed > 0)
                Plugin.Log.LogInfo("P-VAMP-94 photo: removed " + removed + " booth objects left from an earlier run (" + gone + " in the record were already gone).");
        }

        // -------------------------------------------------------------- the booth's record in the world --

        // The record names what it put where, by world; the marker is looked for too, so an
        // object that slipped free of the record is still removed.
        private static int CleanWorld(out int gone)
        {
            gone = 0;
            if (ZDOMan.instance == null) return 0;
            var removed = 0;
            var world = WorldKey();
            var mine = Placed.ForWorld(world);
            foreach (var e in mine)
            {
                long uid; uint oid;
                if (!PhotoCleanup94.TryParse(e.Id, out uid, out oid)) { gone++; continue; }
                var z = ZDOMan.instance.GetZDO(new ZDOID(uid, oid));
                if (z == null || !z.IsValid() || z.GetPrefab() != e.Prefab) { gone++; continue; }
                Remove(z);
                removed++;
            }
            // All of the world's entries are dropped, gone ones included.
            if (mine.Count > 0) { Placed.Remove(world, mine.Select(e => e.Id)); SavePlaced(); }
            // Works on a copy of the values, so removing objects does not change the collection
            // being walked.
            foreach (var z in ZDOMan.instance.m_objectsByID.Values.ToList())
                if (z != null && z.IsValid() && z.GetBool("vg_p94_photo"))
                {
                    Remove(z);
                    removed++;
                }
            return removed;
        }

        /// <summary>
        /// Available while no run is active, subject to the refusal rules. It cleans with the same
        /// two passes a run does before it starts.
        /// </summary>
        private static string CleanCommand()
        {
            if (ZDOMan.instance == null || ZNet.instance == null) return VgLang.T("$vg_cmd_server_failed", "the world is not ready");
            int gone;
            var removed = CleanWorld(out gone);
            Plugin.Log.LogInfo("P-VAMP-98 photo: vg photo clean removed " + removed + " objects the booth had placed in " + WorldKey()
                + " (" + gone + " in the record were already gone). Record: " + PlacedPath + ".");
            return VgLang.T("$vg_l98photo_cleaned", removed, gone);
        }

        private static string PlacedPath { get { return Path.Combine(Folder, "photo-placed.txt"); } }
        private static PhotoPlaced98 _placed;
        /// <summary>
        /// Loaded on first use. A missing file gives an empty record, and a failed read logs a
        /// warning and starts empty as well.
        /// </summary>
        private static PhotoPlaced98 Placed
        {
            get
            {
                if (_placed != null) return _placed;
                try
                {
                    _placed = File.Exists(PlacedPath)
                        ? PhotoPlaced98.Read(File.ReadAllText(PlacedPath, Encoding.UTF8))
                        : new PhotoPlaced98();
                }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-98 photo: " + PlacedPath + " was not read: " + e.Message); _placed = new PhotoPlaced98(); }
                return _placed;
            }
        }
        private static void SavePlaced()
        {
            // Nothing has been recorded or loaded if the record was never touched, so there is
            // nothing to save.
            if (_placed == null) return;
            try
            {
                Directory.CreateDirectory(Folder);
                WriteFile(PlacedPath, new UTF8Encoding(false).GetBytes(_placed.Write()));
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-98 photo: " + PlacedPath + " was not written: " + e.Message); }
        }
        /// <summary>
        /// Records are keyed by world name and world id. "?" stands in when neither can be read.
        /// </summary>
        private static string WorldKey()
        {
            try { return ZNet.instance != null ? PhotoPlaced98.WorldKey(ZNet.instance.GetWorldName(), ZNet.instance.GetWorldUID()) : "?"; }
            catch { return "?"; }
        }

        // -------------------------------------------------------------- the time of day and weather --

        // On the machine running the booth only: daylight, clear air, no game HUD; all put back
        // when the run ends.
        private static void ApplyEnv()
        {
            var env = EnvMan.instance;
            var hud = global::Hud.instance;
            _envBefore = new PhotoEnv94
            {
                DebugTimeOn = env != null && env.m_debugTimeOfDay,
                DebugTime = env != null ? env.m_debugTime : 0.5f,
                ForceEnv = env != null ? (env.m_forceEnv ?? "") : "",
                HudHidden = hud != null && hud.m_userHidden,
            };
            WriteEnv(PhotoEnv94.Photo());
            Plugin.Log.LogInfo("P-VAMP-94 photo: daylight, clear weather and no HUD on this machine while photographing ("
                + string.Join("; ", PhotoEnv94.Diff(_envBefore, PhotoEnv94.Photo()).ToArray()) + ").");
        }

        private static void RestoreEnv()
        {
            // Applies only once per run, clearing _envBefore so a second call does nothing.
            if (_envBefore == null) return;
            try { WriteEnv(_envBefore); Plugin.Log.LogInfo("P-VAMP-94 photo: the time of day, weather and HUD are back as they were."); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-94 photo: the time of day, weather or HUD could not be put back: " + e.Message); }
            _envBefore = null;
        }

        private static void WriteEnv(PhotoEnv94 s)
        {
            var env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugTimeOfDay = s.DebugTimeOn;
                env.m_debugTime = s.DebugTime;
                env.SetForceEnvironment(s.ForceEnv ?? "");
            }
            if (global::Hud.instance != null) global::Hud.instance.m_userHidden = s.HudHidden;
        }

        // -------------------------------------------------------------- the camera --

        private static void EnsureCamera(int w, int h)
        {
            if (_cam != null && _rt != null && _rt.width == w && _rt.height == h) return;
            DropCamera();
            _camGo = new GameObject("VG_PhotoCamera94");
            UnityEngine.Object.DontDestroyOnLoad(_camGo);
            _cam = _camGo.AddComponent<Camera>();
            _cam.enabled = false;
            // A 24-bit depth buffer, sRGB colour and no multisampling.
            _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 };
            _rt.Create();
            _tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        }
        private static void DropCamera()
        {
            try { if (_cam != null) _cam.targetTexture = null; } catch { }
            try { if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); } } catch { }
            try { if (_tex != null) UnityEngine.Object.Destroy(_tex); } catch { }
            try { if (_camGo != null) UnityEngine.Object.Destroy(_camGo); } catch { }
            _cam = null; _rt = null; _tex = null; _camGo = null;
        }

        private static Vector3 U(V94 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Renders one view into the render texture and reads it back into _tex. The fog, shadow
        /// distance, level of detail and active render texture are put back even if the render
        /// throws.
        /// </summary>
        private static Rgb94 Capture(PhotoView94 v, float radius)
        {
            var w = _state.Width;
            var h = _state.Height;
            EnsureCamera(w, h);
            var main = Utils.GetMainCamera();
            // The player's camera settings are the starting point. The fields below then override
            // size, clipping and direction.
            if (main != null) _cam.CopyFrom(main);
            _cam.enabled = false;
            _cam.targetTexture = _rt;
            _cam.rect = new Rect(0f, 0f, 1f, 1f);
            _cam.fieldOfView = 40f;
            _cam.aspect = w / (float)h;
            _cam.nearClipPlane = v.Near;
            _cam.farClipPlane = v.Far;
            _cam.allowHDR = false;
            // What the player's camera draws, minus the layers the sheet must not show (the HUD,
            // characters, hitboxes and ghosts). The fog is off, and the shadow distance and level
            // of detail are set for the shot; all are put back afterwards.
            var mask = main != null ? main.cullingMask : -1;
            foreach (var name in HiddenLayers)
            {
                var layer = LayerMask.NameToLayer(name);
                // Clears the bit for each hidden layer. For example, layer 5 clears bit 32.
                if (layer >= 0) mask &= ~(1 << layer);
            }
            _cam.cullingMask = mask;
            _cam.transform.position = U(v.Pos);
            // Points the camera from the view position at its target, with the view's up vector.
            _cam.transform.rotation = Quaternion.LookRotation(U(v.Target - v.Pos), U(v.Up));
            var fog = RenderSettings.fog;
            var shadow = QualitySettings.shadowDistance;
            var lod = QualitySettings.lodBias;
            var prev = RenderTexture.active;
            try
            {
                RenderSettings.fog = false;
                QualitySettings.shadowDistance = PhotoRender94.ShadowDistance(shadow, v.Distance, radius);
                QualitySettings.lodBias = PhotoRender94.Lod(lod);
                _cam.Render();
                RenderTexture.active = _rt;
                _tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            }
            finally
            {
                RenderSettings.fog = fog;
                QualitySettings.shadowDistance = shadow;
                QualitySettings.lodBias = lod;
                RenderTexture.active = prev;
                _cam.targetTexture = null;
            }
            // Repacks the pixels as RGBA bytes. ReadPixels fills rows from the bottom, hence the
            // bottom-up constructor.
            var px = _tex.GetPixels32();
            var raw = new byte[px.Length * 4];
            for (var i = 0; i < px.Length; i++)
            {
                raw[i * 4] = px[i].r; raw[i * 4 + 1] = px[i].g; raw[i * 4 + 2] = px[i].b; raw[i * 4 + 3] = px[i].a;
            }
            return Rgb94.FromBottomUpRgba(w, h, raw);
        }

        // -------------------------------------------------------------- the sheet --

        private static void WriteSheet(Job job)
        {
            var item = job.Item;
            var taken = PhotoIndex94.Taken(DateTime.UtcNow);
            var info = new SheetInfo94
            {
                Name = item.Name,
                Kind = item.Kind,
                Source = job.Source,
                Collapse = job.Collapse,
                Taken = taken,
                Pieces = job.DesignPieces,
                Skipped = PhotoPieces94.SkippedText(job.Skipped),
                NotLoaded = job.NotLoaded,
                Uneven = job.Uneven,
                Notes = PhotoPlots98.Text(job.Plots, job.PlotsEmpty),
            };
            // Stored is set when the PNG had to be written without deflate compression.
            var bytes = PhotoPng94.Encode(PhotoSheet94.Compose(SheetLayout94.For(_state.Width, _state.Height), job.Views, info), out bool stored);
            if (stored) Plugin.Log.LogInfo("P-VAMP-94 photo: deflate is not available here; the sheet is written uncompressed (bigger, same picture).");
            WriteFile(Path.Combine(Folder, PhotoNames94.SheetFile(item.Sheet)), bytes);

            var record = new PhotoRecord94
            {
                Sheet = item.Sheet, Design = item.Name, Kind = item.Kind, Source = job.Source,
                Pieces = job.DesignPieces, Collapse = job.Collapse, Taken = taken, Ground = job.Uneven,
            };
            var json = Path.Combine(Folder, "photos.json");
            // A missing index starts a new list.
            var all = PhotoIndex94.Merge(File.Exists(json) ? PhotoIndex94.ReadJson(File.ReadAllText(json, Encoding.UTF8))
                                                           : new List<PhotoRecord94>(), record);
            WriteFile(json, new UTF8Encoding(false).GetBytes(PhotoIndex94.WriteJson(all)));
            WriteFile(Path.Combine(Folder, "index.html"), new UTF8Encoding(false).GetBytes(PhotoIndex94.WriteHtml(all, taken)));
        }

        /// <summary>
        /// Writes to a .tmp file first and then moves it over the target, so a failed write leaves
        /// the previous file in place.
        /// </summary>
        private static void WriteFile(string path, byte[] bytes)
        {
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// A missing or unreadable state file gives null, which the callers treat as no saved run.
        /// </summary>
        private static PhotoState94 ReadState()
        {
            try { return File.Exists(StatePath) ? PhotoState94.Read(File.ReadAllText(StatePath, Encoding.UTF8)) : null; }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-94 photo: " + StatePath + " was not read: " + e.Message); return null; }
        }
        private static void SaveState()
        {
            if (_state == null) return;
            try { Directory.CreateDirectory(Folder); WriteFile(StatePath, new UTF8Encoding(false).GetBytes(_state.Write())); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-94 photo: " + StatePath + " was not written: " + e.Message); }
        }
    }
}
