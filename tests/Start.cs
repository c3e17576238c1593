using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Sedimented.Tests;

/// <summary>
/// Runs the start (example/) as a player does: a new working folder with its config, commands on
/// standard input, the output read back.
/// </summary>
internal static class Start
{
    public static readonly string Folder = AppContext.BaseDirectory;
    public static readonly string Level = File.ReadAllText(Path.Combine(Folder, "level.txt"));
    public const string Cfg = "BepInEx/config/galletia.thesedimented.cfg";

    // She neither swipes nor waits long between rounds.
    public const string Quiet = "[Movement]\nTouchDamage = 0\n[Game]\nShhGapMin = 2\nShhGapMax2 = 2\n";

    // A big open floor with the one player far away from her four corner points.
    public const string Open = "floor -20 -20 20 20\npoint -15 -15\npoint 15 15\npoint -15 15\npoint 15 -15\nplayer Ann 60 60 local\nstart 0 1 0\n";

    public static string NewWork(string config = "")
    {
        var work = Directory.CreateTempSubdirectory("sedimented").FullName;
        Directory.CreateDirectory(Path.Combine(work, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(work, Cfg), config);
        return work;
    }

    public static string Run(string commands, string config = "", string work = null, string folder = null, string args = "") =>
        Launch(commands, work ?? NewWork(config), folder, args).Result;

    public static Task<string> Launch(string commands, string work, string folder = null, string args = "")
    {
        var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(folder ?? Folder, "Example.dll") + "\" " + args)
        {
            WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        var process = Process.Start(info);
        process.StandardInput.Write(commands);
        process.StandardInput.Close();
        return process.StandardOutput.ReadToEndAsync().ContinueWith(t => { process.WaitForExit(); return t.Result; });
    }

    // A copy of the plug-in's folder without one file.
    public static string FolderWithout(string file)
    {
        var copy = Directory.CreateTempSubdirectory("plugins").FullName;
        foreach (var f in Directory.GetFiles(Folder).Where(f => Path.GetFileName(f) != file))
            File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        return copy;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    // Each status's lines, by the status's number.
    public static string[] Statuses(string output) => output.Split("status at ").Skip(1).ToArray();

    // Her place (x, z) in a status.
    public static (float x, float z) Her(string status)
    {
        var m = Regex.Match(status, @"her: at \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\)");
        Assert.True(m.Success, status);
        return (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
    }

    public static float Distance((float x, float z) a, (float x, float z) b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    // How far a bone of her pose in a status is turned from rest, in degrees.
    public static int Turn(string status, string bone)
    {
        var m = Regex.Match(status, bone + @" \((\d+), (\d+), (\d+)\)");
        Assert.True(m.Success, status);
        return Enumerable.Range(1, 3).Select(i => int.Parse(m.Groups[i].Value) % 360).Select(a => Math.Min(a, 360 - a)).Max();
    }
}
