// Stand-in for the relay server that the client publishes its port through. It is not the real
// server: a small working replacement with only what RelayClient calls, bound to loopback.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Constants;
using GarbeRo.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RelayStub;

public sealed record RelayServerOptions(int ApiPort, int RelayPort, string Domain, IReadOnlySet<string> BlockedMachines, string DataDirectory)
{
    /// <summary>--api-port N, --relay-port N, --domain NAME, --block ID[,ID] (repeatable), --data DIR.</summary>
    public static RelayServerOptions Parse(string[] args)
    {
        var options = new RelayServerOptions(8080, 32025, string.Empty, new HashSet<string>(StringComparer.OrdinalIgnoreCase), "relay-data");
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            options = args[i] switch
            {
                "--api-port" => options with { ApiPort = int.Parse(value) },
                "--relay-port" => options with { RelayPort = int.Parse(value) },
                "--domain" => options with { Domain = value },
                "--block" => options with { BlockedMachines = new HashSet<string>(options.BlockedMachines.Concat(value.Split(',', StringSplitOptions.RemoveEmptyEntries)), StringComparer.OrdinalIgnoreCase) },
                "--data" => options with { DataDirectory = value },
                _ => throw new ArgumentException($"Unknown option {args[i]}"),
            };
        }
        return options;
    }
}

public sealed class RelayServer : IAsyncDisposable
{
    public const string BlockedMessage = "Esta máquina está bloqueada neste relay.";
    public const string UnknownCredentialsMessage = "Credenciais desconhecidas neste relay.";
    public const string Name = "relay-stand-in";
    public const int Version = 1;

    private const byte ControlConnect = 1, ControlTcpData = 2, ControlUdpPacket = 3;
    private const byte TcpRequest = 16, UdpRequest = 17, PingRequest = 18;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes(StringTable.GetString88());
    private static readonly byte[] ProxySignature = { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A };
    private static readonly IPAddress BindAddress = IPAddress.Loopback;

    private readonly RelayServerOptions _options;
    private readonly X509Certificate2 _certificate;
    private readonly string _accountsPath;
    private readonly ConcurrentDictionary<string, Account> _accounts;
    private readonly ConcurrentDictionary<uint, (Account Account, TcpClient Peer)> _pendingTunnels = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly TcpListener _relayListener;
    private WebApplication? _api;
    private int _nextId;

