using System;

namespace Tempo.Models;

/// <summary>One recorded workout session.</summary>
public sealed class HistoryEntry
{
    /// <summary>
    /// A new GUID in "N" form: 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Start { get; set; } = DateTime.Now;
    public string Name { get; set; } = "";
    /// <summary>
    /// Planned length of the session in seconds, including rests.
    /// </summary>
    public int TotalSeconds { get; set; }
    /// <summary>Seconds actually spent on Work steps.</summary>
    public int WorkSeconds { get; set; }
    /// <summary>
    /// Defaults describe a finished session, so only an abandoned one has to set Completed and
    /// Percent.
    /// </summary>
    public bool Completed { get; set; } = true;
    /// <summary>Percent of the planned time that was completed.</summary>
    public int Percent { get; set; } = 100;
    public int Rounds { get; set; }
    /// <summary>True for sessions imported from a file.</summary>
    public bool Imported { get; set; }
}
