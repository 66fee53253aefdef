/*
 * Checks the rules under the screens directly: step planning, the timer engine on a hand-moved
 * clock, clock text parsing, the workout library with its free limit, workout files, history
 * windows, streaks and CSV, migration of old settings, licence key refusal, plural categories,
 * demo data and workout texts. Classes that touch the stores call Env.Reset in their constructor,
 * which flushes pending saves, clears preferences and files and drops the in-memory lists so each
 * test starts empty. They share static state, which is why test parallelization is switched off
 * for the assembly.
 */
using Tempo.Engine;
using Tempo.Models;
using Tempo.Services;

namespace Tempo.Tests;

public class PlannerTests
{
    /// <summary>
    /// Work and rest stay at 20 s and 10 s, so only the structure changes between tests.
    /// </summary>
    static Workout Simple(int prepare = 0, int rounds = 3, int sets = 1, int setRest = 0, int cool = 0)
        => new() { Prepare = prepare, Work = 20, Rest = 10, Rounds = rounds, Sets = sets, SetRest = setRest, Cooldown = cool };

    [Fact]
    public void SimplePlanHasPrepareRestsAndSkipsTheLastRest()
    {
        // Left at its default, skipLastRest drops the rest after the last work: 3 rounds give 3
        // works and 2 rests, 5 + 60 + 20 = 85 s.
        var steps = Planner.Expand(Simple(prepare: 5));
        Assert.Equal(new[] { StepKind.Prepare, StepKind.Work, StepKind.Rest, StepKind.Work, StepKind.Rest, StepKind.Work },
            steps.Select(s => s.Kind));
        Assert.Equal(StepKind.Rest, Planner.Expand(Simple(), skipLastRest: false).Last().Kind);
        Assert.Equal(5 + 3 * 20 + 2 * 10, Planner.TotalSeconds(steps));
    }

    [Fact]
    public void SetRestReplacesTheLastRestOfASetAndCooldownEnds()
    {
        // In each set the rest after its last round becomes a SetRest, except after the final set,
        // which keeps its plain rest here and is followed by the cooldown.
        var steps = Planner.Expand(Simple(rounds: 2, sets: 2, setRest: 60, cool: 30), skipLastRest: false);
        Assert.Equal(new[] { StepKind.Work, StepKind.Rest, StepKind.Work, StepKind.SetRest, StepKind.Work, StepKind.Rest,
            StepKind.Work, StepKind.Rest, StepKind.Cooldown }, steps.Select(s => s.Kind));
        // steps[4] is the first work of the second set.
        Assert.Equal(2, steps[4].Set);
    }

    [Fact]
    public void CustomBlocksRepeatAndCountRounds()
    {
        // The zero-second item is dropped; with the last rest skipped, 2 repeats of squats and
        // rest give squats, rest, squats.
        var w = new Workout { Kind = WorkoutKind.Custom, Prepare = 0, Blocks =
        {
            new Block { Repeats = 2, Items = { new IntervalItem { Name = "Squats", Seconds = 30 },
                new IntervalItem { Kind = StepKind.Rest, Seconds = 15 }, new IntervalItem { Seconds = 0 } } },
        } };
        var steps = Planner.Expand(w);
        Assert.Equal(3, steps.Count);
        Assert.Equal("Squats", steps[2].Name);
        Assert.Equal((2, 2), (steps[2].Round, steps[2].Rounds));
    }

    [Fact]
    public void StepCapStopsHugePlansButKeepsTheCooldown()
    {
        // 99 rounds in 5000 sets would give hundreds of thousands of steps; the plan stops near
        // MaxSteps, up to three over, yet still ends with the cooldown.
        var steps = Planner.Expand(new Workout { Prepare = 0, Rounds = 99, Sets = 5000, SetRest = 5, Cooldown = 60 });
        Assert.InRange(steps.Count, Planner.MaxSteps, Planner.MaxSteps + 3);
        Assert.Equal(StepKind.Cooldown, steps.Last().Kind);
    }
}

public class TimerEngineTests
{
    double _now;
    readonly TimerEngine _e;
    readonly List<string> _events = new();

    public TimerEngineTests()
    {
        // The engine reads time from _now, so tests move the clock by hand and nothing depends on
        // real time.
        _e = new TimerEngine(() => _now);
        _e.Countdown += n => _events.Add("count" + n);
        _e.Halfway += () => _events.Add("half");
        _e.EndWarning += () => _events.Add("warn");
        _e.Finished += () => _events.Add("done");
        _e.StepStarted += s => _events.Add("step" + s.Kind);
    }

