// Stand-in for BepInEx's ConfigFile: binds entries to a .cfg file, reads it back and writes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet; kept so a Save doesn't drop them.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string stored))
            {
                Load(entry, stored);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event after reading the file back, but this stub has
            // no such event.
            Dictionary<ConfigDefinition, string> values = Read();
            _orphans.Clear();
            foreach (KeyValuePair<ConfigDefinition, string> pair in values)
            {
                if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                {
                    Load(entry, pair.Value);
                }
                else
                {
                    _orphans[pair.Key] = pair.Value;
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            StringBuilder text = new StringBuilder();
            using (StringWriter writer = new StringWriter(text, CultureInfo.InvariantCulture))
            {
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                    writer.WriteLine();
                }
                var rows = _entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                    .Concat(_orphans.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
                foreach (var section in rows.GroupBy(row => row.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    writer.WriteLine();
                    foreach (var row in section.OrderBy(row => row.Key.Key, StringComparer.Ordinal))
                    {
                        row.Entry?.WriteDescription(writer);
                        writer.WriteLine(row.Key.Key + " = " + row.Value);
                        writer.WriteLine();
                    }
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            // This stub only saves here, whereas BepInEx's ConfigFile first raises its own
            // SettingChanged event for the changed entry and then saves.
            if (SaveOnConfigSet && !_loading)
            {
                Save();
            }
        }

        private void Load(ConfigEntryBase entry, string value)
        {
            // Setting values from the file must not write the file back while it is being read.
            _loading = true;
            // Only these four exception types are logged and skipped, and any other one escapes,
            // whereas BepInEx logs and ignores any exception from parsing a stored value.
            try
            {
                entry.SetSerializedValue(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                Log.LogWarning($"Config value of setting \"{entry.Definition}\" could not be parsed and will be ignored. Reason: {ex.Message}; Value: {value}");
            }
            finally
            {
                _loading = false;
            }
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                values[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            return values;
        }
    }

    /// <summary>Turns setting values into the text kept in a .cfg and back.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            // Every other type falls through to Convert.ChangeType. So engine types such as Color
            // or Vector3, which BepInEx converts with its own converters, fail here with an
            // InvalidCastException and are skipped when loaded.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            return text.Replace(@"\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
        }

        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    c = next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
