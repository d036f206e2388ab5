// Stand-in for the Unity player: boots the program's assemblies through the Unity stand-in and runs frames
// in real time until stdin closes, --seconds N pass or the program calls Application.Quit; then
// OnApplicationQuit runs. Debug.Log lines are printed.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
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

        bool stdinOpen = true;
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) { }
            stdinOpen = false;
        }) { IsBackground = true }.Start();

        Host.Boot(assemblies.ToArray());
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
}
