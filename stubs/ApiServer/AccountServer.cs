// Stand-in for the company's account server, which can't be had: a small HTTP server that keeps
// accounts, codes, sessions and payments in memory. The e-mails that it would send are printed on
// its console. It is also a billing stand-in: a payment never makes an account pro; only a test's
// own call to MakePro does.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ApiServer;

public sealed class AccountServer : IAsyncDisposable
{
    class StoredAccount
    {
        public string Email;
        public string Password;
        public bool IsPro;
        public DateTime? ExpirationDate;
    }

    record SentCode(string Code, DateTime SentAt);

    public record Request(string Email, string Password, string Code, string PlanId, string MethodId);

    static readonly object[] Nodes =
    {
        new { idName = "us-ny", name = "New York", countryCode = "us", host = "us-ny.vpn.example", port = 443 },
        new { idName = "de-fra", name = "Frankfurt", countryCode = "de", host = "de-fra.vpn.example", port = 443 },
        new { idName = "nl-ams", name = "Amsterdam", countryCode = "nl", host = "nl-ams.vpn.example", port = 443 },
        new { idName = "jp-tyo", name = "Tokyo", countryCode = "jp", host = "jp-tyo.vpn.example", port = 443 },
    };

    static readonly object[] Plans =
    {
        new { id = "month", name = "1 month", totalPrice = "$9.99" },
        new { id = "year", name = "12 months", totalPrice = "$59.99" },
    };

    static readonly object[] Methods =
    {
        new { id = "card", name = "Credit card" },
        new { id = "paypal", name = "PayPal" },
    };

    readonly WebApplication app;
    readonly ConcurrentDictionary<string, StoredAccount> accounts = new();
    readonly ConcurrentDictionary<string, SentCode> codes = new();
    readonly ConcurrentDictionary<string, string> sessions = new();

    public string Url => app.Urls.First();

    /// <summary>
    /// Takes the command line: --urls (https://127.0.0.1:443 when absent) and --LatestVersion, the
    /// newest app version that it names (none when absent).
    /// </summary>
    public AccountServer(params string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://127.0.0.1:443");
        builder.WebHost.UseKestrelHttpsConfiguration();
        app = builder.Build();
        var latestVersion = app.Configuration["LatestVersion"];

        app.MapPost("/auth/registration-code", (Request r) =>
            accounts.ContainsKey(r.Email) ? AlreadyRegistered() : SendCode("registration", r.Email));
        app.MapPost("/auth/password-reset-code", (Request r) =>
            accounts.ContainsKey(r.Email) ? SendCode("reset", r.Email) : AccountNotFound());
        app.MapPost("/auth/register", (Request r) =>
        {
            if (accounts.ContainsKey(r.Email)) return AlreadyRegistered();
            if (!UseCode("registration", r.Email, r.Code)) return InvalidCode();
            accounts[r.Email] = new StoredAccount { Email = r.Email, Password = r.Password };
            return NewSession(r.Email);
        });
        app.MapPost("/auth/login", (Request r) =>
            accounts.TryGetValue(r.Email, out var account) && account.Password == r.Password
                ? NewSession(r.Email) : Error("InvalidCredentials", "The e-mail or password is wrong."));
        app.MapPost("/auth/reset-password", (Request r) =>
        {
            if (!accounts.TryGetValue(r.Email, out var account)) return AccountNotFound();
            if (!UseCode("reset", r.Email, r.Code)) return InvalidCode();
            account.Password = r.Password;
            return Results.Ok(new { });
        });
        app.MapPost("/account/password", (HttpRequest http, Request r) => WithAccount(http, account =>
        {
            account.Password = r.Password;
            return Results.Ok(new { });
        }));
        app.MapGet("/account", (HttpRequest http) => WithAccount(http, account => Results.Ok(new
        {
            email = account.Email,
            supportUrl = Url + "/support",
            isProAccount = account.IsPro,
            expirationDate = account.ExpirationDate,
            trialExpirationDate = (DateTime?)null,
        })));
        app.MapGet("/nodes", () => Nodes);
        app.MapGet("/payment/plans", () => Plans);
        app.MapGet("/payment/methods", () => Methods);
        app.MapPost("/payment", (HttpRequest http, Request r) => WithAccount(http, account =>
            Results.Ok(new { paymentUrl = $"{Url}/pay?plan={Uri.EscapeDataString(r.PlanId)}&method={Uri.EscapeDataString(r.MethodId)}" })));
        app.MapGet("/app/version", () => latestVersion == null ? Results.NoContent() : Results.Ok(new
        {
            versionName = latestVersion,
            build = Version.Parse(latestVersion).Build,
            downloadUrl = Url + "/download",
        }));
    }

    public static Task Main(string[] args) => new AccountServer(args).app.RunAsync();

    public Task StartAsync() => app.StartAsync();

    public ValueTask DisposeAsync() => app.DisposeAsync();

    /// <summary>
    /// Makes an account pro until the given date (no end when null). Nothing over HTTP calls it.
    /// </summary>
    public void MakePro(string email, DateTime? until)
    {
        accounts[email].IsPro = true;
        accounts[email].ExpirationDate = until;
    }

    /// <summary>
    /// The last code that the e-mail stand-in "sent" to this address for the purpose
    /// ("registration" or "reset").
    /// </summary>
    public string LastCodeSentTo(string purpose, string email) => codes.TryGetValue(CodeKey(purpose, email), out var sent) ? sent.Code : null;

    IResult SendCode(string purpose, string email)
    {
        var key = CodeKey(purpose, email);
        if (codes.TryGetValue(key, out var sent) && DateTime.UtcNow - sent.SentAt < TimeSpan.FromSeconds(60))
        {
            return Error("TooManyRequests", "Wait a minute before asking for another code.");
        }

        var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        codes[key] = new SentCode(code, DateTime.UtcNow);
        Console.WriteLine($"E-mail to {email}: your {purpose} code is {code}");
        return Results.Ok(new { });
    }

    /// <summary>
    /// A code is good once: the right code is used up, a wrong one leaves it in place.
    /// </summary>
    bool UseCode(string purpose, string email, string code)
    {
        var key = CodeKey(purpose, email);
        return codes.TryGetValue(key, out var sent) && sent.Code == code && codes.TryUpdate(key, sent with { Code = null }, sent);
    }

    IResult NewSession(string email)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = email;
        return Results.Ok(new { token });
    }

    IResult WithAccount(HttpRequest http, Func<StoredAccount, IResult> action)
    {
        var token = http.Headers.Authorization.ToString().Replace("Bearer ", "");
        return sessions.TryGetValue(token, out var email) ? action(accounts[email]) : Error("Unauthorized", "Sign in first.", 401);
    }

    static string CodeKey(string purpose, string email) => purpose + ":" + email;

    static IResult AlreadyRegistered() => Error("AccountAlreadyRegistered", "This e-mail is already registered.");

    static IResult AccountNotFound() => Error("AccountNotFound", "No account has this e-mail.");

    static IResult InvalidCode() => Error("InvalidVerificationCode", "The verification code is wrong or used.");

    static IResult Error(string errorCode, string message, int status = 400) => Results.Json(new { errorCode, message }, statusCode: status);
}
