// Stand-in for Unity's Application: paths under STANDIN_HOME, version, platform, Quit, OpenURL (logged) and the log event.
using System;
using System.Globalization;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, German = 15, French = 14, Russian = 30, Spanish = 34, Unknown = 42 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>The stand-in's home: STANDIN_HOME, or a folder in the user's home.</summary>
        internal static string Home
        {
            get
            {
                var h = Environment.GetEnvironmentVariable("STANDIN_HOME");
                if (string.IsNullOrEmpty(h)) h = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixmero-standin");
                return h;
            }
        }
        static string Dir(params string[] parts)
        {
            var d = Path.Combine(Home, Path.Combine(parts));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The program's data folder; its parent is the program's folder, where the brain and its data/ live.</summary>
        public static string dataPath => Dir("app", "Ixmero_Data").Replace('\\', '/');
        public static string persistentDataPath => Dir("persistent").Replace('\\', '/');
        public static string temporaryCachePath => Dir("cache").Replace('\\', '/');
        public static string version => Host.Version;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage
            => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "ru" => SystemLanguage.Russian, "en" => SystemLanguage.English, "de" => SystemLanguage.German,
                "fr" => SystemLanguage.French, "es" => SystemLanguage.Spanish, _ => SystemLanguage.Unknown
            };

        public static void Quit() { Host.QuitRequested = true; }
        /// <summary>There is no desktop to hand the address to: it is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void Logged(string condition, string stack, LogType type) => logMessageReceived?.Invoke(condition, stack, type);
    }
}
