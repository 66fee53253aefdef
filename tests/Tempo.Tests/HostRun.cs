using System.Diagnostics;

// Tests share static state (Session, WorkoutLibrary, HistoryStore, L).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tempo.Tests;

/// <summary>Starts the app through the host, as the README's start command does, and types commands.</summary>
static class HostRun
{
    public static string NewData(string? preferences = null)
    {
        var data = Directory.CreateTempSubdirectory("tempo-test-").FullName;
        if (preferences is not null) File.WriteAllText(Path.Combine(data, "preferences.json"), preferences);
        return data;
    }

    /// <summary>
    /// A data folder whose stored Pro flags are on, as the app's own settings keep them: "is_pro",
    /// and "bp_cert_unlock", which the launch check reads.
    /// </summary>
    public static string ProData() => NewData("""{"is_pro":["Boolean","True"],"bp_cert_unlock":["String","1"]}""");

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
        Assert.True(p.ExitCode == 0, "the app failed: " + err.Result);
        return output;
    }

    public static string Run(params string[] commands) => RunIn(NewData(), commands);

    /// <summary>The text each `show` printed for an id, in order.</summary>
    public static string[] Values(string output, string id)
        => output.Split('\n').Where(l => l.StartsWith(id + " [")).Select(l => l[(l.IndexOf("] ", StringComparison.Ordinal) + 2)..]).ToArray();

    /// <summary>The text the last `show` printed for an id.</summary>
    public static string Value(string output, string id) => Values(output, id).Last();
}