    void Run(double seconds)
    {
        // Advances in 0.25 s ticks, calling Tick after each, so events fire in the order the
        // engine sees them.
        for (var t = 0.0; t < seconds; t += 0.25) { _now += 0.25; _e.Tick(); }
    }

    [Fact]
    public void LongWorkCountsDownWithHalfwayAndWarningThenFinishes()
    {
        // A Step takes kind, name and seconds, then round, rounds, set and sets, as the
        // WorkoutText tests read them.
        _e.Load(new List<Step> { new(StepKind.Work, "", 30, 1, 1, 1, 1) });
        _e.Start();
        // 31 s of ticks runs past the 30 s step, so the finish event fires after the 3, 2, 1
        // countdown.
        Run(31);
        Assert.Equal(new[] { "stepWork", "half", "warn", "count3", "count2", "count1", "done" }, _events);
        Assert.True(_e.IsFinished);
        Assert.Equal(30, _e.WorkDone, 3);
    }

    [Fact]
    public void ShortWorkAndRestGetNoHalfwayOrWarning()
    {
        // At 12 s and 24 s neither step gets a halfway or end warning, yet each counts down from
        // 3, so count3 appears twice.
        _e.Load(new List<Step> { new(StepKind.Work, "", 12, 1, 1, 1, 1), new(StepKind.Rest, "", 24, 1, 1, 1, 1) });
        _e.Start();
        Run(37);
        Assert.DoesNotContain("half", _events);
        Assert.DoesNotContain("warn", _events);
        Assert.Equal(2, _events.Count(x => x == "count3"));
    }

    [Fact]
    public void NextPreviousAndSecondsMoveTheTimer()
    {
        // A 10 s prepare followed by 20 s work and 10 s rest, for two rounds.
        _e.Load(Planner.Expand(new Workout { Prepare = 10, Work = 20, Rest = 10, Rounds = 2 }));
        _e.Start();
        _e.Next();
        Assert.Equal(StepKind.Work, _e.Current!.Kind);
        _e.AddSeconds(10);
        Assert.Equal(30, _e.RemainingShown);
        // Taking off 100 s from 30 s does not go to zero or below; the step keeps 1 s.
        _e.AddSeconds(-100);
        Assert.Equal(1, _e.RemainingShown);
        _e.Previous();
        Assert.Equal(StepKind.Prepare, _e.Current!.Kind);
    }

    [Fact]
    public void PausedTimeIsNotCounted()
    {
        // 5 s run, then 100 s pass while paused, then 2 s more: 20 − 5 − 2 = 13 s left, so the
        // paused time is not counted.
        _e.Load(new List<Step> { new(StepKind.Work, "", 20, 1, 1, 1, 1) });
        _e.Start();
        Run(5);
        _e.Pause();
        _now += 100;
        _e.Tick();
        _e.Start();
        Run(2);
        Assert.Equal(13, _e.RemainingShown);
    }
}

public class FmtTests
{
    /// <summary>
    /// Bare seconds, hours:minutes:seconds (1:20:00 = 3600 + 1200 = 4800), a dot or comma as the
    /// separator ("0.45" is 45 s) and a leading colon are all accepted.
    /// </summary>
    [Theory]
    [InlineData("25", 25)]
    [InlineData("1:20:00", 4800)]
    [InlineData("0.45", 45)]
    [InlineData("0,45", 45)]
    [InlineData(":25", 25)]
    public void ParsesLenientClockInput(string text, int seconds)
    {
        Assert.True(Fmt.TryParseClock(text, out var v));
        Assert.Equal(seconds, v);
    }

    /// <summary>
    /// Refused: a trailing colon, a seconds field of 60, a negative number, 100 hours and
    /// non-digits.
    /// </summary>
    [Theory]
    [InlineData("25:")]
    [InlineData("1:60")]
    [InlineData("-5")]
    [InlineData("100:00:00")]
    [InlineData("a:b")]
    public void RefusesMalformedClockInput(string text) => Assert.False(Fmt.TryParseClock(text, out _));
}

public class WorkoutLibraryTests
{
    public WorkoutLibraryTests() => Env.Reset();

