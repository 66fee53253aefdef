namespace Tempo.Services;

/// <summary>
/// Store-screenshot mode, switched on by a flag file in a fixed folder. Auxiliary files beside
/// it turn on Pro and choose the UI language and the page that is opened.
/// </summary>
public static class ShotMode
{
    /// <summary>
    /// Fixed Windows folder; on other platforms every check reads as absent.
    /// </summary>
    private const string Dir = "C:\\caps\\";
    /// <summary>
    /// Read once at type load, so creating the flag later has no effect until restart.
    /// </summary>
    public static readonly bool Active = Exists("shotmode.flag");

    public static bool Pro => Active && Exists("shotpro.txt");

    /// <summary>
    /// An empty or missing language file falls back to "en-US".
    /// </summary>
    public static string Lang => Active ? (Read("shotlang.txt") ?? "en-US") : "";
    public static string Page => Active ? (Read("shotpage.txt") ?? "") : "";

    private static bool Exists(string name)
    {
        try { return OperatingSystem.IsWindows() && File.Exists(Dir + name); }
        catch { return false; }
    }

    private static string? Read(string name)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(Dir + name)) return null;
            var v = File.ReadAllText(Dir + name).Trim();
            return v.Length == 0 ? null : v;
        }
        catch { return null; }
    }
}
