/*
 * Immutable description of one key press (key name, modifier flags, text-box focus, auto-repeat);
 * only Handled can change after construction.
 */
namespace Tempo.Services;

public sealed class HotkeyEventArgs : EventArgs
{
    public string Key { get; }
    public bool Ctrl { get; }
    public bool Shift { get; }
    public bool Alt { get; }
    public bool InTextBox { get; }
    public bool IsRepeat { get; }
    public bool Handled { get; set; }

    public HotkeyEventArgs(string key, bool ctrl, bool shift, bool alt, bool inTextBox, bool isRepeat = false)
    {
        Key = key;
        Ctrl = ctrl;
        Shift = shift;
        Alt = alt;
        InTextBox = inTextBox;
        IsRepeat = isRepeat;
    }
}
