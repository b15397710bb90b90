using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace VPN.API;

/// <summary>
/// The client of the account server. A request goes to the URL that answered last, else to the
/// URLs in their order; a URL that doesn't answer is passed over for the next one, while an error
/// that a server answers with is thrown as an ApiException.
/// </summary>
public static class APIServer
{
    /// <summary>
    /// A request that runs past 15 seconds ends in a TaskCanceledException, which Send treats as a
    /// URL that didn't answer, so it moves on to the next one.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The web defaults write camelCase names and read names without regard to case, so "token" and
    /// "errorCode" fill Token and ErrorCode.
    /// </summary>
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Empty until Init, so a request sent before Init throws "No account server URL is set."
    /// </summary>
    static List<string> Urls = new List<string>();
    static string LastAnsweredUrl;
    static string VersionName;
    static string BuildNo;

    /// <summary>
    /// The session token of the signed-in account: set by logging in or registering, null when
    /// signed out.
    /// </summary>
    public static string SessionToken { get; set; }

    public static void Init(List<string> urls, string versionName, string buildNo)
    {
        Urls = urls;
        // Forgets the URL that answered last, so the first request after Init tries the new list
        // in its given order.
        LastAnsweredUrl = null;
        VersionName = versionName;
        BuildNo = buildNo;
    }

    /// <summary>
    /// Read from the body of a login or register answer, e.g. {"token": "..."}.
    /// </summary>
    record Session(string Token);

    /// <summary>
    /// Read from the body of an error answer, e.g. {"errorCode": "InvalidCredentials", "message":
    /// "..."}.
    /// </summary>
    record Error(string ErrorCode, string Message);

    public static Task SendRegistrationCode(string email) => Send<object>(HttpMethod.Post, "/auth/registration-code", new { email });

    public static async Task Register(string email, string password, string code)
    {
        // If Send throws, SessionToken keeps whatever it held before.
        SessionToken = (await Send<Session>(HttpMethod.Post, "/auth/register", new { email, password, code })).Token;
    }

    public static async Task Login(string email, string password)
    {
        SessionToken = (await Send<Session>(HttpMethod.Post, "/auth/login", new { email, password })).Token;
    }

    public static Task SendPasswordResetCode(string email) => Send<object>(HttpMethod.Post, "/auth/password-reset-code", new { email });

    public static Task ResetPassword(string email, string code, string password) => Send<object>(HttpMethod.Post, "/auth/reset-password", new { email, code, password });

    public static Task ChangeMyPassword(string password) => Send<object>(HttpMethod.Post, "/account/password", new { password });

    public static Task<Account> GetMyAccount() => Send<Account>(HttpMethod.Get, "/account");

    public static Task<List<VpnNode>> GetVpnNodes() => Send<List<VpnNode>>(HttpMethod.Get, "/nodes");

    public static Task<List<PaymentPlan>> GetPaymentPlans() => Send<List<PaymentPlan>>(HttpMethod.Get, "/payment/plans");

    public static Task<List<PaymentMethod>> GetPaymentMethods() => Send<List<PaymentMethod>>(HttpMethod.Get, "/payment/methods");

    public static Task<PaymentData> CreatePayment(PaymentPlan plan, PaymentMethod method) => Send<PaymentData>(HttpMethod.Post, "/payment", new { planId = plan.Id, methodId = method.Id });

    /// <summary>
    /// The newest version of the app, or null when the server names none.
    /// </summary>
    public static Task<AppUpdateData> GetNewestAppVersion() => Send<AppUpdateData>(HttpMethod.Get, "/app/version");

    static async Task<T> Send<T>(HttpMethod method, string path, object body = null)
    {
        // Replaced by each failure to reach a URL, so the last such failure is what gets thrown;
        // with no URLs, this one is thrown.
        Exception notAnswered = new HttpRequestException("No account server URL is set.");

        // False sorts before true, so the URL that answered last comes first. OrderBy is stable,
        // so the other URLs keep their order.
        foreach (var url in Urls.OrderBy(u => u != LastAnsweredUrl))
        {
            var request = new HttpRequestMessage(method, url.TrimEnd('/') + path);
            request.Headers.Add("X-App-Version", VersionName);
            request.Headers.Add("X-App-Build", BuildNo);
            // The token is read at each request, so a login changes the header of every call after
            // it.
            if (SessionToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
            }
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: Json);
            }

            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                notAnswered = ex;
                continue;
            }

            // Set before the status check, so a URL that answers with an error still counts as
            // answering and is tried first next time.
            LastAnsweredUrl = url;
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                Error error = null;
                // A body that isn't JSON, such as an empty 404 body, leaves error null.
                try { error = JsonSerializer.Deserialize<Error>(text, Json); } catch (JsonException) { }
                // Falls back to the status name and reason phrase, e.g. an empty 404 gives the
                // code "NotFound". Throwing here means the remaining URLs are never tried.
                throw new ApiException(error?.ErrorCode ?? response.StatusCode.ToString(), error?.Message ?? response.ReasonPhrase);
            }

            // A 204 or an empty body gives default(T), which is null for the class types used
            // here; this is how GetNewestAppVersion returns null.
            return response.StatusCode == HttpStatusCode.NoContent || text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json);
        }

        // Reached only when no URL answered at all.
        throw notAnswered;
    }
}
