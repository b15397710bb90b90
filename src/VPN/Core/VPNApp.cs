using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VPN.API;
using VPN.Resources;

namespace VPN.Core;

/// <summary>
/// The app's core: its managers and the calls that the screens make. WPF types stay out of its
/// fields, so that all but the dialogs run where WPF is absent.
/// </summary>
public static class VPNApp
{
    static string AppName;
    static CancellationTokenSource Running;

    public static AccountManager AccountManager { get; private set; }
    public static ConnectionManager ConnectionManager { get; private set; }
    public static LocationsManager LocationsManager { get; private set; }
    public static SettingsManager SettingsManager { get; private set; }
    public static string TermsOfServiceUrl { get; private set; }
    public static string PrivacyPolicyUrl { get; private set; }

    /// <summary>
    /// True from StartConnection or StopConnection until the service has answered.
    /// </summary>
    public static bool IsConnecting { get; private set; }

    /// <summary>
    /// Loads the settings, applies the saved language and restores the saved session, then, in the
    /// background, refreshes the account, looks for a newer version and reads the service's state.
    /// Called on the UI thread, so that the managers' events are raised on it.
    /// </summary>
    public static void Start(string appName, string versionName, int buildNumber, string localServiceName, string localServiceFileName,
        int localServicePort, string settingsFolderName, string termsOfServiceUrl, string privacyPolicyUrl)
    {
        AppName = appName;
        TermsOfServiceUrl = termsOfServiceUrl;
        PrivacyPolicyUrl = privacyPolicyUrl;
        SettingsManager = SettingsManager.Load(settingsFolderName);
        ApplyLanguage(SettingsManager.LanguageCode);
        AccountManager = new AccountManager(SettingsManager, buildNumber);
        ConnectionManager = new ConnectionManager(localServicePort, SettingsManager);
        LocationsManager = new LocationsManager();
        Running = new CancellationTokenSource();
        _ = RunInBackground(AccountManager, ConnectionManager, localServiceName, Running.Token);
    }

    /// <summary>
    /// Ends the connection timer and disconnects.
    /// </summary>
    public static void Stop()
    {
        Running?.Cancel();
        if (ConnectionManager != null && !ConnectionManager.IsDisconnected)
        {
            ExceptionManager.Capture(() => Task.Run(ConnectionManager.Disconnect).Wait(TimeSpan.FromSeconds(5)));
        }
    }

    /// <summary>
    /// Works on the managers of the Start that began it, so that it never touches those of a later
    /// Start.
    /// </summary>
    static async Task RunInBackground(AccountManager accountManager, ConnectionManager connectionManager, string localServiceName, CancellationToken stop)
    {
        if (APIServer.SessionToken != null)
        {
            await ExceptionManager.CaptureAsync(accountManager.RefreshAccount);
        }
        await ExceptionManager.CaptureAsync(accountManager.CheckForAppUpdate);

        try
        {
            await connectionManager.ReadState();
            connectionManager.RaiseConnectionStateChanged();
        }
        catch (HttpRequestException)
        {
            StartLocalService(localServiceName);
        }

        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(1000);
            if (connectionManager.IsConnected && !stop.IsCancellationRequested)
            {
                connectionManager.RaiseConnectionTimeChanged();
            }
        }
    }

    /// <summary>
    /// The service doesn't answer: the app's own exe, started again elevated, starts it, or
    /// installs it first (App.OnStartup's service commands).
    /// </summary>
    static void StartLocalService(string localServiceName) => ExceptionManager.Capture(() =>
    {
        var command = LocalServiceManager.IsLocalServiceInstalled(localServiceName) ? "start-service" : "install-service";
        Process.Start(new ProcessStartInfo(Environment.ProcessPath, command) { UseShellExecute = true, Verb = "runas" });
    });

    /// <summary>
    /// Connects to ConnectionManager.SelectedNode.
    /// </summary>
    public static Task StartConnection() => SwitchConnection(ConnectionManager.Connect);

    public static Task StopConnection() => SwitchConnection(ConnectionManager.Disconnect);

    /// <summary>
    /// A failure is captured and leaves the state that the service reports.
    /// </summary>
    static async Task SwitchConnection(Func<Task> call)
    {
        IsConnecting = true;
        try
        {
            await call();
        }
        catch (Exception ex)
        {
            ExceptionManager.CaptureException(ex);
            await ExceptionManager.CaptureAsync(ConnectionManager.ReadState);
        }
        IsConnecting = false;
        ConnectionManager.RaiseConnectionStateChanged();
    }

    /// <summary>
    /// Disconnects and forgets the session and the account.
    /// </summary>
    public static Task Logout()
    {
        var disconnecting = ConnectionManager.IsDisconnected ? Task.CompletedTask : StopConnection();
        AccountManager.Logout();
        return disconnecting;
    }

    /// <summary>
    /// Saves the language code ("" or null is the system's language) and makes it the UI culture
    /// that Strings follows.
    /// </summary>
    public static void SelectLanguage(string code)
    {
        SettingsManager.LanguageCode = code;
        SettingsManager.Save();
        ApplyLanguage(code);
    }

    static void ApplyLanguage(string code)
    {
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture =
            string.IsNullOrEmpty(code) ? CultureInfo.InstalledUICulture : new CultureInfo(code);
    }

    /// <summary>
    /// Opens the URL in the user's browser; false when that fails.
    /// </summary>
    public static bool OpenWebPageUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            ExceptionManager.CaptureExceptionWithExtraData(ex, new { url });
            return false;
        }
    }

    public static void ShowErrorDialog(string text) => ShowDialog(text, Strings.CommonErrorDialogHeaderTitle, MessageBoxImage.Error);

    public static void ShowUnexpectedErrorDialog(string text) => ShowErrorDialog(Strings.CommonErrorDialogUnexpectedErrorText + " " + text);

    public static void ShowSuccessDialog(string text) => ShowDialog(text, AppName, MessageBoxImage.Information);

    static void ShowDialog(string text, string caption, MessageBoxImage image)
    {
        MessageBox.Show(Application.Current.MainWindow, text, caption, MessageBoxButton.OK, image);
    }
}
