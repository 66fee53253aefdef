/*
 * Copies settings and per-day statistics from an older preference layout into the current one,
 * once per install. RunOnce copies legacy integer keys through CopyInt, which leaves alone any
 * setting whose new key already exists. It then scans 400 days of "stat_" keys through TryReadDay
 * and turns each day with activity into an imported history entry. MigratedV2 is set only after
 * those entries are stored, so any exception or failed save means the whole run happens again on
 * the next launch.
 */
using System.Globalization;
using Tempo.Models;
using Microsoft.Maui.Storage;

namespace Tempo.Services;

public static class Migration
{
    private const int StatDays = 400;

    public static void RunOnce()
    {
        // Screenshot mode and a migration that already finished both skip the whole run.
        if (ShotMode.Active || AppSettings.MigratedV2) return;
        try
        {
            var p = Preferences.Default;
            bool any = false;

            // Each result is OR-ed into any, so any is true once a legacy key was applied or found
            // already superseded by its new key.
            any |= CopyInt(p, "prep_sec", "q_prepare",
                v => AppSettings.QPrepare = Math.Clamp(v, 0, 600));
            any |= CopyInt(p, "work_sec", "q_work",
                v => AppSettings.QWork = Math.Clamp(v, 1, 5999));
            any |= CopyInt(p, "rest_sec", "q_rest",
                v => AppSettings.QRest = Math.Clamp(v, 0, 5999));
            any |= CopyInt(p, "rounds", "q_rounds",
                v => AppSettings.QRounds = Math.Clamp(v, 1, 99));
            // A legacy theme index outside 1-4 still counts for any but leaves Accent unchanged.
            any |= CopyInt(p, "theme_index", "accent",
                v => { if (v is >= 1 and <= 4) AppSettings.Accent = v; });

            var entries = new List<HistoryEntry>();
            var today = DateTime.Now.Date;
            var name = L.T("IMPORTED");
            var cur = CultureInfo.CurrentCulture;
            // i = 0 is today, and the last pass is 399 days back.
            for (int i = 0; i < StatDays; i++)
            {
                var d = today.AddDays(-i);
                var key = d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string? keyCur = null;
                // Formatting with the current culture can throw, or give another key when its
                // calendar differs. A throw leaves keyCur null, so only the invariant key is read.
                try { keyCur = d.ToString("yyyyMMdd", cur); } catch { }
                int sessions = 0, seconds = 0;
                bool found = false;
                // When the two keys differ, both are read and their counts summed. When they
                // match, the key is read once so the day is not counted twice.
                foreach (var k in keyCur != null && keyCur != key ? new[] { keyCur, key } : new[] { key })
                {
                    if (TryReadDay(p, "stat_" + k, out int s, out int sec))
                    {
                        // Negative stored values count as zero, and the sum is done in long and
                        // capped at int.MaxValue so it cannot overflow.
                        sessions = (int)Math.Min(
                            int.MaxValue, (long)sessions + Math.Max(0, s));
                        seconds = (int)Math.Min(
                            int.MaxValue, (long)seconds + Math.Max(0, sec));
                        found = true;
                    }
                }
                if (!found) continue;
                if (sessions <= 0 && seconds <= 0) continue;
                // The Id comes from the invariant date key, so a given day always gets the same
                // id.
                entries.Add(new HistoryEntry
                {
                    Id = "v1_" + key,
                    Start = d.AddHours(12),
                    Name = name,
                    TotalSeconds = seconds,
                    WorkSeconds = seconds,
                    Rounds = sessions,
                    Completed = true,
                    Percent = 100,
                    Imported = true,
                });
            }
            // Only fills LastWorkout when it is empty, so a remembered workout is kept.
            if ((any || entries.Count > 0) && string.IsNullOrEmpty(AppSettings.LastWorkout))
                AppSettings.LastWorkout = Session.QuickKey;

            if (entries.Count > 0 && !HistoryStore.AddRange(entries)) return; // damaged file: retry next launch
            AppSettings.MigratedV2 = true;
        }
        catch { }
    }

    private static bool SafeContains(IPreferences p, string key)
    {
        try { return p.ContainsKey(key); }
        catch { return false; }
    }

    private static bool TryReadDay(IPreferences p, string key, out int sessions, out int seconds)
    {
        sessions = seconds = 0;
        if (!SafeContains(p, key)) return false;
        string raw;
        try { raw = p.Get(key, "0|0") ?? "0|0"; }
        catch { return false; }
        var parts = raw.Split('|');
        // Requires exactly two pipe-separated invariant integers. "3" or "3|x" returns false, and
        // the caller ignores the outs then.
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sessions)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)) return false;
        return true;
    }

    /// <summary>
    /// Returns false when the legacy key is missing or unreadable, and true when it was applied or
    /// its new key already exists.
    /// </summary>
    private static bool CopyInt(IPreferences p, string key, string target, Action<int> apply)
    {
        if (!SafeContains(p, key)) return false;
        if (SafeContains(p, target)) return true; // an existing v2 value wins; nothing to do
        int v;
        // int.MinValue marks "no value", so a stored int.MinValue is treated as absent and not
        // applied.
        try { v = p.Get(key, int.MinValue); }
        catch
        {
            // When reading as an int throws, the value is read again as text, so a number stored
            // as a string such as "45" still migrates.
            try { if (!int.TryParse(p.Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return false; }
            catch { return false; } // damaged value: skipped
        }
        if (v == int.MinValue) return false;
        apply(v);
        return true;
    }
}
