// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in attribute and base class, the .cfg configuration file, the logger, the config path and
// the main-thread synchronizing object.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the version argument, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = info?.GUID ?? GetType().Name;
            Logger = new ManualLogSource(info?.Name ?? guid);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        /// <summary>Runs what other threads hand it on the main thread, in the next frame.</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new NextFrameInvoker();

        private sealed class NextFrameInvoker : ISynchronizeInvoke
        {
            /// <summary>
            /// This stub always returns true, so every call is queued for the next frame, even on
            /// the main thread. BepInEx returns false on the main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var result = new Posted();
                FrameLoop.Post(() =>
                {
                    try { result.Value = method.DynamicInvoke(args); }
                    finally { result.Done.Set(); }
                });
                return result;
            }

            public object EndInvoke(IAsyncResult result)
            {
                ((Posted)result).Done.WaitOne();
                return ((Posted)result).Value;
            }

            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
        }

        private sealed class Posted : IAsyncResult
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public object Value;
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.WaitOne(0);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Here setting Value only stores it. In BepInEx, setting Value raises SettingChanged and,
        /// by default, saves the config file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = Value" lines. Bind reads a setting from it and
    /// writes the default there when the setting is missing.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path) { this.path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string current = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                {
                    string text = line.Substring(line.IndexOf('=') + 1).Trim();
                    try { return new ConfigEntry<T>(Parse<T>(text)); }
                    catch (Exception) { Console.WriteLine("[Config] Bad value for " + section + "." + key + ": " + text); }
                    return new ConfigEntry<T>(defaultValue);
                }
            }

            int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            var entry = new[] { "## " + description, key + " = " + Format(defaultValue), "" };
            if (header < 0) lines.AddRange(new[] { "[" + section + "]", "" }.Concat(entry));
            else lines.InsertRange(header + 2 <= lines.Count ? header + 2 : lines.Count, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }

        private static T Parse<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
