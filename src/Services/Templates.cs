/*
 * Builds preset workouts from a fixed key list. Get maps a key to interval settings, builds the
 * workout with Simple or Circuit, then stamps its Id, Template and localized Name from the
 * resolved key.
 */
using Tempo.Engine;

namespace Tempo.Services;

/// <summary>Built-in workout templates — one-tap starting points.</summary>
public static class Templates
{
    public static readonly string[] Keys =
    {
        "tabata","hiit3030","hiit4020","hiit4515","emom10","emom20",
        "boxing3","boxing12","mma5","running","circuit","stretch",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Tabata" is not a key, and null returns false.
    /// </summary>
    public static bool IsKey(string key) => key != null && Keys.Contains(key);
    /// <summary>
    /// Key must be non-null; "hiit3030" gives "TPL_HIIT3030".
    /// </summary>
    public static string NameKey(string key) => "TPL_" + key.ToUpperInvariant();
    public static string DescriptionKey(string key) => "TPL_DESC_" + key.ToUpperInvariant();

    /// <summary>Builds a fresh (non-persisted) workout for a template.</summary>
    public static Workout Get(string key)
    {
        // Arguments are work seconds, rest seconds and rounds; unknown keys get the tabata values.
        Workout w = key switch
        {
            "tabata"     => Simple(20, 10, 8),
            "hiit3030"   => Simple(30, 30, 10),
            "hiit4020"   => Simple(40, 20, 10),
            "hiit4515"   => Simple(45, 15, 8),
            "emom10"     => Simple(60, 0, 10),
            "emom20"     => Simple(60, 0, 20),
            "boxing3"    => Simple(180, 60, 3),
            "boxing12"   => Simple(180, 60, 12),
            "mma5"       => Simple(300, 60, 5),
            "running"    => Simple(60, 120, 8),
            "circuit"    => Circuit(),
            "stretch"    => Simple(30, 10, 10),
            _            => Simple(20, 10, 8),
        };
        // An unknown key such as "foo" resolves to "tabata", so its Id and Template match the
        // tabata settings it received.
        w.Id = "tpl_" + (IsKey(key) ? key : "tabata");
        w.Template = IsKey(key) ? key : "tabata";
        w.Name = L.T(NameKey(w.Template));
        // A fixed, timeless creation date keeps equality/serialization stable.
        w.Created = new DateTime(2026, 1, 1);
        return w;
    }

    /// <summary>
    /// Every simple template shares a 10-second prepare, one set and no cooldown.
    /// </summary>
    static Workout Simple(int work, int rest, int rounds) => new()
    {
        Kind = WorkoutKind.Simple,
        Prepare = 10,
        Work = work, Rest = rest, Rounds = rounds,
        Sets = 1, SetRest = 60,
        Cooldown = 0,
    };

    static readonly string[] CircuitExercises =
    {
        "EX_JUMPING_JACKS", "EX_SQUATS", "EX_PUSHUPS", "EX_LUNGES", "EX_PLANK", "EX_BURPEES",
    };

    static Workout Circuit()
    {
        var block = new Block { Repeats = 3 };
        foreach (var name in CircuitExercises)
        {
            // Each exercise adds a 40-second work item and a 20-second rest item, so six exercises
            // give 12 items, with the block repeated 3 times.
            block.Items.Add(new IntervalItem { Name = L.T(name), Kind = StepKind.Work, Seconds = 40 });
            block.Items.Add(new IntervalItem { Name = L.T("NAME_REST"), Kind = StepKind.Rest, Seconds = 20 });
        }
        return new Workout
        {
            Kind = WorkoutKind.Custom,
            Prepare = 10, Rounds = 3, Sets = 1,
            SetRest = 60, Cooldown = 0,
            Blocks = new List<Block> { block },
        };
    }
}
