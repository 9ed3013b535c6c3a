// Stand-in for BepInEx, the game's mod loader: not BepInEx, only the members the mod and its host
// call: the plug-in base class, its config file and log, and a Chainloader that loads a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject;
        public static readonly List<BaseUnityPlugin> Plugins = new();

        // As BepInEx does: each plug-in class of the assembly becomes a component of the manager object, its Awake run.
        public static void LoadPlugins(Assembly assembly)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            // Plug-ins are added in the assembly's type order. This stub reads no dependency
            // attributes, so it does not sort plug-ins by dependency as BepInEx's chain loader
            // does.
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_saved = new();
        private readonly List<ConfigEntryBase> m_entries = new();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_saved[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
        }

        /// <summary>
        /// A second Bind of the same section and key adds another entry, which Save then writes
        /// twice; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new(this, section, key, defaultValue, description);
            if (m_saved.TryGetValue(section + "." + key, out string saved)) entry.m_value = (T)Read(saved, typeof(T));
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so a key read from the file but never bound is lost on the
        /// first save; BepInEx keeps such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            IEnumerable<string> lines = m_entries.GroupBy(e => e.Section).SelectMany(s => new[] { "[" + s.Key + "]", "" }.Concat(
                s.SelectMany(e => new[] { "## " + e.Description, "# Default value: " + Write(e.DefaultValue), e.Key + " = " + Write(e.BoxedValue), "" })));
            File.WriteAllLines(m_path, lines);
        }

        private static string Write(object value) => value switch
        {
            Vector3 v => string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        private static object Read(string text, Type type)
        {
            if (type == typeof(Vector3))
            {
                float[] f = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(f[0], f[1], f[2]);
            }
            if (type == typeof(KeyboardShortcut))
            {
                KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
                return new KeyboardShortcut(keys[0], keys[1..]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        internal T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = m_value = defaultValue;
        }

        public override object BoxedValue => m_value;

        public T Value
        {
            get => m_value;
            set { m_value = value; m_file.Save(); }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public bool IsDown() => Input.GetKeyDown(MainKey) && m_modifiers.All(Input.GetKey);
        public override string ToString() => string.Join(" + ", m_modifiers.Prepend(MainKey));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Debug.Write("Info", SourceName + ": " + data);
        public void LogMessage(object data) => Debug.Write("Message", SourceName + ": " + data);
        public void LogWarning(object data) => Debug.Write("Warning", SourceName + ": " + data);
        public void LogError(object data) => Debug.Write("Error", SourceName + ": " + data);
    }
}
