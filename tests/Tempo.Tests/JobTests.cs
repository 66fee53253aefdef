/*
 * Drives the app end to end: each test starts the host process through HostRun, types commands
 * (show, click, type, toggle, slide, pick, key, wait, quit) and checks the text that `show`
 * printed for control ids. Several tests run the app more than once on the same data folder, so a
 * later run can only pass if the earlier one stored the workout, setting, history entry or file.
 * NewData gives each run sequence a fresh folder, and ProData starts from one whose Pro flags are
 * already stored. The waits are in real seconds, so the timer checks leave slack around them.
 */
namespace Tempo.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the app as the host starts it.</summary>
public class JobTests
{
    /// <summary>
    /// The first overload reads the last `show` of an id; the second picks one `show` by its
    /// zero-based position among those that printed the id, so 0 is the earliest.
    /// </summary>
    static string V(string output, string id) => HostRun.Value(output, id);
    static string V(string output, string id, int show) => HostRun.Values(output, id)[show];

    [Fact]
    public void StartShowsTimerPageWithRailAndLoadsTheLastWorkout()
    {
        var data = HostRun.NewData();
        // The only `show` comes before the clicks, so the workouts tried later don't appear in
        // this output.
        var o = HostRun.RunIn(data, "show", "click Nav_Workouts", "click Tpl_Start_emom10", "quit");
        foreach (var id in new[] { "Nav_Timer", "Nav_Workouts", "Nav_History", "Nav_Settings", "Nav_Pro", "Tm_StartPause", "Tm_Phase" })
            Assert.Contains(id + " [", o);
        Assert.StartsWith("Tabata", V(o, "Tm_Workout"));
        // This second run on the same folder clicks nothing, so "EMOM 10" there can only come from
        // the app remembering the workout loaded in the first run.
        Assert.StartsWith("EMOM 10", V(HostRun.RunIn(data, "show"), "Tm_Workout"));
    }

    [Fact]
    public void QuickSetupUpdatesTotalIsRememberedAndSavesAsWorkout()
    {
        var data = HostRun.NewData();
        // Prepare typed as 0 shows as OFF; two rounds of 0:25 work with no rest and no prepare add
        // up to the 0:50 total.
        var o = HostRun.RunIn(data, "click Q_Work_Plus", "type Q_Prepare_Value 0", "type Q_Rest_Value 0", "type Q_Rounds_Value 2", "show");
        Assert.Equal(("OFF", "0:25", "OFF"), (V(o, "Q_Prepare_Value"), V(o, "Q_Work_Value"), V(o, "Q_Rest_Value")));
        Assert.Equal("Total 0:50", V(o, "Q_Total"));
        // A new run on the same folder shows the quick values kept from the last one, and Q_Save
        // opens the editor on a new workout.
        o = HostRun.RunIn(data, "show", "click Q_Save", "show");
        Assert.Equal("0:25", V(o, "Q_Work_Value"));
        Assert.Equal("New workout", V(o, "Ed_Title"));
        // Loading a template and going back with Tm_UseQuick must bring back the stored quick
        // timer, still 0:50 long.
        o = HostRun.RunIn(data, "click Nav_Workouts", "click Tpl_Start_circuit", "click Tm_Reset", "click Tm_UseQuick", "show");
        Assert.Equal("Quick timer · 0:50", V(o, "Tm_Workout"));
    }

    [Fact]
    public void RunningWorkoutCountsDownAndIsControlled()
    {
        // Output indexes: show 0 after the 1.6 s wait, 1 after +10, 2 after Next, 3 after Previous
        // and a pause, 4 after Reset.
        var o = HostRun.Run("type Q_Prepare_Value 0", "click Tm_StartPause", "wait 1.6", "show", "click Tm_Plus10", "show",
            "click Tm_Next", "show", "click Tm_Prev", "click Tm_StartPause", "show", "click Tm_Reset", "show");
        // 20 s of work minus 1.6 s leaves 18.4 s, which displays as 0:19.
        Assert.Equal(("WORK", "0:19", "Pause"), (V(o, "Tm_Phase", 0), V(o, "Tm_Time", 0), V(o, "Tm_StartPause", 0)));
        Assert.Equal("Round 1 of 8", V(o, "Tm_Round", 0));
        Assert.Equal("0:29", V(o, "Tm_Time", 1));
        Assert.Equal("REST", V(o, "Tm_Phase", 2));
        Assert.Equal(("WORK", "Resume"), (V(o, "Tm_Phase", 3), V(o, "Tm_StartPause", 3)));
        // After Reset the quick default of 8 rounds with no prepare totals 8 × 20 + 7 × 10 = 230
        // s, or 3:50, because the last rest is skipped.
        Assert.Equal(("Start", "0:00 elapsed · 3:50 left"), (V(o, "Tm_StartPause", 4), V(o, "Tm_Total", 4)));
        // The host prints platform calls as bracketed lines, so the screen being kept on while
        // running shows up in the output.
        Assert.Contains("[display] keep screen on: on", o);
    }

