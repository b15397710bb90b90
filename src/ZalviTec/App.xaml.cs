/*
 * Starts the WPF tray application. If the first command-line argument is a recognised service or
 * DNSCrypt command, the process performs that one install or start action and shuts down without
 * showing any UI. Otherwise a named mutex decides whether this is the first instance. A later
 * instance signals a named auto-reset event and exits, while the first instance keeps a background
 * thread waiting on that event so it can activate its main window. The first instance then loads
 * the tray icon, initialises the API client and starts the VPN core, which OnExit stops again.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Sentry;
using VPN.API;
using VPN.Core;
using VPN.Resources;
using MessageBox = System.Windows.MessageBox;

namespace ZalviTec;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    ICommand _exitCommand;

    public ICommand ExitCommand
    {
        get { return _exitCommand; }
        set { _exitCommand = value; }
    }

    /// <summary>
    /// Both names are shared across processes, so every launch opens the same kernel mutex and
    /// event; changing either breaks detection of the running instance.
    /// </summary>
    const string UniqueEventName = "VPN-17924100-a3a6-424c-9af6-ec296c4c9de5";
    const string UniqueMutexName = "VPN-7a5fb04f-c7b5-4902-8d76-a78a0b17cd8d";
    EventWaitHandle eventWaitHandle;
    Mutex mutex;
    Hardcodet.Wpf.TaskbarNotification.TaskbarIcon tb;
    const string LOCAL_SERVICE_NAME = "ZalviTec";
    const string LOCAL_SERVICE_FILENAME = "hammer_service.exe";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Service starter method.
        if (e.Args.Length > 0)
        {
            // Each command acts only when elevated; without administrator rights it does nothing
            // and the process still exits.
            if (e.Args[0] == "start-service")
            {
                if (AppUtil.IsAdministrator())
                {
                    LocalServiceManager.StartLocalService(LOCAL_SERVICE_NAME);
                }
                Shutdown();

                return;
            }else if (e.Args[0] == "install-service")
            {
                if (AppUtil.IsAdministrator())
                {
                    // The service is started only if installation reports success.
                    if (LocalServiceManager.InstallLocalService(LOCAL_SERVICE_FILENAME))
                    {
                        LocalServiceManager.StartLocalService(LOCAL_SERVICE_NAME);
                    }
                }
                Shutdown();

                return;
            }else if (e.Args[0] == "start-dnscrypt")
            {
                if (AppUtil.IsAdministrator())
                {
                    LocalServiceManager.StartDnsCryptService();
                }
                Shutdown();
                return;
            }else if (e.Args[0] == "install-dnscrypt")
            {
                if (AppUtil.IsAdministrator())
                {
                    LocalServiceManager.InstallDnsCryptService();
                    Thread.Sleep(1000);
                    LocalServiceManager.StartDnsCryptService();
                }
                Shutdown();

                return;
            }
        }

        // Multi instance.
        bool isOnlyInstance;

        // With initiallyOwned set to true, isOnlyInstance is true only when this call created the
        // mutex, and the first process then holds it for its lifetime.
        mutex = new Mutex(true, UniqueMutexName, out isOnlyInstance);
        eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);
        GC.KeepAlive(mutex);

        if (isOnlyInstance)
        {
            new Thread(() =>
            {
                // WaitOne blocks until another launch calls Set. Auto-reset releases one wait per
                // signal, and the loop waits again for the next launch. The work is marshalled
                // through BeginInvoke because the window belongs to the UI thread, and it passes
                // this process's own startup arguments.
                while (eventWaitHandle.WaitOne())
                {
                    Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        ((MainWindow)Current.MainWindow).ActivateInstance(e);
                    }));
                }
            }) { IsBackground = true }.Start();

            // Init and start.
            InitAndStart();
        }
        else
        {
            // Wakes the first instance so it brings its window forward, then exits before any
            // initialisation.
            eventWaitHandle.Set();

            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // tb is null after a command-line action or a second-instance exit, because only
        // InitAndStart assigns it.
        if (tb != null)
        {
            tb.Dispose();
            tb = null;
        }

        VPNApp.Stop();

        base.OnExit(e);
    }

    public App()
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // Configured in the constructor, before startup, so exceptions captured later carry stack
        // traces.
        SentrySdk.Init(o =>
        {
            // Tells which project in Sentry to send events to:
            o.Dsn = "http://SENTRY_PUBLIC_KEY@errors.example:9000/3";
            o.AttachStacktrace = true;
        });
        
        // The app keeps running while the window is hidden in the tray and ends only through
        // explicit Shutdown calls such as the tray Exit handler.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }
    
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ExceptionManager.CaptureExceptionWithExtraData(e.Exception, new
        {
            full_exception_details = true
        });

        // Marking the exception handled after reporting it keeps the dispatcher running instead of
        // terminating the process.
        e.Handled = true;
    }

    public void App_OnShowHideClicked(object sender, EventArgs e)
    {
        Window window = Application.Current.MainWindow;

        if (window != null)
        {
            if (window.IsVisible)
            {
                window.Hide();

            }
            else
            {
                window.Show();
                window.Activate();
            }
        }
    }

    public void App_OnExitClicked(object sender, EventArgs e)
    {
        Application.Current.Shutdown();
    }

    public void UpdateTrayMenu()
    {
        // Expects the first context-menu entry to be the show/hide item; tb must already be
        // assigned by InitAndStart.
        var item = tb.ContextMenu.Items[0] as MenuItem;
        if (item != null)
        {
            item.Header = Strings.AppTrayMenuShowHideMenuItemHeader;
        }
    }

    protected void InitAndStart()
    {
        tb = (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)FindResource("MyNotifyIcon");
        // Bindings inside the tray icon resolve against App, for example ExitCommand.
        tb.DataContext = this;

        var version = this.GetType().Assembly.GetName().Version;
        var versionName = version.ToString();
        var buildNo = version.Build.ToString();

        var api_urls = new List<string>();
        api_urls.Add("https://www.api1.example");
        api_urls.Add("https://www.api2.example");
        api_urls.Add("https://www.api3.example");
        api_urls.Add("https://www.api4.example");
        api_urls.Add("https://www.api5.example");

        APIServer.Init(api_urls, versionName, buildNo);
        // VPNApp receives the numeric build, while APIServer received it as a string.
        VPNApp.Start("ZalviTec", versionName, version.Build, LOCAL_SERVICE_NAME, LOCAL_SERVICE_FILENAME, 33333, "ZalviTec", "https://www.zalvitec.example/tos/", 
            "https://www.zalvitec.example/privacypolicy/");

        UpdateTrayMenu();
    }
}
