using System.Net.Http.Json;
using System.Text;

namespace IntegratedManagement.Client;

/// <summary>
/// The signed-in account that the REST helpers of ClientApi check before each request
/// (EnsureLoginAsync): the server's protocol, address and port, the account, and the session
/// token with its expiry. ClientApi fills it when a sign-in succeeds.
/// </summary>
internal static class CommonData
{
    internal static string? Protocol;
    internal static string? Address;
    internal static int Port;
    internal static string? Account;
    internal static string? Password;
    internal static string? Token;
    internal static DateTime? ExpiresAt;
}

/// <summary>Values renewed by the last answer (token and expiry headers) and the running upload's cancellation.</summary>
internal static class Temp
{
    internal static string? Token;
    internal static string? ExpiresAt;
    internal static CancellationTokenSource CancellationTokenSource = new();
}

/// <summary>The signed-in ClientApi, for the calls that renew a session or download a file.</summary>
internal static partial class App
{
    internal static ClientApi API { get; set; } = null!;
}

/// <summary>Posts through the signed-in ClientApi.</summary>
internal static class Net
{
    internal static Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body) =>
        App.API.PostAsync<TRequest, TResponse>(path, body);
}

/// <summary>Request and answer of the session renewal that the REST helpers send when the stored expiry has passed.</summary>
internal sealed record LoginRequest(string Username, string Password)
{
    public LoginRequest() : this("", "")
    {
    }

    public bool RememberMe { get; init; }
}

internal sealed record LoginResponse(string Token, DateTime? ExpiresAt);

/// <summary>JSON property names that error bodies and upload forms use.</summary>
internal static class Prop
{
    internal const string MessageUpper = "Message";
    internal const string MessageLower = "message";
    internal const string ErrorUpper = "Error";
    internal const string ErrorLower = "error";
    internal const string Detail = "detail";
    internal const string DepartmentId = "departmentId";
    internal const string Category = "category";
    internal const string Title = "title";
    internal const string File = "file";
}

internal static class Translations
{
    internal const string RuntimeLeaseExpired = nameof(RuntimeLeaseExpired);
    internal const string ServiceEntryMissing = nameof(ServiceEntryMissing);
}

internal static class BusinessModule
{
    internal const string BusinessReport = nameof(BusinessReport);
    internal const string Label = nameof(Label);
    internal const string ManagerId = nameof(ManagerId);
}

internal static class ApiPaths
{
    internal const string Base = nameof(Base);
}

internal static class LocalizationConstants
{
    internal const string InvalidServerDataFormat = nameof(InvalidServerDataFormat);
}

/// <summary>
/// The texts that the secure channel signs: the request line relative to the server's origin and
/// the canonical form of a signed request, one field a line.
/// </summary>
internal static class CanonicalContract
{
    internal const string Request = nameof(Request);

    internal static string Body(Uri origin, Uri request) =>
        (request.IsAbsoluteUri ? request : new Uri(origin, request)).PathAndQuery;

    internal static string Canonical(HttpMethod method, Uri origin, Uri request, string session, long timestamp, Guid nonce, string bodyHash, string tenantHash) =>
        string.Join("\n", method.Method, origin.GetLeftPart(UriPartial.Authority), Body(origin, request), session, timestamp, nonce.ToString("D"), bodyHash, tenantHash);
}
