using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameServer;
using UnityEngine;
using Xunit;

// All tests share one process, where the engine stand-in runs one game: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game started in this process as the example starts it (its scenes, assets and frame loop),
/// against the servers stand-in on loopback.
/// </summary>
public static class TestGame
{
    public static StandInServer Server;
    static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        Server = new StandInServer { Log = _ => { } };
        Server.Start(0, FreePort(), "1.0");
        Settings.ServerHost = "127.0.0.1";
        Settings.ServerPort = Server.BackendPort;
        Engine.DataPath = NewFolder();
        Engine.LogToConsole = false;
        Program.Start("MainMenu");
        Assert.True(RunUntil(() => Network.IsTimeSyncDone && Network.ConnectionStatus == Network.NetworkConnectionStatus.Connected, 10));
    }

    /// <summary>Runs frames until the condition holds or the timeout (seconds of real time) passes.</summary>
    public static bool RunUntil(Func<bool> condition, float timeout)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > timeout) return false;
            Program.Run(1f / 60f);
        }
        return true;
    }

    public static int FreePort()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)socket.LocalEndPoint).Port;
        socket.Close();
        return port;
    }

    public static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>The example started as its own process, driven by typed commands.</summary>
public sealed class ExampleProcess : IDisposable
{
    readonly Process process;
    readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    public string Output => string.Join("\n", lines);

    public ExampleProcess(string args)
    {
        string dll = typeof(Settings).Assembly.Location;
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        });
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    /// <summary>Waits until the output holds the text; true if it came within the timeout.</summary>
    public bool WaitFor(string text, float timeout)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            if (clock.Elapsed.TotalSeconds > timeout) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        try
        {
            process.StandardInput.WriteLine("quit");
            if (!process.WaitForExit(60000)) process.Kill();
        }
        catch (Exception)
        {
        }
    }
}
