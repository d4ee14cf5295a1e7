using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Admin78
{
    /// <summary>
    /// 7.8 - admins testing as players. The server keeps the keys of the
    /// admins who have chosen to play as everyone else; this class decides
    /// the command and the buttons, gives the reply tokens and reads and
    /// writes the stored keys. Nothing here touches the engine.
    /// </summary>
    public static class AdminView78
    {
        /// <summary>Effective admin = a real admin who has not asked to play.</summary>
        public static bool IsEffectiveAdmin(bool realAdmin, bool testingAsPlayer)
            => realAdmin && !testingAsPlayer;

        /// <summary>
        /// The command word is matched case-insensitively.
        /// </summary>
        public static bool IsCommand(string[] args)
            => args != null && args.Length >= 1 && string.Equals(args[0], Ids78Admin.CommandWord, StringComparison.OrdinalIgnoreCase);

        /// <summary>The command, reduced to a verdict. No word means a report of
        /// the current state.</summary>
        public static TestAsVerdict78 Decide(bool realAdmin, string[] args)
        {
            if (!realAdmin) return TestAsVerdict78.NotAdmin;
            // A missing or empty second word asks for the current state.
            if (args == null || args.Length < 2 || string.IsNullOrEmpty(args[1])) return TestAsVerdict78.Report;
            // Extra words give Usage, even when the second word is valid.
            if (args.Length > 2) return TestAsVerdict78.Usage;
            // Trimmed and lowercased, so " Player" counts as player.
            string w = args[1].Trim().ToLowerInvariant();
            if (w == Ids78Admin.WordPlayer) return TestAsVerdict78.SetPlayer;
            if (w == Ids78Admin.WordAdmin) return TestAsVerdict78.SetAdmin;
            return TestAsVerdict78.Usage;
        }

        /// <summary>A button is a choice, not a report - it always answers with one of the two.</summary>
        public static TestAsVerdict78 DecideButton(bool realAdmin, bool player)
            => !realAdmin ? TestAsVerdict78.NotAdmin : (player ? TestAsVerdict78.SetPlayer : TestAsVerdict78.SetAdmin);

        /// <summary>The reply token for the sender. Null for NotAdmin - nothing for a
        /// stranger who types the word.</summary>
        public static string ReplyToken(TestAsVerdict78 v, bool testingNow)
        {
            switch (v)
            {
                case TestAsVerdict78.NotAdmin: return null;
                case TestAsVerdict78.Usage: return Ids78Admin.TokUsage;
                case TestAsVerdict78.SetPlayer: return Ids78Admin.TokNowPlayer;
                case TestAsVerdict78.SetAdmin: return Ids78Admin.TokNowAdmin;
                // Report falls here and answers with the current state.
                default: return testingNow ? Ids78Admin.TokStatePlayer : Ids78Admin.TokStateAdmin;
            }
        }

        /// <summary>The refusal for an admin command: a real admin testing as a
        /// player is told so, anyone else gets the given token.</summary>
        public static string RefusalToken(bool realAdmin, bool testingAsPlayer, string notAdminToken)
            => realAdmin && testingAsPlayer ? Ids78Admin.TokRefused : notAdminToken;

        /// <summary>An audit line, marked when it came from an admin testing as a player.</summary>
        public static string AuditLine(string line, bool realAdmin, bool testingAsPlayer)
            => line + (realAdmin && testingAsPlayer ? Ids78Admin.AuditMark : "");

        /// <summary>The audit text of a panel button: the command it stands for.</summary>
        public static string PanelAuditText(bool player)
            => "panel " + Ids78Admin.CommandWord + " " + (player ? Ids78Admin.WordPlayer : Ids78Admin.WordAdmin);

        /// <summary>The platform id, else "player:" and the player id, else null.</summary>
        public static string KeyOf(string platform, long playerId)
        {
            // A platform id that is blank after trimming counts as none. A player id of 0 counts
            // as no id. A null key is never testing, and Set refuses it.
            string p = (platform ?? "").Trim();
            if (p.Length > 0) return p;
            if (playerId != 0) return "player:" + playerId.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        public static bool IsTesting(IList<string> store, string key)
            => store != null && !string.IsNullOrEmpty(key) && store.Contains(key);

        /// <summary>Set the choice for one key. Returns true when it changed - a
        /// refused write or an unchanged one is false.</summary>
        public static bool Set(IList<string> store, string key, bool player)
        {
            if (store == null || string.IsNullOrEmpty(key)) return false;
            bool now = store.Contains(key);
            if (player == now) return false;
            // The key is added only when absent, so this never makes a duplicate.
            if (player) store.Add(key);
            else while (store.Remove(key)) { }
            return true;
        }

        /// <summary>The list of testing keys, sorted so the file never churns.</summary>
        public static List<object> ToJson(IList<string> store)
        {
            var keys = new List<string>();
            if (store != null)
                foreach (var k in store)
                    if (!string.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k);
            // An ordinal sort gives the same order under any culture.
            keys.Sort(StringComparer.Ordinal);
            return keys.ConvertAll<object>(k => (object)k);
        }

        public static List<string> FromJson(object o)
        {
            var keys = new List<string>();
            // Anything other than a list of objects reads as no keys. Non-string items are
            // skipped, and keys are trimmed and deduplicated.
            if (o is List<object> list)
                foreach (var item in list)
                {
                    if (!(item is string s)) continue;
                    s = s.Trim();
                    if (s.Length > 0 && !keys.Contains(s)) keys.Add(s);
                }
            return keys;
        }
    }
}
