using System.Diagnostics;

// Tests share static state (Session, WorkoutLibrary, HistoryStore, L).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tempo.Tests;

/// <summary>Starts the app through the host, as the README's start command does, and types commands.</summary>
static class HostRun
{
    public static string NewData() => Directory.CreateTempSubdirectory("tempo-test-").FullName;

    public static string RunIn(string data, params string[] commands)
    {
        var dir = AppContext.BaseDirectory;
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = dir,
        };
        foreach (var a in new[] { Path.Combine(dir, "Tempo.Host.dll"), "--data", data })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        foreach (var c in commands) p.StandardInput.WriteLine(c);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "the app did not end");
        Assert.True(p.ExitCode == 0 && output.Length > 0, "the app failed: " + err.Result);
        return output;
    }

    public static string Run(params string[] commands) => RunIn(NewData(), commands);

    /// <summary>The text the last `show` printed for an id.</summary>
    public static string Value(string output, string id)
    {
        var line = output.Split('\n').Last(l => l.StartsWith(id + " ["));
        return line[(line.IndexOf("] ", StringComparison.Ordinal) + 2)..].TrimEnd('\r');
    }
}