    static Workout New(string name) => new() { Name = name };

    [Fact]
    public void SavesAddsUpdatesAndStopsAtTheFreeLimit()
    {
        // Saving a copy with the same id updates instead of adding; the fourth new workout hits
        // the free limit of 3, but updating an existing one still works at the limit.
        var w = New("A");
        Assert.Equal(SaveResult.Added, WorkoutLibrary.Save(w));
        Assert.Equal(SaveResult.Updated, WorkoutLibrary.Save(w.Clone(newId: false)));
        WorkoutLibrary.Save(New("B"));
        WorkoutLibrary.Save(New("C"));
        Assert.Equal(SaveResult.Limit, WorkoutLibrary.Save(New("D")));
        Assert.Equal(SaveResult.Updated, WorkoutLibrary.Save(w.Clone(newId: false)));
        Assert.Equal(3, WorkoutLibrary.Count);
    }

    [Fact]
    public void SanitizeClampsAndGivesCustomWorkoutsWork()
    {
        // Sanitize fills the empty id, trims the name and cuts it to 60 characters, and raises
        // zero work to 1.
        var w = WorkoutLibrary.Sanitize(new Workout
        {
            Id = "", Name = "  " + new string('x', 80), Work = 0, Rounds = 500, Kind = WorkoutKind.Custom,
            Blocks = { new Block { Repeats = 4, Items = { new IntervalItem { Kind = StepKind.Cooldown, Seconds = 9000 } } } },
        });
        Assert.NotEmpty(w.Id);
        Assert.Equal(60, w.Name.Length);
        Assert.Equal(1, w.Work);
        // The custom workout's Rounds ends as 4, the block's repeat count, not the 500 given.
        Assert.Equal(4, w.Rounds);
        // The single cooldown item ends as a Work and a Rest item, the rest capped at 5999 s from
        // the 9000 given.
        Assert.Equal(new[] { StepKind.Work, StepKind.Rest }, w.Blocks[0].Items.Select(i => i.Kind));
        Assert.Equal(5999, w.Blocks[0].Items[1].Seconds);
    }

    [Fact]
    public void ImportStopsAtTheCapAndRenamesClashingIds()
    {
        var kept = New("Kept");
        WorkoutLibrary.Save(kept);
        // With one workout saved, the cap of 3 leaves room for two of the three imported.
        var added = WorkoutLibrary.Import(new[] { new Workout { Id = kept.Id, Name = "Same id", Favorite = true }, New("2"), New("3") });
        Assert.Equal(2, added);
        // The copy that reused the saved workout's id gets a new id and loses its favourite flag.
        var copy = WorkoutLibrary.Displayed()[1];
        Assert.NotEqual(kept.Id, copy.Id);
        Assert.False(copy.Favorite);
    }

    [Fact]
    public void IdsDatesAndFavouritesLastThroughAReloadFromDisk()
    {
        var w = New("Keep me");
        WorkoutLibrary.Save(w);
        WorkoutLibrary.ToggleFavorite(w.Id);
        var before = WorkoutLibrary.Find(w.Id)!;
        SaveQueue.Flush();
        // Flush writes pending saves to disk; clearing _items makes the next Find load the list
        // from the file again.
        typeof(WorkoutLibrary).GetField("_items", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, null);
        var after = WorkoutLibrary.Find(w.Id)!;
        Assert.Equal((before.Created, true), (after.Created, after.Favorite));
    }
}

public class WorkoutFilesTests
{
    public WorkoutFilesTests() => Env.Reset();

    [Fact]
    public void ExportThenParseKeepsThePlanAndDropsPersonalState()
    {
        // The circuit template exported and parsed back keeps its custom plan of 12 items but
        // drops the template link, favourite, last-used time and id.
        var w = Templates.Get("circuit");
        w.Favorite = true;
        w.LastUsed = DateTime.Now;
        var back = Assert.Single(WorkoutFiles.Parse(WorkoutFiles.Serialize(new[] { w })));
        Assert.Equal((WorkoutKind.Custom, 12, ""), (back.Kind, back.Blocks[0].Items.Count, back.Template));
        Assert.False(back.Favorite);
        Assert.Null(back.LastUsed);
        Assert.NotEqual(w.Id, back.Id);
    }

