/*
 * Shared pieces for the app's screens: icon characters by name, the sections a screen can switch
 * to, and IHost, the surface a page uses for navigation, dialogs, the workout editor, totals and
 * window modes. Pages call IHost instead of each other, so asking for a Section needs no reference
 * to the page that shows it. Only the contract is declared; what each call does is up to the host
 * that implements it.
 */
using System;
using Tempo.Engine;
using Tempo.Models;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>Glyphs from Segoe MDL2 / Segoe Fluent Icons.</summary>
public static class Glyphs
{
    /// <summary>
    /// Each value is one character from the Unicode Private Use Area, so it shows as the named icon
    /// only in text set in one of those icon fonts.
    /// </summary>
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Previous = "\uE892";
    public const string Next = "\uE893";
    public const string Refresh = "\uE72C";
    public const string Settings = "\uE713";
    public const string Add = "\uE710";
    public const string Delete = "\uE74D";
    public const string Edit = "\uE70F";
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string Mute = "\uE74F";
    public const string Volume = "\uE767";
    public const string Calendar = "\uE787";
    public const string History = "\uE81C";
    public const string Pin = "\uE718";
    public const string Copy = "\uE8C8";
    public const string Star = "\uE734";
    public const string StarFill = "\uE735";
    public const string Globe = "\uE774";
    public const string Stopwatch = "\uE916";
    public const string Up = "\uE70E";
    public const string Down = "\uE70D";
    public const string Close = "\uE711";
    public const string Check = "\uE8FB";
    public const string Save = "\uE74E";
    public const string Library = "\uE8F1";
    public const string Info = "\uE946";
    public const string Keyboard = "\uE765";
    public const string Palette = "\uE790";
    public const string Microphone = "\uE720";
    public const string Download = "\uE896";
    public const string Upload = "\uE898";
}

public enum Section { Timer, Workouts, History, Settings }

/// <summary>
/// How a screen reaches the rest of the app without naming other pages:
/// the host shows a section, asks for the Pro upgrade or gets a confirmation.
/// </summary>
public interface IHost
{
    void Navigate(Section section);
    void ShowPro(ProRequest request);
    /// <summary>
    /// Confirm returns nothing, so a caller learns of a yes only when onYes is invoked; a refusal
    /// has no callback.
    /// </summary>
    void Confirm(string message, string yesText, Action onYes);
    void OpenEditor(Workout workout, bool isNew);
    void CloseEditor();
    void Toast(string text);
    void TotalsChanged();
    void ToggleFullScreen();
    void ToggleMini();
    /// <summary>
    /// IsFullScreen and IsMini are read-only here and change only through the two toggle calls
    /// above.
    /// </summary>
    bool IsFullScreen { get; }
    bool IsMini { get; }
}
