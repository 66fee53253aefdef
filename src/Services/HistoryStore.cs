using System.Globalization;
using System.Text;
using Tempo.Models;

namespace Tempo.Services;

/// <summary>
/// All state lives in one lazily loaded list behind Items. The first access reads the file, and
/// every later call works on that list.
/// </summary>
public static class HistoryStore
{
    private const string FileName = "history.json";

    // Free tier keeps only the most recent sessions for display.
    public const int FreeDays = 7;

    private static List<HistoryEntry>? _items;

    public static event Action? Changed;

    private static List<HistoryEntry> Items
    {
        get
        {
            if (_items is not null) return _items;
            // Screenshot mode keeps demo data only in memory. Never read the
            // real history in this mode and never save it back.
            if (ShotMode.Active) return _items = new List<HistoryEntry>();
            var loaded = JsonStore.Load<List<HistoryEntry>>(FileName);
            // Load returns null both when no file exists yet (first run) and when neither the file
            // nor its .bak could be parsed.
            if (loaded is null) SaveQueue.PreserveDamaged(FileName);
            loaded ??= new List<HistoryEntry>();
            // Defensive on every field: a partially hand-edited or
            // corrupted file must degrade gracefully, never crash the
            // whole screen. Blank ids get a fresh one.
            _items = loaded.Where(e => e is not null).ToList();
            foreach (var e in _items)
            {
                // Add, AddRange, Contains and Delete all match by Id, so a blank id would make a
                // session impossible to find. A replaced id only reaches disk with the next save.
                e.Id = string.IsNullOrWhiteSpace(e.Id) ? Guid.NewGuid().ToString("N") : e.Id;
                e.Name ??= "";
            }
            return _items;
        }
    }

    /// Screenshot support: swap in an in-memory demo list. It is never
    /// persisted, so history.json never gets touched.
    public static void UseDemo(List<HistoryEntry> demo) => _items = demo;

    /// <summary>
    /// Returns a new list, newest first, so callers can reorder or filter it without touching the
    /// store.
    /// </summary>
    public static List<HistoryEntry> All()
        => Items.OrderByDescending(e => e.Start).ToList();

    /// Entries limited to what this account is entitled to.
    public static List<HistoryEntry> Visible(bool pro)
    {
        var all = All();
        if (pro) return all;                               // Pro: full history
        // Today counts as the first day. With FreeDays = 7 the cut-off is midnight six days ago,
        // giving today plus the six days before.
        var from = DateTime.Now.Date.AddDays(-(FreeDays - 1));
        return all.Where(e => e.Start >= from).ToList();
    }

    public static int Count => Items.Count;

    /// Normal writes are flushed by Tempo's app-wide SaveQueue.
    /// Call writeNow only where data must survive immediately, e.g.
    /// just before a restart for a restore.
    public static void Add(HistoryEntry e, bool writeNow = false)
    {
        Items.Add(e);
        // The list is snapshotted with ToList, so later changes do not alter what is written or
        // queued. The writeNow result is not reported back.
        if (writeNow) { if (!ShotMode.Active) JsonStore.Save(FileName, Items.ToList()); }
        else SaveQueue.Enqueue(FileName, Items.ToList());
        Changed?.Invoke();
    }

    /// Ids that already exist are skipped, so a restore can never
    /// duplicate a session. Writes once, not per entry.
    public static bool AddRange(IEnumerable<HistoryEntry> entries)
    {
        // Because known grows as entries are added, duplicates inside the incoming batch are
        // skipped too, not only ids already stored.
        var known = new HashSet<string>(Items.Select(e => e.Id));
        int added = 0;
        foreach (var e in entries)
            if (known.Add(e.Id)) { Items.Add(e); added++; }
        // Nothing new means no write and no Changed event, and the call still counts as success.
        if (added == 0) return true;
        // Written at once, bypassing SaveQueue. On false the entries are still in memory, only the
        // file lags behind.
        bool saved = ShotMode.Active || JsonStore.Save(FileName, Items.ToList());
        Changed?.Invoke();
        return saved;
    }

    /// True if a session with this id is already present. Restore
    /// uses it to count skip-on-conflict ids as already satisfied;
    /// otherwise a valid backup whose ids all collide can never
    /// complete anywhere.
    public static bool Contains(string? id) => Items.Any(e => e.Id == id);

    public static void Delete(string id)
    {
        // RemoveAll already knows whether anything matched.
        if (Items.RemoveAll(e => e.Id == id) == 0) return;
        SaveQueue.Enqueue(FileName, Items.ToList());
        Changed?.Invoke();
    }

    public static DateTime WeekStart(DateTime d)
    {
        // First weekday comes from the active culture -> Mon-first or
        // Sun-first depending on the language.
        var first = L.Culture.DateTimeFormat.FirstDayOfWeek;
        // Days back to the culture's first weekday. With Monday first, a Wednesday (3) gives (3 -
        // 1 + 7) % 7 = 2, and a Sunday (0) gives 6.
        int shift = ((int)d.DayOfWeek - (int)first + 7) % 7;
        return d.Date.AddDays(-shift);
    }

    /// <summary>
    /// Half-open range [from, to), so a session at exactly midnight counts for the later day.
    /// Negative durations count as zero.
    /// </summary>
    private static int SecondsBetween(DateTime from, DateTime to)
        => Items.Where(e => e.Start >= from && e.Start < to)
                .Sum(e => Math.Max(0, e.TotalSeconds));