    [Fact]
    public void CuesPlayAndSpeakUntilMuted()
    {
        // A 4 s prepare with a 5 s wait covers the spoken countdown and the switch into work.
        var o = HostRun.Run("type Q_Prepare_Value 4", "click Tm_StartPause", "wait 5");
        Assert.Contains("[voice en-US] Get ready", o);
        Assert.Contains("[voice en-US] 3", o);
        Assert.Contains("[voice en-US] Work", o);
        Assert.Contains("[sound] 844 bytes at volume 0.80", o);
        // M is pressed before the start, so nothing in this run may produce a voice or sound line.
        var muted = HostRun.Run("key M", "type Q_Prepare_Value 4", "click Tm_StartPause", "wait 2");
        Assert.DoesNotContain("[voice", muted);
        Assert.DoesNotContain("[sound]", muted);
    }

    [Fact]
    public void CuesFollowTheirSettings()
    {
        // The same 4 s prepare that spoke and beeped in the cue test must stay silent once both
        // settings are off.
        var o = HostRun.Run("click Nav_Settings", "toggle St_Beeps", "toggle St_Voice", "click Nav_Timer", "type Q_Prepare_Value 4",
            "click Tm_StartPause", "wait 5");
        Assert.DoesNotContain("[sound]", o);
        Assert.DoesNotContain("[voice", o);
    }

    [Fact]
    public void FinishedWorkoutShowsCompletionAddsHistoryAndRepeats()
    {
        var data = HostRun.NewData();
        // A 2 s single round with no prepare finishes within each 3 s wait; Tm_DoneAgain runs it a
        // second time, and after auto-repeat is on, the extra 4 s wait passes the announced
        // restart.
        var o = HostRun.RunIn(data, "type Q_Prepare_Value 0", "type Q_Work_Value 2", "type Q_Rounds_Value 1", "click Tm_StartPause",
            "wait 3", "show", "click Tm_DoneAgain", "wait 3", "click Tm_DoneClose", "click Nav_Settings", "toggle St_AutoRepeat",
            "click Nav_Timer", "click Tm_StartPause", "wait 3", "show", "wait 4", "show");
        Assert.Equal(("Workout complete", "0:02", "0:02", "1"), (V(o, "Tm_Done", 0), V(o, "Tm_DoneTotal", 0), V(o, "Tm_DoneWork", 0), V(o, "Tm_DoneRounds", 0)));
        // Values matches "Tm_Done [" only, so Tm_DoneTotal and the like are not counted; the
        // completion sheet appears in shows 0 and 1, not in show 2 after the restart.
        Assert.Equal(2, HostRun.Values(o, "Tm_Done").Length);
        Assert.Contains("- [label] Auto-repeat is on: starting again in 4 seconds", o);
        Assert.Equal(("Start", "Pause"), (V(o, "Tm_StartPause", 1), V(o, "Tm_StartPause", 2)));
        // A new run on the same folder reads the history the first run saved; three finished runs
        // give at least three rows.
        var h = HostRun.RunIn(data, "click Nav_History", "show");
        Assert.Contains("Quick timer · 0:02 · Completed", V(h, "Hi_Row_2"));
    }

