// Test support: a fresh stand-in world per test, booted as the Player boots it, frames stepped with a fixed
// dt; and the brain stand-in started as its own process on a free port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixmero.Tests
{
    public sealed class World : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "ixmero-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        public World()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("STANDIN_HOME", Home);
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", null);
            Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", null);
            Host.Reset();
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string text, string stack, LogType type) { lock (Log) Log.Add(type + ": " + text); }

        /// <summary>Boots the program's assemblies, as the Player does.</summary>
        public void Boot() => Host.Boot(typeof(AgentClient).Assembly, typeof(Ixmero.Vrm.VrmHost).Assembly);

        /// <summary>Runs frames of dt for the given game seconds.</summary>
        public void Step(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0; t < seconds; t += dt) Host.Frame(dt);
        }

        /// <summary>Runs frames until the condition holds; requests finish in real time, so each frame also waits a little.</summary>
        public bool RunUntil(Func<bool> done, float realSeconds = 15f, float dt = 1f / 30f)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < realSeconds)
            {
                if (done()) return true;
                Host.Frame(dt);
                Thread.Sleep(2);
            }
            return done();
        }

        /// <summary>Writes 16-bit mono PCM samples as a WAV file (a microphone phrase, a song) and gives its path.</summary>
        public static string Wav(string path, IList<short> pcm, int rate)
        {
            using var bw = new BinaryWriter(File.Create(path));
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + pcm.Count * 2); bw.Write("WAVEfmt ".ToCharArray()); bw.Write(16);
            bw.Write((short)1); bw.Write((short)1); bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(pcm.Count * 2);
            foreach (var x in pcm) bw.Write(x);
            return path;
        }

        public bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }

        public void Dispose()
        {
            Host.Quit();
            Host.Reset();
            Application.logMessageReceived -= OnLog;
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }

    /// <summary>The brain stand-in, run as its own process on a free loopback port.</summary>
    public sealed class Brain : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "ixmero-brain-" + Guid.NewGuid().ToString("N"));
        public string Url => "http://127.0.0.1:" + Port;
        readonly Process _process;

        public Brain(params string[] args)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "IxmeroBrain.dll");
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(dll);
            psi.ArgumentList.Add("--data"); psi.ArgumentList.Add(Data);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["PORT"] = Port.ToString();
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            for (int i = 0; i < 100; i++)
            {
                try { if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("the brain stand-in did not start");
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(true); _process.WaitForExit(3000); } catch (InvalidOperationException) { }
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
