using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Starts the data server stand-in on a copy of its data folder and the player stand-in, as the start command
/// does, and drives the player through its commands. The test command runs inside a namespace whose hosts file
/// points the code's host names at this machine.
/// </summary>
public sealed class Harness : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

    public readonly string Data = TempDir();
    public readonly string PlayerData = TempDir();
    Process m_Server, m_Player;
    BlockingCollection<string> m_Lines;
    /// <summary>Standard error of the server and player (the player's Debug log).</summary>
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

    public Harness(Action<Harness> prepare = null, bool player = true)
    {
        CopyDir(Path.Combine(Root, "stubs/DataServer/data"), Data);
        prepare?.Invoke(this);
        StartServer();
        if (player) StartPlayer();
    }

    public static string Bin(string project) => Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll");

    public string Res(string path) => Path.Combine(Data, "static.sailing-data.example/federations/sailing/UnityData/unity4/resources", path);

    public string Static(string path) => Path.Combine(Data, "static.sailing-data.example", path);

    public void StartServer()
    {
        m_Server = Start(Bin("DataServer"), Data);
        string line;
        while ((line = m_Server.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
        Assert.NotNull(line);
    }

    public void StopServer()
    {
        m_Server.Kill(true);
        m_Server.WaitForExit();
    }

    public void StartPlayer()
    {
        m_Player = Start(Bin("Player"), null);
        var lines = m_Lines = new BlockingCollection<string>();
        m_Player.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
        m_Player.BeginOutputReadLine();
    }

    Process Start(string dll, string arg)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        if (arg != null) info.ArgumentList.Add(arg);
        info.Environment["PLAYER_DATA_PATH"] = PlayerData;
        var p = Process.Start(info);
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    public void Send(string command)
    {
        m_Player.StandardInput.WriteLine(command);
        m_Player.StandardInput.Flush();
    }

    List<string[]> Block(string command)
    {
        Send(command);
        return Read();
    }

    List<string[]> Read()
    {
        var block = new List<string[]>();
        string line;
        while (m_Lines.TryTake(out line, 20000) && line.Length > 0)
            if (!line.StartsWith("? ")) block.Add(line.Split('\t'));
        return block;
    }

    /// <summary>What the last GUI pass drew: kind, text, rect and, where GUI.enabled was off, "disabled".</summary>
    public List<string[]> Screen() => Block("screen");

    /// <summary>The screens of the next n frames, one a frame.</summary>
    public List<List<string[]>> Screens(int n)
    {
        for (int i = 0; i < n; i++) Send("screen");
        return Enumerable.Range(0, n).Select(i => Read()).ToList();
    }

    /// <summary>The scene: path, active, position and component states.</summary>
    public List<string[]> Scene() => Block("scene");

    public static bool Has(List<string[]> screen, string text) => screen.Any(e => e.Length > 1 && e[1] == text);

    public static bool HasPart(List<string[]> screen, string text) => screen.Any(e => e.Length > 1 && e[1].Contains(text));

    /// <summary>Runs the player until the screen fulfils the condition; fails after the timeout.</summary>
    public List<string[]> WaitFor(Func<List<string[]>, bool> condition, int seconds = 30, string what = null)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var screen = Screen();
            if (condition(screen)) return screen;
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what + "; screen:\n" + string.Join("\n", screen.Select(e => string.Join(" | ", e))));
            Send("wait 0.5");
        }
    }

    public List<string[]> WaitFor(string text, int seconds = 30) => WaitFor(s => Has(s, text), seconds, text);

    /// <summary>Waits until the text is drawn, then clicks it.</summary>
    public void Click(string text, int seconds = 30)
    {
        WaitFor(text, seconds);
        Send("click " + text);
        Send("wait 0.2");
    }

    /// <summary>Quits the player and returns its exit code.</summary>
    public int Quit(string command = "quit")
    {
        Send(command);
        Assert.True(m_Player.WaitForExit(20000), "player did not quit");
        return m_Player.ExitCode;
    }

    public void Dispose()
    {
        foreach (var p in new[] { m_Player, m_Server })
            if (p != null && !p.HasExited) { p.Kill(true); p.WaitForExit(); }
        Directory.Delete(Data, true);
        Directory.Delete(PlayerData, true);
    }

    static string TempDir() => Directory.CreateTempSubdirectory("sailing").FullName;

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs/DataServer"))) dir = dir.Parent;
        return dir.FullName;
    }

    static void CopyDir(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}
