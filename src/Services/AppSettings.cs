namespace Tempo.Services;

/// <summary>
/// The app's settings, each one a typed value in Preferences. Keys shared with other code
/// (Migration, App) must stay as they are.
/// </summary>
public static class AppSettings
{
    static IPreferences P => Preferences.Default;

    // Quick timer: starts from the Workout class's own defaults.
    public static int QPrepare { get => P.Get("q_prepare", 10); set => P.Set("q_prepare", value); }
    public static int QWork { get => P.Get("q_work", 30); set => P.Set("q_work", value); }
    public static int QRest { get => P.Get("q_rest", 15); set => P.Set("q_rest", value); }
    public static int QRounds { get => P.Get("q_rounds", 8); set => P.Set("q_rounds", value); }
    public static int QSets { get => P.Get("q_sets", 1); set => P.Set("q_sets", value); }
    public static int QSetRest { get => P.Get("q_setrest", 60); set => P.Set("q_setrest", value); }
    public static int QCool { get => P.Get("q_cool", 0); set => P.Set("q_cool", value); }

    /// <summary>Session key of the workout loaded last: "quick", a template key or an own id.</summary>
    public static string LastWorkout { get => P.Get("last_workout", ""); set => P.Set("last_workout", value); }
    /// <summary>Planner's default: no rest after the final work.</summary>
    public static bool SkipLastRest { get => P.Get("skip_last_rest", true); set => P.Set("skip_last_rest", value); }
    public static bool AutoRepeat { get => P.Get("auto_repeat", false); set => P.Set("auto_repeat", value); }

    // Cues
    public static string SoundPack { get => P.Get("sound_pack", Cues.Packs[0]); set => P.Set("sound_pack", value); }
    public static bool BeepsOn { get => P.Get("beeps_on", true); set => P.Set("beeps_on", value); }
    public static bool HalfwayOn { get => P.Get("halfway_on", true); set => P.Set("halfway_on", value); }
    public static bool EndWarnOn { get => P.Get("endwarn_on", true); set => P.Set("endwarn_on", value); }
    public static bool VoiceOn { get => P.Get("voice_on", true); set => P.Set("voice_on", value); }

    // Display
    public static bool ColorBackground { get => P.Get("color_bg", true); set => P.Set("color_bg", value); }
    public static bool KeepAwake { get => P.Get("keep_awake", true); set => P.Set("keep_awake", value); }
    /// <summary>Index into Theme.Accents; Theme.AccentIndex applies the Pro gate.</summary>
    public static int Accent { get => P.Get("accent", 0); set => P.Set("accent", value); }
    /// <summary>Language code, or empty for the system language.</summary>
    public static string UiLanguage { get => P.Get("ui_language", ""); set => P.Set("ui_language", value); }

    /// <summary>Set once the v1 preferences were carried over.</summary>
    public static bool MigratedV2 { get => P.Get("migrated_v2", false); set => P.Set("migrated_v2", value); }
}
