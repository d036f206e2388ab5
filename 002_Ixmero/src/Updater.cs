/*
 * Checks a server for a newer build in the background, downloads its installer into the temporary
 * cache and runs it when the application quits. A persistent object is created after the first
 * scene loads. Its Start first restores an installer kept from an earlier run through PlayerPrefs,
 * then starts the check coroutine. The shared static _setup path alone signals that an installer
 * is ready: Recall or Download sets it, and InstallNow and OnApplicationQuit read it. Versions are
 * compared part by part as numbers, and downloads are checked against the size the server reports.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Networking;

namespace Ixmero
{
    /// <summary>
    /// Обновление в фоне: спрашивает у сервера последнюю версию {version, file, size, url}; если она
    /// новее запущенной — скачивает установщик во временный кэш и сверяет размер. Ставится он
    /// только при выходе из приложения, тихо (/SILENT /NOCANCEL /NORESTART /SP-).
    /// Путь, размер и версия скачанного запоминаются в PlayerPrefs, так что установщик,
    /// скачанный в прошлый запуск, подхватывается без повторного скачивания.
    /// </summary>
    public class Updater : MonoBehaviour
    {
        const string LatestUrl = "https://ixmero.com/api/latest";
        const string InstallKey = "argus_install_id";
        // Где лежит скачанный установщик, его размер и версия — переживают перезапуск.
        const string SetupKey = "argus_update_setup";
        const string SetupSizeKey = "argus_update_size";
        const string SetupVerKey = "argus_update_ver";

        [Serializable]
        class Latest
        {
            public string version, file, url;
            public long size;
            public string date;
        }

        /// <summary>Скачано и ждёт установки.</summary>
        public static bool ReadyToInstall => !string.IsNullOrEmpty(_setup);
        /// <summary>
        /// This is set as soon as a newer version is seen, so it can be non-empty while
        /// ReadyToInstall is still false if the download fails.
        /// </summary>
        public static string NewVersion { get; private set; } = "";
        static string _setup = "";

        /// <summary>Запускается сам после загрузки первой сцены.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("Updater");
            // The object is kept across scene loads, so the check and the quit hook survive scene
            // changes.
            DontDestroyOnLoad(go);
            go.AddComponent<Updater>();
        }

        // Постоянный идентификатор установки, уходит вместе с запросом версии.
        public static string Id => InstallId();

        static string InstallId()
        {
            var id = PlayerPrefs.GetString(InstallKey, "");
            // A stored id of any other length is replaced by 16 characters taken from the 32 hex
            // digits of a new GUID, and saved at once.
            if (id.Length == 16) return id;
            id = Guid.NewGuid().ToString("N").Substring(0, 16);
            PlayerPrefs.SetString(InstallKey, id);
            PlayerPrefs.Save();
            return id;
        }

        void Start()
        {
            // Recall runs first, so an installer from an earlier run is ready before the check,
            // which may then replace it.
            Recall();
            StartCoroutine(Check());
        }

        /// <summary>
        /// Подхватывает установщик, скачанный в прошлый запуск. Если его версия не новее
        /// запущенной — он уже не нужен и удаляется; если файла нет или размер не сходится —
        /// запись забывается.
        /// </summary>
        static void Recall()
        {
            var path = PlayerPrefs.GetString(SetupKey, "");
            var ver = PlayerPrefs.GetString(SetupVerKey, "");
            // A missing or unreadable size becomes 0, which Good treats as nothing to check.
            long size = 0; long.TryParse(PlayerPrefs.GetString(SetupSizeKey, "0"), out size);
            if (string.IsNullOrEmpty(path)) return;
            // An installer that is not newer than the running build is dropped and its file
            // deleted. An example is a kept 1.4.0 when 1.4.0 is already running.
            if (Compare(ver, Application.version) <= 0)
            {
                Forget();
                try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
                return;
            }
            if (!StillGood(path, size)) { Forget(); return; }
            _setup = path;
            NewVersion = ver;
            Debug.Log("[Updater] установщик с прошлого запуска годен: " + ver);
        }

        static void Remember(string path, string version, long size)
        {
            PlayerPrefs.SetString(SetupKey, path);
            // The size is stored as text because PlayerPrefs has no setter for long values.
            PlayerPrefs.SetString(SetupVerKey, version ?? "");
            PlayerPrefs.SetString(SetupSizeKey, size.ToString());
            PlayerPrefs.Save();
        }

        static void Forget()
        {
            PlayerPrefs.DeleteKey(SetupKey);
            PlayerPrefs.DeleteKey(SetupVerKey);
            PlayerPrefs.DeleteKey(SetupSizeKey);
            PlayerPrefs.Save();
        }

        /// <summary>Удаляет прежние установщики из кэша, кроме нужного.</summary>
        static void Sweep(string keep)
        {
            try
            {
                // Only files matching the installer name pattern are removed, with names compared
                // case-insensitively. A failed delete is ignored, and so is a failure to list the
                // folder.
                foreach (var f in Directory.GetFiles(Application.temporaryCachePath, "Ixmero-Setup-*.exe"))
                    if (!string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) try { File.Delete(f); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>Годится ли скачанное: файл есть, размер сходится с тем, что сказал сервер.</summary>
        public static bool StillGood(string path, long size)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path) && Good(path, size);
        }

        /// <summary>
        /// Any failure to read the file's length counts as a mismatch.
        /// </summary>
        static bool Good(string path, long size)
        {
            // size ≤ 0 — сервер размера не сообщил, сверять не с чем.
            try { return size <= 0 || new FileInfo(path).Length == size; }
            catch (Exception) { return false; }
        }

        /// <summary>Сравнение версий x.x.x по числам; чего нет или что не число — 0.</summary>
        public static int Compare(string left, string right)
        {
            // Missing parts and parts that are not numbers count as 0. So "1.2" equals "1.2.0",
            // "1.10" is above "1.9", and "1.2b" counts as "1.0".
            var a = (left ?? "").Split('.');
            var b = (right ?? "").Split('.');
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length && int.TryParse(a[i], out var xi) ? xi : 0;
                int y = i < b.Length && int.TryParse(b[i], out var yi) ? yi : 0;
                // The first differing part decides the result: -1 if left is lower, 1 if it is
                // higher. The method returns 0 only when every part matches.
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>Установщик запускается при выходе из приложения.</summary>
        void OnApplicationQuit() => RunInstaller();

        /// <summary>
        /// Установка по запросу: приложение закрывается, а установщик запускает OnApplicationQuit.
        /// </summary>
        public static void InstallNow()
        {
            // Quitting triggers OnApplicationQuit, which starts the installer. Nothing happens
            // when no installer is ready.
            if (!ReadyToInstall) return;
            Application.Quit();
        }

        static void RunInstaller()
        {
            if (!ReadyToInstall) return;
            try
            {
                // агент останавливается до запуска установщика
                AgentClient.StopBrain();
                // вне Windows скачанный файл не исполняемый, пока его так не пометить
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_setup, File.GetUnixFileMode(_setup) | UnixFileMode.UserExecute);
                // With UseShellExecute the system opens the installer file itself. Any failure
                // here is only logged, and the application still quits without updating.
                Process.Start(new ProcessStartInfo(_setup)
                {
                    Arguments = "/SILENT /NOCANCEL /NORESTART /SP-",
                    UseShellExecute = true,
                });
                Debug.Log("[Updater] ставлю новую версию");
            }
            catch (Exception e) { Debug.LogWarning("[Updater] установщик не запустился: " + e.Message); }
        }

        IEnumerator Check()
        {
            // The check waits 20 seconds after start, then sends the install id and the running
            // version as query parameters, with a 15-second timeout.
            yield return new WaitForSeconds(20f);
            using var req = UnityWebRequest.Get(LatestUrl + "?i=" + InstallId() + "&v=" + Application.version);
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) { Debug.Log("[Updater] версия не спросилась: " + req.error); yield break; }
            Latest latest = null;
            try { latest = JsonUtility.FromJson<Latest>(req.downloadHandler.text); }
            catch (Exception e) { Debug.LogWarning("[Updater] ответ не разобрался: " + e.Message); }
            // A failed parse or an empty version ends the check quietly. Only a strictly newer
            // version goes on to download.
            if (latest == null || string.IsNullOrEmpty(latest.version)) yield break;
            if (Compare(latest.version, Application.version) <= 0) { Debug.Log("[Updater] стоит свежая: " + Application.version); yield break; }
            NewVersion = latest.version;
            Debug.Log("[Updater] есть новая: " + latest.version + " (у нас " + Application.version + ")");
            yield return Download(latest);
        }

        IEnumerator Download(Latest latest)
        {
            // Without an explicit url, one is built from the file name. A url outside the expected
            // download prefix is refused before anything is fetched.
            var url = !string.IsNullOrEmpty(latest.url) ? latest.url : "https://download.ixmero.com/" + latest.file;
            if (!url.StartsWith("https://download.ixmero.com/", StringComparison.Ordinal))
            {
                Debug.LogWarning("[Updater] чужой адрес обновления: " + url);
                yield break;
            }
            // The local name is the last segment of file, or of the url path, so the installer
            // lands directly in the temporary cache folder.
            var path = Path.Combine(Application.temporaryCachePath, Path.GetFileName(!string.IsNullOrEmpty(latest.file) ? latest.file : new Uri(url).AbsolutePath));
            // A file of the right size from an earlier attempt is reused without downloading
            // again.
            if (File.Exists(path) && Good(path, latest.size))
            {
                // уже скачано раньше — поставится при выходе
                _setup = path;
                Remember(path, latest.version, latest.size);
                yield break;
            }
            using (var req = UnityWebRequest.Get(url))
            {
                // The response streams straight into the file, and removeFileOnAbort deletes the
                // partial file if the request is aborted. The timeout allows 15 minutes.
                req.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
                req.timeout = 900;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Debug.Log("[Updater] не скачалось: " + req.error); yield break; }
                // A size mismatch deletes the file and leaves no installer ready.
                if (!Good(path, latest.size))
                {
                    Debug.LogWarning("[Updater] размер не сошёлся — файл выброшен");
                    try { File.Delete(path); } catch (Exception) { }
                    yield break;
                }
                _setup = path;
                Remember(path, latest.version, latest.size);
                // Older installers in the cache are deleted only after a verified download, and
                // the new one is kept.
                Sweep(path);
                Debug.Log("[Updater] установщик готов: " + path);
            }
        }
    }
}
