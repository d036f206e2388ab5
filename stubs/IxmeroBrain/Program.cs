// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host, on loopback. Plain and in memory, per user id; every answer is
// made from the request and the state it left. Options (env or args): PORT / --port (8100),
// BRAIN_DATA / --data DIR (./data; brain.port is written there), UPDATES_DIR / --updates DIR,
// AVATARS_DIR / --avatars DIR, --warm SECONDS (voice_warming at start).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxmeroBrain
{
    static class Program
    {
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions {
            IncludeFields = true, PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        const int MaxText = 4000;

        static IResult J(object o) => Results.Text(JsonSerializer.Serialize(o, Opts), "application/json; charset=utf-8");
        static IResult Ok() => J(new { ok = true });

        static string Opt(string[] args, string name, string env, string def)
        {
            int i = Array.IndexOf(args, "--" + name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            string e = env != null ? Environment.GetEnvironmentVariable(env) : null;
            return string.IsNullOrEmpty(e) ? def : e;
        }

        static async Task<string> Body(HttpRequest r)
        {
            using var reader = new StreamReader(r.Body);
            return await reader.ReadToEndAsync();
        }

        static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;

        static async Task<byte[]> File(IFormCollection f)
        {
            var file = f.Files.GetFile("file");
            if (file == null) return null;
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }

        /// <summary>A file inside a folder, never outside it.</summary>
        static string Inside(string dir, string name)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return null;
            string root = Path.GetFullPath(dir), p = Path.GetFullPath(Path.Combine(root, name));
            return p.StartsWith(root + Path.DirectorySeparatorChar) && System.IO.File.Exists(p) ? p : null;
        }

        static int Compare(string a, string b)
        {
            var x = a.Split('.'); var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length && int.TryParse(x[i], out var pi) ? pi : 0, q = i < y.Length && int.TryParse(y[i], out var qi) ? qi : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        static string _lastLog = ""; static int _repeats;
        static void Log(string line)
        {
            // Polls repeat every second; identical lines in a row are counted, not printed.
            lock (Opts)
            {
                if (line == _lastLog) { _repeats++; return; }
                if (_repeats > 0) Console.WriteLine($"  (×{_repeats} more)");
                _repeats = 0; _lastLog = line;
                Console.WriteLine(line);
            }
        }

        static int Main(string[] args)
        {
            int port = int.TryParse(Opt(args, "port", "PORT", "8100"), out var pp) ? pp : 8100;
            string data = Path.GetFullPath(Opt(args, "data", "BRAIN_DATA", "data"));
            string updates = Opt(args, "updates", "UPDATES_DIR", "");
            string avatars = Opt(args, "avatars", "AVATARS_DIR", "");
            double warm = double.TryParse(Opt(args, "warm", null, "0"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ww) ? ww : 0;
            Brain.DataDir = data;
            var started = DateTime.UtcNow;

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            string portFile = Path.Combine(data, "brain.port");

            app.Use(async (ctx, next) =>
            {
                var sw = Stopwatch.StartNew();
                await next();
                Log($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode} ({sw.ElapsedMilliseconds} ms)");
            });

            T L<T>(Func<T> f) { lock (Brain.Gate) return f(); }

            // --- link ---
            app.MapGet("/health", () => J(new { ok = true, voice_warming = (DateTime.UtcNow - started).TotalSeconds < warm }));
            app.MapPost("/api/quit", () =>
            {
                bool stay = L(() => Brain.All.ToList().Any(u => { Brain.Tick(u); return Brain.Working(u) || u.Live != ""; }));
                if (!stay) _ = Task.Run(async () => { await Task.Delay(300); app.Lifetime.StopApplication(); });
                return J(new { stay });
            });
            app.MapPost("/problems/ship", async (HttpRequest r) =>
            {
                // reports are kept, one line each, in problems.log of the data folder
                var b = Brain.Parse(await Body(r));
                string line = $"{DateTime.UtcNow:s} {Brain.Str(b, "i")} v{Brain.Str(b, "v")} {Brain.Str(b, "os")} {Brain.Str(b, "lang")} {Brain.Str(b, "tz")}";
                lock (Opts) { Directory.CreateDirectory(data); System.IO.File.AppendAllText(Path.Combine(data, "problems.log"), line + "\n"); }
                Console.WriteLine("  problems: " + line);
                return Ok();
            });

            // --- talk ---
            app.MapPost("/talk", async (HttpRequest r) =>
            {
                string uid, text, ui = "", cid = "", heard = null;
                bool voice, foreign;
                if (r.HasFormContentType)
                {
                    var f = await Form(r);
                    uid = f["user_id"]; text = f["text"]; voice = true; foreign = false;
                    var wav = await File(f);
                    if (wav != null)
                    {
                        var h = Wav.Judge(wav);
                        if (!h.ok) return Results.Json(new { detail = "не разобрала WAV" }, statusCode: 400);
                        if (h.noise) return J(new { silence = true, text = "", heard = "" });
                        text = heard = Brain.Describe(h);
                    }
                    else heard = text;
                }
                else
                {
                    var b = Brain.Parse(await Body(r));
                    uid = Brain.Str(b, "user_id"); text = Brain.Str(b, "text"); ui = Brain.Str(b, "ui_context") ?? ""; cid = Brain.Str(b, "context_id") ?? "";
                    voice = Brain.Str(b, "mode") == "voice";
                    // a turn sent by another client (source/client given) is replayed by the desktop's watcher
                    string src = Brain.Str(b, "source") ?? Brain.Str(b, "client") ?? "";
                    foreign = src != "" && src != "desktop";
                }
                if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(text)) return Results.Json(new { detail = "нужны user_id и text" }, statusCode: 400);
                if (text.Length > MaxText) return Results.Json(new { detail = $"сообщение слишком длинное: {text.Length} символов, можно до {MaxText}" }, statusCode: 413);
                var (reply, turn) = L(() => Brain.Talk(Brain.U(uid), text, ui, cid, voice, foreign, heard));
                // a typed answer comes after the think time, while /status shows the plan
                if (!voice && !foreign)
                    while (Brain.Now < turn.Start + turn.Think && !turn.Stopped) await Task.Delay(50);
                // a turn stopped while she thought says nothing
                if (turn.Stopped) return J(new { silence = true, text = "", heard = "", turn = turn.Id });
                return J(reply);
            });
            app.MapPost("/talk/new/{uid}", (string uid) => J(new { stopped = L(() => { Brain.Remember(Brain.U(uid), "session", "новый разговор"); return false; }) }));
            app.MapGet("/talk/current/{uid}", (string uid) => J(L(() => Brain.Current(Brain.U(uid)))));
            app.MapGet("/talk/poll/{uid}", (string uid, int turn, int? after) => J(L(() => Brain.Poll(Brain.U(uid), turn, after ?? 0))));
            app.MapPost("/talk/stop/{uid}", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                return J(new { stopped = L(() => Brain.Stop(Brain.U(uid), Brain.Str(b, "text"))) });
            });
            app.MapPost("/talk/cut/{uid}", async (string uid, HttpRequest r) =>
            {
                var f = await Form(r);
                int.TryParse(f["turn"], out int turn);
                L(() => { Brain.Cut(Brain.U(uid), turn, f["said"]); return 0; });
                return Ok();
            });
            app.MapPost("/hold/{uid}", async (string uid, HttpRequest r) => { var f = await Form(r); L(() => { Brain.Hold(Brain.U(uid), f["why"]); return 0; }); return Ok(); });
            app.MapPost("/turn", async (HttpRequest r) =>
            {
                var h = Wav.Judge(await File(await Form(r)));
                return J(new { h.ok, h.finished, h.noise, h.p, h.speech, h.ms });
            });
            app.MapPost("/hear/{uid}", async (string uid, HttpRequest r) =>
            {
                var f = await Form(r);
                var h = Wav.Judge(await File(f));
                string playing = f["playing"];
                bool echo = h.ok && !string.IsNullOrEmpty(playing) && (h.mean < 0.05f || h.peak < 0.08f);
                bool stop = h.ok && !h.noise && !echo && h.speech < 0.7f && h.mean >= 0.1f;
                string text = h.ok && !h.noise ? Brain.Describe(h) : "";
                L(() => { if (text != "") Brain.Remember(Brain.U(uid), "heard", text); return 0; });
                return J(new { h.ok, text, echo, command = false, stop });
            });
            app.MapGet("/status/{uid}", (string uid) => J(L(() => Brain.Status(Brain.U(uid)))));
            app.MapGet("/audio/{name}", (string name, HttpContext ctx) =>
            {
                var clip = L(() => Brain.ClipOf(Path.GetFileNameWithoutExtension(name), out var x) ? x : default);
                if (clip.text == null) return Results.NotFound();
                ctx.Response.Headers["X-Mouth"] = Wav.Mouth(clip.text, clip.style);
                return Results.Bytes(Wav.Speak(clip.text, clip.voice, clip.style), "audio/wav");
            });

            // --- looks, shows, pictures ---
            app.MapPost("/visual/{uid}/worn", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                L(() => { var u = Brain.U(uid); u.Worn = Brain.Str(b, "name") ?? ""; Brain.Remember(u, "look", "Надела: " + u.Worn); return 0; });
                return Ok();
            });
            app.MapGet("/shows/{uid}", (string uid) => J(new { shows = L(() => Brain.U(uid).Shows.ToArray()) }));
            app.MapDelete("/shows/{uid}", (string uid, string day) => J(new { deleted = L(() => Brain.U(uid).Shows.RemoveAll(s =>
                DateTimeOffset.FromUnixTimeSeconds((long)s.started_at).ToLocalTime().ToString("yyyy-MM-dd") == day)) }));
            app.MapPost("/live/{uid}/cue", async (string uid, HttpRequest r) =>
            {
                var f = await Form(r);
                return J(L(() => { var u = Brain.U(uid); bool ok = Brain.Cue(u, f["text"]); return new { ok, live = u.Live }; }));
            });
            string pics = Path.Combine(data, "pics"), saved = Path.Combine(data, "saved");
            app.MapGet("/pics/{name}", (string name) => Inside(pics, name) is string p ? Results.File(p) : Results.NotFound());
            app.MapPost("/pic/save/{name}", (string name) =>
            {
                string p = Inside(pics, name) ?? Inside(avatars, name);
                if (p == null) return Results.NotFound();
                Directory.CreateDirectory(saved);
                string to = Path.Combine(saved, Path.GetFileName(p));
                System.IO.File.Copy(p, to, true);
                return J(new { saved = to, folder = saved });
            });
            app.MapPost("/pic/copy/{name}", (string name) =>
                (Inside(pics, name) ?? Inside(avatars, name)) is string p ? J(new { saved = p, folder = Path.GetDirectoryName(p) }) : Results.NotFound());

            // --- profile, memory, feed ---
            app.MapGet("/profile/{uid}", (string uid) => J(L(() => Brain.Profile(Brain.U(uid)))));
            app.MapPost("/profile/{uid}", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                return J(L(() => { var u = Brain.U(uid); Brain.SaveProfile(u, b); return Brain.Profile(u); }));
            });
            app.MapGet("/memory/{uid}", (string uid, int? limit, string q) => J(L(() => Brain.Memory(Brain.U(uid), limit ?? 40, q))));
            app.MapGet("/feed/{uid}", (string uid, int? limit) => J(L(() => Brain.Feed(Brain.U(uid), limit ?? 40))));
            app.MapPost("/feed/{uid}/refresh", (string uid) => J(L(() => { var u = Brain.U(uid); Brain.FeedBuild(u); return Brain.Feed(u, 40); })));
            app.MapPost("/feed/{uid}/preferences", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                return J(L(() => { var u = Brain.U(uid); Brain.SavePrefs(u, b); return Brain.FeedPrefs(u); }));
            });
            app.MapPost("/feed/{uid}/read", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                return J(L(() => Brain.FeedRead(Brain.U(uid), Brain.Str(b, "context_id"))));
            });

            // --- skills, office, city, permits ---
            app.MapGet("/skills/{uid}", (string uid) => J(L(() => Brain.Health(Brain.U(uid)))));
            app.MapPost("/skills/{uid}/{name}/connect", async (string uid, string name, HttpRequest r) =>
            {
                var f = await Form(r);
                var s = L(() => Brain.Connect(Brain.U(uid), name, f["field"], f["value"]));
                return s == null ? Results.NotFound() : J(s);
            });
            app.MapPost("/skills/{uid}/{name}/press", async (string uid, string name, HttpRequest r) =>
            {
                var f = await Form(r);
                string action = f["action"];
                var s = L(() => Brain.Press(Brain.U(uid), name, string.IsNullOrEmpty(action) ? "start" : action));
                return s == null ? Results.NotFound() : J(s);
            });
            app.MapGet("/office/{uid}", (string uid) => J(L(() => Brain.OfficeView(Brain.U(uid)))));
            app.MapGet("/office/{uid}/options", (string uid, string who) => J(L(() =>
            {
                var m = Brain.Crew(Brain.U(uid)).FirstOrDefault(x => x.id == who || x.name == who);
                var models = Brain.ModelsOf(m?.provider == "local" ? "" : m?.provider).Select(x => new { id = x.id, title = x.name, hint = x.pin == "0" && x.pout == "0" ? "бесплатно" : "" }).ToArray();
                return new { ok = m != null, models, efforts = new[] { new { id = "low", title = "быстро", hint = "" }, new { id = "medium", title = "обычно", hint = "" }, new { id = "high", title = "тщательно", hint = "" } } };
            })));
            app.MapPost("/office/{uid}/model", async (string uid, HttpRequest r) =>
            {
                var f = await Form(r);
                return J(L(() =>
                {
                    var u = Brain.U(uid);
                    var m = Brain.Crew(u).FirstOrDefault(x => x.id == f["who"] || x.name == f["who"]);
                    string model = f["model"], effort = f["effort"];
                    if (m == null) return (object)new { ok = false, who = (string)f["who"], label = "", error = "нет такого в команде" };
                    if (!string.IsNullOrEmpty(model) && !Catalog.Known(model)) return new { ok = false, who = m.id, label = "", error = "нет такой модели: " + model };
                    if (!string.IsNullOrEmpty(model)) { m.model = model; m.provider = Catalog.Providers.Select(p => p.id).FirstOrDefault(p => p != "openrouter" && Catalog.Serves(p, model)) ?? "openrouter"; }
                    if (!string.IsNullOrEmpty(effort)) m.effort = effort;
                    return new { ok = true, who = m.id, label = m.model + " · " + m.effort, error = "" };
                }));
            });
            app.MapPost("/office/{uid}/{what}", async (string uid, string what, HttpRequest r) =>
            {
                var f = await Form(r);
                var key = f.Keys.FirstOrDefault() ?? "";
                return L(() =>
                {
                    var u = Brain.U(uid);
                    return Brain.OfficeDo(u, what, key, f[key]) ? J(Brain.OfficeView(u)) : Results.NotFound();
                });
            });
            app.MapGet("/city/{uid}", (string uid) => J(L(() => Brain.City(Brain.U(uid)))));
            app.MapGet("/permits/{uid}", (string uid) => J(new { folders = L(() => Brain.U(uid).Permits.ToArray()) }));
            app.MapDelete("/permits/{uid}", (string uid, string folder) => L(() => Brain.U(uid).Permits.Remove(folder ?? "")) ? Ok() : Results.NotFound());

            // --- engine, models, voices ---
            app.MapGet("/engine/{uid}", (string uid) => J(L(() => Brain.Engine(Brain.U(uid)))));
            app.MapPost("/engine/{uid}", async (string uid, HttpRequest r) =>
            {
                var b = Brain.Parse(await Body(r));
                return J(L(() => { var u = Brain.U(uid); Brain.EngineSet(u, b); return Brain.Engine(u); }));
            });
            app.MapPost("/engine/{uid}/check", (string uid) => J(L(() => Brain.KeyCheck(Brain.U(uid)))));
            app.MapDelete("/engine/{uid}/keys", (string uid) => { L(() => { Brain.U(uid).Keys.Clear(); return 0; }); return Ok(); });
            app.MapGet("/engine/{uid}/models", (string uid, string provider) => J(Brain.ModelList(Brain.ModelsOf(provider), false)));
            app.MapGet("/models", (string free) => J(Brain.ModelList(Brain.ModelsOf(""), free == "true")));
            app.MapGet("/voices/{uid}", (string uid) => J(L(() => Brain.Voices(Brain.U(uid)))));
            app.MapPost("/voices/{uid}/preview", async (string uid, HttpRequest r) =>
            {
                var f = await Form(r);
                return J(L(() => Brain.Preview(f["voice_id"], f["style_id"])));
            });

            // --- subscription: unpaid, a code is always refused, no checkout ---
            app.MapGet("/sub/{uid}", (string uid) => J(Brain.Sub()));
            app.MapGet("/sub/{uid}/pickup", (string uid) => J(Brain.Sub()));
            app.MapPost("/sub/{uid}", (string uid) => J(Brain.Sub("код не принят")));
            app.MapPost("/sub/{uid}/checkout", (string uid) => J(new { ok = false, url = "", reason = "no payments here" }));
            app.MapDelete("/account/{uid}/data", (string uid) => { L(() => Brain.Forget(uid)); return Ok(); });

            // --- model catalogue, update server, avatar host ---
            app.MapGet("/api/v1/models", () => J(new { data = Catalog.Models.Where(m => m.id != Catalog.LocalModel).Select(m => new { m.id, m.name, pricing = new { prompt = m.pin, completion = m.pout } }).ToArray() }));
            app.MapGet("/api/latest", (string i, string v) =>
            {
                if (string.IsNullOrEmpty(updates) || !Directory.Exists(updates)) return Results.NotFound();
                var best = Directory.GetFiles(updates, "Ixmero-Setup-*.exe")
                    .Select(p => (path: p, ver: Path.GetFileNameWithoutExtension(p).Substring("Ixmero-Setup-".Length)))
                    .OrderByDescending(x => x.ver, Comparer<string>.Create(Compare)).FirstOrDefault();
                if (best.path == null) return Results.NotFound();
                var fi = new FileInfo(best.path);
                return J(new { version = best.ver, file = fi.Name, url = "https://download.ixmero.com/" + fi.Name, size = fi.Length, date = fi.LastWriteTimeUtc.ToString("yyyy-MM-dd") });
            });
            app.MapGet("/avatars/{**file}", (string file) => Inside(avatars, file) is string p ? Results.File(p, "application/octet-stream") : Results.NotFound());
            app.MapGet("/{file}", (string file) => Inside(updates, file) is string p ? Results.File(p, "application/octet-stream", Path.GetFileName(p)) : Results.NotFound());

            bool wrote = false;
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                Directory.CreateDirectory(data);
                wrote = true;
                System.IO.File.WriteAllText(portFile, $"{port} {Environment.ProcessId}");
                Console.WriteLine($"IxmeroBrain stand-in on http://127.0.0.1:{port}");
            });
            try { app.Run(); }
            catch (Exception e) { Console.Error.WriteLine("IxmeroBrain stand-in: " + e.Message); return 1; }
            finally { try { if (wrote) System.IO.File.Delete(portFile); } catch (Exception) { } }
            return 0;
        }
    }
}
