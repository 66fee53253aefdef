using Tempo.Engine;

namespace Tempo.Services;

/// <summary>
/// The sound and voice cues of a running workout. Each hook plays its pack sound and, with the
/// voice coach on, says its phrase; mute is SoundService's and SpeechService's own check.
/// </summary>
public static class Cues
{
    /// <summary>The first pack is free, the others come with Pro.</summary>
    public static readonly string[] Packs = { "classic", "bell", "digital" };

    static readonly string[] Sounds = { "work", "rest", "count", "half", "warn", "done" };

    public static bool IsProPack(string pack) => Array.IndexOf(Packs, pack) > 0;
    public static string PackNameKey(string pack) => "PACK_" + pack.ToUpperInvariant();

    /// <summary>The chosen pack, or the free one when it is unknown or locked.</summary>
    public static string ActivePack
    {
        get
        {
            var p = AppSettings.SoundPack;
            return Packs.Contains(p) && (!IsProPack(p) || ProManager.IsPro) ? p : Packs[0];
        }
    }

    static string File(string pack, string sound) => $"sounds/{pack}/{sound}.wav";

    public static void Preload() => _ = SoundService.PreloadAsync(Sounds.Select(s => File(ActivePack, s)));

    public static void Preview(string pack) => SoundService.Play(File(pack, "work"));

    /// <summary>A phrase in the language the voice can speak.</summary>
    static string Phrase(string key) => L.TIn(SpeechService.PhraseLanguage, key);

    public static void Say(string key) => SpeechService.Speak(Phrase(key));

    static void Beep(string sound)
    {
        if (AppSettings.BeepsOn) SoundService.Play(File(ActivePack, sound));
    }

    public static void StepStarted(Step step, Step? next)
    {
        Beep(step.Kind == StepKind.Work ? "work" : "rest");
        if (!AppSettings.VoiceOn) return;
        var text = string.IsNullOrWhiteSpace(step.Name) ? Phrase(step.Kind switch
        {
            StepKind.Prepare => "SAY_PREPARE",
            StepKind.Rest => "SAY_REST",
            StepKind.SetRest => "SAY_SETREST",
            StepKind.Cooldown => "SAY_COOLDOWN",
            _ => "SAY_WORK",
        }) : step.Name;
        // A break names the exercise that follows it.
        if (step.Kind != StepKind.Work && next is { Kind: StepKind.Work } && !string.IsNullOrWhiteSpace(next.Name))
            text += ". " + string.Format(Phrase("SAY_NEXT_FMT"), next.Name);
        SpeechService.Speak(text);
    }

    public static void Countdown(int n)
    {
        Beep("count");
        if (AppSettings.VoiceOn) SpeechService.Speak(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void Halfway() => Signal(AppSettings.HalfwayOn, "half", "SAY_HALFWAY");

    public static void EndWarning() => Signal(AppSettings.EndWarnOn, "warn", "SAY_TEN_LEFT");

    // A signal with a setting of its own: its sound and, with the voice coach on, its phrase.
    static void Signal(bool on, string sound, string phrase)
    {
        if (!on) return;
        SoundService.Play(File(ActivePack, sound));
        if (AppSettings.VoiceOn) Say(phrase);
    }

    public static void Finished()
    {
        Beep("done");
        if (AppSettings.VoiceOn) Say("SAY_DONE");
    }
}
