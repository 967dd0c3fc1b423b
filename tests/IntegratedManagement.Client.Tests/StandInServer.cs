using System.Diagnostics;
using System.Net.Http.Json;
using IntegratedManagement.Shared;
using System.Net;
using System.Net.Sockets;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// Starts the stand-in server (stubs/server, built by the solution) on a free loopback port for the
/// tests of one collection, and stops it afterwards.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer()
    {
        // The port is free when it is picked, but another socket may take it before the server binds
        // it; a server that ends at its start is started again on another port.
        for (var attempt = 1; ; attempt++)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            var start = new ProcessStartInfo("dotnet", $"\"{ServerDll()}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var errors = new System.Text.StringBuilder();
            _process = Process.Start(start)!;
            _process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (Listening(port))
                return;
            // Once the server has ended, its error output has been read to the end.
            _process.WaitForExit();
            _process.Dispose();
            if (attempt == 3)
                throw new InvalidOperationException($"The stand-in server ended at its start on port {port}: {errors}");
        }
    }

    /// <summary>Waits up to 30 seconds for the server to listen on the port; false once it has ended.</summary>
    private bool Listening(int port)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
            catch (SocketException) when (_process.HasExited)
            {
                return false;
            }
        }
    }

    /// <summary>The server address, as a user would type it into the login window.</summary>
    public string Url { get; }

    /// <summary>
    /// A client pointed at the stand-in, with the shared sign-in state that a sign-in leaves behind:
    /// where the pages begin, behind the licence check.
    /// </summary>
    internal ClientApi SignedIn()
    {
        var address = new Uri(Url);
        CommonData.Protocol = address.Scheme;
        CommonData.Address = address.Host;
        CommonData.Port = address.Port;
        CommonData.Account = "admin";
        CommonData.ExpiresAt = null;
        return new ClientApi(Url);
    }

    /// <summary>
    /// The session that sign-in makes for the stand-in's admin (or another stored user): the stand-in's answer to
    /// the login token step (unsealed, as it refuses the handshake whose secret would seal it), opened by sign-in's own step.
    /// </summary>
    internal async Task<ClientSession> SessionAsync(ClientApi api, string username = "admin", string password = "admin123")
    {
        using var http = new HttpClient { BaseAddress = new Uri(Url) };
        using var answer = await http.PostAsJsonAsync(baa.dvb.gl(), new { username, password, rememberMe = false });
        return api.CreateSession((await answer.Content.ReadFromJsonAsync<LoginTokenResponse>(SecurityProtocol.Json))!);
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
    }

    private static string ServerDll()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var dll = Path.Combine(folder.FullName, "stubs", "server", "bin", "Debug", "net10.0", "StandIn.Server.dll");
            if (File.Exists(dll))
                return dll;
        }
        throw new FileNotFoundException("Build the solution first: the stand-in server is missing.");
    }
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInServer>
{
    public const string Name = "stand-in";
}
