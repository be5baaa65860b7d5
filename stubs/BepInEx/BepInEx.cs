// Stand-in for BepInEx 5: the plugin base class, config files, logging, paths, and the chainloader that loads the
// plugins of BepInEx/plugins into the running game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; internal set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static ManualLogSource _log;

        /// <summary>Sets up logging (console, BepInEx/LogOutput.log and Unity's log) once, then creates every
        /// [BepInPlugin] class found in the DLLs of pluginPath on one kept GameObject.</summary>
        public static void Start(string bepInExRoot, string pluginPath)
        {
            Paths.BepInExRootPath = bepInExRoot;
            Paths.PluginPath = pluginPath;
            Directory.CreateDirectory(bepInExRoot);
            if (_log == null)
            {
                Logger.Listeners.Add(new ConsoleLogListener());
                Logger.Listeners.Add(new DiskLogListener(Path.Combine(bepInExRoot, "LogOutput.log")));
                _log = Logger.CreateLogSource("BepInEx");
                ManualLogSource unity = Logger.CreateLogSource("Unity Log");
                Application.logMessageReceived += (text, stack, type) => unity.Log(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error,
                    string.IsNullOrEmpty(stack) ? text : text + "\n" + stack);
            }
            ManagerObject = new GameObject("BepInEx_Manager");
            PluginInfos.Clear();
            // Plugins are created in file and type order as found. BepInEx's chainloader also
            // orders them by BepInDependency and checks dependencies, processes and
            // incompatibilities, none of which happens here.
            foreach (string dll in Directory.Exists(pluginPath) ? Directory.GetFiles(pluginPath, "*.dll") : new string[0])
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    _log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
            }
            _log.LogInfo($"{PluginInfos.Count} plugin(s) loaded");
        }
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
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = Clamped(defaultValue);
        }

        internal override object Boxed => _value;
        internal override object DefaultBoxed => _default;

        /// <summary>Setting a new value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                _value = v;
                // This saves on every change. BepInEx also raises SettingChanged events at this
                // point, which this stub doesn't have.
                _file.Save();
            }
        }

        internal void Load(string text)
        {
            try { _value = Clamped((T)ConfigFile.Read(text, typeof(T))); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { } // keeps the default
        }

        private T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    /// <summary>A settings file of sections and "key = value" lines, with each description as comments.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key a second time makes another entry, and that key is
            // then written twice on save. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue(section + "." + key, out string text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on the next save. BepInEx keeps such orphaned entries and writes them back.
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Boxed.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultBoxed)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// A shortcut is read as one KeyCode name. BepInEx's form with modifiers joined by "+"
        /// fails to parse here, so the entry keeps its default.
        /// </summary>
        internal static object Read(string text, Type type) =>
            type == typeof(KeyboardShortcut)
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            ILogListener[] listeners;
            lock (Logger.Listeners) listeners = new List<ILogListener>(Logger.Listeners).ToArray(); // a listener may leave while logging
            foreach (ILogListener l in listeners) l.LogEvent(this, e);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (this) System.Console.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public DiskLogListener(string path)
        {
            _writer = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_writer) _writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose() => _writer.Dispose();
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes this instance's patches only.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
