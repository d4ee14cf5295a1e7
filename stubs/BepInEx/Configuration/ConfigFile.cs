// Stand-in for BepInEx's ConfigFile: binds settings (section, key, default, description) and keeps
// them in a real .cfg file. Opening reads the values already in the file; a bound entry takes its
// value from there, an unbound one is kept as an orphaned entry and written back. Save writes
// BepInEx's layout: "[Section]" headers, "## description" comments, "# Setting type:" and
// "# Default value:" lines, then "key = value".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx's ConfigFile, which implements IDictionary over definitions and entries, this
    /// stub offers only Keys, the indexer, ContainsKey and TryGetEntry.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Config");

        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;
        private bool _binding;
        private bool _reloading;

        /// <summary>Values read from the file whose keys no entry is bound to; written back on Save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>Binds once: a second Bind of the same definition returns the first entry. The file's value, if any, wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    _binding = true;
                    try { entry.SetSerializedValue(stored); }
                    finally { _binding = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        /// <summary>Reads the file again: bound entries take its values (raising SettingChanged where one changes), the rest become orphaned entries.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                _reloading = true;
                try
                {
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] pair = line.Split(new[] { '=' }, 2);
                        if (pair.Length != 2) continue;
                        var definition = new ConfigDefinition(section, pair[0].Trim());
                        string value = pair[1].Trim();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { _reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var settings = _entries.Select(x => new { x.Key, Entry = x.Value, Value = x.Value.GetSerializedValue() })
                    .Concat(OrphanedEntries.Select(x => new { x.Key, Entry = (ConfigEntryBase)null, x.Value }));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in settings.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var setting in section)
                        {
                            writer.WriteLine();
                            setting.Entry?.WriteDescription(writer);
                            writer.WriteLine(setting.Key.Key + " = " + setting.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>Called by an entry whose value changed: raises the entry's and the file's SettingChanged and saves when SaveOnConfigSet (not while binding or reloading).</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (_binding) return;
            var args = new SettingChangedEventArgs(changedEntry);
            changedEntry.RaiseSettingChanged(sender, args);
            SettingChanged?.Invoke(sender, args);
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }
}
