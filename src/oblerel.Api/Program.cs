using AILauncher.Core.Networking;

// The launcher's local API: bound to loopback only, started and stopped by LocalServerManager.
var endpoint = DefaultEndpoints.LauncherApi;
// Throws before the host is built if the endpoint is not loopback or its port is zero.
endpoint.EnsureSafeLocalBinding();

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/health", () => Results.Ok(new { status = "ok", service = endpoint.Name }));
app.Run(endpoint.HttpUri().ToString().TrimEnd('/'));
