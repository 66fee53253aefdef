/*
 * Builds a reusable confirmation dialog on the overlay base, with a message above a Cancel button
 * and a danger-styled confirm button. Open sets the message and the confirm label, stores the
 * callback, then shows the overlay. Confirm closes the overlay and then runs the stored callback,
 * while Cancel only closes it.
 */
using Tempo.Services;
using Microsoft.Maui.Controls;

namespace Tempo.Pages;

// Confirmation overlay for a destructive action.
public sealed class ConfirmView : OverlayBase
{
    private readonly Label _message;
    private readonly Button _yes;
    private readonly Button _no;
    private System.Action? _onYes;

    public ConfirmView() : this(new VerticalStackLayout())
    {
    }

    private ConfirmView(VerticalStackLayout s) : base(s, 440)
    {
        s.Spacing = 20;
        s.Padding = new Microsoft.Maui.Thickness(26, 24, 26, 22);

        _message = Ui.Text("", 16, Theme.Text);
        _message.AutomationId = "Cf_Message";
        // The DELETE label is only the initial text, because each Open call replaces it with its
        // yesText.
        _yes = Ui.Danger("Cf_Yes", L.T("DELETE"), 40);
        _yes.Clicked += (_, _) =>
        {
            // The callback is read into a local before Close, so the action from the latest Open
            // runs after the overlay has been hidden.
            var yes = _onYes;
            Close();
            yes?.Invoke();
        };
        _no = Ui.Secondary("Cf_No", L.T("CANCEL"), null, 40);
        _no.Clicked += (_, _) => Close();

        var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
        buttons.Add(_no);
        buttons.Add(_yes);

        s.Add(_message);
        s.Add(buttons);
    }

    public void Open(string message, string yesText, System.Action onYes)
    {
        _message.Text = message;
        _yes.Text = yesText;
        // Each Open replaces the previous callback, so only the most recent action can fire.
        _onYes = onYes;
        Show();
    }

    // Cancel, not the destructive action, takes the default focus.
    public override void FocusDefault() => _no.Focus();
}