    [Fact]
    public void ParsesBareArraysAndSingleWorkoutsAndRejectsJunk()
    {
        // A bare array, a single object with capitalized keys, a wrapper whose only workout has no
        // blocks, non-JSON text and a number: only the first two give workouts.
        Assert.Equal(2, WorkoutFiles.Parse("""[{"name":"a"},{"name":"b","kind":"Simple"}]""").Count);
        Assert.Equal("solo", Assert.Single(WorkoutFiles.Parse("""{"Name":"solo","Work":40}""")).Name);
        Assert.Empty(WorkoutFiles.Parse("""{"workouts":[{"kind":"Custom","blocks":[]}]}"""));
        Assert.Empty(WorkoutFiles.Parse("not json"));
        Assert.Empty(WorkoutFiles.Parse("42"));
    }
}

public class HistoryStoreTests
{
    public HistoryStoreTests() => Env.Reset();

    /// <summary>
    /// Each entry starts at 9:00 on a day n days back and lasts 600 s.
    /// </summary>
    static HistoryEntry At(int daysAgo, string name = "x") => new() { Start = DateTime.Now.Date.AddDays(-daysAgo).AddHours(9), Name = name, TotalSeconds = 600 };

    [Fact]
    public void FreeSeesSevenDaysAndProSeesAll()
    {
        // Free history covers today and the six days before it, so 0 and 6 days ago count and 7
        // and 30 don't; two entries make 1200 s.
        HistoryStore.AddRange(new[] { At(0), At(6), At(7), At(30) });
        Assert.Equal(2, HistoryStore.Visible(pro: false).Count);
        Assert.Equal(4, HistoryStore.Visible(pro: true).Count);
        Assert.Equal(1200, HistoryStore.TotalSeconds(7));
    }

    [Fact]
    public void StreaksCountDaysInARow()
    {
        // Days 1 to 3 run in a row, the second entry on day 2 counting once, so the current streak
        // is 3 with nothing today; days 5 to 8 make the longest, 4.
        HistoryStore.AddRange(new[] { At(1), At(2), At(2), At(3), At(5), At(6), At(7), At(8) });
        Assert.Equal(3, HistoryStore.CurrentStreak());
        Assert.Equal(4, HistoryStore.LongestStreak());
    }

    [Fact]
    public void CsvNeutralizesFormulasAndQuotes()
    {
        // A name starting with = gets an apostrophe in front, its quotes doubled and the field
        // quoted; row 1 is the first after the header.
        HistoryStore.Add(At(0, "=HYPERLINK(\"x\")"));
        var line = HistoryStore.ToCsv().Split("\r\n")[1];
        Assert.Contains(",\"'=HYPERLINK(\"\"x\"\")\",600,", line);
    }
}

public class MigrationTests
{
    public MigrationTests() => Env.Reset();

    [Fact]
    public void V1ValuesLandInTheQuickSetupAndHistoryOnce()
    {
        var p = Preferences.Default;
        // 500 rounds are clamped to 99, the theme index becomes the accent, and today's "3|900"
        // stat turns into one imported entry of 900 s and 3 rounds.
        p.Set("prep_sec", 20);
        p.Set("rounds", 500);
        p.Set("theme_index", 2);
        p.Set("stat_" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), "3|900");
        Migration.RunOnce();
        Assert.Equal((20, 99, 2), (AppSettings.QPrepare, AppSettings.QRounds, AppSettings.Accent));
        Assert.Equal(Session.QuickKey, AppSettings.LastWorkout);
        var entry = Assert.Single(HistoryStore.All());
        Assert.Equal((900, 3, true), (entry.TotalSeconds, entry.Rounds, entry.Imported));
        // Even with the done flag cleared, a second run must not add the entry again.
        AppSettings.MigratedV2 = false;
        Migration.RunOnce();
        Assert.Equal(1, HistoryStore.Count);
    }
}

public class LicenseTests
{
    public LicenseTests() => Env.Reset();

    [Theory]
    [InlineData("")]
    [InlineData("hello")]
    [InlineData("BPL1-abc")]
    [InlineData("BPL1-eyJwIjoidGVtcG8iLCJrIjoicHJvIn0.AAAA")]
    // A well-formed payload with a 64-byte signature that the shop never made.
    [InlineData("BPL1-eyJwIjoidGVtcG8iLCJrIjoicHJvIiwiZSI6ImFAYi5jIiwidiI6MX0.AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyAhIiMkJSYnKCkqKywtLi8wMTIzNDU2Nzg5Ojs8PT4_QA")]
    public void MalformedAndForgedKeysAreRefusedAndProStaysOff(string key)
    {
        // Each key, blank, short, unsigned or with a signature that does not check out, must leave
        // Pro off in both ProManager and WebLicense.
        Assert.False(ProManager.ActivateKey(key));
        Assert.False(ProManager.IsPro);
        Assert.False(WebLicense.HasValidKey);
    }
}

