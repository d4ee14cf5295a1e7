/*
 * Looks up bond partners between player records, exposes the server's private state to other
 * modules through thin wrappers, and handles a client's report that its vampire was revived by
 * another vampire. A revive counts only after four checks pass: a server-side approval, a check
 * that both players are vampires, a check that they are different players, and a distance check of
 * at most 10 units. When it counts, the reviver is charged blood and the revive is recorded in the
 * register, which may form a bond. The register is saved before logging. The two players are
 * messaged and re-pushed only when a bond forms.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Open sends of the bond-rule and Blood Pact senders (1-11).
    internal static partial class VgServer
    {
        private static long BoundTo(PlayerRecord r)
        {
            // A missing register, a null record or a LifeId of 0 all yield 0, which callers read
            // as "no bond".
            if (_register == null || r == null || r.LifeId == 0L) return 0L;
            // Takes the first bond whose bound side matches this record's current life and returns
            // the player on the other side.
            return _register.Data.Bonds.FirstOrDefault(x => x.BoundLifeId == r.LifeId)?.ToPlayerId ?? 0L;
        }

        private static long RegnantOf(PlayerRecord r)
        {
            if (_register == null || r == null || r.LifeId == 0L) return 0L;
            // This is the mirror of BoundTo: it matches the record's life against the bond's
            // target side and returns the bound player, or 0 when none matches.
            return _register.Data.Bonds.FirstOrDefault(x => x.ToLifeId == r.LifeId)?.BoundPlayerId ?? 0L;
        }

        internal static void PushPlayer(long playerId) { PushById(playerId); }

        // ----- internal proxies for vg_mod modules (read-only over the private state) -----
        internal static ZaltaVel.Logic.GenerationRegister RegisterForModules { get { return _register; } }
        /// <summary>
        /// Lazy iterator that reads _online only as it is enumerated and yields a new ModuleOnline
        /// per entry, so modules never hold the server's own online objects.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<ModuleOnline> OnlineForModules()
        {
            foreach (var o in _online)
                yield return new ModuleOnline { Uid = o.Uid, PlayerId = o.PlayerId, Name = o.Name, Zdo = o.Zdo };
        }
        internal static void SaveForModules() { Save(); }
        internal static void PushForModules(long playerId) { PushById(playerId); }
        internal static void LogForModules(string line) { WriteLog(line); }

        internal static void OnVampireRevived(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var self, out var me)) return;
            long reviverPeer = pkg.ReadLong();
            // The reviver peer is read from the package before the report gate, so the package is
            // consumed even when the report is dropped.
            if (!AllowReport(sender, "revive")) return;
            // The revived name (and who gets charged) always comes from a server-approved request, never
            // from the package alone: a client cannot fabricate the name or rewrite what the charge is for.
            bool approved = ZaltaVel.Logic.Sender22.ReviveReportOk(TakeReviveApproval(self.PlayerId, reviverPeer), ReviveAllies.Loaded);
            if (!approved)
            {
                Plugin.Log.LogWarning($"Vampire revive reported by {self.Name} (reviver peer {reviverPeer}) was not approved by the server; ignored.");
                return;
            }
            var other = FindOnlineBySender(reviverPeer);
            var otherRec = other != null ? _register.Get(other.PlayerId) : null;
            // The revive is dropped silently if the reviver is offline or unregistered, if either
            // player is not a vampire, or if a player reports reviving themselves.
            if (otherRec == null || !otherRec.IsVampire || !me.IsVampire || other.PlayerId == self.PlayerId) return;
            if (Vector3.Distance(other.Zdo.GetPosition(), self.Zdo.GetPosition()) > 10f) return;
            float cost = VgConfig9.ReviveBloodCost.Value;
            VgNet.ToPeer(other.Uid, "VG_ReviveCharge", VgNet.Pkg(cost, self.Name ?? ""));
            // RecordRevive counts revives by this reviver of this player against BondThreshold and
            // returns a non-null bond only when one is formed on this call.
            int count; var bond = _register.RecordRevive(other.PlayerId, self.PlayerId, VgConfig9.BondThreshold.Value, NowUtc, out count);
            Save();
            Plugin.Log.LogInfo($"Vampire revive: {other.Name} revived {self.Name} with blood (revive {count} by this reviver)" + (bond != null ? "; BLOOD BOND formed." : "."));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvampire_revive\treviver={1}({2})\trevived={3}({4})\tcount={5}{6}",
                DateTime.UtcNow, other.Name, other.PlayerId, self.Name, self.PlayerId, count, bond != null ? "\tbond" : ""));
            // Both players are pushed only on a new bond, since only then do their bond fields
            // change.
            if (bond != null)
            {
                VgNet.ToPeer(self.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_server_bond_to", other.Name)));
                VgNet.ToPeer(other.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_server_bond_you", self.Name)));
                Push(self, me); Push(other, otherRec);
            }
        }
    }
}
