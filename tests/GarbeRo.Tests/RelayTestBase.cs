using Choices;
using GarbeRo.Models;
using RelayStub;
using Xunit;

// The tests point the config folder (XDG_CONFIG_HOME) at their own temporary folder, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeRo.Tests;

/// <summary>
/// A temporary config folder, the relay stand-in on free loopback ports, and clients joined to a
/// ClientConfig as MainWindow joins them.
/// </summary>
public abstract class RelayTestBase : IAsyncLifetime
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("garbero-tests").FullName;
    private readonly List<IAsyncDisposable> _owned = new();

    protected RelayTestBase()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
    }

    protected async Task<RelayServer> StartServerAsync(params string[] blockedMachines)
    {
        var server = await RelayServer.StartAsync(new RelayServerOptions(0, 0, string.Empty,
            new HashSet<string>(blockedMachines), Path.Combine(Folder, "relay")));
        _owned.Add(server);
        return server;
    }

    /// <summary>The config that the client loads, pointed at the stand-in with its pin.</summary>
    protected static ClientConfig ConfigFor(RelayServer server, string transport, int targetPort)
    {
        var config = ClientConfig.LoadOrCreate();
        config.ServerHost = "127.0.0.1";
        config.ApiPort = server.ApiPort;
        config.RelayPort = server.RelayPort;
        config.CertPinSha256 = server.CertificatePin;
        config.Transport = transport;
        config.TargetPort = targetPort;
        config.Save();
        return config;
    }

    protected (RelayClient Engine, Telemetry Telemetry) NewClient(ClientConfig config)
    {
        var engine = new RelayClient(config);
        _owned.Insert(0, engine);
        return (engine, new Telemetry(engine));
    }

    protected static int PortOf(string endpoint) => int.Parse(endpoint[(endpoint.LastIndexOf(':') + 1)..]);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var owned in _owned) await owned.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    /// <summary>The engine's status records and log lines, read through its listeners.</summary>
    protected sealed class Telemetry
    {
        private readonly List<MetadataRecord> _records = new();
        private readonly List<string> _log = new();

        public Telemetry(RelayClient engine)
        {
            engine.AddStatusListener((MetadataRecord record) => { lock (_records) _records.Add(record); });
            engine.AddLogListener((string line) => { lock (_log) _log.Add(line); });
        }

        public string[] Log { get { lock (_log) return _log.ToArray(); } }

        public void Clear() { lock (_records) _records.Clear(); }

        public async Task<MetadataRecord> WaitForAsync(Choice state, string? message = null)
        {
            for (var waited = 0; waited < 15000; waited += 50)
            {
                lock (_records)
                {
                    var found = _records.FirstOrDefault(r => r.GetState() == state && (message == null || r.GetMessage() == message));
                    if (found != null) return found;
                }
                await Task.Delay(50);
            }
            lock (_records)
                throw new TimeoutException($"No {state} record; seen: " + string.Join(", ", _records.Select(r => $"{r.GetState()} '{r.GetMessage()}'")));
        }
    }
}