    [Fact]
    public void StoppingAfterAMinuteOfWorkRecordsAPartialEntry()
    {
        // 62 s of a 2:00 work step passes the minute of work needed before Reset records a partial
        // entry.
        var o = HostRun.Run("type Q_Prepare_Value 0", "type Q_Work_Value 2:00", "click Tm_StartPause", "wait 62", "click Tm_Reset",
            "show", "click Nav_History", "show");
        // The percentage depends on timing, so only its shape is checked.
        Assert.Matches(@"Stopped at \d+% — saved to history", V(o, "Toast"));
        Assert.Contains("Quick timer · 1:0", V(o, "Hi_Row_0"));
    }

    [Fact]
    public void TemplatesStartOrBecomeOwnWorkouts()
    {
        // Customizing the circuit template twice and saving each time must give two separate
        // workouts.
        var o = HostRun.Run("click Nav_Workouts", "click Tpl_Start_boxing3", "show", "click Tm_Reset", "click Nav_Workouts",
            "click Tpl_Custom_circuit", "click Ed_Save", "show", "click Tpl_Custom_circuit", "click Ed_Save", "show");
        // Starting a template begins it at once, so the first show sees it running in its prepare
        // phase.
        Assert.Equal(("Pause", "GET READY"), (V(o, "Tm_StartPause"), V(o, "Tm_Phase")));
        Assert.StartsWith("Boxing, 3 rounds", V(o, "Tm_Workout"));
        Assert.Equal("Edit Bodyweight circuit", V(o, "Wk_Edit_0", 0));
        // each customized copy is a workout of its own
        Assert.Equal(("Workout saved", "2 of 3"), (V(o, "Toast"), V(o, "Wk_Count")));
    }

    [Fact]
    public void OwnWorkoutsAreEditedKeptLimitedAndDeleted()
    {
        var data = HostRun.NewData();
        // "type Ed_Name  " sets the name to a blank, so the first save fails with the name error
        // before the name is typed properly.
        var o = HostRun.RunIn(data, "click Nav_Workouts", "click Wk_New", "type Ed_Name  ", "click Ed_Save", "show",
            "type Ed_Name Legs", "click Ed_AddWork", "type Ed_Item2_Name Squats", "click Ed_Save", "click Wk_Edit_0",
            "type Ed_Name Legs II", "click Ed_Save", "show", "click Wk_Start_0", "click Tm_Reset", "click Tm_EditLoaded", "show");
        Assert.Equal("Give the workout a name", V(o, "Ed_Error"));
        Assert.Equal(("Edit Legs II", "Workout updated", "1 of 3"), (V(o, "Wk_Edit_0", 0), V(o, "Toast", 0), V(o, "Wk_Count", 1)));
        Assert.Equal(("Edit workout", "Legs II"), (V(o, "Ed_Title"), V(o, "Ed_Name")));
        // A second run adds three more templates to the one saved workout; the third save passes
        // the free limit of 3 and opens the Pro sheet, and Pro_StartUnsaved then runs that workout
        // without keeping it.
        o = HostRun.RunIn(data, "show", "click Nav_Workouts", "click Tpl_Custom_tabata", "click Ed_Save", "click Tpl_Custom_emom10",
            "click Ed_Save", "click Tpl_Custom_stretch", "click Ed_Save", "show", "click Pro_StartUnsaved", "show");
        Assert.StartsWith("Legs II", V(o, "Tm_Workout", 0));
        Assert.Equal("The free version keeps 3 workouts.", V(o, "Pro_Reason"));
        Assert.Equal(("Pause", "Stretching · 6:40"), (V(o, "Tm_StartPause"), V(o, "Tm_Workout")));
        // A third run deletes the workout only after Cf_Yes confirms.
        o = HostRun.RunIn(data, "click Nav_Workouts", "click Wk_Delete_0", "show", "click Cf_Yes", "show");
        Assert.Equal("Delete “Legs II”? This can't be undone.", V(o, "Cf_Message"));
        Assert.Equal(("2 of 3", "Workout deleted"), (V(o, "Wk_Count"), V(o, "Toast")));
    }

