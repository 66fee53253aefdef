using Tempo.Engine;

namespace Tempo.Services;

/// <summary>
/// All colors in one place. Keep this file in sync with Resources/Styles/Colors.xaml
/// — code can't read XAML dictionaries without a trip through the resource tree.
/// </summary>
public static class Theme
{
    // Surfaces
    public static readonly Color Bg        = Color.FromArgb("#0E0E12");
    /// <summary>
    /// Each entry here must match its counterpart in Colors.xaml.
    /// </summary>
    public static readonly Color RailBg    = Color.FromArgb("#121218"); // side rail (maximized view)
    public static readonly Color Surface   = Color.FromArgb("#17171E");
    public static readonly Color Surface2  = Color.FromArgb("#1F1F28");
    public static readonly Color Surface3  = Color.FromArgb("#292934");
    public static readonly Color Stroke    = Color.FromArgb("#2B2B37");
    public static readonly Color Text      = Color.FromArgb("#F4F4F6");
    public static readonly Color TextDim   = Color.FromArgb("#A6A6B2");
    public static readonly Color TextFaint = Color.FromArgb("#8C8C98");
    public static readonly Color OnAccent  = Color.FromArgb("#111116");
    public static readonly Color Danger    = Color.FromArgb("#F26464");
    public static readonly Color Success   = Color.FromArgb("#3DDC97");

    // Phase colors — fixed across accent themes. Work is Accent (per user theme).
    public static readonly Color PrepareColor  = Color.FromArgb("#ECECF1"); // light — reads as "READY"
    public static readonly Color CooldownColor = Color.FromArgb("#9AA8BE"); // cool — easing down

    /// <summary>
    /// The alpha byte B3 is 179 of 255, about 70%.
    /// </summary>
    public static readonly Color Scrim = Color.FromArgb("#B3050508"); // translucent black @ 70% for overlays

    // Accent themes: work color + rest color.
    // Index 0 is the default — a warm sunrise ramp. OnAccent stays dark:
    // white text fails contrast hard on amber/green.
    public static readonly (Color Work, Color RestTone)[] Accents =
    {
        (Color.FromArgb("#FB7233"), Color.FromArgb("#38BDF8")), // Ember — orange work, cyan rest
        (Color.FromArgb("#A3E635"), Color.FromArgb("#22D3EE")), // Lime — classic gym timer
        (Color.FromArgb("#F43F5E"), Color.FromArgb("#818CF8")), // Crimson
        (Color.FromArgb("#A78BFA"), Color.FromArgb("#34D399")), // Violet
        (Color.FromArgb("#2DD4BF"), Color.FromArgb("#FB923C")), // Aqua
        (Color.FromArgb("#38BDF8"), Color.FromArgb("#FBBF24")), // Sky
        (Color.FromArgb("#FBBF24"), Color.FromArgb("#60A5FA")), // Gold
    };

    /// <summary>
    /// This list is parallel to Accents; both must keep the same length and order.
    /// </summary>
    public static readonly string[] AccentNameKeys =
    {
        "ACCENT_EMBER", "ACCENT_LIME", "ACCENT_CRIMSON", "ACCENT_VIOLET",
        "ACCENT_AQUA", "ACCENT_SKY", "ACCENT_GOLD",
    };

    /// <summary>
    /// The defaults hold until Apply runs, so colors read before it show the Ember theme.
    /// </summary>
    static Color _accent = Accents[0].Work;
    static Color _rest = Accents[0].RestTone;
    public static Color Accent => _accent;     // work / primary accent — user themeable
    public static Color RestColor => _rest;    // rest phase color — follows the theme too

    /// <summary>Raw accent index. Pro-gated: free users always see the default.</summary>
    public static int AccentIndex => ProManager.IsPro ? Math.Clamp(AppSettings.Accent, 0, Accents.Length - 1) : 0;

    /// <summary>Pushes the current accent into the live resource dictionary.</summary>
    public static void Apply()
    {
        // The index is clamped, so an out-of-range stored setting can never index past Accents,
        // and without Pro the default is always used.
        int i = AccentIndex;
        _accent = Accents[i].Work;
        _rest = Accents[i].RestTone;
        var res = Application.Current?.Resources;
        // The static fields are updated first, so code reading Accent stays correct even when no
        // application resources exist yet.
        if (res == null) return;
        res["AccentColor"] = Accent;
        // The alpha variants are recomputed from the new accent here and never derived in XAML, so
        // they always follow the theme.
        res["AccentMidColor"] = Accent.WithAlpha(0.5f);
        res["AccentSoftColor"] = Accent.WithAlpha(0.16f);
        res["AccentFaintColor"] = Accent.WithAlpha(0.09f);
    }

    /// <summary>
    /// Unknown kinds fall back to the work accent.
    /// </summary>
    public static Color PhaseColor(StepKind kind) => kind switch
    {
        StepKind.Prepare   => PrepareColor,
        StepKind.Work      => Accent,
        StepKind.Rest      => RestColor,
        StepKind.SetRest   => RestColor,
        StepKind.Cooldown  => CooldownColor,
        _                  => Accent,
    };

    public static Color Blend(Color a, Color b, double t)
    {
        // Clamping keeps each channel within 0–1; for example t = 0.58 moves every channel 58% of
        // the way from a to b.
        t = Math.Clamp(t, 0, 1);
        return new Color(
            (float)(a.Red + (b.Red - a.Red) * t),
            (float)(a.Green + (b.Green - a.Green) * t),
            (float)(a.Blue + (b.Blue - a.Blue) * t),
            (float)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }

    /// <summary>Workout-view background for a phase: dark base washed with the phase color.</summary>
    public static Color RunningBackground(StepKind kind, bool fullColor) =>
        Blend(Bg, PhaseColor(kind), fullColor ? 0.58 : 0.10);

    /// <summary>
    /// Above 0.18 luminance dark text is used, so bright accents such as amber or lime get
    /// OnAccent.
    /// </summary>
    public static Color ReadableOn(Color bg) => Luminance(bg) > 0.18 ? OnAccent : Text;

    /// <summary>WCAG relative luminance, 0 (black) … 1 (white).</summary>
    public static double Luminance(Color c)
    {
        // Converts sRGB to linear light; channels are expected in 0–1, as Color provides.
        static double Lin(float v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        return 0.2126 * Lin(c.Red) + 0.7152 * Lin(c.Green) + 0.0722 * Lin(c.Blue);
    }
}
