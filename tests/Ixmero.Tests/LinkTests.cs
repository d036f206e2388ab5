/*
 * Runs xUnit tests that drive AgentClient through a booted World against a local Brain or an
 * installed brain executable. They cover finding the brain, typed and spoken turns, on-air cues,
 * screen effects, settings and stored data. Before each boot the helpers reset AgentClient's
 * private statics and route host lookups through the STANDIN_HOSTS variable. They then step frames
 * with World.RunUntil, or with Live at real pace when a microphone WAV has to play on the frame
 * clock. Call turns each callback-style client method into a plain value by running frames until
 * the callback fires. Tests that launch brain processes read their port and process id from
 * data/brain.port and kill them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixmero.Tests
{
    /// <summary>The brain link: AgentClient's jobs against the brain stand-in, each run from its start.</summary>
    public class LinkTests
    {
        // --- helpers ---

        /// <summary>AgentClient's statics as a new process has them; port 8100 is shared on this machine, so a free one stands in.</summary>
        static void FreshProcess()
        {
            // The fields are looked up by name, so renaming one in AgentClient makes GetField
            // return null and the following SetValue throw a NullReferenceException before any
            // test runs.
            const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
            var t = typeof(AgentClient);
            // Clearing the launched flag and the brain address makes the next boot search for and
            // start a brain again, instead of reusing what an earlier test in the same process
            // found.
            t.GetField("_brainLaunched", S).SetValue(null, false);
            t.GetField("_brain", S).SetValue(null, null);
            t.GetField("_sittingSent", S).SetValue(null, false);
            // Each boot gets its own free port, so a brain the client launches never collides with
            // another test's brain or with a brain already running on the default port.
            t.GetField("_brainPort", S).SetValue(null, Brain.FreePort());
            Orbs.Reload();
        }

        /// <summary>A fresh process, the saved address (if any) and the program booted; its AgentClient from the face object.</summary>
        static AgentClient Boot(World w, string saved = null)
        {
            FreshProcess();
            // the update server's hosts point at the brain stand-in (or at nothing)
            string local = saved ?? "http://127.0.0.1:" + Brain.FreePort();
            // The value is a semicolon-separated list of host=url pairs, and both hosts map to the
            // same local URL. It must be set before w.Boot so the first lookups already see it.
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", "ixmero.com=" + local + ";download.ixmero.com=" + local);
            // The address is only written to PlayerPrefs when one is given. The null case leaves
            // the key as the booted world has it.
            if (saved != null) PlayerPrefs.SetString(AgentClient.BrainUrlKey, saved);
            w.Boot();
            // The client is reached through the object carrying IxmeroFace, so the test shares the
            // same GameObject the face reads its speaking and emotion state from.
            return Object.FindFirstObjectByType<IxmeroFace>().GetComponent<AgentClient>();
        }

        /// <summary>Booted and linked to the brain; with a microphone WAV the frames run at real pace from the start.</summary>
        static AgentClient Linked(World w, Brain b)
        {
            var c = Boot(w, b.Url);
            // When a microphone WAV is set, the link must come up under real-time frames, because
            // the microphone fills by the frame clock. Stepping quickly would let the WAV's lead
            // silence pass before the link exists.
            bool mic = Environment.GetEnvironmentVariable("STANDIN_MIC_WAV") != null;
            // An empty Brain string means not linked yet. On timeout the connection status becomes
            // the failure message.
            Assert.True(mic ? Live(() => c.Brain != "") : w.RunUntil(() => c.Brain != ""), c.ConnectionStatus);
            return c;
        }

        /// <summary>Runs frames until the call's callback comes and returns what it got.</summary>
        static T Call<T>(World w, Action<Action<T>> call)
        {
            // default(T) is returned only if the callback passes it. A callback that never fires
            // fails the test with "no answer" instead of returning default.
            bool done = false; T got = default;
            // The callback may fire during a later frame, not inside this call, which is why
            // frames are run until done flips.
            call(x => { got = x; done = true; });
            Assert.True(w.RunUntil(() => done), "no answer");
            return got;
        }

        /// <summary>The brain as a user installs it: an executable IxmeroBrain.exe beside the data folder (here a script running the built brain).</summary>
        static string InstallBrain()
        {
            // The brain sits in the parent of Application.dataPath, which is where the client
            // looks for an installed brain next to the app.
            string app = Path.GetDirectoryName(Application.dataPath);
            Directory.CreateDirectory(app);
            string exe = Path.Combine(app, "IxmeroBrain.exe");
            // The .exe is a shell script that runs the built IxmeroBrain from the test output
            // folder and passes all arguments through with "$@". Because exec replaces the shell,
            // the started process id is the brain's own, so GetProcessById and Kill reach the
            // brain itself.
            File.WriteAllText(exe, "#!/bin/sh\nexec \"" + Path.Combine(AppContext.BaseDirectory, "IxmeroBrain") + "\" \"$@\"\n");
            // Unix file modes are used, so this helper only works where the script can be made
            // executable. Only the user execute bit is added to whatever mode the file has.
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
            return app;
        }

        /// <summary>Starts the installed brain on a port, as the user (or an earlier start) left it running.</summary>
        static Process RunBrain(string app, int port)
        {
            var psi = new ProcessStartInfo(Path.Combine(app, "IxmeroBrain.exe")) { WorkingDirectory = app, UseShellExecute = false, RedirectStandardOutput = true };
            // PORT fixes the port the brain listens on, so the caller knows the URL before the
            // brain reports it.
            psi.Environment["PORT"] = port.ToString();
            var p = Process.Start(psi);
            // Standard output is redirected and read asynchronously so it keeps being drained
            // while the test runs.
            p.BeginOutputReadLine();
            // The brain writes "port pid" to data/brain.port, which the startup test splits on a
            // space. A line starting with the port followed by a space means this brain is up.
            string file = Path.Combine(app, "data", "brain.port");
            var clock = Stopwatch.StartNew();
            while (!(File.Exists(file) && File.ReadAllText(file).StartsWith(port + " ")) && clock.Elapsed.TotalSeconds < 15) System.Threading.Thread.Sleep(50);
            return p;
        }

        /// <summary>Types a line and runs frames at real pace until her answer is over.</summary>
        static AgentClient.Reply Say(World w, AgentClient c, string text)
        {
            AgentClient.Reply got = null;
            Action<AgentClient.Reply> on = r => got = r;
            // The handler is attached for one line only and removed after, so later Say calls do
            // not also collect this reply.
            c.OnReply += on;
            c.SendText(text);
            // The answer counts as over only when the reply has arrived and the client is no
            // longer Busy, so the speech after the reply has finished too.
            Assert.True(Live(() => got != null && !c.Busy), text);
            c.OnReply -= on;
            return got;
        }

        /// <summary>Runs frames at real pace, as the Player does (the microphone fills by the frame clock).</summary>
        static bool Live(Func<bool> done, float seconds = 20f)
        {
            // Frames are fed the real elapsed time since the previous frame. With 10 ms sleeps
            // that comes to about 100 frames a second, each with a delta near 0.01 s plus the
            // frame's own work.
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // The condition is tested before each frame, so an already true condition returns
                // at once without running a frame.
                if (done()) return true;
                System.Threading.Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                Host.Frame((float)(now - last));
                last = now;
            }
            // One last check after the time budget, so a condition met by the final frame still
            // counts.
            return done();
        }

        /// <summary>Quiet before a phrase: long enough for the link to come up first, even when its first probe times out.</summary>
        const float Lead = 5f;

        /// <summary>The microphone stand-in's WAV, written by the test.</summary>
        static void MicWav(World w, params (float sec, float level)[] parts)
        {
            // The WAV lives in the world's home folder, which keeps it with the test's other
            // files.
            string file = Path.Combine(w.Home, "mic.wav");
            Wav(file, parts);
            // Setting this variable also makes Linked use Live, so the link comes up during the
            // WAV's leading hiss.
            Environment.SetEnvironmentVariable("STANDIN_MIC_WAV", file);
        }

        /// <summary>A 16 kHz WAV of parts (seconds, level); a level above 0.05 is a voiced buzz, below it hiss.</summary>
        static void Wav(string file, params (float sec, float level)[] parts)
        {
            const int rate = 16000;
            // The seed is fixed, so the hiss samples are the same on every run.
            var rnd = new System.Random(5);
            var pcm = new List<short>();
            foreach (var (sec, level) in parts)
                for (int i = 0; i < (int)(sec * rate); i++)
                {
                    double t = i / (double)rate, v;
                    // The voiced part is a 190 Hz tone plus its 380 Hz double, swelling at 4 Hz
                    // between 0.2 and 1.0 of full. At level 0.3 the peak is about 0.3 × 0.9 = 0.27
                    // of full scale, or about 8850 as a 16-bit sample.
                    if (level > 0.05f) v = level * (0.6 * Math.Sin(2 * Math.PI * 190 * t) + 0.3 * Math.Sin(2 * Math.PI * 380 * t)) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 4 * t));
                    else v = level * (rnd.NextDouble() * 2 - 1);
                    // Values stay within ±1 for the levels used here, so scaling by 32767 fits a
                    // 16-bit sample without wrapping.
                    pcm.Add((short)(v * 32767));
                }
            World.Wav(file, pcm, rate);
        }

        /// <summary>The subtitle line ChatUI shows at the bottom of the screen ("" while hidden).</summary>
        static string Subtitle()
        {
            // The subtitle is found by its GameObject name "Subtitle". A missing object or a
            // hidden one both give "".
            var t = Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Subtitle");
            return t != null && t.gameObject.activeInHierarchy ? t.text : "";
        }

        /// <summary>
        /// HasExited and Kill throw InvalidOperationException when the process is already gone or
        /// never started, and that case is ignored. WaitForExit gives the process at most 3 s to
        /// end.
        /// </summary>
        static void Kill(Process p) { try { if (!p.HasExited) p.Kill(); p.WaitForExit(3000); } catch (InvalidOperationException) { } }

        // --- find the brain ---

        [Fact]
        public void StartsTheBrainBesideTheAppSaysSoMeanwhileAndStopsItOnQuit()
        {
            // No saved address is passed to Boot, so the client has to find nothing at the update
            // hosts and launch the installed brain.
            using var w = new World();
            string app = InstallBrain();
            var c = Boot(w);
            var face = c.GetComponent<IxmeroFace>();
            // While the brain starts, the status shows no brain and the face shows Warming. That
            // is the "says so meanwhile" part.
            Assert.True(w.RunUntil(() => c.ConnectionStatus.Contains("НЕТ BRAIN")), c.ConnectionStatus);
            Assert.True(face.Warming);
            // Launching a real process can take longer than the default wait, hence the 30 s
            // budget.
            Assert.True(w.RunUntil(() => c.Brain != "", 30), c.ConnectionStatus);
            // One short step lets the face pick up the new link before Warming is checked to be
            // off.
            w.Step(0.1f);
            Assert.False(face.Warming);
            // The port file holds "port pid", so index 0 builds the expected URL and index 1 finds
            // the brain process to watch on quit.
            var port = File.ReadAllText(Path.Combine(app, "data", "brain.port")).Split(' ');
            Assert.Equal("http://127.0.0.1:" + port[0], c.Brain);
            var brain = Process.GetProcessById(int.Parse(port[1]));
            // The conversation is reloaded until a session event appears. Each Call inside
            // RunUntil runs its own frames.
            Assert.True(w.RunUntil(() => Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d)).events.Any(e => e.kind == "session")));
            w.Step(2f);
            // After two more seconds there must still be exactly one session event, so the link
            // did not open a second session.
            Assert.Single(Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d)).events, e => e.kind == "session");
            Host.Quit();
            // Host.Quit must stop the brain the client launched, within 5 s.
            Assert.True(brain.WaitForExit(5000));
        }

        /// <summary>
        /// A brain already running on a free port is found, adopted and logged, and Host.Quit
        /// leaves it alive.
        /// </summary>
        [Fact]
        public void AdoptsARunningBrainAndKeepsItWhenItAsksToStay()
        {
            using var w = new World();
            string app = InstallBrain();
            int port = Brain.FreePort();
            // The brain is started before boot, so the client finds it through the port file
            // instead of launching its own.
            var running = RunBrain(app, port);
            try
            {
                var c = Boot(w);
                Assert.True(w.RunUntil(() => c.Brain != ""), c.ConnectionStatus);
                Assert.Equal("http://127.0.0.1:" + port, c.Brain);
                Assert.True(w.Logged("мозг уже работает"));
                // A cue on the @link channel is sent to make sure the adopted brain answers calls.
                Assert.True(Call<bool>(w, d => c.SendCue("начинаем эфир @link", d)));
                Host.Quit();
                // The one-second wait gives a wrongly sent stop time to act before the process is
                // checked to be still alive.
                System.Threading.Thread.Sleep(1000);
                Assert.False(running.HasExited);
            }
            finally { Kill(running); }
        }

        // --- typed turn ---

        [Fact]
        public void TypedTurnRepliesWithEmotionVoiceAndActions()
        {
            // Both Brain and World are disposed at the end of the test through using, in reverse
            // order.
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            AgentClient.Reply reply = null;
            string state = null;
            var acts = new List<string>();
            c.OnAction += a => acts.Add(a.name + " " + a.phase);
            // ActionState is read inside the reply handler, so the test sees the action that is
            // running at the moment the reply lands.
            c.OnReply += r => { reply = r; state = face.ActionState; };
            c.SendText("Ура, станцуй связку!");
            // Thinking is checked right after SendText, before any frame, so it has to be set at
            // the moment of sending.
            Assert.True(face.Thinking);
            Assert.True(w.RunUntil(() => reply != null), c.ConnectionStatus);
            Assert.Contains("связку", reply.text);
            Assert.Equal("восторг", reply.emotion);
            Assert.Equal("восторг", face.EmoteName);
            // Exactly one action event is expected: the dance starting, with no other phases by
            // the time of the reply.
            Assert.Equal(new[] { "dance_combo started" }, acts);
            Assert.Equal("dance_combo", state);
            // her voice: the clip the brain made, the mouth on its X-Mouth track
            using var http = new System.Net.Http.HttpClient();
            var voice = http.GetAsync(b.Url + reply.audioUrl).Result;
            // The X-Mouth header is a comma list of "ms:pose" pairs, parsed into (ms, pose) tuples
            // in their given order.
            var marks = voice.Headers.GetValues("X-Mouth").Single().Split(',').Select(m => m.Split(':')).Select(m => (ms: int.Parse(m[0]), pose: int.Parse(m[1]))).ToList();
            // The clip length in seconds is the byte count minus a 44-byte header, halved for 2
            // bytes a sample, over 22050 per second. For example 44144 bytes gives (44144 − 44) /
            // 2 / 22050 = 1.0 s.
            float length = (voice.Content.ReadAsByteArrayAsync().Result.Length - 44) / 2f / 22050f;
            int seen = 0, same = 0;
            bool spoke = false;
            Assert.True(Live(() =>
            {
                spoke |= face.IsSpeaking;
                if (face.MouthNow(out int pose, out _))
                {
                    // Speech progress times the clip length gives the play position. For example
                    // progress 0.5 of a 2 s clip is 1000 ms, which is compared with the last mark
                    // at or before 1000 ms.
                    float ms = face.SpeechProgress01 * length * 1000f;
                    seen++;
                    if (marks.Last(m => m.ms <= ms).pose == pose) same++;
                }
                // The loop waits until speech has both started and ended and the client is idle,
                // so the whole clip is sampled.
                return spoke && !face.IsSpeaking && !c.Busy;
            }));
            // More than 20 sampled frames are required, and at least 90% of them must show the
            // pose of the track's current mark.
            Assert.True(seen > 20 && same >= seen * 0.9, same + " of " + seen);
        }

        /// <summary>
        /// A second typed line during a running turn stops that turn, and only the new line is
        /// answered.
        /// </summary>
        [Fact]
        public void ATypedMessageStopsTheRunningTurnAndIsAnsweredAsANewOne()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var said = new List<string>();
            c.OnReplyChunk += t => said.Add(t);
            c.SendText("Расскажи, почему небо синее?");
            // Non-empty StepsText shows the first turn is under way, so the second line really
            // arrives mid-turn.
            Assert.True(w.RunUntil(() => c.StepsText != ""));
            c.SendText("Стоп, лучше станцуй брейк");
            Assert.True(w.RunUntil(() => said.Any(s => s.Contains("брейк"))), string.Join("\n", w.Log));
            // The log must never mention the first question, so that turn's answer was not spoken.
            Assert.False(w.Logged("почему небо синее"));
        }

        /// <summary>
        /// An over-long message brings back an error without dropping the link or leaving the
        /// client busy.
        /// </summary>
        [Fact]
        public void ABrainErrorIsShownAndTheLinkKept()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            string error = null;
            c.OnError += e => error = e;
            // 5000 characters are sent to bring back the brain's too-long error.
            c.SendText(new string('а', 5000));
            Assert.True(w.RunUntil(() => error != null));
            Assert.Contains("слишком длинное", error);
            Assert.False(c.Busy);
            Assert.Equal(b.Url, c.Brain);
        }

        /// <summary>
        /// When the brain dies mid-turn, the next message is held, a third one is refused, and the
        /// held one is sent once a brain answers on the same port.
        /// </summary>
        [Fact]
        public void WhenTheBrainGoesAwayMidTurnTheNextMessageWaitsAndGoesOutOnceOneAnswers()
        {
            using var w = new World();
            string app = InstallBrain();
            int port = Brain.FreePort();
            var first = RunBrain(app, port);
            // The saved address is the brain's port, so the second brain later started on that
            // port is reached at the same URL.
            var c = Boot(w, "http://127.0.0.1:" + port);
            var face = c.GetComponent<IxmeroFace>();
            var status = new List<string>();
            string error = null;
            AgentClient.Reply reply = null;
            c.OnStatus += s => status.Add(s);
            c.OnError += e => error = e;
            c.OnReply += r => reply = r;
            Assert.True(w.RunUntil(() => c.Brain != ""), c.ConnectionStatus);
            c.SendText("Расскажи что-нибудь");
            // The brain is killed right after the first message is sent, so that turn is lost
            // mid-way.
            Kill(first);
            // This message arrives while the lost turn still counts as running, so it is held
            // until that turn ends.
            c.SendText("Меня зовут Ника");
            Assert.True(w.RunUntil(() => error != null && c.ConnectionStatus.Contains("НЕТ BRAIN")), c.ConnectionStatus);
            Assert.Contains("мозг не ответил", error);
            Assert.Contains("сообщение ждёт окончания текущего ответа", status);
            Assert.True(face.Warming);
            // Only one message is held. A further message gets a status saying the first is
            // already waiting, and it is never stored.
            c.SendText("А это уже не сохранится");
            Assert.Contains("первое сообщение уже ждёт связи с Brain", status);
            // The second brain takes the same port, so the client's retries on its known address
            // find it.
            var second = RunBrain(app, port);
            try
            {
                // The held message goes out once the link is back, and the reply must answer it.
                Assert.True(w.RunUntil(() => reply != null, 30), c.ConnectionStatus);
                Assert.Contains("связь найдена · отправляю…", status);
                Assert.Contains("Ника", reply.text);
                var talk = Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d));
                // The reconnect must not add a session event to the conversation.
                Assert.DoesNotContain(talk.events, e => e.kind == "session");
                Assert.DoesNotContain(talk.events, e => e.text.Contains("не сохранится"));
            }
            finally { Kill(second); }
        }

        // --- voice ---

        [Fact]
        public void APhraseFromTheMicrophoneEndsOnTheTurnCheckAndIsAnsweredChunkByChunkWithSubtitles()
        {
            // The WAV has 5 s of hiss so the link comes up first, then 1.2 s of voice for the
            // phrase.
            using var b = new Brain();
            using var w = new World();
            MicWav(w, (Lead, 0.002f), (1.2f, 0.3f));
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            string heard = null;
            var chunks = new List<string>();
            var subtitles = new List<string>();
            AgentClient.Reply reply = null;
            c.OnHeard += h => heard = h;
            c.OnReplyChunk += t => chunks.Add(t);
            c.OnReply += r => reply = r;
            Assert.True(Live(() =>
            {
                // the subtitle up while she says the chunk, half way through
                string s = face.SpeechProgress01 > 0.5f ? Subtitle() : "";
                // Each distinct subtitle is kept once, in order of first sight, so the list can be
                // compared with the chunks one for one.
                if (s != "" && !subtitles.Contains(s)) subtitles.Add(s);
                return reply != null && !c.Busy;
            }), string.Join("\n", w.Log));
            // The end of the phrase must come from the turn check, which logs its value after
            // "p=".
            Assert.True(w.Logged("договорил (p="));
            Assert.StartsWith("[голос 1,", heard);
            Assert.Contains("Слов не разберу", reply.text);
            Assert.True(chunks.Count > 1);
            // The full reply must equal the chunks joined with single spaces, so no text is lost
            // or added between chunks.
            Assert.Equal(reply.text, string.Join(" ", chunks));
            Assert.Equal(chunks, subtitles);
            // Once the answer is over the subtitle is hidden again.
            Assert.Equal("", Subtitle());
        }

        [Fact]
        public void SpeakingOverHerPausesHerAndTheTurnIsCutWhereSheWas()
        {
            using var b = new Brain();
            using var w = new World();
            // a phrase, then (while she answers it) the user speaks over her for 2 s
            MicWav(w, (Lead, 0.002f), (1.2f, 0.3f), (4.4f, 0f), (2f, 0.3f));
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            var heard = new List<string>();
            var chunks = new List<string>();
            string before = null;
            bool paused = false;
            c.OnReplyChunk += t => chunks.Add(t);
            // On the second phrase the text streamed so far is recorded. That is everything she
            // could have said before being cut off.
            c.OnHeard += h => { heard.Add(h); if (heard.Count == 2) before = string.Concat(chunks); };
            Assert.True(Live(() =>
            {
                // Paused means she is still speaking but has no mouth pose on this frame.
                paused |= face.IsSpeaking && !face.MouthNow(out _, out _);
                return heard.Count == 2;
            }, 30f), string.Join("\n", w.Log));
            Assert.True(w.Logged("перебили голосом ("));
            Assert.True(paused);
            Assert.True(w.Logged("перебили словами: [голос 2"));
            Assert.StartsWith("[голос 2", heard[1]);
            // The stored assistant event for the cut turn ends in "… (перебили)". Exactly one
            // event may end so.
            var cut = Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d)).events.Single(e => e.text.EndsWith("… (перебили)")).text;
            string said = cut.Substring(0, cut.Length - "… (перебили)".Length);
            // The stored text, with that suffix removed, must be longer than 5 characters and a
            // prefix of what was streamed, so it was cut where she was.
            Assert.True(said.Length > 5 && before.StartsWith(said), said + " | " + before);
        }

        /// <summary>
        /// A spoken turn whose brain disappears is dropped with an error once the client stops
        /// waiting for it.
        /// </summary>
        [Fact]
        public void AStreamedTurnTheBrainLosesIsGivenUp()
        {
            using var b = new Brain();
            using var w = new World();
            MicWav(w, (Lead, 0.002f), (1.2f, 0.3f));
            var c = Linked(w, b);
            string heard = null, error = null;
            c.OnHeard += h => heard = h;
            c.OnError += e => error = e;
            Assert.True(Live(() => heard != null), string.Join("\n", w.Log));
            // The brain is disposed right after the phrase is heard, so the streamed turn never
            // finishes.
            b.Dispose();                       // the brain goes away with the turn
            // 610 s of frames are run in 1 s steps so the lost turn can run past the client's wait
            // for it.
            w.Step(610f, 1f);
            Assert.True(w.RunUntil(() => !c.Busy), string.Join("\n", w.Log));
            // The error is the same "brain did not answer" text used when a typed turn is lost.
            Assert.Contains("мозг не ответил", error);
        }

        // --- turns started elsewhere, on air ---

        [Fact]
        public void ReplaysATurnStartedElsewhereAndGoesOnAirWithItsMusic()
        {
            using var art = new Art();
            using var b = new Brain();
            using var w = new World();
            string songs = Path.Combine(w.Home, "songs");
            Directory.CreateDirectory(songs);
            // A 3 s song in the music folder and a 2.5 s dance track, both written as voiced WAVs.
            Wav(Path.Combine(songs, "song.wav"), (3f, 0.3f));
            string track = Path.Combine(w.Home, "track.wav");
            Wav(track, (2.5f, 0.3f));
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            var music = c.GetComponent<ShowMusic>();
            var said = new List<string>();
            var status = new List<string>();
            c.OnReplyChunk += t => said.Add(t);
            c.OnStatus += t => status.Add(t);
            using (var phone = new System.Net.Http.HttpClient())
                phone.PostAsync(b.Url + "/talk", new System.Net.Http.StringContent("{\"user_id\":\"" + c.Id + "\",\"text\":\"Привет с телефона\",\"source\":\"phone\"}")).Result.EnsureSuccessStatusCode();
            Assert.True(w.RunUntil(() => said.Any(t => t.Contains("Привет с телефона"))));
            Assert.True(w.Logged("[ChatUI] новое сообщение аватара"));

            // Pointing the music skill at the song folder gives the show its music bed.
            Assert.NotNull(Call<AgentClient.SkillInfo>(w, d => c.ConnectSkill("music", "folder", songs, d)));
            // A cue naming @link takes the client on air on that channel.
            Assert.True(Call<bool>(w, d => c.SendCue("Привет всем, начинаем @link", d)));
            Assert.True(w.RunUntil(() => c.OnAir && music.BedPlaying && said.Any(t => t.Contains("Привет всем"))));
            Assert.Equal("link", c.LiveChannel);
            Assert.Equal(IxmeroFace.Stage.Show, face.stage);
            // A typed line on air is refused with a status telling the user to talk after the
            // show.
            c.SendText("Ты тут?");
            Assert.Contains("идёт эфир @link — договорим после", status);

            // The dance combo on air: the built-in music, then the dance track set in the music skill.
            music.PlayDance("DanceCombo", 2.5f);
            Assert.Equal("DanceCombo", music.Source.clip.name);
            Assert.NotNull(Call<AgentClient.SkillInfo>(w, d => c.ConnectSkill("music", "dance", track, d)));
            Assert.True(Call<bool>(w, d => c.SendCue("Станцуй для нас!", d)));
            Assert.True(w.RunUntil(() => w.Logged("[ShowMusic] танец под свой файл track.wav")));
            // The clip length matches the 2.5 s track to two decimals, so the dance played the
            // track set in the skill.
            Assert.Equal(2.5f, music.Source.clip.length, 2);
            Assert.True(Call<bool>(w, d => c.SendCue("Заканчиваем эфир", d)));
            // The end cue takes the client off air, stops the music bed and returns the face to
            // the Voice stage.
            Assert.True(w.RunUntil(() => !c.OnAir && !music.BedPlaying));
            Assert.Equal(IxmeroFace.Stage.Voice, face.stage);
        }

        // --- live work status ---

        [Fact]
        public void LiveStatusShowsStepsTeamAndAppThenTheTeamsCardComes()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            AgentClient.Reply reply = null;
            AgentClient.Card card = null;
            AgentClient.TeamView team = null;
            var apps = new List<string>();
            c.OnReply += r => reply = r;
            c.OnShowCard += x => card = x;
            // A null team update keeps the last view, so the final team state holds after later
            // empty updates.
            c.OnTeam += t => team = t ?? team;
            c.OnAction += a => apps.Add(a.name + ":" + a.screen);
            // The first message hands work to the team. Its result comes later as a card, while
            // the second turn runs in between.
            c.SendText("Поручи команде: собрать сайт и написать тесты");
            Assert.True(w.RunUntil(() => reply != null && !c.Busy));
            reply = null;
            c.SendText("Найди в браузере погоду");
            string steps = "", action = "";
            bool aside = false;
            // The latest non-empty steps, the label shown while searching, and whether the desktop
            // window was ever set aside are all recorded during the second turn.
            Assert.True(w.RunUntil(() =>
            {
                if (c.StepsText != "") steps = c.StepsText;
                if (face.ActionState == "searching") action = face.ActionLabel;
                aside |= DesktopWindow.Aside;
                return reply != null && !c.Busy;
            }));
            Assert.Contains("Читаю: «Найди в браузере погоду»", steps);
            Assert.Equal("Ищу", action);
            Assert.True(aside);
            // After the turn the desktop window is back, not aside.
            Assert.False(DesktopWindow.Aside);
            Assert.Contains("browser:tabs", apps);
            Assert.Equal("team", team.mode);
            // The team's work shows as background work labelled with its task.
            Assert.True(w.RunUntil(() => c.BackgroundWork && c.BackgroundLabel.Contains("собрать сайт")));
            // The team's card can take longer than one turn, so the wait is 30 s.
            Assert.True(w.RunUntil(() => card != null, 30));
            Assert.True(File.Exists(card.path));
            Assert.Contains("собрать сайт", File.ReadAllText(card.path));
        }

        // --- problem reports ---

        [Fact]
        public void ProblemReportsGoOutAfterHalfAMinuteThenEveryFiveWhileSharingIsOn()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            string log = Path.Combine(b.Data, "problems.log");
            // Each report is one line of problems.log, and a missing file counts as zero.
            int Reports() => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            // 31 s in half-second steps passes the first report's half-minute mark.
            w.Step(31f, 0.5f);
            Assert.True(w.RunUntil(() => Reports() == 1));
            // The report carries the Updater's Id.
            Assert.Contains(Updater.Id, File.ReadAllText(log));
            AgentClient.ShareProblems = false;
            // With sharing off, a full five-minute period passes without a new report.
            w.Step(300f, 0.5f);
            // One more second of frames lets any late request land before the count is checked.
            w.RunUntil(() => false, 1f);
            Assert.Equal(1, Reports());
            AgentClient.ShareProblems = true;
            // With sharing back on, the next five-minute period sends the second report.
            w.Step(300f, 0.5f);
            Assert.True(w.RunUntil(() => Reports() == 2));
        }

        // --- screen effects and pictures ---

        [Fact]
        public void EffectsAndPicturesTheBrainSendsArePlayedAndHidden()
        {
            using var b = new Brain();
            using var w = new World();
            Directory.CreateDirectory(Path.Combine(b.Data, "pics"));
            // A 4×2 texture is used so the shown picture can be identified by its width of 4.
            var png = new Texture2D(4, 2);
            File.WriteAllBytes(Path.Combine(b.Data, "pics", "cat.png"), png.EncodeToPNG());
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            Say(w, c, "Салют из 20 и монеты!");
            // Both effects must be logged, by their numbers 3 and 4, before the particle systems
            // are counted.
            Assert.True(w.RunUntil(() => w.Logged("[Эффект] 3:") && w.Logged("[Эффект] 4:")));
            // Exactly two particle systems are playing, one for each effect.
            Assert.Equal(2, Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Count(p => p.isPlaying));
            Assert.Contains(face.EmoteName, new[] { "восторг", "радость" });
            Say(w, c, "Покажи картинку cat.png");
            // The picture counts as up when its CanvasGroup has faded fully in, to alpha 1.
            Assert.True(Live(() => ShowPicture.Instance != null && ShowPicture.Instance.GetComponent<CanvasGroup>().alpha == 1f));
            Assert.Equal(4, ShowPicture.Instance.GetComponentInChildren<UnityEngine.UI.RawImage>().texture.width);
            Assert.True(face.PictureUp);
            Say(w, c, "Убери картинку");
            Assert.True(Live(() => !face.PictureUp));
            // Hiding runs in two steps: the face's PictureUp clears first, then the fade reaches
            // alpha 0.
            Assert.True(Live(() => ShowPicture.Instance.GetComponent<CanvasGroup>().alpha == 0f));
            var first = ShowPicture.Instance.GetComponentInChildren<UnityEngine.UI.RawImage>().texture;
            Say(w, c, "Покажи картинку cat.png");
            Assert.True(Live(() => ShowPicture.Instance.GetComponentInChildren<UnityEngine.UI.RawImage>().texture != first));
            w.Step(0.1f);
            // Unity's overloaded == treats a destroyed object as null, so this shows the replaced
            // texture was destroyed one frame later.
            Assert.True(first == null);                              // the picture it replaced is freed
            // anchored to a word: in a turn from her phone the coins fly at «монеты» of "Лови монеты!"
            string coins = null;
            // When effect 4 is logged, the subtitle shown and the speech progress at that moment
            // are captured as "subtitle|progress".
            Application.LogCallback on = (t, st, ty) => { if (t.StartsWith("[Эффект] 4:")) coins = Subtitle() + "|" + face.SpeechProgress01; };
            Application.logMessageReceived += on;
            try
            {
                using (var phone = new System.Net.Http.HttpClient())
                    phone.PostAsync(b.Url + "/talk", new System.Net.Http.StringContent("{\"user_id\":\"" + c.Id + "\",\"text\":\"Лепестки и монеты\",\"source\":\"phone\"}")).Result.EnsureSuccessStatusCode();
                Assert.True(Live(() => coins != null));
            }
            finally { Application.logMessageReceived -= on; }
            Assert.True(coins.StartsWith("Лови монеты!|"), coins + "\n" + string.Join("\n", w.Log));
            // The coins must fly while that line shows, at progress between 5/12 (about 0.417) and
            // 0.6 of the speech.
            Assert.InRange(float.Parse(coins.Split('|')[1]), 5 / 12f, 0.6f);
        }

        // --- orb and avatar wishes ---

        [Fact]
        public void OrbAndAvatarWishesAreWornAndTold()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var notices = new List<string>();
            c.OnNotice += (t, pay) => notices.Add(t);
            // One spoken wish creates the orb with a name, a colour and a speed. "Fast" must come
            // out as speed 1.6.
            Say(w, c, "Сделай шар Лава, красный и быстрый");
            Assert.True(w.RunUntil(() => Orbs.Worn != null));
            Assert.Equal("Лава", Orbs.Worn.name);
            Assert.Equal(1.6f, Orbs.Worn.speed);
            // The orb's id is kept to check that wearing it again by name picks the same orb, not
            // a new one.
            string lava = Orbs.WornId;
            Say(w, c, "Стань Ixmero");
            // Becoming Ixmero again leaves no orb worn, shown by an empty WornId.
            Assert.True(w.RunUntil(() => Orbs.WornId == ""));
            Say(w, c, "Надень Лава");
            Assert.True(w.RunUntil(() => Orbs.WornId == lava));
            // Wearing the orb is also saved to the profile as the avatar, which can lag behind,
            // hence the polling.
            Assert.True(w.RunUntil(() => Call<AgentClient.Profile>(w, d => c.LoadProfile(d)).avatar == "Лава"));
            Say(w, c, "Сними шар");
            Assert.True(w.RunUntil(() => Orbs.WornId == ""));
            Say(w, c, "Надень Зонтик");
            Assert.True(w.RunUntil(() => notices.Count > 0));
            // Asking for a kind the user does not have gives a notice, not an error, with this
            // exact text.
            Assert.Equal("Вида «Зонтик» у тебя нет — скажи, какой сделать.", notices[0]);
        }

        // --- data and settings ---

        [Fact]
        public void ProfileMemoryAndFeedComeFromWhatWasSaidAndGoAwayOnErase()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var user = new AgentClient.UserProfile { name = "Ника", address = "Ника", about = "пишу музыку", formal = true };
            // Saving the profile returns it at once, already marked known and formal.
            var profile = Call<AgentClient.Profile>(w, d => c.SaveProfile(user, "Луна", d));
            Assert.True(profile.known && profile.user.formal);
            Assert.Equal("Луна", Call<AgentClient.Profile>(w, d => c.LoadProfile(d)).avatar);
            Say(w, c, "Я люблю джаз");
            // A fact said in a turn becomes a stored memory fact that a search for that word
            // finds.
            Assert.Equal(new[] { "Любит: джаз" }, Call<AgentClient.MemoryView>(w, d => c.LoadMemory("джаз", d)).facts);
            Assert.Contains(Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d)).events, e => e.kind == "user" && e.text == "Я люблю джаз");
            // The same turn starts the feed with one item.
            Assert.Equal("Джаз", Call<AgentClient.FeedView>(w, d => c.LoadFeed(d)).items.Single().title);
            var prefs = new AgentClient.FeedPreferences { specialists = new[] { "music" }, topics = new[] { "космос" }, frequency = "weekly" };
            Assert.Equal("weekly", Call<AgentClient.FeedPreferences>(w, d => c.SaveFeedPreferences(prefs, d)).frequency);
            var feed = Call<AgentClient.FeedView>(w, d => c.RefreshFeed(d));
            // After the preferences change, the refreshed feed puts the new topic first and the
            // earlier item second, both tagged with the chosen specialist.
            Assert.Equal(new[] { "Космос · music", "Джаз · music" }, feed.items.Select(i => i.title));
            // With the feed context set to the first item, the next turn answers about that item
            // and marks it read.
            c.SetFeedContext(feed.items[0]);
            Assert.Contains("«Космос · music»: Тема «космос»", Say(w, c, "Что там?").text);
            Assert.NotEqual("", Call<AgentClient.FeedView>(w, d => c.LoadFeed(d)).items[0].read_at);
            // Erasing everything must leave the profile unknown.
            Assert.True(Call<bool>(w, d => c.EraseEverything(d)));
            Assert.False(Call<AgentClient.Profile>(w, d => c.LoadProfile(d)).known);
        }

        /// <summary>
        /// Skills, office, city and folder permits are set through the client and read back with
        /// the values just set.
        /// </summary>
        [Fact]
        public void SkillsOfficeCityAndPermitsFollowTheirSettings()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            Assert.Contains(Call<AgentClient.Health>(w, d => c.LoadSkills(d)).capabilities, s => s.name == "mail" && !s.connected);
            // An address alone does not connect the mail skill. It connects only once the password
            // is saved too.
            Assert.False(Call<AgentClient.SkillInfo>(w, d => c.ConnectSkill("mail", "address", "nika@example.org", d)).connected);
            Assert.True(Call<AgentClient.SkillInfo>(w, d => c.ConnectSkill("mail", "password", "secret", d)).connected);
            // Pressing start leaves the skill busy, and its button then offers stop.
            var mail = Call<AgentClient.SkillInfo>(w, d => c.PressSkill("mail", "start", d));
            Assert.True(mail.busy);
            Assert.Equal("stop", mail.action_do);
            Assert.Equal(4, Call<AgentClient.OfficeView>(w, d => c.LoadOffice(d)).team.Length);
            // The options for the office's provider list exactly one model.
            var options = Call<AgentClient.OfficeOptions>(w, d => c.LoadOfficeOptions("claude", d));
            Assert.Equal(new[] { "anthropic/claude-sonnet-4" }, options.models.Select(m => m.id));
            var set = Call<AgentClient.OfficeSet>(w, d => c.SetOfficeModel("claude", "anthropic/claude-sonnet-4", "high", d));
            // The label joins the model and the effort level with " · ".
            Assert.Equal("anthropic/claude-sonnet-4 · high", set.label);
            // A project set in the office also appears as a building in the city.
            Assert.Equal("Мой сайт", Call<AgentClient.OfficeView>(w, d => c.OfficeDo("project", "project", "Мой сайт", d)).project);
            Assert.Contains(Call<AgentClient.CityView>(w, d => c.LoadCity(d)).buildings, x => x.title == "Мой сайт");
            // A folder permit can be given by saying so in a turn, and forgetting it empties the
            // list.
            Say(w, c, "Разрешаю доступ к папке /home/nika/music");
            Assert.Equal(new[] { "/home/nika/music" }, Call<AgentClient.PermitList>(w, d => c.LoadPermits(d)).folders);
            Assert.True(Call<bool>(w, d => c.ForgetPermit("/home/nika/music", d)));
            Assert.Empty(Call<AgentClient.PermitList>(w, d => c.LoadPermits(d)).folders);
        }

        /// <summary>
        /// Engine provider, keys, models, voices, voice style and reply language are set through
        /// the client and checked in what comes back.
        /// </summary>
        [Fact]
        public void EngineKeysModelsAndVoicesAreSetAndChecked()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            var face = c.GetComponent<IxmeroFace>();
            Assert.Equal("local", Call<AgentClient.EngineInfo>(w, d => c.LoadEngine(d)).provider);
            var engine = Call<AgentClient.EngineInfo>(w, d => c.SaveKey("openrouter", "sk-or-v1-0123456789abcdef", d));
            // The saved key comes back masked, keeping only its first four and last four
            // characters.
            Assert.Equal("sk-o…cdef", engine.providers.Single(p => p.id == "openrouter").key);
            engine = Call<AgentClient.EngineInfo>(w, d => c.SaveModel("openrouter", "openai/gpt-4o-mini", d));
            // Choosing a model for the keyed provider switches the engine to the user's own key.
            Assert.True(engine.using_own_key);
            Assert.Equal("openai/gpt-4o-mini", engine.model);
            var check = Call<AgentClient.KeyCheck>(w, d => c.CheckKeys(d));
            Assert.Equal("ok", check.verdict);
            Assert.True(Call<bool>(w, d => c.DropKeys(d)));
            // With the keys dropped, a turn is answered with needs_key set instead of a normal
            // reply.
            Assert.True(Say(w, c, "Привет").needs_key);
            // Each provider's model list holds only ids with that provider's prefix.
            Assert.All(Call<AgentClient.ModelList>(w, d => c.LoadProviderModels("openai", d)).models, m => Assert.StartsWith("openai/", m.id));
            Assert.All(Call<AgentClient.ModelList>(w, d => c.LoadModels(true, d)).models, m => Assert.True(m.free));
            c.SaveAvatarSex(false);
            // Changing the avatar's sex changes the engine voice, and that is saved in the
            // background, hence the polling.
            Assert.True(w.RunUntil(() => Call<AgentClient.EngineInfo>(w, d => c.LoadEngine(d)).voice == "sol"));
            Assert.Equal("sol", Call<AgentClient.EngineInfo>(w, d => c.SaveVoice("lev", d)).voice);
            var voices = Call<AgentClient.VoiceList>(w, d => c.LoadVoices(d));
            Assert.Equal("lev", voices.current);
            // The voice list shows the chosen voice as current and says a provider key is needed
            // for it.
            Assert.Equal("key:openai", voices.needs);
            Call<AgentClient.EngineInfo>(w, d => c.SaveVoiceStyle("calm", d));
            Assert.Equal("calm", Call<AgentClient.VoiceList>(w, d => c.LoadVoices(d)).styles.current);
            Assert.True(Call<bool>(w, d => c.PreviewVoice("mira", d, "lively")));
            c.SaveUiLang("en");
            // After switching the UI language the reply may still come in the old language for a
            // while, so lines are sent until one comes back in English.
            Assert.True(w.RunUntil(() => Say(w, c, "Привет").text.StartsWith("You wrote")));
        }

        [Fact]
        public void ModelsComeFromThePublicCatalogueWithoutALink()
        {
            using var b = new Brain();
            using var w = new World();
            // The saved address points at a free port with nothing listening, so the client never
            // links.
            var c = Boot(w, "http://127.0.0.1:" + Brain.FreePort());
            // The host mapping is changed after boot, so only the public model catalogue is
            // served, by the Brain's URL.
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", "openrouter.ai=" + b.Url);
            // A single provider's list needs the link, so without one the callback gets null.
            Assert.Null(Call<AgentClient.ModelList>(w, d => c.LoadProviderModels("openai", d)));
            var all = Call<AgentClient.ModelList>(w, d => c.LoadModels(false, d)).models;
            Assert.True(all.Length > 2);
            // TakeWhile counts only the leading free models, so at least two free models must come
            // first in the list.
            Assert.True(all.TakeWhile(m => m.free).Count() >= 2);
            var mini = all.Single(m => m.id == "openai/gpt-4o-mini");
            // The per-direction prices are read from the catalogue entry as 0.15 in and 0.6 out.
            Assert.Equal(0.15f, mini.@in);
            Assert.Equal(0.6f, mini.@out);
            Assert.All(Call<AgentClient.ModelList>(w, d => c.LoadModels(true, d)).models, m => Assert.True(m.free));
        }

        /// <summary>
        /// The subscription stays inactive: a code is refused, checkout gives no URL, and pickup
        /// finds nothing paid.
        /// </summary>
        [Fact]
        public void TheSubscriptionStaysUnpaidAndACodeIsRefused()
        {
            using var b = new Brain();
            using var w = new World();
            var c = Linked(w, b);
            Assert.False(Call<AgentClient.SubInfo>(w, d => c.LoadSub(d)).active);
            var sub = Call<AgentClient.SubInfo>(w, d => c.SaveSub("IXM-2025-PAID", d));
            Assert.False(sub.active);
            // A refused code leaves the subscription inactive and gives this error text.
            Assert.Equal("код не принят", sub.error);
            var checkout = Call<AgentClient.CheckoutInfo>(w, d => c.StartCheckout(d));
            Assert.False(checkout.ok);
            Assert.Equal("", checkout.url);
            Assert.False(Call<AgentClient.SubInfo>(w, d => c.PickupSub(d)).active);
        }

        /// <summary>
        /// A show recorded from a start and end cue can be listed and deleted by its day, and
        /// pictures can be saved or their folder found.
        /// </summary>
        [Fact]
        public void ShowsArePickedUpAndDeletedAndPicturesSaved()
        {
            using var b = new Brain();
            using var w = new World();
            Directory.CreateDirectory(Path.Combine(b.Data, "pics"));
            File.WriteAllBytes(Path.Combine(b.Data, "pics", "cat.png"), new Texture2D(2, 2).EncodeToPNG());
            var c = Linked(w, b);
            // A start cue and an end cue make one recorded show on the link channel.
            Assert.True(Call<bool>(w, d => c.SendCue("Начинаем @link", d)));
            Assert.True(Call<bool>(w, d => c.SendCue("Заканчиваем эфир", d)));
            var show = Call<AgentClient.ShowList>(w, d => c.LoadShows(d)).shows.Single();
            Assert.Equal("link", show.channel);
            // The day is the show's start time in Unix seconds, as a local date in yyyy-MM-dd
            // form, which is what DeleteShowsDay takes.
            string day = DateTimeOffset.FromUnixTimeSeconds((long)show.started_at).ToLocalTime().ToString("yyyy-MM-dd");
            Assert.True(Call<bool>(w, d => c.DeleteShowsDay(day, d)));
            Assert.Empty(Call<AgentClient.ShowList>(w, d => c.LoadShows(d)).shows);
            // Saving by the picture's full URL writes a file that must exist afterwards.
            var saved = Call<AgentClient.PicSaved>(w, d => c.SavePicture(b.Url + "/pics/cat.png", d));
            Assert.True(File.Exists(saved.saved));
            // Copying by a brain path with a trailing slash gives the folder the picture sits in.
            Assert.Equal(Path.Combine(b.Data, "pics"), Call<AgentClient.PicSaved>(w, d => c.CopyPicture("/pics/cat.png/", d)).folder);
            // A bare "/" names no picture, so the callback gets null.
            Assert.Null(Call<AgentClient.PicSaved>(w, d => c.SavePicture("/", d)));
        }

        /// <summary>
        /// Turning the mic off drops the phrase being spoken, and Hush ends her answer at once,
        /// leaving a cut turn in the conversation.
        /// </summary>
        [Fact]
        public void TheMicSwitchDropsAPhraseAndHushCutsHerOff()
        {
            using var b = new Brain();
            using var w = new World();
            MicWav(w, (Lead, 0.002f), (1.2f, 0.3f));
            var c = Linked(w, b);
            string heard = null;
            var chunks = new List<string>();
            c.OnHeard += h => heard = h;
            c.OnReplyChunk += t => chunks.Add(t);
            // The mic is switched off in the middle of the phrase, once the client sees the user
            // talking.
            Assert.True(Live(() => c.UserTalking));
            c.SetMic(false);
            Assert.False(c.Listening || c.UserTalking || c.MicOn);
            // Turning off is saved as 0. The default of 1 means a missing key would fail this
            // check.
            Assert.Equal(0, PlayerPrefs.GetInt("argus_mic_on", 1));
            // Two seconds of frames pass with the mic off, and the dropped phrase must never be
            // heard.
            Live(() => false, 2f);
            Assert.Null(heard);
            c.SetMic(true);
            // After the mic is back on, a turn is answered and its first chunk arrives.
            Assert.True(Live(() => chunks.Count > 0));
            c.Hush();
            // Hush ends the turn at once, with no frame needed.
            Assert.False(c.Busy);
            Live(() => false, 2f);
            // No chunk arrives after Hush, so exactly the one already received remains.
            Assert.Single(chunks);
            var talk = Call<AgentClient.MemoryView>(w, d => c.LoadConversation(d));
            // The last assistant event is stored as cut off, ending in "(перебили)".
            Assert.EndsWith("(перебили)", talk.events.Last(e => e.kind == "assistant").text);
        }
    }
}