    /// Focus seconds for each day of the current week, from its first weekday.
    public static int[] ThisWeekSecondsByDay()
    {
        DateTime start = WeekStart(DateTime.Now);
        var r = new int[7];
        for (int i = 0; i < 7; i++)
            r[i] = SecondsBetween(start.AddDays(i), start.AddDays(i + 1));
        return r;
    }

    public static (int seconds, int count) ThisWeek()
    {
        DateTime start = WeekStart(DateTime.Now);
        var sel = Items.Where(e => e.Start >= start && e.Start < start.AddDays(7)).ToList();
        return (sel.Sum(e => Math.Max(0, e.TotalSeconds)), sel.Count);
    }

    public static int TotalSeconds(int? lastDays)
    {
        if (lastDays is null) return Items.Sum(e => Math.Max(0, e.TotalSeconds));
        // lastDays = 1 means today only and 7 means today plus the six days before. Null means all
        // time.
        var from = DateTime.Now.Date.AddDays(-(lastDays.Value - 1));
        return Items.Where(e => e.Start >= from).Sum(e => Math.Max(0, e.TotalSeconds));
    }

    public static int CountSince(int? lastDays)
    {
        if (lastDays is null) return Items.Count;
        var from = DateTime.Now.Date.AddDays(-(lastDays.Value - 1));
        return Items.Count(e => e.Start >= from);
    }

    /// Days in a row with at least one session.
    public static int CurrentStreak()
    {
        var days = new HashSet<DateTime>(Items.Select(e => e.Start.Date));
        var day = DateTime.Now.Date;
        if (!days.Contains(day)) day = day.AddDays(-1); // today not there yet: streak still alive
        int n = 0;
        while (days.Contains(day)) { n++; day = day.AddDays(-1); }
        return n;
    }

    public static int LongestStreak()
    {
        var days = Items.Select(e => e.Start.Date).Distinct().OrderBy(x => x).ToList();
        int best = 0, cur = 0; DateTime? prev = null;
        foreach (var d in days)
        {
            // Dates are distinct midnights, so a difference of exactly 1 means consecutive days.
            // Any gap restarts the run at 1.
            cur = prev is not null && (d - prev.Value).TotalDays == 1 ? cur + 1 : 1;
            best = Math.Max(best, cur); prev = d;
        }
        return best;
    }

    /// Focus seconds per week over the last x weeks (oldest to newest).
    public static List<(DateTime WeekStart, int Seconds)> LastWeeks(int weeks)
    {
        DateTime start = WeekStart(DateTime.Now);
        var list = new List<(DateTime, int)>();
        // Counts down so the list ends with the current week. A weeks value of zero or less yields
        // an empty list.
        for (int i = weeks - 1; i >= 0; i--)
        {
            var ws = start.AddDays(-7 * i);
            list.Add((ws, SecondsBetween(ws, ws.AddDays(7))));
        }
        return list;
    }

    /// Requested months, most recent first.
    public static List<(DateTime monthStart, int sessions, int totalSeconds)> Months(int months)
    {
        var cal = L.Culture.DateTimeFormat.Calendar;
        return Items.GroupBy(e =>
            {
                var d = e.Start;
                // Groups by the first day of the month in the culture's calendar, expressed as a
                // DateTime. If that conversion throws, the Gregorian month is used instead.
                try { return cal.ToDateTime(cal.GetYear(d), cal.GetMonth(d), 1, 0, 0, 0, 0); }
                catch { return new DateTime(d.Year, d.Month, 1); }
            })
            .OrderByDescending(g => g.Key).Take(months)
            .Select(g => (g.Key, g.Count(), g.Sum(e => Math.Max(0, e.TotalSeconds))))
            .ToList();
    }

    /// Longest single session. Prefers real (non-imported) sessions:
    /// an import can top the list with a session the user never
    /// actually ran, which would be a lie in the UI.
    public static HistoryEntry? Longest()
        => Items.Where(e => !e.Imported)
                .OrderByDescending(e => e.TotalSeconds).FirstOrDefault()
           ?? Items.OrderByDescending(e => e.TotalSeconds).FirstOrDefault();

    public static int BestWeekSeconds()
        => Items.GroupBy(e => WeekStart(e.Start))
                .Select(g => g.Sum(e => Math.Max(0, e.TotalSeconds))).DefaultIfEmpty(0).Max();

    public static int CompletedCount() => Items.Count(e => e.Completed);

    /// All sessions as CSV (export, user's data).
    public static string ToCsv()
    {
        var sb = new StringBuilder();
        // Header order must match the fields appended below. Invariant culture keeps dates and
        // numbers identical across UI languages.
        sb.Append("date,name,duration_s,work_s,rounds,completed\r\n");
        foreach (var e in All())
            sb.Append(e.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(e.Name)).Append(',')
              .Append(e.TotalSeconds.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(e.WorkSeconds.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(e.Rounds.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(e.Completed ? "true" : "false").Append("\r\n");
        return sb.ToString();
    }

    private static string Csv(string? s)
    {
        s ??= "";
        // Spreadsheets (Excel/Sheets) treat a cell starting with = + - @ as a
        // formula. Session names can carry a hand-edited formula; neutralise it
        // with a leading apostrophe so it is shown as text, never evaluated.
        if (s.Length > 0 && "=+-@".Contains(s[0])) s = "'" + s;
        // Cells with a separator, quote or line break are quoted and inner quotes doubled, so
        // a"b,c becomes "a""b,c".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
