using IntegratedManagement.Client;

internal partial class baa
{
    /// <summary>The configured server (the address in the client's settings), as a Uri and its host.</summary>
    internal static class z
    {
        internal static Uri Url => Uri.TryCreate(ClientSettings.Load().ServerUrl, UriKind.Absolute, out var url) ? url : new Uri(new ClientSettings().ServerUrl);

        internal static string Host => Url.Host;
    }
}
