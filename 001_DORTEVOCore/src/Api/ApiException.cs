using System.Net;

namespace DORTEVO.Core.Api;

/// <summary>An API failure — a non-2xx response or an unreadable body.</summary>
public sealed class ApiException(HttpStatusCode? status, string? code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// The transport always fills this with the response status; it is null only when constructed
    /// without one.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// The body's "error" string; null when the body has none or is not JSON.
    /// </summary>
    public string? Code { get; } = code;
    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;
    public bool IsNotFound => Status == HttpStatusCode.NotFound;
}
