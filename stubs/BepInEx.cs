// Stand-in for the BepInEx 5 loader: only what SnowFix calls. Logs go to standard error; the config file is
// BepInEx/config/<GUID>.cfg under the running program's folder, in the "[Section]" / "## description" /
// "Key = value" layout, so a user changes a setting by editing it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", meta.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name)
        {
            m_name = name;
        }

        public void LogInfo(object data)
        {
            Console.Error.WriteLine("[Info   :" + m_name + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Text();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override string Text()
        {
            return Value is bool ? Value.ToString().ToLowerInvariant() : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = m_read.TryGetValue(section + "/" + key, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = value };
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase e in m_entries)
            {
                if (e.Section != section) lines.Add("[" + (section = e.Section) + "]");
                lines.Add("");
                lines.Add("## " + e.Description);
                lines.Add(e.Key + " = " + e.Text());
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }
}
