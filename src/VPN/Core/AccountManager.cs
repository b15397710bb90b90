using System;
using System.Threading.Tasks;
using VPN.API;

namespace VPN.Core;

/// <summary>
/// The signed-in account and the calls that change it. Server errors reach the callers as the
/// ApiException that APIServer throws.
/// </summary>
public class AccountManager
{
    readonly SettingsManager settings;
    readonly int buildNumber;

    public Account Account { get; private set; }

    /// <summary>
    /// The newest version of the app as the server last named it, or null.
    /// </summary>
    public AppUpdateData AppUpdate { get; private set; }

    public event Action<Account> AccountChanged;
    public event Action<AppUpdateData> NewVersionAvailable;

    internal AccountManager(SettingsManager settings, int buildNumber)
    {
        this.settings = settings;
        this.buildNumber = buildNumber;
        Account = settings.Account;
        APIServer.SessionToken = settings.SessionToken;
    }

    public bool HasAppUpdate() => AppUpdate != null && AppUpdate.Build > buildNumber;

    public async Task<bool> SendRegistrationCode(string email)
    {
        await APIServer.SendRegistrationCode(email);
        return true;
    }

    public async Task<bool> Register(string email, string password, string code)
    {
        await APIServer.Register(email, password, code);
        return await RefreshAccount();
    }

    public async Task<bool> Login(string email, string password)
    {
        await APIServer.Login(email, password);
        return await RefreshAccount();
    }

    public async Task<bool> SendPasswordResetCode(string email)
    {
        await APIServer.SendPasswordResetCode(email);
        return true;
    }

    /// <summary>
    /// Sets a new password with the code that SendPasswordResetCode sent.
    /// </summary>
    public async Task<bool> ChangePassword(string email, string code, string password)
    {
        await APIServer.ResetPassword(email, code, password);
        return true;
    }

    public async Task<bool> ChangeMyPassword(string password)
    {
        await APIServer.ChangeMyPassword(password);
        return true;
    }

    public Task<PaymentData> Purchase(PaymentPlan plan, PaymentMethod method) => APIServer.CreatePayment(plan, method);

    internal async Task<bool> RefreshAccount()
    {
        SetAccount(await APIServer.GetMyAccount());
        return true;
    }

    internal async Task CheckForAppUpdate()
    {
        AppUpdate = await APIServer.GetNewestAppVersion();
        if (HasAppUpdate())
        {
            NewVersionAvailable?.Invoke(AppUpdate);
        }
    }

    internal void Logout()
    {
        APIServer.SessionToken = null;
        SetAccount(null);
    }

    /// <summary>
    /// Keeps the account and the session token in the settings, then tells the listeners.
    /// </summary>
    void SetAccount(Account account)
    {
        Account = account;
        settings.Account = account;
        settings.SessionToken = APIServer.SessionToken;
        settings.Save();
        AccountChanged?.Invoke(account);
    }
}
