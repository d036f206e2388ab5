// Stand-in for the Unity player: boots the program's assemblies through the Unity stand-in and runs frames
// in real time until stdin closes, --seconds N pass or the program calls Application.Quit; then
// OnApplicationQuit runs. Debug.Log lines are printed. It stands in for the missing chat window only this
// far: each line typed on stdin goes to AgentClient.SendText, and what the AgentClient events carry is printed.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Ixmero;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        double seconds = double.PositiveInfinity;
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--seconds") seconds = double.Parse(args[i + 1], CultureInfo.InvariantCulture);

        var assemblies = new System.Collections.Generic.List<Assembly>();
        foreach (var name in new[] { "Ixmero", "IxmeroVrm" })
            try { assemblies.Add(Assembly.Load(name)); } catch (System.IO.FileNotFoundException) { }

        Host.Boot(assemblies.ToArray());
        // The start class built the face object; its AgentClient is the link to the brain.
        var face = UnityEngine.Object.FindFirstObjectByType<IxmeroFace>();
        var client = face != null ? face.GetComponent<AgentClient>() : null;
        if (client != null) Listen(client);

        bool stdinOpen = true;
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string text = line;
                if (client != null) Host.Post(() => client.SendText(text));
            }
            stdinOpen = false;
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (stdinOpen && !Host.QuitRequested && clock.Elapsed.TotalSeconds < seconds)
        {
            double now = clock.Elapsed.TotalSeconds;
            Host.Frame((float)(now - last));
            last = now;
            Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
        }
        Host.Quit();
        return 0;
    }

    static void Say(string what, string text) => Console.Out.WriteLine("<< " + what + ": " + text);

    static void Listen(AgentClient c)
    {
        c.OnReply += r => Say("reply", r.text + (string.IsNullOrEmpty(r.emotion) ? "" : "  [" + r.emotion + "]"));
        c.OnReplyChunk += t => Say("chunk", t);
        c.OnHeard += t => Say("heard", t);
        c.OnStatus += t => Say("status", t);
        c.OnError += t => Say("error", t);
        c.OnNotice += (t, pay) => Say("notice", t + (string.IsNullOrEmpty(pay) ? "" : "  " + pay));
        c.OnShowCard += card => Say("card", card.title + " — " + card.summary + (string.IsNullOrEmpty(card.path) ? "" : "  " + card.path));
        c.OnOpenPicture += p => Say("picture", p);
        c.OnAction += a => Say("action", a.name + (string.IsNullOrEmpty(a.screen) ? "" : ":" + a.screen)
            + (string.IsNullOrEmpty(a.phase) ? "" : " " + a.phase) + (string.IsNullOrEmpty(a.label) ? "" : " " + a.label));
    }
}
