/*
 * Stores each installed whole building's analysis and its blueprint under the key that
 * `BuildingCheck81.Analyse` derives. The first entry added under a key wins. `Get` and `Load`
 * answer null for a null or unknown key, and `All` lists entries in ordinal key order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{

    // The installed whole buildings, by key; the first one added under a key is kept.
    public sealed class WholeBuildingList81 : IWholeBuildings81
    {
        private readonly Dictionary<string, BuildingInfo81> _info = new Dictionary<string, BuildingInfo81>(StringComparer.Ordinal);
        private readonly Dictionary<string, BlueprintFile47> _files = new Dictionary<string, BlueprintFile47>(StringComparer.Ordinal);

        /// <summary>
        /// Returns this instance, so calls can be chained. A null blueprint or an empty name is
        /// ignored silently.
        /// </summary>
        public WholeBuildingList81 Add(string source, string name, BlueprintFile47 bp, string file = "")
        {
            if (bp == null || string.IsNullOrEmpty(name))
            {
                return this;
            }
            // Analysis runs before the duplicate test, because the key only exists after it, so a
            // later duplicate is still analysed and then discarded.
            var info = BuildingCheck81.Analyse(bp, source, name, file);
            if (_info.ContainsKey(info.Key))
            {
                return this;
            }
            // Both dictionaries are written together, so `Get` and `Load` always agree on which
            // keys exist.
            _info[info.Key] = info;
            _files[info.Key] = bp;
            return this;
        }

        public IEnumerable<BuildingInfo81> All()
        {
            return _info.Values.OrderBy(i => i.Key, StringComparer.Ordinal);
        }

        public BuildingInfo81 Get(string key)
        {
            return key != null && _info.TryGetValue(key, out var info) ? info : null;
        }

        public BlueprintFile47 Load(string key)
        {
            return key != null && _files.TryGetValue(key, out var bp) ? bp : null;
        }

        public int Count => _info.Count;
    }
}
