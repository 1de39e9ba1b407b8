// Stand-in for BepInEx's config file: bound entries read their value from the file when it has a
// readable one, and the file is written with every bound entry whenever one is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// Here saveOnInit is ignored and a missing file is not created until the first Bind; in
        /// BepInEx a missing file is written at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fromFile[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// An entry that was never bound gives null in this stub, where BepInEx throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        /// <summary>
        /// Binding the same section and key twice adds a second entry here; BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fromFile.TryGetValue((section, key), out string text) && ConfigEntryBase.TryParse(text, typeof(T), out object read))
            {
                entry.SetQuietly((T)read);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                file.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    file.Append("\n## ").Append(entry.Description).Append('\n')
                        .Append("# Default value: ").Append(ConfigEntryBase.Write(entry.DefaultValue)).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Write(entry.BoxedValue)).Append('\n');
                }
                file.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        // False, leaving the value as it is, when the text cannot be read as the entry's type.
        public bool SetSerializedValue(string value)
        {
            if (!TryParse(value, BoxedValue.GetType(), out object read))
            {
                return false;
            }
            BoxedValue = read;
            return true;
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum)
                {
                    return Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value);
                }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string Write(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public override object DefaultValue => defaultValue;

        public override object BoxedValue
        {
            get => value;
            set => Value = (T)value;
        }

        // A new value is saved and announced; setting the same value does nothing.
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetQuietly(T read)
        {
            value = read;
        }
    }
}
