// a small working replacement for the parts of the BepInEx loader that IdolDrops calls: the
// plugin attribute and base class, the log, and a real settings file in BepInEx's form
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>a plugin, with its settings file, GUID.cfg in the config folder, and its log</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host may move it</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>a plugin's log, to the console</summary>
    public class ManualLogSource
    {
        public readonly string SourceName;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// writes only to the console here; BepInEx passes the message to every log listener
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// a settings file of [Section] headers and key = value lines. the values in it when it
    /// loads are the ones bound; it is written again with every setting at each bind and change
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        // "[section] key" to the text the file holds for it
        private readonly Dictionary<string, string> _read = new();
        // each bound setting's section, and its lines as they stand
        private readonly List<KeyValuePair<string, Func<string>>> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int at = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && at > 0)
                    _read[$"[{section}] {line.Substring(0, at).Trim()}"] = line.Substring(at + 1).Trim();
            }
        }

        /// <summary>
        /// binding one key twice adds a second entry and line here; BepInEx gives back the entry
        /// already bound
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _read.TryGetValue($"[{section}] {key}", out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, value);
            _bound.Add(new KeyValuePair<string, Func<string>>(section,
                () => $"## {description}\n# Default value: {Text(defaultValue)}\n{key} = {Text(entry.Value)}\n"));
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<string, Func<string>>> section in _bound.GroupBy(b => b.Key))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (KeyValuePair<string, Func<string>> setting in section) text.Append(setting.Value()).Append('\n');
            }
            File.WriteAllText(_path, text.ToString());
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>a new value is saved to the file, and SettingChanged raised</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
