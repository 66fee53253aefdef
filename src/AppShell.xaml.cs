/*
 * Shell root page whose content comes from its XAML.
 */
using Microsoft.Maui.Controls;
using Tempo;
using Tempo.Services;

namespace Tempo;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
