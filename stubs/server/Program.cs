// Stand-in for the IntegratedManagement back-end server that the desktop client's ClientApi talks
// to. It answers the routes ClientApi calls from an in-memory store seeded from the files in seed/, on
// 127.0.0.1 at the port given on its command line (default 5080). It stands in for the licence
// service too, and refuses every licence request: it never issues a lease.
using System.Text.Json.Nodes;
using StandIn.Server;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 5080;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed"));

// Licence requests: lease bootstrap, lease renewal and the session hello. All are refused.
foreach (var path in store.Settings["licencePaths"]!.AsArray())
    app.MapMethods(path!.GetValue<string>(), ["GET", "POST"], () => Api.Refuse(store));

Routes.Map(app, store);
app.Run();
