// Stand-in for Unity's Time, Debug, Screen, PlayerPrefs and the attributes the scripts carry.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Frame clock driven by the host; "realtime" is the unscaled frame clock, so tests that step frames see it move.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            // deltaTime always equals unscaledDeltaTime here, so time and unscaledTime stay equal;
            // Unity multiplies deltaTime by timeScale and caps it at maximumDeltaTime.
            deltaTime = unscaledDeltaTime = dt;
            time += dt; unscaledTime += dt;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; frameCount = 0; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Host.Log(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Host.Log(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Host.Log(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Host.Log(LogType.Exception, exception.ToString());
    }

    public static class Screen
    {
        /// <summary>The host's window size; a portrait phone-like 1080 x 1920 unless a host or test sets it.</summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    /// <summary>Keys and values kept in one JSON file under STANDIN_HOME, written on Save and on quit.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_data;
        static string FilePath => Path.Combine(Application.Home, "playerprefs.json");

        static Dictionary<string, object> Data
        {
            get
            {
                if (s_data != null) return s_data;
                s_data = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    s_data = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? s_data;
                return s_data;
            }
        }
        internal static void Reload() => s_data = null;

        public static int GetInt(string key, int defaultValue = 0)
            => Data.TryGetValue(key, out var v) && (v is long || v is int) ? Convert.ToInt32(v) : defaultValue;
        public static void SetInt(string key, int value) => Data[key] = (long)value;
        public static string GetString(string key, string defaultValue = "")
            => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);
        public static void Save()
        {
            if (s_data == null) return;
            Directory.CreateDirectory(Application.Home);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_data, Formatting.Indented));
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    /// <summary>
    /// Unity's Tooltip, Header and Range attributes keep their arguments in public fields (tooltip,
    /// header, min and max), but these three discard them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }
}
