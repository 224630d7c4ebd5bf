using System;
using System.Diagnostics;
using System.IO;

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
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5))) { process.Kill(true); throw new TimeoutException(output.Result); }
        return (process.ExitCode, output.Result + error.Result);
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
