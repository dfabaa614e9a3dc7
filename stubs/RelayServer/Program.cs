// Starts the relay server stand-in (see RelayServer.cs) until Ctrl+C or SIGTERM.
using RelayStub;

var options = RelayServerOptions.Parse(args);
await using var server = await RelayServer.StartAsync(options);
Console.WriteLine($"Relay stand-in: API https://127.0.0.1:{server.ApiPort}, relay port {server.RelayPort}, data in {Path.GetFullPath(options.DataDirectory)}");
Console.WriteLine($"Certificate pin (SHA-256): {server.CertificatePin}");
await server.WaitForShutdownAsync();