    private RelayServer(RelayServerOptions options)
    {
        _options = options;
        Directory.CreateDirectory(options.DataDirectory);
        _certificate = LoadOrCreateCertificate(Path.Combine(options.DataDirectory, "relay-cert.pfx"));
        CertificatePin = Convert.ToHexString(_certificate.GetCertHash(HashAlgorithmName.SHA256)).ToLowerInvariant();
        _accountsPath = Path.Combine(options.DataDirectory, "accounts.json");
        var stored = File.Exists(_accountsPath) ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_accountsPath)) ?? new() : new();
        _accounts = new ConcurrentDictionary<string, Account>(stored.ToDictionary(a => a.Key));
        _relayListener = new TcpListener(BindAddress, options.RelayPort);
    }

    public int ApiPort { get; private set; }
    public int RelayPort { get; private set; }
    /// <summary>SHA-256 of the certificate in the hex form that the client pins.</summary>
    public string CertificatePin { get; }

    public static async Task<RelayServer> StartAsync(RelayServerOptions options)
    {
        var server = new RelayServer(options);
        await server.StartApiAsync();
        server._relayListener.Start();
        server.RelayPort = ((IPEndPoint)server._relayListener.LocalEndpoint).Port;
        _ = server.AcceptRelayAsync();
        return server;
    }

    public Task WaitForShutdownAsync() => _api!.WaitForShutdownAsync();

    private static X509Certificate2 LoadOrCreateCertificate(string path)
    {
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=relay-stand-in", key, HashAlgorithmName.SHA256);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    // ------------------------------------------------------------------
    // HTTPS API
    // ------------------------------------------------------------------
    private async Task StartApiAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(BindAddress, _options.ApiPort,
            listen => listen.UseHttps(_certificate, https => https.SslProtocols = SslProtocols.Tls13)));
        var app = builder.Build();
        app.MapGet(StringTable.GetString130(), () => Reply(200, (StringTable.GetString131(), true), (StringTable.GetString132(), Version), (StringTable.GetString133(), Name)));
        app.MapPost(StringTable.GetString136(), Register);
        app.MapPost(StringTable.GetString170(), (CredentialPair<string, string> request) =>
            IsBlocked(request.MachineId) ? Blocked() : Reply(200, (StringTable.GetString131(), true)));
        app.MapPost(StringTable.GetString171(), (AuthPayload<string, string, string> request) =>
            IsBlocked(request.MachineId) ? Blocked()
            : FindAccount(request.MachineId, request.AccountKey, request.AuthSecret) is null ? Unknown()
            : Reply(200, (StringTable.GetString131(), true)));
        app.MapPost(StringTable.GetString177(), (AuthPayload<string, string, string> request) =>
        {
            var account = FindAccount(request.MachineId, request.AccountKey, request.AuthSecret);
            if (account is null) return Unknown();
            ClosePublicPort(account);
            return Reply(200, (StringTable.GetString131(), true));
        });
        await app.StartAsync();
        _api = app;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        ApiPort = new Uri(address).Port;
    }

    private IResult Register(RegistrationPayload<string, string, string?, string?, int, string, bool> request)
    {
        if (IsBlocked(request.MachineId)) return Blocked();
        Account? account;
        if (request.AccountKey is null)
        {
            account = new Account { Key = NewToken(9), Secret = NewToken(24), MachineId = request.MachineId };
            _accounts[account.Key] = account;
            lock (_accounts) File.WriteAllText(_accountsPath, JsonSerializer.Serialize(_accounts.Values));
        }
        else if ((account = FindAccount(request.MachineId, request.AccountKey, request.AuthSecret)) is null)
        {
            return Unknown();
        }
        OpenPublicPort(account, request.Transport, request.ProxyProtocolV2);
        var fields = new List<(string, object?)>
        {
            (StringTable.GetString131(), true),
            (StringTable.GetString140(), account.Key),
            (StringTable.GetString141(), account.Secret),
            (StringTable.GetString142(), BindAddress.ToString()),
            (StringTable.GetString146(), account.PublicPort),
            (StringTable.GetString147(), RelayPort),
        };
        if (!string.IsNullOrEmpty(_options.Domain)) fields.Add((StringTable.GetString145(), _options.Domain));
        return Reply(200, fields.ToArray());
    }

    private static IResult Reply(int status, params (string Key, object? Value)[] fields) =>
        Results.Json(fields.ToDictionary(f => f.Key, f => f.Value), statusCode: status);

    private static IResult Blocked() =>
        Reply(403, (StringTable.GetString131(), false), (StringTable.GetString137(), true), (StringTable.GetString138(), BlockedMessage));

    private static IResult Unknown() =>
        Reply(401, (StringTable.GetString131(), false), (StringTable.GetString138(), UnknownCredentialsMessage));

    private bool IsBlocked(string machineId) => _options.BlockedMachines.Contains(machineId);

    private Account? FindAccount(string machineId, string? key, string? secret) =>
        key != null && _accounts.TryGetValue(key, out var account) && account.Secret == secret && account.MachineId == machineId ? account : null;

    private static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    // ------------------------------------------------------------------
    // Public ports
    // ------------------------------------------------------------------
    private void OpenPublicPort(Account account, string transport, bool proxyProtocol)
    {
        lock (account)
        {
            account.ProxyProtocol = proxyProtocol;
            // A registration again with the same transport keeps the port, so the endpoint stays.
            if (account.PublicPort > 0 && account.Transport == transport) return;
            ClosePublicPort(account);
            account.Transport = transport;
            account.PublicCts = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
            if (transport == "udp")
            {
                var udp = new UdpClient(new IPEndPoint(BindAddress, 0));
                account.PublicUdp = udp;
                account.PublicPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
                _ = ReceivePublicUdpAsync(account, udp, account.PublicCts.Token);
            }
            else
            {
                var tcp = new TcpListener(BindAddress, 0);
                tcp.Start();
                account.PublicTcp = tcp;
                account.PublicPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
                _ = AcceptPublicTcpAsync(account, tcp, account.PublicCts.Token);
            }
        }
    }

    private static void ClosePublicPort(Account account)
    {
        lock (account)
        {
            account.PublicCts?.Cancel();
            account.PublicTcp?.Stop();
            account.PublicUdp?.Dispose();
            account.PublicTcp = null;
            account.PublicUdp = null;
            account.PublicPort = 0;
        }
    }

    private async Task AcceptPublicTcpAsync(Account account, TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient peer;
            try { peer = await listener.AcceptTcpClientAsync(ct); }
            catch { return; }
            var id = (uint)Interlocked.Increment(ref _nextId);
            _pendingTunnels[id] = (account, peer);
            if (!await SendControlAsync(account, TcpRequest, id)) DropPending(id);
            else _ = Task.Delay(TimeSpan.FromSeconds(15), ct).ContinueWith(_ => DropPending(id));
        }
    }

    private void DropPending(uint id)
    {
        if (_pendingTunnels.TryRemove(id, out var pending)) pending.Peer.Dispose();
    }

    private async Task ReceivePublicUdpAsync(Account account, UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var peer = received.RemoteEndPoint;
            var id = account.UdpIds.GetOrAdd(peer, _ => (uint)Interlocked.Increment(ref _nextId));
            account.UdpPeers[id] = peer;
            // Without an open UDP channel the datagram is dropped, as the network would.
            var channel = account.UdpChannel;
            if (channel is null) continue;
            var frame = new byte[8 + received.Buffer.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), id);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), (ushort)peer.Port);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6, 2), (ushort)received.Buffer.Length);
            received.Buffer.CopyTo(frame, 8);
            await account.UdpLock.WaitAsync(ct);
            try { await channel.WriteAsync(frame, ct); }
            catch (IOException) { }
            finally { account.UdpLock.Release(); }
        }
    }

    // ------------------------------------------------------------------
    // Relay port
    // ------------------------------------------------------------------
    private async Task AcceptRelayAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _relayListener.AcceptTcpClientAsync(_stopping.Token); }
            catch { return; }
            _ = Task.Run(() => HandleChannelAsync(tcp));
        }
    }

    private async Task HandleChannelAsync(TcpClient tcp)
    {
        var ct = _stopping.Token;
        using var _ = tcp;
        await using var tls = new SslStream(tcp.GetStream());
        try
        {
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate, EnabledSslProtocols = SslProtocols.Tls13 }, ct);
            var hello = new byte[7];
            await tls.ReadExactlyAsync(hello, ct);
            if (!hello.AsSpan(0, 4).SequenceEqual(Magic)) return;
            var key = new byte[BinaryPrimitives.ReadUInt16LittleEndian(hello.AsSpan(5, 2))];
            await tls.ReadExactlyAsync(key, ct);
            var challenge = RandomNumberGenerator.GetBytes(32);
            await tls.WriteAsync(challenge, ct);
            var answer = new byte[64];
            await tls.ReadExactlyAsync(answer, ct);
            var separator = StringTable.GetString26();
            var accepted = _accounts.TryGetValue(Encoding.UTF8.GetString(key), out var account) && !IsBlocked(account.MachineId)
                && CryptographicOperations.FixedTimeEquals(answer, SHA512.HashData(Encoding.UTF8.GetBytes(
                    $"{account.Secret}{separator}{account.MachineId}{separator}{Convert.ToHexString(challenge).ToLowerInvariant()}")));
            await tls.WriteAsync(new[] { accepted ? (byte)0 : (byte)1 }, ct);
            if (!accepted) return;
            switch (hello[4])
            {
                case ControlConnect: await RunControlAsync(account!, tls, ct); break;
                case ControlTcpData: await RunTcpDataAsync(tls, ct); break;
                case ControlUdpPacket: await RunUdpChannelAsync(account!, tls, ct); break;
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // The peer went away.
        }
    }

    private async Task RunControlAsync(Account account, SslStream tls, CancellationToken ct)
    {
        account.Control = tls;
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            if (account.Transport == "udp") await SendControlAsync(account, UdpRequest, 0);
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(PingInterval);
                while (await timer.WaitForNextTickAsync(ended.Token) && await SendControlAsync(account, PingRequest, 0)) { }
            }, ended.Token);
            // The client answers each ping with one byte.
            var pong = new byte[1];
            while (true) await tls.ReadExactlyAsync(pong, ct);
        }
        finally
        {
            ended.Cancel();
            if (account.Control == tls) account.Control = null;
        }
    }

    private async Task<bool> SendControlAsync(Account account, byte command, uint id)
    {
        var control = account.Control;
        if (control is null) return false;
        var frame = new byte[5];
        frame[0] = command;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1, 4), id);
        await account.ControlLock.WaitAsync();
        try { await control.WriteAsync(frame); return true; }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { return false; }
        finally { account.ControlLock.Release(); }
    }

    private async Task RunTcpDataAsync(SslStream tls, CancellationToken ct)
    {
        var idBytes = new byte[4];
        await tls.ReadExactlyAsync(idBytes, ct);
        if (!_pendingTunnels.TryRemove(BinaryPrimitives.ReadUInt32LittleEndian(idBytes), out var pending)) return;
        using var peer = pending.Peer;
        var stream = peer.GetStream();
        if (pending.Account.ProxyProtocol)
            await tls.WriteAsync(ProxyHeader((IPEndPoint)peer.Client.RemoteEndPoint!, (IPEndPoint)peer.Client.LocalEndPoint!), ct);
        var inbound = PipeAsync(stream, tls, () => tls.ShutdownAsync(), ct);
        var outbound = PipeAsync(tls, stream, () => { peer.Client.Shutdown(SocketShutdown.Send); return Task.CompletedTask; }, ct);
        var finished = await Task.WhenAny(inbound, outbound);
        try { await (finished == inbound ? outbound : inbound).WaitAsync(TimeSpan.FromSeconds(2), ct); } catch (TimeoutException) { }
    }

    private static async Task PipeAsync(Stream input, Stream output, Func<Task> onEnd, CancellationToken ct)
    {
        try
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0) await output.WriteAsync(buffer.AsMemory(0, read), ct);
            await onEnd();
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    /// <summary>PROXY protocol v2 header (PROXY command, TCP over IPv4) for a public connection.</summary>
    private static byte[] ProxyHeader(IPEndPoint source, IPEndPoint destination)
    {
        var header = new byte[28];
        ProxySignature.CopyTo(header, 0);
        header[12] = 0x21;
        header[13] = 0x11;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(14, 2), 12);
        source.Address.MapToIPv4().GetAddressBytes().CopyTo(header, 16);
        destination.Address.MapToIPv4().GetAddressBytes().CopyTo(header, 20);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(24, 2), (ushort)source.Port);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(26, 2), (ushort)destination.Port);
        return header;
    }

    private async Task RunUdpChannelAsync(Account account, SslStream tls, CancellationToken ct)
    {
        account.UdpChannel = tls;
        try
        {
            var header = new byte[8];
            while (true)
            {
                await tls.ReadExactlyAsync(header, ct);
                var payload = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6, 2))];
                await tls.ReadExactlyAsync(payload, ct);
                var udp = account.PublicUdp;
                if (udp != null && account.UdpPeers.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4)), out var peer)
                    && peer.Port == BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4, 2)))
                    await udp.SendAsync(payload, peer, ct);
            }
        }
        finally
        {
            if (account.UdpChannel == tls) account.UdpChannel = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        _relayListener.Stop();
        foreach (var account in _accounts.Values) ClosePublicPort(account);
        foreach (var id in _pendingTunnels.Keys) DropPending(id);
        if (_api != null) await _api.DisposeAsync();
        _certificate.Dispose();
    }

    /// <summary>An account and, while registered, its public port and channels.</summary>
    private sealed class Account
    {
        public string Key { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;

        internal string Transport = string.Empty;
        internal bool ProxyProtocol;
        internal int PublicPort;
        internal CancellationTokenSource? PublicCts;
        internal TcpListener? PublicTcp;
        internal UdpClient? PublicUdp;
        internal volatile SslStream? Control;
        internal volatile SslStream? UdpChannel;
        internal readonly SemaphoreSlim ControlLock = new(1, 1), UdpLock = new(1, 1);
        internal readonly ConcurrentDictionary<IPEndPoint, uint> UdpIds = new();
        internal readonly ConcurrentDictionary<uint, IPEndPoint> UdpPeers = new();
    }
}
