/*
 * Code-behind that creates the view model, makes it the DataContext and hands the window and view
 * model to TrayHost. The password is held in a PasswordBox or a text box, depending on the eye
 * toggle. Eye_Click copies it across on each switch. Sign-in reads whichever box is showing and
 * then clears both, whether or not the sign-in succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using FiniteSuite.Core;

namespace CalveVan;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;

        TrayHost.Attach(this, SuiteApps.Crm, _vm);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await _vm.LoginAsync(CurrentPassword());
        PwBox.Clear();
        PwReveal.Clear();
    }

    private void Eye_Click(object sender, RoutedEventArgs e)
    {
        if (EyeBtn.IsChecked == true)
        {
            PwReveal.Text = PwBox.Password;
            PwBox.Visibility = Visibility.Collapsed;
            PwReveal.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uED1A";
            EyeBtn.ToolTip = "Hide password";
        }
        else
        {
            PwBox.Password = PwReveal.Text;
            PwReveal.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uE7B3";
            EyeBtn.ToolTip = "Show password";
        }
    }

    private string CurrentPassword()
        => EyeBtn.IsChecked == true ? PwReveal.Text : PwBox.Password;
}
