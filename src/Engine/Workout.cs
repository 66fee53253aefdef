using System;
using System.Collections.Generic;
using System.Linq;

namespace Tempo.Engine;

/// <summary>How the timer plays, and what the levels around it draw.</summary>
public enum WorkoutKind
{
    /// <summary>Prepare, work, rest, rounds, sets, cooldown.</summary>
    Simple,
    /// <summary>Blocks of work, rest and cooldown, each repeated.</summary>
    Custom
}

/// <summary>
/// What the timer is playing right now. One list of steps drives the
/// whole screen: the current one, the previous, the next, and the list
/// in the middle, because the user always sees the structure they wrote.
/// </summary>
public enum StepKind { Prepare, Work, Rest, SetRest, Cooldown }

/// <summary>One thing to do and how long to do it for.</summary>
public sealed class IntervalItem
{
    public string Name { get; set; } = "";
    public StepKind Kind { get; set; } = StepKind.Work;
    public int Seconds { get; set; } = 30;

    /// <summary>
    /// All members are value types or strings, so the copy has nothing shared.
    /// </summary>
    public IntervalItem Clone() => new IntervalItem
        { Name = Name, Kind = Kind, Seconds = Seconds };
}

/// <summary>
/// A group of intervals repeated together. The repeat count belongs to
/// the group and not to each interval, which is what lets a block ask
/// for five rounds of hard work followed by a long rest.
/// </summary>
public sealed class Block
{
    public string Name { get; set; } = "";
    public int Repeats { get; set; } = 1;
    public List<IntervalItem> Items { get; set; } = new List<IntervalItem>();

    public Block Clone() => new Block
    {
        Name = Name,
        Repeats = Repeats,
        Items = Items.Select(i => i.Clone()).ToList()
    };
}

/// <summary>A saved workout. Two shapes of the same idea share one type.</summary>
public sealed class Workout
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// Built-in workouts remember the template they came from.
    /// Empty for anything the user made.
    /// </summary>
    public string Template { get; set; } = "";
    public bool IsBuiltIn => Template.Length > 0;
    public WorkoutKind Kind { get; set; }

    // Simple shape: seconds
    public int Prepare { get; set; } = 10;
    public int Work { get; set; } = 30;
    public int Rest { get; set; } = 15;
    /// <summary>Cooldown at the very end. Zero means none.</summary>
    public int Cooldown { get; set; }
    public int Rounds { get; set; } = 8;
    public int Sets { get; set; } = 1;
    public int SetRest { get; set; } = 60;

    // Custom shape
    public List<Block> Blocks { get; set; } = new List<Block>();
    public bool Favorite { get; set; }
    public DateTime? LastUsed { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;

    /// <param name="newId">
    /// Starting a workout needs its own identity even when nothing has
    /// changed, otherwise saving would overwrite the one being played.
    /// </param>
    public Workout Clone(bool newId = true)
    {
        // A shallow copy; Blocks is replaced next so the copy does not share the block list.
        var w = (Workout)MemberwiseClone();
        w.Blocks = Blocks.Select(b => b.Clone()).ToList();
        if (newId)
        {
            w.Id = Guid.NewGuid().ToString("N");
            // Clearing Template makes IsBuiltIn false for the copy.
            w.Template = "";      // a copy is yours, not the stock it came from
            w.Created = DateTime.Now;
            w.LastUsed = null;
        }
        return w;
    }
}

public sealed record Step(
    StepKind Kind,
    string Name,
    int Seconds,
    int Round,          // 0 when there is no "round" to show
    int Rounds,
    int Set,
    int Sets);

/// <summary>
/// Turns a Workout into the flat list of steps the timer plays.
/// Pure and with no UI in it, so it is what the tests go over.
/// </summary>
public static class Planner
{
    /// <summary>
    /// Upper bound on the number of steps, so very large repeat counts
    /// cannot produce an endless plan.
    /// </summary>
    public const int MaxSteps = 5000;

