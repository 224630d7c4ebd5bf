using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// Runs the start (stubs/UnityPlayer, as built with the solution) as its own process with its own
/// HOME, feeding it command lines on standard input; a second run may keep the same HOME.
/// </summary>
public sealed class PlayerProcess : IDisposable
{
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "ixdeza-start-" + Guid.NewGuid().ToString("N"));

    public PlayerProcess() => Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));

    public (int ExitCode, string Output) Run(string input, params string[] args)
    {
        using var process = Start(args);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5))) { process.Kill(true); throw new TimeoutException(output.Result); }
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>Sends <paramref name="input"/> and reads the output up to the end of the next `screen`.</summary>
    public static string Screen(Process process, string input)
    {
        process.StandardInput.Write(input + "screen\n");
        process.StandardInput.Flush();
        var text = new System.Text.StringBuilder();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && line != "--") text.AppendLine(line);
        return text.ToString();
    }

    /// <summary>
    /// Lets frames pass, 300 at a time, until the output shows <paramref name="text"/> (the world's
    /// generation takes frames as the machine allows); returns the output read.
    /// </summary>
    public static string WaitFor(Process process, string text, int maxFrames = 60_000)
    {
        var read = new System.Text.StringBuilder();
        for (int frames = 0; frames < maxFrames && !read.ToString().Contains(text); frames += 300) read.Append(Screen(process, "wait 300\n"));
        return read.ToString();
    }

    /// <summary>Sends the last input, lets the program end and returns its exit code and the rest of its output.</summary>
    public static (int ExitCode, string Output) Finish(Process process, string input)
    {
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Sends <paramref name="input"/> and leaves the input open.</summary>
    public static Process Send(Process process, string input)
    {
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
        return process;
    }

    /// <summary>Sends <paramref name="input"/> and reads the output up to the next `aim` line, which it returns.</summary>
    public static string Aim(Process process, string input = "")
    {
        Send(process, input);
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("aim ")) { }
        return line ?? "";
    }

    /// <summary>Hits until the aimed cell changes from <paramref name="aimed"/> (at most 20 times); returns the cell aimed at last.</summary>
    public static string HitUntilChanged(Process process, string aimed)
    {
        string now = aimed;
        for (int i = 0; i < 20 && now == aimed; i++) now = Aim(process, "mouse left\nrun 0.5\naim\n");
        return now;
    }

    /// <summary>A loopback UDP port that nothing holds.</summary>
    public static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>The command line of a client of <paramref name="pack"/> that joins the server on this machine.</summary>
    public static string[] Client(int port, string pack) =>
        new[] { "--ixdeza-network-role=client", "--ixdeza-network-address=localhost", "--ixdeza-network-port=" + port, "--ixdeza-pack=" + pack };

    /// <summary>
    /// Starts a dedicated server of <paramref name="pack"/> on loopback that runs <paramref name="seconds"/>
    /// and returns once it is ready; the rest of its log is read away so that it never waits on a full pipe.
    /// </summary>
    public Process StartServer(int port, string pack, int seconds, params string[] more)
    {
        var server = Start(new[] { "-batchmode", "--ixdeza-network-role=server", "--ixdeza-network-bind=localhost",
            "--ixdeza-network-port=" + port, "--ixdeza-pack=" + pack }.Concat(more).ToArray());
        Send(server, "run " + seconds + "\n");
        string? line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("IxdeZa production network server ready")) { }
        Assert.NotNull(line);
        _ = server.StandardOutput.ReadToEndAsync();
        _ = server.StandardError.ReadToEndAsync();
        return server;
    }

    public Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(PlayerDll());
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment.Remove("XDG_CONFIG_HOME");
        return Process.Start(start)!;
    }

    static string PlayerDll()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            if (!File.Exists(Path.Combine(d.FullName, "IxdeZa.sln"))) continue;
            foreach (string config in new[] { "Debug", "Release" })
            {
                string dll = Path.Combine(d.FullName, "stubs", "UnityPlayer", "bin", config, "net10.0", "UnityPlayer.dll");
                if (File.Exists(dll)) return dll;
            }
        }
        throw new FileNotFoundException("UnityPlayer.dll is not built.");
    }

    public void Dispose()
    {
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