    [Fact]
    public void FavouritesImportAndExportAskForProOnFreeAndWorkWithPro()
    {
        // On the free plan both the favourite and the import open the Pro sheet; Pro_Close in
        // between lets the second reason print too.
        var o = HostRun.Run("click Nav_Workouts", "click Tpl_Custom_tabata", "click Ed_Save", "click Wk_Fav_0", "show",
            "click Pro_Close", "click Wk_Import", "show");
        Assert.Equal(new[] { "Favourites come with Pro.", "Importing workouts comes with Pro." }, HostRun.Values(o, "Pro_Reason"));
        var data = HostRun.ProData();
        // With the Pro flags stored, pinning works and export writes a file into the data folder's
        // saved subfolder, read back here through WorkoutFiles.Parse.
        o = HostRun.RunIn(data, "click Nav_Workouts", "click Tpl_Custom_tabata", "click Ed_Save", "click Wk_Fav_0",
            "click Wk_Export_0", "show", "click Wk_Import", "show");
        Assert.Equal("Unpin Tabata", V(o, "Wk_Fav_0"));
        Assert.Equal("Import failed", V(o, "Toast"));
        var file = Assert.Single(Directory.GetFiles(Path.Combine(data, "saved")));
        Assert.Equal("Tabata.tempo.json", Path.GetFileName(file));
        Assert.Equal("Tabata", Assert.Single(Tempo.Services.WorkoutFiles.Parse(File.ReadAllText(file))).Name);
    }

