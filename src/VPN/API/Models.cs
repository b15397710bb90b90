using System;

namespace VPN.API;

public class Account
{
    public string Email { get; set; }
    public string SupportUrl { get; set; }
    public bool IsProAccount { get; set; }
    /// <summary>
    /// Compared with DateTime.Now, which is local time; a date equal to now already counts as
    /// expired.
    /// </summary>
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// No date here means the trial is already over, so a new account that was never made pro is
    /// expired at once.
    /// </summary>
    public DateTime? TrialExpirationDate { get; set; }

    /// <summary>
    /// Reads only the flag; whether a pro account has expired is left to isProExpired.
    /// </summary>
    public bool IsPro() => IsProAccount;

    /// <summary>
    /// An account that isn't pro is a trial account.
    /// </summary>
    public bool IsTrial() => !IsPro();

    /// <summary>
    /// A pro account without an expiration date never expires.
    /// </summary>
    public bool isProExpired() => IsPro() && ExpirationDate != null && ExpirationDate.Value <= DateTime.Now;

    /// <summary>
    /// A trial without an expiration date has no time left.
    /// </summary>
    public bool isTrialExpired() => IsTrial() && (TrialExpirationDate == null || TrialExpirationDate.Value <= DateTime.Now);
}

public class VpnNode
{
    public string IDName { get; set; }
    public string Name { get; set; }
    public string CountryCode { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }

    /// <summary>
    /// A null or empty country code gives Countries/none.png in the VPN.Resources assembly.
    /// </summary>
    public string FlagUrl => string.Format("pack://application:,,,/VPN.Resources;component/Countries/{0}.png", string.IsNullOrEmpty(CountryCode) ? "none" : CountryCode);
}

public class PaymentPlan
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string TotalPrice { get; set; }

    /// <summary>
    /// E.g. Name "1 month" and TotalPrice "$9.99" give "1 month - $9.99".
    /// </summary>
    public override string ToString() => $"{Name} - {TotalPrice}";
}

public class PaymentMethod
{
    public string Id { get; set; }
    public string Name { get; set; }

    public override string ToString() => Name;
}

public class PaymentData
{
    public string PaymentUrl { get; set; }

    /// <summary>
    /// An empty string counts the same as no URL.
    /// </summary>
    public bool HasPaymentUrl() => !string.IsNullOrEmpty(PaymentUrl);
}

public class AppUpdateData
{
    public string VersionName { get; set; }
    public int Build { get; set; }
    public string DownloadUrl { get; set; }
}
