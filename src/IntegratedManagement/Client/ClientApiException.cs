/*
 * Exception that carries a numeric status code alongside its message.
 */
namespace IntegratedManagement.Client;

internal sealed class ClientApiException : Exception
{
    public ClientApiException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
