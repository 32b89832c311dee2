// Stand-in for the parts of the BepInEx mod loader that the plugin calls: the plugin's attribute, its
// base class with a logger and a settings file, and key shortcuts. The settings file is plain text
// named after the plugin's GUID, in the folder Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath = "config";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    // Writes each line to the console under the plugin's name.
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name)
        {
            this.name = name;
        }

        public void LogInfo(object data) => Console.WriteLine("[" + name + "] " + data);

        public void LogError(object data) => Console.WriteLine("[" + name + "] Error: " + data);
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // Reads its file once; writes it again at each Bind and whenever a value is set.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        // The text of each entry bound, as it is written.
        private readonly List<Func<string>> entries = new List<Func<string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                int sign = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']', ' ');
                else if (sign > 0 && !line.StartsWith("#")) read[section + "." + line.Substring(0, sign).Trim()] = line.Substring(sign + 1).Trim();
            }
        }

        // Every entry is written under its own section header, which reads back the same.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue);
            if (read.TryGetValue(section + "." + key, out string text))
                entry.value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Parse(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(() => "[" + section + "]\n# " + description + "\n" + key + " = " + Convert.ToString(entry.value, CultureInfo.InvariantCulture) + "\n\n");
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, string.Concat(entries.Select(entry => entry())));
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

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

    // A main key and the modifiers held with it, written as in "LeftShift + K".
    public class KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        // True in the frame in which the main key goes down while every modifier is held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", modifiers.Concat(new[] { MainKey }));

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}
