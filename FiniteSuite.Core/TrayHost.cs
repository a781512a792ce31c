using System.Windows;
using System.Windows.Forms;

namespace FiniteSuite.Core;

public static class TrayHost
{
    /// <summary>
    /// The icon lives as long as the window, and a double-click brings the window back.
    /// </summary>
    public static void Attach(Window window, AppDescriptor app, ObservableObject viewModel)
    {
        var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = app.Name, Visible = true };
        icon.DoubleClick += (_, _) =>
        {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        };
        window.Closed += (_, _) => icon.Dispose();
    }
}
