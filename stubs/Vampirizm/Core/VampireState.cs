// Stand-in for Vampirizm's vampire state: whether the player is a vampire, the blood held, the essences drunk,
// the Blood Altar progression and the Vampirism level, with the text form it is saved in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Vampirizm.Core
{
    public class VampireState
    {
        public bool IsVampire { get; set; }
        public float Blood;
        public BloodEssenceProgression Essences { get; private set; } = new BloodEssenceProgression();
        public SacrificeProgression Sacrifices { get; set; } = new SacrificeProgression();
        internal float Level;

        // v=1;blood=12.5;level=3;ess=0,1,0,0,0,0,0,0;rcp=id:stat:amount|...;rej=a|b
        internal string Write()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("v=").Append(IsVampire ? "1" : "0");
            sb.Append(";blood=").Append(Blood.ToString("R", inv));
            sb.Append(";level=").Append(Level.ToString("R", inv));
            sb.Append(";ess=").Append(string.Join(",", Essences._counts));
            SacrificeProgression s = Sacrifices ?? new SacrificeProgression();
            var receipts = new List<string>();
            if (s.Receipts != null)
                foreach (KeyValuePair<string, SacrificeReceipt> kv in s.Receipts)
                    receipts.Add(kv.Key + ":" + kv.Value.Stat + ":" + kv.Value.Amount.ToString("R", inv));
            sb.Append(";rcp=").Append(string.Join("|", receipts));
            sb.Append(";rej=").Append(s.RejectedOperations != null ? string.Join("|", s.RejectedOperations) : "");
            return sb.ToString();
        }

        internal static VampireState Read(string text)
        {
            var state = new VampireState();
            if (string.IsNullOrEmpty(text)) return state;
            var inv = CultureInfo.InvariantCulture;
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq), value = part.Substring(eq + 1);
                switch (key)
                {
                    case "v": state.IsVampire = value == "1"; break;
                    case "blood": float.TryParse(value, NumberStyles.Float, inv, out state.Blood); break;
                    case "level": float.TryParse(value, NumberStyles.Float, inv, out state.Level); break;
                    case "ess":
                        string[] counts = value.Split(',');
                        for (int i = 0; i < counts.Length && i < state.Essences._counts.Length; i++)
                            int.TryParse(counts[i], NumberStyles.Integer, inv, out state.Essences._counts[i]);
                        break;
                    case "rcp":
                        foreach (string r in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] f = r.Split(':');
                            if (f.Length != 3) continue;
                            float amount;
                            float.TryParse(f[2], NumberStyles.Float, inv, out amount);
                            state.Sacrifices.Receipts[f[0]] = new SacrificeReceipt { Stat = f[1], Amount = amount };
                        }
                        break;
                    case "rej":
                        foreach (string r in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                            state.Sacrifices.RejectedOperations.Add(r);
                        break;
                }
            }
            return state;
        }
    }
}
