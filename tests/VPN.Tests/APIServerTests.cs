/*
 * Runs the static APIServer client against a fresh AccountServer on a loopback port, using a new
 * random email for each test, and checks the error codes that come back in ApiException.
 * InitializeAsync points APIServer at that one server and clears SessionToken, because APIServer
 * is static and would otherwise keep the URLs and sign-in of an earlier test. The tests cover
 * registration, password reset, update lookup, moving past unreachable URLs, and the expiry rules
 * on Account.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ApiServer;
using VPN.API;
using Xunit;

namespace VPN.Tests;

public class APIServerTests : IAsyncLifetime
{
    AccountServer server;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own address and never meets
    /// an account made by another test.
    /// </summary>
    readonly string email = $"{Guid.NewGuid():N}@test.example";

    public async Task InitializeAsync()
    {
        server = await StandIns.StartAccountServer();
        // Init replaces whatever URL list an earlier test or test class left behind.
        APIServer.Init(new List<string> { server.Url }, "1.0.0.1", "0");
        APIServer.SessionToken = null;
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    async Task Register()
    {
        await APIServer.SendRegistrationCode(email);
        await APIServer.Register(email, "secret1", server.LastCodeSentTo("registration", email));
    }

    /// <summary>
    /// Fails the test unless the call throws exactly ApiException, and returns that exception's
    /// ErrorCode for comparison.
    /// </summary>
    static async Task<string> ErrorCodeOf(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).ErrorCode;

    [Fact]
    public async Task Registration_SignsIn_AndRefusesRepeatedOrWrongCodes()
    {
        await APIServer.SendRegistrationCode(email);
        // A second request right after the first is refused before any code is used.
        Assert.Equal("TooManyRequests", await ErrorCodeOf(() => APIServer.SendRegistrationCode(email)));
        // A wrong code is refused, and the real code still works at the next step, so a failed
        // attempt does not use it up.
        Assert.Equal("InvalidVerificationCode", await ErrorCodeOf(() => APIServer.Register(email, "secret1", "wrong")));
        var code = server.LastCodeSentTo("registration", email);

        await APIServer.Register(email, "secret1", code);

        Assert.NotNull(APIServer.SessionToken);
        Assert.Equal(email, (await APIServer.GetMyAccount()).Email);
        // Once the account exists, asking for another code reports AccountAlreadyRegistered
        // instead of TooManyRequests.
        Assert.Equal("AccountAlreadyRegistered", await ErrorCodeOf(() => APIServer.SendRegistrationCode(email)));
    }

    [Fact]
    public async Task PasswordReset_NeedsAKnownAccountAndAnUnusedCode()
    {
        Assert.Equal("AccountNotFound", await ErrorCodeOf(() => APIServer.SendPasswordResetCode(email)));
        await Register();
        await APIServer.SendPasswordResetCode(email);
        var code = server.LastCodeSentTo("reset", email);

        await APIServer.ResetPassword(email, code, "newsecret");

        // The code already spent on the reset is refused a second time.
        Assert.Equal("InvalidVerificationCode", await ErrorCodeOf(() => APIServer.ResetPassword(email, code, "other1")));
        await APIServer.Login(email, "newsecret");
    }

    [Fact]
    public async Task NewestAppVersion_IsNoneUnlessTheServerNamesOne()
    {
        // The server started in InitializeAsync names no latest version, so there is nothing to
        // offer.
        Assert.Null(await APIServer.GetNewestAppVersion());
        await using var updating = await StandIns.StartAccountServer("--LatestVersion", "1.2.7.0");
        APIServer.Init(new List<string> { updating.Url }, "1.2.3.0", "3");

        var update = await APIServer.GetNewestAppVersion();

        Assert.Equal(7, update.Build);
        Assert.Equal("1.2.7.0", update.VersionName);
    }

    [Fact]
    public async Task Requests_PassOverDeadUrls_ButNotAnErrorThatAServerAnswers()
    {
        // Connecting to the first URL fails, and the call still succeeds through the second.
        APIServer.Init(new List<string> { StandIns.DeadUrl(), server.Url }, "1.0.0.1", "0");
        await APIServer.SendRegistrationCode(email);

        // The second URL answers NotFound, and that answer is reported as it is; the working third
        // URL is never tried.
        APIServer.Init(new List<string> { StandIns.DeadUrl(), server.Url + "/missing", server.Url }, "1.0.0.1", "0");
        Assert.Equal("NotFound", await ErrorCodeOf(() => APIServer.GetPaymentPlans()));
    }

    /// <summary>
    /// Rows: pro with no expiry date is not expired, pro expired yesterday is pro-expired, a trial
    /// with no trial date counts as trial-expired, and a trial ending tomorrow is not expired.
    /// </summary>
    [Theory]
    [InlineData(true, null, null, false, false)]
    [InlineData(true, -1, null, true, false)]
    [InlineData(true, 1, null, false, false)]
    [InlineData(false, null, null, false, true)]
    [InlineData(false, null, -1, false, true)]
    [InlineData(false, null, 1, false, false)]
    public void AccountRules(bool isPro, int? proDays, int? trialDays, bool proExpired, bool trialExpired)
    {
        var account = new Account
        {
            IsProAccount = isPro,
            ExpirationDate = proDays == null ? null : DateTime.Now.AddDays(proDays.Value),
            TrialExpirationDate = trialDays == null ? null : DateTime.Now.AddDays(trialDays.Value),
        };

        Assert.Equal(!isPro, account.IsTrial());
        Assert.Equal(proExpired, account.isProExpired());
        Assert.Equal(trialExpired, account.isTrialExpired());
    }
}