public class PluralTests
{
    [Fact]
    public void PicksCldrCategories()
    {
        // Russian picks one for 1 and 21, few for 3 and 22, many for 5 and 11; Arabic uses all six
        // categories; Slovenian looks at the last two digits, so 101 is one and 202 is two; French
        // treats 0 like 1.
        Assert.Equal(new[] { "one", "few", "many", "many", "one", "few" },
            new long[] { 1, 3, 5, 11, 21, 22 }.Select(n => Plural.Category("ru", n)));
        Assert.Equal(new[] { "zero", "one", "two", "few", "many", "other" },
            new long[] { 0, 1, 2, 5, 11, 100 }.Select(n => Plural.Category("ar", n)));
        Assert.Equal(new[] { "one", "two", "few", "other" }, new long[] { 101, 202, 3, 5 }.Select(n => Plural.Category("sl", n)));
        Assert.Equal(new[] { "one", "one", "other" }, new long[] { 0, 1, 2 }.Select(n => Plural.Category("fr", n)));
    }
}

public class DemoDataTests
{
    [Fact]
    public void ScreenshotDataStaysInMemoryAndRuns()
    {
        // DemoData fills the library and history for screenshots but must write neither file,
        // which the check after Flush confirms.
        var data = Env.Reset();
        DemoData.Apply();
        Assert.Equal(3, WorkoutLibrary.Count);
        Assert.True(HistoryStore.Count > 10);
        Assert.Equal(DemoData.EditorWorkout(), WorkoutLibrary.Displayed()[0]);
        DemoData.StartRunning();
        Assert.True(Session.Engine.IsRunning);
        Assert.Equal(WorkoutLibrary.Displayed()[1].Id, Session.Key);
        SaveQueue.Flush();
        Assert.DoesNotContain(Directory.GetFiles(data), f => f.EndsWith("workouts.json") || f.EndsWith("history.json"));
        // Stops the demo workout so the running engine in the shared Session does not reach the
        // next test.
        Session.Engine.Reset();
    }
}

public class WorkoutTextTests
{
    public WorkoutTextTests() => Env.Reset();

    [Fact]
    public void RoundsSetsAndPrepareReadRight()
    {
        var simple = new Workout { Rounds = 3, Sets = 2, Work = 30, Rest = 0 };
        // A prepare step shows only the round count; a work step shows its round and set.
        Assert.Equal("3 rounds", WorkoutText.RoundText(new Step(StepKind.Prepare, "", 10, 0, 3, 1, 2), simple));
        Assert.Equal("Round 2 of 3 · Set 1 of 2", WorkoutText.RoundText(new Step(StepKind.Work, "", 30, 2, 3, 1, 2), simple));
        var custom = Templates.Get("circuit");
        // The circuit template's second planned step is its first interval.
        Assert.Equal("Interval 1 of 18", WorkoutText.RoundText(Planner.Expand(custom)[1], custom));
        Assert.Equal(("Squats", "GET READY"), (WorkoutText.PhaseName(new Step(StepKind.Work, "Squats", 1, 1, 1, 1, 1)),
            WorkoutText.PhaseTitle(new Step(StepKind.Prepare, "", 1, 0, 1, 1, 1))));
        Assert.Equal("3 rounds · 30 s work · 2 sets", WorkoutText.Summary(simple));
        Assert.Equal("12 intervals · × 3", WorkoutText.Summary(custom));
    }

    [Fact]
    public void TotalFollowsTheLastRestSetting()
    {
        var w = new Workout { Prepare = 0, Work = 20, Rest = 10, Rounds = 2 };
        // With the last rest skipped, two rounds give 2 × 20 + 10 = 50 s; keeping it adds the
        // second 10 s rest for 60 s.
        Assert.Equal(50, WorkoutText.TotalSeconds(w));
        AppSettings.SkipLastRest = false;
        Assert.Equal(60, WorkoutText.TotalSeconds(w));
    }
}
