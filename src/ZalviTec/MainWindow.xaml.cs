using System;
using System.ComponentModel;
using System.Windows;
using VPN.Core;

namespace ZalviTec;

/// <summary>
/// The window whose frame the screens' NavigationService drives. Closing it hides it: the tray
/// menu shows it again and exits the app.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // VPNApp isn't started when App shuts down at once (a service command, a second instance).
        var firstScreen = VPNApp.AccountManager?.Account != null ? "Screens/MainScreen.xaml" : "Screens/SignupScreen.xaml";
        ScreenFrame.Navigate(new Uri(firstScreen, UriKind.Relative));
    }

    /// <summary>
    /// Called when the app is started a second time.
    /// </summary>
    public void ActivateInstance(StartupEventArgs e)
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
