/*
 * Loads sample data for screenshot mode. Apply clones three templates with new ids, stars the
 * first clone and hands the list to WorkoutLibrary, then builds history from the same list and
 * hands it to HistoryStore. EditorWorkout and StartRunning read the list that Apply built, so
 * before Apply they give null and do nothing.
 */
using Tempo.Engine;
using Tempo.Models;
using Tempo.Services;

namespace Tempo;

/// <summary>
/// Sample workouts and history for screenshot mode. Held in memory only; nothing is saved.
/// </summary>
public static class DemoData
{
    static List<Workout> _workouts = new();

    public static void Apply()
    {
        _workouts = new[] { "circuit", "hiit4020", "boxing3" }.Select(key => Templates.Get(key).Clone(newId: true)).ToList();
        _workouts[0].Favorite = true;
        WorkoutLibrary.UseDemo(_workouts);

        var history = new List<HistoryEntry>();
        var today = DateTime.Now.Date;
        for (int day = 0; day < 24; day++)
        {
            // Two rest days a week keep the chart from looking flat.
            if (day % 7 is 2 or 5) continue;
            var w = _workouts[day % _workouts.Count];
            var steps = Planner.Expand(w, AppSettings.SkipLastRest);
            // Of the 24 days back, 7 are skipped, which leaves 17 entries. Workouts cycle by day %
            // 3, and start hours go 7, 12, 17: day 0 starts at 7:00, day 1 at 12:00, day 3 at
            // 7:00.
            history.Add(new HistoryEntry
            {
                Start = today.AddDays(-day).AddHours(7 + day % 3 * 5),
                Name = w.Name,
                TotalSeconds = Planner.TotalSeconds(steps),
                WorkSeconds = Planner.WorkSeconds(steps),
                Rounds = w.Rounds,
            });
        }
        HistoryStore.UseDemo(history);
    }

    public static Workout? EditorWorkout() => _workouts.FirstOrDefault();

    public static void StartRunning()
    {
        if (_workouts.Count < 2) return;
        var w = _workouts[1];
        Session.Load(w.Clone(newId: false), w.Id, remember: false, start: true);
    }
}