    [Fact]
    public void HistoryShowsTilesAndDeletesEntriesAndProAddsInsights()
    {
        // One finished quick run of a single 1 s round with no prepare, reused for the free and
        // the Pro check.
        var run = new[] { "type Q_Prepare_Value 0", "type Q_Work_Value 1", "type Q_Rounds_Value 1", "click Tm_StartPause", "wait 2", "click Tm_DoneClose" };
        // Deleting the only entry after confirming must leave the empty state with a week count of
        // 0.
        var o = HostRun.Run([.. run, "click Nav_History", "show", "click Hi_Delete_0", "click Cf_Yes", "show"]);
        Assert.Equal(("1", "1"), (V(o, "Hi_WeekCount", 0), V(o, "Hi_Streak", 0)));
        Assert.Contains("Unlock with Pro", o);
        Assert.Equal(("No workouts yet", "0"), (V(o, "Hi_Empty"), V(o, "Hi_WeekCount")));
        var data = HostRun.ProData();
        // On Pro the insight tiles show and the history export writes a CSV into the saved
        // subfolder.
        o = HostRun.RunIn(data, [.. run, "click Nav_History", "click Hi_Export", "show"]);
        Assert.Equal(("Last 12 weeks", "Monthly totals", "Exported"), (V(o, "Hi_Weeks12"), V(o, "Hi_Months"), V(o, "Toast")));
        Assert.Contains("Quick timer,1,1,1,true", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, "saved")))));
    }

    [Fact]
    public void SettingsChangeSoundLanguageAndPlan()
    {
        var data = HostRun.NewData();
        // The bell pack asks for Pro; the preview plays at the volume set to 40; language choice 6
        // is Deutsch; the last rest is switched back on.
        var o = HostRun.RunIn(data, "click Nav_Settings", "click St_Pack_bell", "show", "click Pro_Close", "slide St_Volume 40",
            "click St_Preview", "toggle St_SkipLastRest", "pick St_Language 6", "show", "click Nav_Timer", "show");
        Assert.Equal("More sound packs come with Pro.", V(o, "Pro_Reason"));
        Assert.Contains("[sound] 844 bytes at volume 0.40", o);
        Assert.Equal(("Deutsch", "off"), (V(o, "St_Language"), V(o, "St_SkipLastRest")));
        // With the last rest kept, the quick timer gets one more 10 s rest than with it skipped,
        // and shows 4:10.
        Assert.Equal("0:00 elapsed · 4:10 left", V(o, "Tm_Total"));
        // A new run on the same folder must still show the chosen language.
        Assert.Equal("Deutsch", V(HostRun.RunIn(data, "click Nav_Settings", "show"), "St_Language"));
    }

    [Fact]
    public void ProSheetOpensTheShopAndRefusesABadKey()
    {
        var data = HostRun.NewData();
        // The subscribe click is printed as a browser line, and a key of the right prefix but
        // wrong shape is refused.
        var o = HostRun.RunIn(data, "click Nav_Pro", "click Pro_Subscribe", "type Pro_Key BPL1-abc.def", "click Pro_Activate", "show");
        Assert.Contains("[browser] https://shop.example/windows/tempo-interval-timer/", o);
        Assert.Equal("That licence key isn't valid.", V(o, "Pro_Status"));
        // A later run must still offer Pro, so the refused key left nothing stored.
        Assert.Equal("Get Pro", V(HostRun.RunIn(data, "show"), "Nav_Pro"));
    }

    [Fact]
    public void WindowModesSwitchWithButtonsAndKeys()
    {
        // F11 enters full screen, Escape leaves it, Tm_Full enters again, and N on free opens the
        // Pro sheet while staying in full screen.
        var o = HostRun.Run("key F11", "show", "key Escape", "show", "click Tm_Full", "show", "key N", "show");
        Assert.Equal(new[] { "Exit full screen", "Full screen", "Exit full screen", "Exit full screen" }, HostRun.Values(o, "Tm_Full"));
        // The rail is hidden in full screen.
        Assert.Single(HostRun.Values(o, "Nav_Timer"));
        Assert.Equal("The mini timer comes with Pro.", V(o, "Pro_Reason"));
        // With Pro, N opens the mini timer, whose button starts the workout; Escape returns to the
        // main window, and only that last show prints Tm_StartPause.
        o = HostRun.RunIn(HostRun.ProData(), "key N", "show", "click Mini_StartPause", "show", "key Escape", "show");
        Assert.Equal(new[] { "Start", "Pause" }, HostRun.Values(o, "Mini_StartPause"));
        Assert.Equal("GET READY", V(o, "Mini_Phase", 0));
        Assert.Single(HostRun.Values(o, "Tm_StartPause"));
    }

    [Fact]
    public void KeyboardDrivesTheTimer()
    {
        // Space starts, Right skips the prepare into work, and Up adds 10 s to the 20 s step,
        // giving 0:30; R then resets, and Space on the Settings page must not start the timer.
        var o = HostRun.Run("key Space", "key Right", "key Up", "show", "key R", "show", "click Nav_Settings", "key Space", "click Nav_Timer", "show");
        Assert.Equal(("WORK", "0:30", "Pause"), (V(o, "Tm_Phase", 0), V(o, "Tm_Time", 0), V(o, "Tm_StartPause", 0)));
        // Reset, and Space does nothing away from the timer page.
        Assert.Equal(new[] { "GET READY", "GET READY" }, HostRun.Values(o, "Tm_Phase")[1..]);
        Assert.Equal(new[] { "Start", "Start" }, HostRun.Values(o, "Tm_StartPause")[1..]);
    }

    [Fact]
    public void OlderVersionSettingsAndStatsAreCarriedOverOnce()
    {
        var day = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        // Writes keys stored by an older version: a prepare and work length, and a stat entry for
        // today whose 600 s becomes a 10:00 history row.
        var data = HostRun.NewData("{\"prep_sec\":[\"Int32\",\"5\"],\"work_sec\":[\"Int32\",\"45\"],\"stat_" + day + "\":[\"String\",\"2|600\"]}");
        var o = HostRun.RunIn(data, "show", "click Nav_History", "show");
        Assert.Equal(("0:05", "0:45"), (V(o, "Q_Prepare_Value"), V(o, "Q_Work_Value")));
        Assert.Contains("Imported · 10:00 · Completed", V(o, "Hi_Row_0"));
        // A second run on the same folder must not import the stat entry again.
        Assert.DoesNotContain("Hi_Row_1", HostRun.RunIn(data, "click Nav_History", "show"));
    }

    [Fact]
    public void DamagedFileIsKeptBesideAFreshOne()
    {
        var data = HostRun.NewData();
        // Unreadable JSON stands in the workouts file before the app starts.
        File.WriteAllText(Path.Combine(data, "workouts.json"), "[{\"broken");
        HostRun.RunIn(data, "click Nav_Workouts", "click Tpl_Custom_tabata", "click Ed_Save", "quit");
        // The damaged file is set aside under a suffixed name with its content unchanged, while
        // the save writes a new file that the next run reads back.
        Assert.Equal("[{\"broken", File.ReadAllText(Assert.Single(Directory.GetFiles(data, "workouts.json.damaged-*"))));
        Assert.Equal("Edit Tabata", V(HostRun.RunIn(data, "click Nav_Workouts", "show"), "Wk_Edit_0"));
    }
}
