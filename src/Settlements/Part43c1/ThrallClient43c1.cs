using System.Collections.Generic;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Part43c1
{
    /// <summary>
    /// P-VAMP-43c1 CLIENT: thralls (a player's people) dismiss in town. A thrall is recognised by its owner kind
    /// and recruiter, not by AI type. The client asks the server before unstowing one, and tells it when a thrall
    /// it took back has respawned.
    /// </summary>
    internal static class ThrallClient43c1
    {
        private static readonly HashSet<long> Answered = new HashSet<long>();
        /// <summary>
        /// Starts far in the past, so MayUnstow lets every thrall out until a question has actually
        /// been sent; Reset restores this.
        /// </summary>
        private static float _askedAt = -1000f;
        private const float AnswerWaitSeconds = 15f;

        internal static void Reset()
        {
            Answered.Clear();
            _askedAt = -1000f;
        }

        /// <summary>
        /// Words saved with a stow record: a thrall's own id.
        /// </summary>
        internal static string TagStow(string record, ZDO zdo)
        {
            try
            {
                if (zdo == null || !SettlementsModule43.Active) { return record; }
                long id = zdo.GetLong("vg_s43_settler_id", 0L);
                // Records without a settler id or whose object is not a thrall are saved untagged.
                if (id == 0L || !Thralls43c1.IsThrall(zdo.GetInt("vg_s43_owner_kind", 0), zdo.GetLong("vs_recruiter", 0L)))
                {
                    return record;
                }
                return Thralls43c1.WithStowTag(record, id);
            }
            catch { return record; }
        }

        /// <summary>
        /// After the world loads: ask about the stowed thralls.
        /// </summary>
        internal static void AfterLoad(IEnumerable<string> stowedRecords)
        {
            if (!SettlementsModule43.Active || stowedRecords == null) { return; }
            var ids = new List<long>();
            foreach (string record in stowedRecords)
            {
                long id = Thralls43c1.StowedThrallId(record);
                // Zero ids and duplicates are dropped, so each thrall is asked about once.
                if (id != 0L && !ids.Contains(id)) { ids.Add(id); }
            }

            if (ids.Count == 0) { return; }
            // The wait window starts only when something is actually sent.
            _askedAt = UnityEngine.Time.time;
            var pkg = new ZPackage();
            // At most 16 ids go out; the rest get no answer and may unstow only after the wait
            // runs out.
            int n = System.Math.Min(ids.Count, 16);
            pkg.Write(n);
            for (int i = 0; i < n; i++) { pkg.Write(ids[i]); }
            VgNet.ToServer("VG_ThrallAsk", pkg);
        }

        /// <summary>
        /// Whether a stowed thrall may be spawned back now (the server answered for it, or it never answered).
        /// </summary>
        internal static bool MayUnstow(string record)
        {
            long id = Thralls43c1.StowedThrallId(record);
            // Untagged records never wait. Unanswered thralls wait AnswerWaitSeconds from the ask,
            // e.g. asked at 100 s, free from just after 115 s.
            return id == 0L
                || Answered.Contains(id)
                || UnityEngine.Time.time - _askedAt > AnswerWaitSeconds;
        }

        /// <summary>
        /// A thrall taken back has respawned: the server is told its new object.
        /// </summary>
        internal static void Respawned(ZDOID settler, string record)
        {
            long id = Thralls43c1.StowedThrallId(record);
            if (id == 0L || settler.IsNone() || !SettlementsModule43.Active) { return; }
            VgNet.ToServer("VG_ThrallRespawn", VgNet.Pkg(settler, id));
        }

        internal static void OnAnswer(long sender, ZPackage pkg)
        {
            // Counts are clamped to 0..64 so a bad count cannot loop long. Order is dismissed ids,
            // then answered ids, and must match the sender.
            int nd = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 64));
            var dismissed = new HashSet<long>();
            for (int i = 0; i < nd; i++) { dismissed.Add(pkg.ReadLong()); }
            int nr = System.Math.Max(0, System.Math.Min(pkg.ReadInt(), 64));
            for (int i = 0; i < nr; i++) { Answered.Add(pkg.ReadLong()); }
            // A dismissed thrall also counts as answered.
            foreach (long id in dismissed) { Answered.Add(id); }

            if (dismissed.Count == 0) { return; }
            // Only dismissed thralls are dropped, and the message shows only if at least one was
            // actually taken.
            int taken = Party.PartySystem.DropStowedThralls(dismissed);
            Player me = Player.m_localPlayer;
            if (taken > 0 && me != null)
            {
                me.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vg_thrall_freed"));
            }
        }

        /// <summary>
        /// Sends the server what the local player is looking at (none when nothing networked is hovered).
        /// </summary>
        internal static void SendAim()
        {
            Player me = Player.m_localPlayer;
            ZDOID settler = ZDOID.None;
            try
            {
                UnityEngine.GameObject hover = me == null ? null : me.GetHoverObject();
                var nv = hover == null ? null : hover.GetComponentInParent<ZNetView>();
                // Any networked object counts, not only settlers.
                if (nv != null && nv.IsValid()) { settler = nv.GetZDO().m_uid; }
            }
            catch { settler = ZDOID.None; }
            VgNet.ToServer("VG_ThrallAim", VgNet.Pkg(settler));
        }
    }
}
