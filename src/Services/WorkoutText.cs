using Tempo.Engine;

namespace Tempo.Services;

/// <summary>The words and numbers that describe a workout and its steps on screen.</summary>
public static class WorkoutText
{
    /// <summary>The phase, or the interval's own name where it has one.</summary>
    public static string PhaseName(Step s)
    {
        if (!string.IsNullOrWhiteSpace(s.Name)) return s.Name;
        return L.T(s.Kind switch
        {
            StepKind.Prepare => "PHASE_PREPARE",
            StepKind.Rest => "PHASE_REST",
            StepKind.SetRest => "PHASE_SETREST",
            StepKind.Cooldown => "PHASE_COOLDOWN",
            _ => "PHASE_WORK",
        });
    }

    /// <summary>The big label in the ring.</summary>
    public static string PhaseTitle(Step s) => PhaseName(s).ToUpper(L.Culture);

    /// <summary>
    /// Round r of n, with the set when there are several. Prepare (round 0) tells how many rounds
    /// lie ahead instead of naming a round.
    /// </summary>
    public static string RoundText(Step s, Workout w)
    {
        if (s.Round <= 0) return L.P(w.Kind == WorkoutKind.Custom ? "N_INTERVALS" : "N_ROUNDS", s.Rounds);
        var round = L.F(w.Kind == WorkoutKind.Custom ? "INTERVAL_OF_FMT" : "ROUND_OF_FMT", Fmt.Num(s.Round), Fmt.Num(s.Rounds));
        return s.Sets > 1 ? round + " · " + L.F("SET_OF_FMT", Fmt.Num(s.Set), Fmt.Num(s.Sets)) : round;
    }

    /// <summary>One line describing the plan.</summary>
    public static string Summary(Workout w)
    {
        var parts = new List<string>();
        if (w.Kind == WorkoutKind.Custom)
        {
            parts.Add(L.P("N_INTERVALS", w.Blocks.Sum(b => b.Items.Count)));
            parts.Add(L.F("REPEATS_FMT", Fmt.Num(w.Blocks.Count > 0 ? Math.Max(1, w.Blocks[0].Repeats) : 1)));
        }
        else
        {
            parts.Add(L.P("N_ROUNDS", Math.Max(1, w.Rounds)));
            parts.Add(L.F("WORK_FMT", Fmt.Duration(w.Work)));
            if (w.Rest > 0) parts.Add(L.F("REST_FMT", Fmt.Duration(w.Rest)));
        }
        if (w.Sets > 1) parts.Add(L.P("N_SETS", w.Sets));
        return string.Join(" · ", parts);
    }

    /// <summary>The length the timer will play, with the same last-rest rule as the session.</summary>
    public static int TotalSeconds(Workout w) => Planner.TotalSeconds(Planner.Expand(w, AppSettings.SkipLastRest));
}
