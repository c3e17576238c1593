// The start: the host's part of the game and no more. It loads the plug-in from its DLL folder as
// BepInEx does, then reads one command a line from standard input (see README).
// --host PORT and --join PORT link two peers on 127.0.0.1; frames then run in real time.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Photon.Pun;
using Sedimented.Example;

var level = new Level();
level.Load(AppContext.BaseDirectory);
if (args.Length == 2 && int.TryParse(args[1], out int port) && (args[0] == "--host" || args[0] == "--join"))
{
    if (args[0] == "--host") PhotonNetwork.Host(port);
    else PhotonNetwork.Join(port);
    var lines = new BlockingCollection<string>();
    new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
    var clock = Stopwatch.StartNew();
    double last = 0, waitUntil = 0;
    while (true)
    {
        double now = clock.Elapsed.TotalSeconds;
        if (now >= waitUntil)
        {
            if (lines.IsCompleted) break;
            if (lines.TryTake(out var line)) waitUntil = now + level.Run(line);
        }
        if (now - last >= Level.FrameTime) { level.Frame((float)(now - last)); last = now; }
        else Thread.Sleep(1);
    }
}
else
{
    string line;
    while ((line = Console.ReadLine()) != null)
        for (int frames = (int)Math.Round(level.Run(line) / Level.FrameTime); frames > 0; frames--) level.Frame(Level.FrameTime);
}