    /// <param name="skipLastRest">
    /// When true, no rest follows the final work of the plan or of a set
    /// that is followed by a set rest.
    /// </param>
    public static List<Step> Expand(Workout w, bool skipLastRest = true)
    {
        // Sets and rounds below one are treated as one, so every plan has at least one work step.
        var steps = new List<Step>();
        int sets = Math.Max(1, w.Sets);

        if (w.Kind == WorkoutKind.Simple)
        {
            int rounds = Math.Max(1, w.Rounds);
            if (w.Prepare > 0) steps.Add(new Step(StepKind.Prepare, "", w.Prepare, 0, rounds, 1, sets));
            for (int s = 1; s <= sets && steps.Count < MaxSteps; s++)
            {
                for (int r = 1; r <= rounds && steps.Count < MaxSteps; r++)
                {
                    // Work is never shorter than one second, even when saved as zero.
                    steps.Add(new Step(StepKind.Work, "", Math.Max(1, w.Work), r, rounds, s, sets));
                    var lastRound = r == rounds;
                    // When a set rest follows, the round's own rest is always dropped.
                    var keepSetRest = lastRound && s < sets && w.SetRest > 0;
                    // The rest comes after the work and carries the same round number.
                    if (w.Rest > 0 && !(lastRound && (skipLastRest || keepSetRest)))
                        steps.Add(new Step(StepKind.Rest, "", w.Rest, r, rounds, s, sets));
                }
                // No set rest after the last set.
                if (s < sets && w.SetRest > 0)
                    steps.Add(new Step(StepKind.SetRest, "", w.SetRest, rounds, rounds, s, sets));
            }
        }
        else
        {
            // Items of zero or fewer seconds are dropped; a block repeated twice with [work, rest]
            // gives four items.
            var flat = new List<IntervalItem>();
            foreach (var b in w.Blocks)
                for (int i = 0; i < Math.Max(1, b.Repeats) && flat.Count < MaxSteps; i++)
                    flat.AddRange(b.Items.Where(x => x.Seconds > 0));
            // Counted over the whole flat list, so rounds span all blocks and repeats; a custom
            // workout with no work has zero.
            int rounds = flat.Count(x => x.Kind == StepKind.Work);
            if (w.Prepare > 0) steps.Add(new Step(StepKind.Prepare, "", w.Prepare, 0, rounds, 1, sets));
            for (int s = 1; s <= sets && steps.Count < MaxSteps; s++)
            {
                int last = flat.Count - 1;
                var keepSetRest = s < sets && w.SetRest > 0;
                if (skipLastRest || keepSetRest)
                    while (last >= 0 && flat[last].Kind != StepKind.Work) last--;
                int round = 0;
                for (int i = 0; i <= last && steps.Count < MaxSteps; i++)
                {
                    var it = flat[i];
                    // Every non-work item in a block plays as a Rest, including items marked
                    // Cooldown or Prepare.
                    var kind = it.Kind == StepKind.Work ? StepKind.Work : StepKind.Rest;
                    if (kind == StepKind.Work) round++;
                    // Steps before the first work show round 1.
                    steps.Add(new Step(kind, it.Name ?? "", it.Seconds, Math.Max(1, round), Math.Max(1, rounds), s, sets));
                }
                if (keepSetRest)
                    steps.Add(new Step(StepKind.SetRest, "", w.SetRest, rounds, rounds, s, sets));
            }
        }

        if (w.Cooldown > 0)
        {
            var last = steps.LastOrDefault();
            // Always added after MaxSteps is reached, so a capped plan still ends with its
            // cooldown.
            steps.Add(new Step(StepKind.Cooldown, "", w.Cooldown,
                last?.Rounds ?? 1, last?.Rounds ?? 1, sets, sets));
        }
        return steps;
    }

    public static int TotalSeconds(IEnumerable<Step> steps) =>
        steps.Sum(s => s.Seconds);

    /// <summary>Time spent actually working: the part that counts as exercise.</summary>
    public static int WorkSeconds(IEnumerable<Step> steps) =>
        steps.Where(s => s.Kind == StepKind.Work).Sum(s => s.Seconds);
}
