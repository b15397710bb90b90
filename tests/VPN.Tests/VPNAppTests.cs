/*
 * Drives VPNApp against an AccountServer and a VpnServiceStandIn, both on ports the system picks,
 * with settings kept in a temp folder that belongs to one test. Restart stops VPNApp and starts it
 * again with the same port and folder, so tests use it to check what lasts across starts: SOCKS
 * ports, language, session and global routing. The account server's LastCodeSentTo and MakePro
 * supply the mailed codes and the pro status that a user would otherwise get. Teardown stops
 * VPNApp before it disposes the servers, then deletes the folder and resets the UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using ApiServer;
using LocalService;
using VPN.API;
using VPN.Core;
using Xunit;

namespace VPN.Tests;

/// <summary>
/// The jobs of the app, through VPNApp as App.InitAndStart joins it, against both stand-ins.
/// </summary>
public class VPNAppTests : IAsyncLifetime
{
    /// <summary>
    /// StartWith replaces this server, and the VPNApp restart that follows uses the new one.
    /// </summary>
    AccountServer accountServer;
    VpnServiceStandIn service;
    /// <summary>
    /// A separate folder for each test instance keeps settings from leaking between tests.
    /// </summary>
    readonly string settingsFolder = Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid().ToString("N"));
    readonly string email = $"{Guid.NewGuid():N}@test.example";

    public async Task InitializeAsync()
    {
        // Restart reads service.Port, so the service is started before StartWith runs.
        service = new VpnServiceStandIn("--port", "0");
        await service.StartAsync();
        await StartWith(await StandIns.StartAccountServer());

        // Lets Start's background reading of the service's state land before the test acts.
        var stateRead = new TaskCompletionSource();
        // TrySetResult ignores any later state changes. If no state arrives within 10 seconds,
        // WaitAsync throws and setup fails.
        VPNApp.ConnectionManager.ConnectionStateChanged += state => stateRead.TrySetResult();
        await stateRead.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async Task DisposeAsync()
    {
        // VPNApp is stopped while both servers still answer, and after that the servers are
        // disposed.
        VPNApp.Stop();
        await accountServer.DisposeAsync();
        await service.DisposeAsync();
        if (Directory.Exists(settingsFolder))
        {
            Directory.Delete(settingsFolder, true);
        }
        // Language_IsKeptAcrossARestart switches to ja-JP. Resetting both the current and the
        // default UI culture keeps later tests from inheriting it.
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
    }

    async Task StartWith(AccountServer server)
    {
        if (accountServer != null)
        {
            await accountServer.DisposeAsync();
        }
        accountServer = server;
        // These version values match those that Restart passes to VPNApp.Start, which is what
        // NewerVersion_IsAnnounced compares against.
        APIServer.Init(new List<string> { server.Url }, "1.0.1.0", "1");
        Restart();
    }

    void Restart()
    {
        VPNApp.Stop();
        // The same service port and settings folder are passed on every restart, so saved settings
        // and the session are read back.
        VPNApp.Start("ZalviTec", "1.0.1.0", 1, "ZalviTec", "hammer_service.exe", service.Port, settingsFolder,
            "https://tos.example/", "https://privacy.example/");
    }

    async Task SignUp()
    {
        await VPNApp.AccountManager.SendRegistrationCode(email);
        await VPNApp.AccountManager.Register(email, "secret1", accountServer.LastCodeSentTo("registration", email));
    }

    /// <summary>
    /// Past the trial check: the test's own call makes the account pro, and logging in again reads it.
    /// </summary>
    async Task BecomePro()
    {
        // An expiry 30 days ahead keeps isProExpired false for the whole test.
        accountServer.MakePro(email, DateTime.Now.AddDays(30));
        await VPNApp.AccountManager.Login(email, "secret1");
    }

    async Task ConnectAsPro()
    {
        await SignUp();
        await BecomePro();
        // Any node will do here, so the first one in the list is used.
        VPNApp.ConnectionManager.SelectNode((await VPNApp.LocationsManager.GetNodeList())[0]);
        await VPNApp.StartConnection();
    }

    /// <summary>
    /// Checks up to 100 times, 50 ms apart (about 5 seconds), then asserts once more so the failure
    /// message comes from the condition itself.
    /// </summary>
    static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task SignUp_SignsInWithTheCodeThatWasSent()
    {
        Account changed = null;
        VPNApp.AccountManager.AccountChanged += account => changed = account;

        Assert.True(await VPNApp.AccountManager.SendRegistrationCode(email));
        Assert.True(await VPNApp.AccountManager.Register(email, "secret1", accountServer.LastCodeSentTo("registration", email)));

        Assert.Equal(email, VPNApp.AccountManager.Account.Email);
        // The event carries the same Account instance that AccountManager keeps, not a copy.
        Assert.Same(VPNApp.AccountManager.Account, changed);
    }

    [Fact]
    public async Task Login_RefusesAWrongPassword()
    {
        await SignUp();
        await VPNApp.Logout();

        await Assert.ThrowsAsync<ApiException>(() => VPNApp.AccountManager.Login(email, "wrong1"));
        // A refused login leaves the signed-out state as it was.
        Assert.Null(VPNApp.AccountManager.Account);
        Assert.True(await VPNApp.AccountManager.Login(email, "secret1"));
        Assert.Equal(email, VPNApp.AccountManager.Account.Email);
    }

    [Fact]
    public async Task ForgotPassword_ResetsItWithTheCode()
    {
        await SignUp();
        await VPNApp.Logout();

        Assert.True(await VPNApp.AccountManager.SendPasswordResetCode(email));
        Assert.True(await VPNApp.AccountManager.ChangePassword(email, accountServer.LastCodeSentTo("reset", email), "newsecret"));

        Assert.True(await VPNApp.AccountManager.Login(email, "newsecret"));
    }

    [Fact]
    public async Task ChangeMyPassword_TakesEffectAtTheNextLogin()
    {
        await SignUp();

        Assert.True(await VPNApp.AccountManager.ChangeMyPassword("changed1"));
        await VPNApp.Logout();

        // After the change, the old password is refused.
        await Assert.ThrowsAsync<ApiException>(() => VPNApp.AccountManager.Login(email, "secret1"));
        Assert.True(await VPNApp.AccountManager.Login(email, "changed1"));
    }

    [Fact]
    public async Task Connect_ToAChosenNode_OnceTheAccountIsPro_ThenDisconnect()
    {
        await SignUp();
        // A fresh signup on this server already counts as trial-expired, so BecomePro is needed
        // before connecting.
        Assert.True(VPNApp.AccountManager.Account.isTrialExpired());
        await BecomePro();
        Assert.False(VPNApp.AccountManager.Account.isTrialExpired() || VPNApp.AccountManager.Account.isProExpired());
        var states = new List<ConnectionState>();
        VPNApp.ConnectionManager.ConnectionStateChanged += states.Add;

        var nodes = await VPNApp.LocationsManager.GetNodeList();
        // Flags are WPF pack URIs into the Countries folder of the VPN.Resources assembly.
        Assert.StartsWith("pack://application:,,,/VPN.Resources;component/Countries/", nodes[1].FlagUrl);
        VPNApp.ConnectionManager.SelectNode(nodes[1]);
        var connecting = VPNApp.StartConnection();
        // IsConnecting is true while the connection task runs and false once it completes.
        Assert.True(VPNApp.IsConnecting);
        await connecting;

        Assert.False(VPNApp.IsConnecting);
        Assert.True(VPNApp.ConnectionManager.IsConnected);
        Assert.NotNull(VPNApp.ConnectionManager.ConnectionStartDate);
        await VPNApp.StopConnection();
        Assert.True(VPNApp.ConnectionManager.IsDisconnected);
        // Exactly two state changes come after subscribing: one on connect and one on disconnect,
        // with nothing in between.
        Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Disconnected }, states);
    }

    [Fact]
    public async Task ConnectionTime_TicksWhileConnected_UntilStopDisconnects()
    {
        await ConnectAsPro();
        DateTime? ticked = null;
        VPNApp.ConnectionManager.ConnectionTimeChanged += date => ticked = date;

        await Eventually(() => ticked != null);
        // Stop takes down an open connection as well as the app.
        VPNApp.Stop();

        Assert.True(VPNApp.ConnectionManager.IsDisconnected);
    }

    [Fact]
    public async Task Purchase_AnswersAPaymentUrl_AndLeavesTheAccountUnpaid()
    {
        await SignUp();
        var plans = await APIServer.GetPaymentPlans();
        var methods = await APIServer.GetPaymentMethods();

        var payment = await VPNApp.AccountManager.Purchase(plans[0], methods[0]);

        // The purchase only yields a URL to pay at. Reading the account again by logging in shows
        // it is still not pro.
        Assert.True(payment.HasPaymentUrl());
        await VPNApp.AccountManager.Login(email, "secret1");
        Assert.False(VPNApp.AccountManager.Account.IsPro());
        Assert.True(VPNApp.AccountManager.Account.isTrialExpired());
    }

    [Fact]
    public async Task SOCKSPorts_AreSavedWhenTheServiceTakesThem()
    {
        Assert.True(await VPNApp.ConnectionManager.SetSOCKSPorts(2080, 2081));
        // The service refuses equal ports and ports above 65535, and the call reports false.
        Assert.False(await VPNApp.ConnectionManager.SetSOCKSPorts(3080, 3080));
        Assert.False(await VPNApp.ConnectionManager.SetSOCKSPorts(65536, 3081));
        // The refused pairs did not overwrite what was saved, so 2080 and 2081 come back after the
        // restart.
        Restart();

        Assert.Equal(2080, VPNApp.SettingsManager.LocalSOCKS5Port);
        Assert.Equal(2081, VPNApp.SettingsManager.LocalSOCKS4Port);
    }

    [Fact]
    public async Task GlobalRouting_IsSwitchedOnTheService()
    {
        await VPNApp.ConnectionManager.EnableGlobalRouting(true);
        Assert.True(VPNApp.ConnectionManager.IsGlobalRoutingEnabled);

        // The service keeps running across the restart, so the new start reads routing from it.
        // That read happens in the background, hence Eventually.
        Restart();

        await Eventually(() => VPNApp.ConnectionManager.IsGlobalRoutingEnabled);
    }

    [Fact]
    public void Language_IsKeptAcrossARestart()
    {
        VPNApp.SelectLanguage("ja-JP");
        Restart();

        Assert.Equal("ja-JP", VPNApp.SettingsManager.LanguageCode);
        // The restart applies the saved language to the current UI culture.
        Assert.Equal("ja-JP", CultureInfo.CurrentUICulture.Name);
    }

    [Fact]
    public async Task Logout_Disconnects_AndForgetsTheSessionAcrossARestart()
    {
        await ConnectAsPro();
        var changed = new List<Account>();
        VPNApp.AccountManager.AccountChanged += changed.Add;

        await VPNApp.Logout();
        Restart();

        // Logout raises AccountChanged once with null, and the restart finds no session, so it
        // raises nothing.
        Assert.Equal(new Account[] { null }, changed);
        Assert.True(VPNApp.ConnectionManager.IsDisconnected);
        Assert.Null(VPNApp.AccountManager.Account);
        Assert.Null(APIServer.SessionToken);
    }

    [Fact]
    public async Task Session_IsRestoredByTheNextStart()
    {
        await SignUp();

        Restart();

        // The restart finds the session saved in the settings folder and signs in again without a
        // password.
        Assert.Equal(email, VPNApp.AccountManager.Account.Email);
        Assert.Equal(email, (await APIServer.GetMyAccount()).Email);
    }

    [Fact]
    public async Task NewerVersion_IsAnnounced()
    {
        // The first server names no latest version.
        Assert.False(VPNApp.AccountManager.HasAppUpdate());
        AppUpdateData announced = null;

        await StartWith(await StandIns.StartAccountServer("--LatestVersion", "1.0.5.0"));
        VPNApp.AccountManager.NewVersionAvailable += update => announced = update;

        await Eventually(() => announced != null);
        Assert.True(VPNApp.AccountManager.HasAppUpdate());
        Assert.Equal("1.0.5.0", announced.VersionName);
    }

    /// <summary>
    /// Rows: a plain address passes. A domain without a dot, a space, an empty local part and a
    /// doubled @ are each refused.
    /// </summary>
    [Theory]
    [InlineData("user@example.com", true)]
    [InlineData("user@example", false)]
    [InlineData("user example@example.com", false)]
    [InlineData("@example.com", false)]
    [InlineData("user@@example.com", false)]
    public void IsValidEmail(string text, bool valid)
    {
        Assert.Equal(valid, InputValidator.IsValidEmail(text));
    }

    [Fact]
    public void FormatDatesDifference_CountsHoursPast24()
    {
        var start = new DateTime(2026, 1, 1, 10, 0, 0);

        // A null start gives zero.
        Assert.Equal("00:00:00", DateHelper.FormatDatesDifference(null, start));
        // 26 hours, 3 minutes and 4 seconds show as 26:03:04, so hours do not wrap at 24.
        Assert.Equal("26:03:04", DateHelper.FormatDatesDifference(start, start.AddHours(26).AddMinutes(3).AddSeconds(4)));
        // A null end means now. About 5.5 seconds shows as 05, so the fraction is dropped and not
        // rounded up.
        Assert.Equal("00:00:05", DateHelper.FormatDatesDifference(DateTime.Now.AddSeconds(-5.5), null));
    }
}
