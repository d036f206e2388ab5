/*
 * Drives the updater end to end against a local update server: it checks for a newer version,
 * downloads the installer into the cache, remembers it in PlayerPrefs, and runs it on quit. Each
 * test builds installers in a private temp folder, points both update host names at a local
 * server, boots the world, and polls until the updater settles. The updater's private statics and
 * the build version are reset around every test so one test's state never leaks into the next.
 * Restarts reuse the same world, so prefs and cache files carry over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Ixmero.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string _updates = Path.Combine(Path.GetTempPath(), "ixmero-updates-" + Guid.NewGuid().ToString("N"));
        string Ran => Path.Combine(_updates, "ran.txt");
        static string Cache => Application.temporaryCachePath;

        public UpdaterTests() { Directory.CreateDirectory(_updates); NewProcess("1.0.0"); }
        /// <summary>
        /// Deleting the folder may fail while a file in it is still open; that failure is ignored
        /// so the test result stands.
        /// </summary>
        public void Dispose() { NewProcess("1.0.0"); try { Directory.Delete(_updates, true); } catch (IOException) { } }

        /// <summary>A fresh program process: the build's version, and the updater's statics as at start.</summary>
        static void NewProcess(string version)
        {
            Host.Version = version;
            // If the field were renamed, GetField would return null and this line would throw
            // NullReferenceException.
            typeof(Updater).GetField("_setup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            typeof(Updater).GetProperty("NewVersion").SetValue(null, "");
        }

        /// <summary>The program starts again after it was killed (no quit): prefs and cache stay.</summary>
        static void Restart(World w, string version)
        {
            Host.Reset();
            NewProcess(version);
            // One short step after boot lets start-up work run before the caller asserts on the
            // updater's state.
            w.Boot();
            w.Step(0.1f);
        }

        /// <summary>An installer in the updates folder: a script that notes how it was started.</summary>
        string Installer(string version)
        {
            var p = Path.Combine(_updates, "Ixmero-Setup-" + version + ".exe");
            // The script writes the arguments it was started with into ran.txt, which is how the
            // quit test checks the installer's switches.
            File.WriteAllText(p, "#!/bin/sh\necho \"$*\" > '" + Ran + "'\n");
            return p;
        }

        /// <summary>
        /// Both host names map to the same local url, in host=url pairs separated by semicolons.
        /// </summary>
        static void PointHosts(string url) =>
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", "ixmero.com=" + url + ";download.ixmero.com=" + url);

        [Fact]
        public void NewerVersionIsDownloadedRememberedAndOlderOnesSwept()
        {
            var setup = Installer("1.2.0");
            using var brain = new Brain("--updates", _updates);
            using var w = new World();
            PointHosts(brain.Url);
            // An older installer is planted in the cache beforehand; the last assertion expects
            // the updater to have removed it.
            File.WriteAllText(Path.Combine(Cache, "Ixmero-Setup-1.1.0.exe"), "old");
            w.Boot();

            Assert.True(w.RunUntil(() => Updater.ReadyToInstall, 30));
            Assert.Equal("1.2.0", Updater.NewVersion);
            var got = Path.Combine(Cache, "Ixmero-Setup-1.2.0.exe");
            Assert.Equal(File.ReadAllText(setup), File.ReadAllText(got));
            Assert.Equal(got, PlayerPrefs.GetString("argus_update_setup"));
            Assert.Equal("1.2.0", PlayerPrefs.GetString("argus_update_ver"));
            Assert.False(File.Exists(Path.Combine(Cache, "Ixmero-Setup-1.1.0.exe")));
        }

        [Fact]
        public void OlderVersionIsLeftAlone()
        {
            Installer("1.9.0");
            using var brain = new Brain("--updates", _updates);
            using var w = new World();
            PointHosts(brain.Url);
            // Called after the constructor, this overrides its 1.0.0. Compared number by number,
            // 1.10.0 is newer than the served 1.9.0 (10 > 9), although the strings would sort the
            // other way.
            NewProcess("1.10.0");
            w.Boot();

            Assert.True(w.RunUntil(() => w.Logged("[Updater] стоит свежая: 1.10.0"), 30));
            Assert.False(Updater.ReadyToInstall);
            Assert.Empty(Directory.GetFiles(Cache));
        }

        [Fact]
        public void VersionsCompareByNumbers()
        {
            Assert.Equal(0, Updater.Compare("1.2", "1.2.0"));
            Assert.True(Updater.Compare("1.2.1", "1.2") > 0);
            // The test expects a non-numeric part to count as equal to 0.
            Assert.Equal(0, Updater.Compare("1.x", "1.0"));
        }

        [Fact]
        public void DownloadOfOtherSizeIsDropped()
        {
            var body = Encoding.ASCII.GetBytes("#!/bin/sh\n");
            // The body is 10 bytes but the reply claims 15, so the download must be thrown away
            // and left unremembered.
            using var server = new TinyServer(new Dictionary<string, byte[]> {
                ["/api/latest"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"file\":\"Ixmero-Setup-1.2.0.exe\",\"size\":" + (body.Length + 5) + "}"),
                ["/Ixmero-Setup-1.2.0.exe"] = body });
            using var w = new World();
            PointHosts(server.Url);
            w.Boot();

            Assert.True(w.RunUntil(() => w.Logged("размер не сошёлся"), 30));
            Assert.False(Updater.ReadyToInstall);
            Assert.Empty(Directory.GetFiles(Cache));
            Assert.False(PlayerPrefs.HasKey("argus_update_setup"));
        }

        [Fact]
        public void ReplyWithUrlButNoFileDownloads()
        {
            var body = Encoding.ASCII.GetBytes("#!/bin/sh\n");
            // This reply gives a full url instead of a file name, and the body is served only
            // under /v/, so the test passes only if that url is used.
            using var server = new TinyServer(new Dictionary<string, byte[]> {
                ["/api/latest"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"url\":\"https://download.ixmero.com/v/Ixmero-Setup-1.2.0.exe\",\"size\":" + body.Length + "}"),
                ["/v/Ixmero-Setup-1.2.0.exe"] = body });
            using var w = new World();
            PointHosts(server.Url);
            w.Boot();

            // Stops early if an exception is logged; the whole log then becomes the failure
            // message below.
            Assert.True(w.RunUntil(() => Updater.ReadyToInstall || w.Logged("Exception"), 30));
            Assert.True(File.Exists(Path.Combine(Cache, "Ixmero-Setup-1.2.0.exe")), string.Join("\n", w.Log));
        }

        [Fact]
        public void NextStartTakesUpTheRememberedInstallerOrForgetsIt()
        {
            Installer("1.2.0");
            using var brain = new Brain("--updates", _updates);
            using var w = new World();
            PointHosts(brain.Url);
            w.Boot();
            Assert.True(w.RunUntil(() => Updater.ReadyToInstall, 30));
            var got = PlayerPrefs.GetString("argus_update_setup");

            // With the remembered file deleted, the next start must drop the stored entry instead
            // of offering it.
            File.Delete(got);                                   // its file is gone: forgotten
            Restart(w, "1.0.0");
            Assert.False(Updater.ReadyToInstall);
            Assert.False(PlayerPrefs.HasKey("argus_update_setup"));

            // The brain still serves 1.2.0, so the updater downloads it again after the restart.
            Assert.True(w.RunUntil(() => Updater.ReadyToInstall, 30));
            Restart(w, "1.0.0");                                // still newer: taken up again
            Assert.True(Updater.ReadyToInstall);
            Assert.Equal("1.2.0", Updater.NewVersion);
            Assert.True(w.Logged("[Updater] установщик с прошлого запуска годен: 1.2.0"));

            // Starting as 1.2.0 means the remembered installer is no longer newer, so both the
            // prefs entry and the file must go.
            Restart(w, "1.2.0");                                // installed meanwhile: forgotten, deleted
            Assert.False(Updater.ReadyToInstall);
            Assert.False(PlayerPrefs.HasKey("argus_update_ver"));
            Assert.False(File.Exists(got));
        }

        [Fact]
        public void InstallerRunsOnQuitWithItsSilentSwitches()
        {
            Installer("1.2.0");
            using var brain = new Brain("--updates", _updates);
            using var w = new World();
            PointHosts(brain.Url);
            w.Boot();
            // Called before anything is downloaded, so no quit may be requested.
            Updater.InstallNow();                               // nothing ready yet: the program goes on
            Assert.False(Host.QuitRequested);
            Assert.True(w.RunUntil(() => Updater.ReadyToInstall, 30));

            Updater.InstallNow();
            Assert.True(Host.QuitRequested);
            Host.Quit();                                        // as the Player does once quit is asked
            // The installer runs only once the program actually quits, so the test waits for the
            // script to write its arguments.
            Assert.True(w.RunUntil(() => File.Exists(Ran) && File.ReadAllText(Ran) != "", 10), string.Join("\n", w.Log));
            Assert.Equal("/SILENT /NOCANCEL /NORESTART /SP-", File.ReadAllText(Ran).Trim());
            Assert.True(w.Logged("[Updater] ставлю новую версию"));
        }

        /// <summary>An update server that answers what the test gives it, for replies the brain stand-in never makes.</summary>
        sealed class TinyServer : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// The port comes from Brain.FreePort so this server does not clash with other
            /// listeners.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + Brain.FreePort();

            public TinyServer(Dictionary<string, byte[]> answers)
            {
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        // Dispose closes the listener, which makes the pending wait throw; the
                        // loop then ends.
                        try { c = await _listener.GetContextAsync(); } catch (Exception) { return; }
                        // Matching uses only the path without the query; any unknown path gets a
                        // 404 with an empty body.
                        if (answers.TryGetValue(c.Request.Url.AbsolutePath, out var body)) c.Response.OutputStream.Write(body, 0, body.Length);
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }
    }
}
