/*
 * What the tests share: the plugin, started once per process as the example starts it (patches
 * are applied once), with the log of its start and first frame; a fresh example scene for each
 * test, with the log of what it prints; and the example run as a program, for what needs a start
 * of its own (other settings, no bundle, destroying the plugin).
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Scene : IDisposable
{
    public static readonly string StartLog;
    private static readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    public readonly Host Host;

    static Scene()
    {
        var start = new StringWriter(); Console.SetOut(start);
        Host.StartPlugin(); Engine.Step(Host.Delta);
        Console.SetOut(console); StartLog = start.ToString();
    }

    /// <summary>A second of idle frames first lets the plugin's log throttles and cooldowns run out.</summary>
    public Scene() { Console.SetOut(log); Host = new Host(); Host.Step(60); log.GetStringBuilder().Clear(); }

    public PlayerControllerB Player => Host.Player;
    public Vector3 Position => Player.transform.position;
    public string Log => log.ToString();
    public void Step(int frames, params string[] keys) => Host.Step(frames, keys);
    /// <summary>Walks up beside the wall (x 1.5), jumps and holds Q for that many frames.</summary>
    public void StartRun(int frames) { Step(70, "W"); Step(1, "W", "Space"); Step(frames, "W", "Q"); }
    /// <summary>Sprints forward on the floor, then holds C for that many frames.</summary>
    public void StartSlide(int frames) { Step(40, "W", "LeftShift"); Step(frames, "W", "LeftShift", "C"); }
    public void Dispose() { Host.Dispose(); Console.SetOut(console); }

    /// <summary>Sets one of the plugin's settings until the returned scope ends.</summary>
    public static IDisposable Set<T>(string section, string key, T value)
    {
        ConfigEntry<T> entry = LethalParkour.Mod.Config.Bind(section, key, value); T old = entry.Value; entry.Value = value;
        return new Scope(() => entry.Value = old);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action end;
        public Scope(Action end) { this.end = end; }
        public void Dispose() => end();
    }

    /// <summary>
    /// Runs the built example in a folder of its own with these settings (the settings file's text)
    /// and script, and gives what it printed. Without the bundle it runs from a copy that lacks it.
    /// </summary>
    public static string RunExample(string script, string settings = "", bool bundle = true)
    {
        string dir = Directory.CreateTempSubdirectory("parkour").FullName, bin = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "belratra.lethalparkour.cfg"), settings);
        if (!bundle)
        {
            bin = Path.Combine(dir, "bin"); Directory.CreateDirectory(bin);
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory)) if (Path.GetFileName(f) != "parkouranimations") File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
        }
        var info = new ProcessStartInfo("dotnet", Path.Combine(bin, "Example.dll")) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process p = Process.Start(info);
        p.StandardInput.Write(script); p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        Directory.Delete(dir, true);
        return output;
    }
}
