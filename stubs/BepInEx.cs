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
        /// <summary>
        /// The Version argument is dropped and no Version property exists here, unlike BepInEx,
        /// whose attribute keeps the plugin's version.
        /// </summary>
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
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it: no change event fires and the file is not rewritten,
        /// unlike BepInEx, which by default saves the config file when a value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<string> m_lines = new List<string>();
        private string m_section;

        public ConfigFile(string path)
        {
            m_path = path;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // A value read from the file wins over the default; the file is then written back with every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = m_read.TryGetValue(section + "/" + key, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            if (section != m_section) m_lines.Add("[" + (m_section = section) + "]");
            text = Convert.ToString(value, CultureInfo.InvariantCulture);
            m_lines.AddRange(new string[] { "", "## " + description, key + " = " + (value is bool ? text.ToLowerInvariant() : text), "" });
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, m_lines);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
