// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its logger and
// config file, and nothing of the loader itself (the start program adds the plug-in as the loader would).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Made from the plug-in's attribute when the plug-in is added; the config file is under the
        /// working folder.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Plain [Section] and Key = Value lines a user can edit.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, Func<object> value)> bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => !l.StartsWith("#")))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains('=')) read[section + "." + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>The value from the file, else the default, which is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this, read.TryGetValue(section + "." + key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            bound.Add((section, key, description, () => e.Value));
            Save();
            return e;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(b => b.section).SelectMany(s => new[] { $"[{s.Key}]" }.Concat(s.SelectMany(b =>
                new[] { "", "## " + b.description, $"{b.key} = {(b.value() is bool on ? (on ? "true" : "false") : Convert.ToString(b.value(), CultureInfo.InvariantCulture))}" }))));
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }
        /// <summary>Saved to the file when set.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}
