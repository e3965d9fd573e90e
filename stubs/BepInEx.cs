/*
 * Stand-in for the BepInEx loader: plugin attributes and base class, a log source that prints to
 * standard output, a ConfigFile that binds entries to a real .cfg file under Paths.ConfigPath and
 * reads them back on the next start, and a Loader that starts a plugin as a component on a
 * GameObject, the way BepInEx does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped here, while the BepInEx attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here, while BepInEx records it and uses it to order and check plugin
        /// loading.
        /// </summary>
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host before a plugin starts.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Loader
    {
        /// <summary>Adds the plugin class to a new GameObject; its Awake runs at once.</summary>
        public static BaseUnityPlugin Start(Type pluginType)
        {
            if (pluginType.GetCustomAttribute<BepInPlugin>() == null) throw new ArgumentException(pluginType + " não é um plugin");
            Directory.CreateDirectory(Paths.ConfigPath);
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        private void Log(string level, object data) => System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + _name + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
        /// <summary>The value, or the acceptable value that stands for it.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
        public override object Clamp(object value) => Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : AcceptableValues[0];
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// Tags are discarded here, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T _value;

        public T Value
        {
            get => _value;
            // Every assignment writes the file here, even one that leaves the value unchanged.
            // BepInEx instead ignores an equal value, raises SettingChanged and leaves saving to
            // the file's SaveOnConfigSet setting.
            set { _value = Clamp(value); File?.Save(); }
        }

        public override object BoxedValue => _value;
        internal void Init(T value) => _value = Clamp(value);
        private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        /// <summary>
        /// Only a main key exists here. The BepInEx shortcut also takes modifier keys, and its
        /// IsDown checks them.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>
    /// One .cfg file: values found in it are read when an entry is bound, a value that can't be
    /// parsed keeping the default and one outside the acceptable values brought into them, and the
    /// whole file is written again after each bind or change.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            if (!System.IO.File.Exists(path)) return;
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _saved[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // Binding the same section and key twice adds a second entry here. BepInEx returns the
            // entry already bound for that key.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            T value = defaultValue;
            if (_saved.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Parse(text, typeof(T)); }
                catch (Exception) { }
            }
            entry.Init(value);
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").Append(e.Description?.Description?.Replace("\n", " ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            System.IO.File.WriteAllText(_path, sb.ToString());
        }
    }
}
