/*
 * Turns second counts into clock strings and compact localized duration phrases, parses lenient
 * clock and count input back into integers, and formats dates for display. Clock output and
 * parsing use the invariant culture, while numbers and dates use L.Culture. Each date formatter
 * falls back to a fixed invariant pattern if culture-based formatting throws.
 */
using System.Globalization;

namespace Tempo.Services
{
    /// <summary>
    /// Locale-aware display formatting.
    /// Clock/parse stay invariant.
    /// </summary>
    public static class Fmt
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Clock(int seconds)
        {
            // Negative input shows as 0:00, and the hour field appears only when nonzero, e.g.
            // 3725 gives 1:02:05 and 125 gives 2:05.
            if (seconds < 0) seconds = 0;
            int h = seconds / 3600;
            int m = (seconds % 3600) / 60;
            int s = seconds % 60;
            return h > 0
                ? string.Create(Inv, $"{h}:{m:00}:{s:00}")
                : string.Create(Inv, $"{m}:{s:00}");
        }

        public static string ClockCeil(double seconds)
            => Clock((int)System.Math.Ceiling(System.Math.Max(0, seconds) - 1e-9));

        public static string ClockFloor(double seconds)
            => Clock((int)System.Math.Floor(System.Math.Max(0, seconds) + 1e-9));

        public static string Num(long n) => n.ToString("N0", L.Culture);

        /// <summary>Compact human duration used on badges and summaries.</summary>
        public static string Duration(int seconds)
        {
            if (seconds < 0) seconds = 0;
            if (seconds < 60) return L.F("DUR_S", Num(seconds));
            // Math.Round rounds halves to even, so 5430 s is 90.5 minutes, becomes 90, and shows
            // as 1 h 30 m; 3570 s rounds to 60 and takes the hour branch.
            int totalMinutes = (int)System.Math.Round(seconds / 60.0);
            if (totalMinutes < 60) return L.F("DUR_M", Num(totalMinutes));
            int h = totalMinutes / 60, m = totalMinutes % 60;
            return m == 0 ? L.F("DUR_H", Num(h)) : L.F("DUR_H_M", Num(h), Num(m));
        }

        /// <summary>
        /// Rounds the same way as Duration, with negatives treated as zero.
        /// </summary>
        public static int Minutes(int seconds) => (int)System.Math.Round(System.Math.Max(0, seconds) / 60.0);

        /// <summary>Lenient clock input: "25", "25:00", "1:20:00", "0.45", "0,45".</summary>
        public static bool TryParseClock(string? text, out int seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Dots and commas become colons, so "0.45" reads as 0:45, 45 seconds; a bare "25" is
            // 25 seconds.
            string[] parts = text.Trim().Replace(" ", "").Replace('.', ':').Replace(',', ':')
                .Split(':');
            if (parts.Length < 1 || parts.Length > 3) return false;
            long total = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0 && i > 0) return false;   // "25:" invalid
                if (parts[i].Length == 0) { total = 0; continue; } // ":25" treated as 0:25
                // NumberStyles.None accepts digits only, rejecting signs and inner spaces.
                if (!int.TryParse(parts[i], NumberStyles.None, Inv, out int v)) return false;
                if (i > 0 && v > 59) return false;                 // mm / ss must be < 60
                total = total * 60 + v;
            }
            // 359999 is 99:59:59, the largest value accepted.
            if (total > 359999) return false;
            seconds = (int)total;
            return true;
        }

        public static bool TryParseCount(string? text, out int value)
        {
            value = 0;
            return !string.IsNullOrWhiteSpace(text) &&
                   int.TryParse(text.Trim(), NumberStyles.None, Inv, out value);
        }

        public static string When(System.DateTime start)
        {
            var c = L.Culture;
            try
            {
                string time = start.ToString(c.DateTimeFormat.ShortTimePattern, c);
                // Dates within the last week, and any future date, show a weekday name instead of
                // a full date.
                if ((System.DateTime.Now.Date - start.Date).TotalDays < 7)
                    return start.ToString("ddd", c) + " " + time;
                return start.ToString(c.DateTimeFormat.ShortDatePattern, c) + " " + time;
            }
            catch { return start.ToString("yyyy-MM-dd HH:mm", Inv); }
        }

        public static string DayMonth(System.DateTime d)
        {
            var c = L.Culture;
            // Swaps the full month name for the abbreviated one.
            try { return d.ToString(c.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), c); }
            catch { return d.ToString("d MMM", Inv); }
        }

        public static string MonthYear(System.DateTime d)
        {
            var c = L.Culture;
            try { return d.ToString(c.DateTimeFormat.YearMonthPattern, c); }
            catch { return d.ToString("MMMM yyyy", Inv); }
        }
    }
}
