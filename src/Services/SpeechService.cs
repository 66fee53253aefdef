/*
 * Speaks text through the platform text-to-speech engine, with a voice chosen to match L.Culture.
 * PrepareAsync fetches the locale list once and picks the voice again only when L.Code changes,
 * falling back to English. PhraseLanguage reports the language that was picked. Each new utterance
 * cancels the previous one through the shared token source.
 */
using Microsoft.Maui.Media;

namespace Tempo.Services;

public static class SpeechService
{
    private static CancellationTokenSource? _cts;
    private static IEnumerable<Locale>? _locales;
    private static Locale? _voice;
    private static string _voiceLang = "en";
    private static string _resolvedFor = "";

    public static string PhraseLanguage => _voiceLang;

    public static async Task PrepareAsync()
    {
        // A locale query that threw is stored as an empty list and never retried.
        if (_resolvedFor == L.Code && _locales != null) return;
        try
        {
            _locales ??= await TextToSpeech.Default.GetLocalesAsync();
        }
        catch
        {
            _locales = Array.Empty<Locale>();
        }

        var want = L.Culture.TwoLetterISOLanguageName.ToLowerInvariant();
        // An exact culture-name match such as "de-DE" is tried first, then any voice whose
        // language starts with the two-letter code, such as "de".
        _voice = _locales.FirstOrDefault(l => string.Equals(l.Language, L.Culture.Name, StringComparison.OrdinalIgnoreCase))
                 ?? _locales.FirstOrDefault(l => (l.Language ?? "").ToLowerInvariant().StartsWith(want));
        if (_voice != null)
        {
            _voiceLang = L.Code;
        }
        else
        {
            // With no English voice, _voice stays null and SpeakAsync leaves Locale unset.
            // PhraseLanguage still reports "en".
            _voice = _locales.FirstOrDefault(l => (l.Language ?? "").ToLowerInvariant().StartsWith("en"));
            _voiceLang = "en";
        }
        _resolvedFor = L.Code;
    }

    public static bool HasAnyVoice => _locales?.Any() == true;

    public static void Speak(string text)
    {
        if (SoundService.Muted || string.IsNullOrWhiteSpace(text)) return;
        _ = SpeakAsync(text);
    }

    private static async Task SpeakAsync(string text)
    {
        try
        {
            await PrepareAsync();
            // Cancelling the earlier token stops an utterance still being spoken, so only the
            // newest text continues.
            _cts?.Cancel();
            var cts = new CancellationTokenSource();
            _cts = cts;
            var options = new SpeechOptions { Volume = (float)SoundService.Volume };
            if (_voice != null) options.Locale = _voice;
            await TextToSpeech.Default.SpeakAsync(text, options, cts.Token);
        }
        catch { }
    }

    public static void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }
}
