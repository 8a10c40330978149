// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, plain .cfg config files,
// log sources, and the loader's part (Chainloader) that the stand-in game calls.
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        // The loader prepares Config and Info before AddComponent runs Awake.
        protected BaseUnityPlugin()
        {
            var init = Bootstrap.Chainloader.Pending ?? Bootstrap.Chainloader.Prepare(GetType(), Bootstrap.Chainloader.DefaultConfigDir);
            Bootstrap.Chainloader.Pending = null;
            Info = init.info;
            Config = init.config;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static (PluginInfo info, ConfigFile config)? Pending;
        internal static string DefaultConfigDir => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        static bool _loaded;

        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        // Adds every [BepInPlugin] class of the assembly to the manager object, once per process.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly pluginAssembly, string configDir)
        {
            if (_loaded)
                return Plugins;
            _loaded = true;
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            var types = pluginAssembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            // Plug-in types load in the order reflection returns them, and dependencies and target
            // processes are not checked; the real BepInEx chainloader sorts plug-ins by their
            // declared dependencies and skips those whose dependencies are missing.
            foreach (var type in types)
            {
                var init = Prepare(type, configDir);
                init.info.Location = pluginAssembly.Location;
                var meta = init.info.Metadata;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    Pending = init;
                    Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{meta.Name}]: {e}");
                }
                finally
                {
                    Pending = null;
                }
            }
            log.LogMessage($"Chainloader startup complete: {Plugins.Count} plug-in(s)");
            return Plugins;
        }

        internal static (PluginInfo info, ConfigFile config) Prepare(Type type, string configDir)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(type.FullName, type.Name, "0.0.0");
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            var config = new ConfigFile(Path.Combine(configDir, meta.GUID + ".cfg"), false);
            return (info, config);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogError(object data) => Log("Error", data);

        // Lines read "[Info   :Name] text", like the loader's console.
        void Log(string level, object data) =>
            StandInRuntime.LogSink?.Invoke($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// No check is made on the section or key text; the real BepInEx ConfigDefinition throws
        /// ArgumentException for characters such as '=', brackets or newlines, and for leading or
        /// trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; }
        internal abstract object BoxedDefault { get; }
        // Reads the value from its .cfg text; unreadable text keeps the current value.
        internal abstract void LoadText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(T defaultValue)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override object BoxedValue => _value;
        internal override object BoxedDefault => DefaultValue;

        // Setting the value saves the file.
        public T Value
        {
            get => _value;
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event; the real BepInEx setter returns early on an equal value and
            // otherwise raises SettingChanged before saving.
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                    ConfigFile.Save();
            }
        }

        internal override void LoadText(string text)
        {
            try
            {
                _value = (T)ConfigFile.Parse(text, typeof(T));
            }
            catch (Exception)
            {
            }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Lines read from the file whose key has not been bound (yet).
        readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        /// <summary>
        /// This is read-only and always true here; in BepInEx it has a setter, so callers can turn
        /// off saving on each change.
        /// </summary>
        public bool SaveOnConfigSet { get; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
                Save();
        }

        ConfigEntryBase Find(string section, string key) =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        // The same section and key give the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (Find(section, key) is ConfigEntryBase existing)
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(defaultValue)
            {
                ConfigFile = this,
                Definition = new ConfigDefinition(section, key),
                Description = description,
            };
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out var text))
            {
                _orphans.Remove((section, key));
                entry.LoadText(text);
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                if (Find(section, key) is ConfigEntryBase entry)
                    entry.LoadText(value);
                else
                    _orphans[(section, key)] = value;
            }
        }

        // Writes every bound entry, and the unbound lines read from the file, grouped by section.
        public void Save()
        {
            // The real BepInEx file starts with a header naming the plug-in and adds a "# Setting
            // type:" line per entry; this stub writes neither, ends lines with \n and writes
            // string values without escaping.
            var rows = _entries.Select(e => (e.Definition.Section, e.Definition.Key, Text: Format(e.BoxedValue), e.Description, Default: Format(e.BoxedDefault)))
                .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Text: o.Value, Description: (string)null, Default: (string)null)));
            var sb = new StringBuilder();
            foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var r in group)
                {
                    if (!string.IsNullOrEmpty(r.Description))
                        sb.Append("## ").Append(r.Description.Replace("\n", "\n## ")).Append('\n');
                    if (r.Default != null)
                        sb.Append("# Default value: ").Append(r.Default).Append('\n');
                    sb.Append(r.Key).Append(" = ").Append(r.Text).Append("\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
