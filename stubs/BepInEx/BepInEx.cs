// Stand-in for BepInEx 5: BaseUnityPlugin with Config and Logger, the plugin attributes, a
// ConfigFile that reads and writes BepInEx's .cfg text format, and the loader (Chainloader) that
// puts each plugin on a GameObject in dependency order, as BepInEx does, so Unity calls Awake
// and then Start.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, so every plugin loads in any process, unlike BepInEx,
        /// which loads a plugin only when one of its BepInProcess names matches the running
        /// executable.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A plugin class without BepInPlugin gets its type name as GUID and log source name here,
        /// whereas BepInEx throws when such a plugin is constructed.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta != null ? meta.GUID : GetType().FullName;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true, meta);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plugins found in assemblies: dependencies first, each as a component of the manager object.</summary>
    public static class Chainloader
    {
        /// <summary>
        /// Values here are the plugin components themselves, unlike BepInEx, where this dictionary
        /// holds PluginInfo records.
        /// </summary>
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugins(string gameFolder, params Assembly[] assemblies)
        {
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<Type> types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            List<Type> ordered = new List<Type>();
            void Visit(Type type, HashSet<Type> path)
            {
                if (ordered.Contains(type) || !path.Add(type)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    Type needed = types.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                    if (needed != null) Visit(needed, path);
                    else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                        throw new InvalidOperationException("Missing dependency " + dependency.DependencyGUID + " of " + type.Name);
                }
                ordered.Add(type);
            }
            foreach (Type type in types) Visit(type, new HashSet<Type>());
            foreach (Type type in ordered)
            {
                string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                if (PluginInfos.ContainsKey(guid)) continue;
                PluginInfos[guid] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>Where every log line goes; standard output unless the host says otherwise.</summary>
        public static Action<string> Sink = Console.WriteLine;

        /// <summary>
        /// Lines go straight to the static Sink here instead of through BepInEx's registered log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) { Sink("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Sink("[Warning:" + SourceName + "] " + data); }
        public void LogError(object data) { Sink("[Error  :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that MinValue is below MaxValue is made here, whereas BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, unlike BepInEx, which keeps them in the Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal object Default;
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                if (File.SaveOnConfigSet) File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return value; } set { Value = (T)value; } }
        internal override Type SettingType { get { return typeof(T); } }
        internal void Load(T loaded) { value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(loaded) : loaded; }
    }

    /// <summary>A BepInEx .cfg file: sections of "Key = value" lines, read at creation and written on every change.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Only values not yet bound are refreshed here, so bound entries keep their values,
        /// whereas BepInEx also loads the reread values into bound entries.
        /// </summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding an existing section and key again with a different T adds a second entry
            // here, where BepInEx fails because the existing entry has another type.
            ConfigEntry<T> existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            ConfigEntry<T> entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription ?? new ConfigDescription(""), Default = defaultValue };
            T value = defaultValue;
            if (orphans.TryGetValue((section, key), out string text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal static string Write(object value)
        {
            return value is float f ? f.ToString(CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Read(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            Dictionary<(string, string), string> all = new Dictionary<(string, string), string>(orphans);
            foreach (ConfigEntryBase e in entries) all[(e.Section, e.Key)] = null;
            foreach (IGrouping<string, (string, string)> section in all.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                sb.AppendLine();
                foreach ((string, string) id in section.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == id.Item1 && x.Key == id.Item2);
                    if (e == null) { sb.AppendLine(id.Item2 + " = " + orphans[id]); sb.AppendLine(); continue; }
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Write(e.Default));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(id.Item2 + " = " + Write(e.BoxedValue));
                    sb.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
