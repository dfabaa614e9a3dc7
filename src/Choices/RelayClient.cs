using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Constants;
using GarbeRo.Models;

namespace Choices;

public sealed class RelayClient : IAsyncDisposable
{
    private const byte ControlConnect = 1, ControlTcpData = 2, ControlUdpPacket = 3;
    private const byte TcpRequest = 16, UdpRequest = 17, PingRequest = 18;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes(StringTable.GetString88());
    private readonly ClientConfig _config;
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private string _apiHost = string.Empty, _publicDomain = string.Empty;
    private int _apiPort, _relayPort;
    private string _targetHost = StringTable.GetString20();
    private int _targetPort;
    private string _targetTransport = StringTable.GetString22();
    private bool _proxyProtocol;
    private string _relayCertPin = string.Empty, _machineId = string.Empty, _accountKey = string.Empty, _authSecret = string.Empty;
    private string _relayHost = string.Empty, _effectiveDomain = string.Empty, _resolvedHost = string.Empty;
    private int _publicPort;
    private long _bytesOut, _bytesIn, _lastBytesOut, _lastBytesIn, _lastUploadBytes, _lastDownloadBytes;
    private int _relayRttMs = -1;
    private int _activeStreams;
    private DateTime? _connectedAt;
    private HttpClient? _client;
    private Choice _state;
    private string _statusMessage = StringTable.GetString62();
    private string _relayCertActual = string.Empty;
    private event Action<string>? LogEmitted;
    private event Action<MetadataRecord>? StatusChanged;

    public RelayClient(ClientConfig config)
    {
        _config = config;
    }

    public void AddLogListener(Action<string> listener) => LogEmitted += listener;
    public void RemoveLogListener(Action<string> listener) => LogEmitted -= listener;
    public void AddStatusListener(Action<MetadataRecord> listener) => StatusChanged += listener;
    public void RemoveStatusListener(Action<MetadataRecord> listener) => StatusChanged -= listener;
    public Choice State => _state;

    private void Log(string msg) => LogEmitted?.Invoke($"{StringTable.GetString84()}{DateTime.Now.ToString(StringTable.GetString85())}{StringTable.GetString86()}{msg}");
    private void Emit(Choice? state = null, string? statusMessage = null)
    {
        if (state.HasValue) _state = state.Value;
        if (statusMessage != null) _statusMessage = statusMessage;
        var displayEndpoint = StringTable.GetString5();
        var publicEndpoint = StringTable.GetString5();
        var targetEndpoint = StringTable.GetString5();
        if (_publicPort > 0 && !string.IsNullOrWhiteSpace(_relayHost))
        {
            var displayHost = !string.IsNullOrWhiteSpace(_effectiveDomain) ? _effectiveDomain : _relayHost;
            displayEndpoint = $"{displayHost}{StringTable.GetString26()}{_publicPort}";
            publicEndpoint = string.IsNullOrWhiteSpace(_publicDomain) ? $"{_relayHost}{StringTable.GetString26()}{_publicPort}" : $"{_publicDomain}{StringTable.GetString26()}{_publicPort}";
            targetEndpoint = $"{_targetHost}{StringTable.GetString26()}{_targetPort}";
        }
        var handler = StatusChanged;
        if (handler == null) return;
        var status = new MetadataRecord();
        status.SetState(_state);
        status.SetPublicEndpoint(publicEndpoint);
        status.SetDisplayEndpoint(displayEndpoint);
        status.SetTargetEndpoint(targetEndpoint);
        status.SetAccountKey(string.IsNullOrEmpty(_accountKey) ? StringTable.GetString5() : _accountKey);
        status.SetActiveStreams(Volatile.Read(ref _activeStreams));
        status.SetBytesOut(Interlocked.Read(ref _bytesOut));
        status.SetBytesIn(Interlocked.Read(ref _bytesIn));
        status.SetLastUploadBytes(Interlocked.Read(ref _lastUploadBytes));
        status.SetLastDownloadBytes(Interlocked.Read(ref _lastDownloadBytes));
        status.SetRelayRttMs(Volatile.Read(ref _relayRttMs));
        status.SetDuration(_state == Choice.Connected && _connectedAt.HasValue ? DateTime.UtcNow - _connectedAt.Value : TimeSpan.Zero);
        status.SetMessage(_statusMessage);
        handler(status);
    }
    private bool ValidateCertificate(X509Certificate? cert, SslPolicyErrors errors, string? pin)
    {
        if (cert is null) return false;
        using var cert2 = cert as X509Certificate2 ?? new X509Certificate2(cert);
        var actual = Convert.ToHexString(cert2.GetCertHash(HashAlgorithmName.SHA256)).ToLowerInvariant();
        _relayCertActual = actual;
        if (!string.IsNullOrWhiteSpace(pin))
        {
            var expected = pin.Trim().Replace(StringTable.GetString26(), StringTable.GetString87()).ToLowerInvariant();
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
        return errors == SslPolicyErrors.None;
    }
    private bool CertValidation(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors) => ValidateCertificate(cert, errors, _relayCertPin);
    private HttpClient MakeClient(string pin)
    {
        var handler = new SocketsHttpHandler {
            ConnectTimeout=TimeSpan.FromSeconds(8),
            SslOptions=new SslClientAuthenticationOptions { EnabledSslProtocols=SslProtocols.Tls13, RemoteCertificateValidationCallback=(_,cert,_,errors)=>ValidateCertificate(cert,errors,pin) }
        };
        return new HttpClient(handler) { Timeout=TimeSpan.FromSeconds(12) };
    }
    private async Task<string> Resolve(string host, CancellationToken ct)
    {
        host = host.Trim();
        if (IPAddress.TryParse(host, out _)) return host;
        try { if ((await Dns.GetHostAddressesAsync(host, ct)).Length>0) return host; } catch{}
        return host.Equals(StringTable.GetString31(), StringComparison.OrdinalIgnoreCase) || host.Equals(StringTable.GetString148(),StringComparison.OrdinalIgnoreCase) ? StringTable.GetString149() : host;
    }

    public async Task<ConnectionOptions> ProbeEndpointAsync(string host, int port, string certPin, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try {
            _relayCertActual = string.Empty;
            var address = await Resolve(host, ct);
            using var http = MakeClient(certPin);
            using var response = await http.GetAsync($"{StringTable.GetString129()}{address}{StringTable.GetString26()}{port}{StringTable.GetString130()}", ct);
            stopwatch.Stop();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var ok = root.TryGetProperty(StringTable.GetString131(), out var okElement) && okElement.GetBoolean();
            var version = root.TryGetProperty(StringTable.GetString132(), out var versionElement) ? versionElement.GetInt32() : 0;
            var name = root.TryGetProperty(StringTable.GetString133(), out var nameElement) ? nameElement.GetString() ?? StringTable.GetString87() : StringTable.GetString87();
            var result = new ConnectionOptions();
            result.SetOk(ok);
            result.SetVersion(version);
            result.SetName(name);
            result.SetObservedPin(_relayCertActual);
            result.SetRoundTripMs((int)stopwatch.ElapsedMilliseconds);
            return result;
        }
        catch (Exception ex) {
            var failed = new ConnectionOptions();
            failed.SetOk(false);
            failed.SetError(ex.InnerException?.Message ?? ex.Message);
            failed.SetObservedPin(_relayCertActual);
            return failed;
        }
    }

    public async Task<SecurityFlags> VerifyCredentialsAsync(string host, int port, string certPin, CancellationToken ct = default)
    {
        try {
            var address = await Resolve(host, ct);
            using var http = MakeClient(certPin);
            var content = new StringContent(JsonSerializer.Serialize(new CredentialPair<string, string>(_config.GetMachineFingerprint(), ClientConfig.GetComputerLabel())), Encoding.UTF8, StringTable.GetString135());
            using var response = await http.PostAsync($"{StringTable.GetString129()}{address}{StringTable.GetString26()}{port}{StringTable.GetString170()}", content, ct);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (response.StatusCode == HttpStatusCode.Forbidden || (root.TryGetProperty(StringTable.GetString137(), out var blocked) && blocked.GetBoolean()))
            {
                var reason = root.TryGetProperty(StringTable.GetString138(), out var reasonElement) ? reasonElement.GetString() ?? StringTable.GetString57() : StringTable.GetString57();
                Emit(Choice.Forbidden, reason);
                var denied = new SecurityFlags();
                denied.SetAccepted(false);
                denied.SetBlocked(true);
                denied.SetMessage(reason);
                return denied;
            }
            var flags = new SecurityFlags();
            flags.SetAccepted(response.IsSuccessStatusCode);
            return flags;
        }
        catch (Exception ex) {
            var failed = new SecurityFlags();
            failed.SetAccepted(false);
            failed.SetMessage(ex.InnerException?.Message ?? ex.Message);
            return failed;
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        await StopAsync();
        _apiHost=_config.ServerHost.Trim(); _publicDomain=_config.PublicDomain.Trim(); _apiPort=_config.ApiPort; _relayPort=_config.RelayPort; _targetHost=string.IsNullOrWhiteSpace(_config.TargetHost)?StringTable.GetString20():_config.TargetHost.Trim(); _targetPort=_config.TargetPort; _targetTransport=_config.Transport; _proxyProtocol=_config.ProxyProtocolV2; _relayCertPin=_config.CertPinSha256.Trim();
        _machineId=_config.GetMachineFingerprint();
        Interlocked.Exchange(ref _bytesOut,0); Interlocked.Exchange(ref _bytesIn,0); _lastBytesOut=0; _lastBytesIn=0; Interlocked.Exchange(ref _lastUploadBytes,0); Interlocked.Exchange(ref _lastDownloadBytes,0); Volatile.Write(ref _relayRttMs,-1); Volatile.Write(ref _activeStreams,0); _connectedAt=null; _relayHost=string.Empty; _effectiveDomain=string.Empty;
        _resolvedHost=await Resolve(_apiHost,CancellationToken.None);
        _publicPort=0;
        _client?.Dispose(); _client=MakeClient(_relayCertPin);
        var cred=_config.FindCredential();
        _accountKey=cred?.AccountKey??string.Empty; _authSecret=cred?.AuthSecret??string.Empty;
        _cts=CancellationTokenSource.CreateLinkedTokenSource(ct);
        Emit(Choice.Authenticating,$"{StringTable.GetString173()}{_apiHost}{StringTable.GetString26()}{_apiPort}{StringTable.GetString7()}");
        Log($"{StringTable.GetString174()}{_targetHost}{StringTable.GetString26()}{_targetPort}{StringTable.GetString175()}{_targetTransport}{StringTable.GetString176()}{_apiHost}");
        _runTask=Task.Run(RunLoopAsync);
    }

    private Task RunLoopAsync() => ReconnectLoopAsync(_cts!.Token);

    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        var delay = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await RegisterAsync(ct);
                if (!result.Accepted)
                {
                    if (result.Forbidden)
                    {
                        Log(StringTable.GetString155() + result.Message);
                        Emit(Choice.Forbidden, result.Message);
                        return;
                    }
                    if (result.Unauthorized)
                    {
                        Log(StringTable.GetString156() + result.Message);
                        Emit(Choice.Offline, result.Message);
                        return;
                    }
                    Log($"{StringTable.GetString157()}{result.Message}{StringTable.GetString158()}{delay}{StringTable.GetString159()}");
                    Emit(Choice.Reconnecting, $"{StringTable.GetString160()}{delay}{StringTable.GetString161()}{result.Message}");
                    await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                    delay = Math.Min(delay * 2, 15);
                    continue;
                }
                delay = 2;
                Emit(Choice.Authenticating, $"{StringTable.GetString162()}{_publicPort}{StringTable.GetString163()}");
                Log($"{StringTable.GetString164()}{_accountKey}{StringTable.GetString165()}{_relayHost}{StringTable.GetString26()}{_publicPort}{StringTable.GetString166()}{_targetHost}{StringTable.GetString26()}{_targetPort}");
                await RunControlLoopAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log($"{StringTable.GetString167()}{ex.Message}{StringTable.GetString168()}{delay}{StringTable.GetString159()}");
                Emit(Choice.Reconnecting, $"{StringTable.GetString169()}{delay}{StringTable.GetString159()}");
                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); } catch (OperationCanceledException) { return; }
                delay = Math.Min(delay * 2, 15);
            }
        }
    }

    private async Task<ProbeResult> RegisterAsync(CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        try {
            var http = _client ?? MakeClient(_relayCertPin);
            var content = new StringContent(JsonSerializer.Serialize(new RegistrationPayload<string, string, string?, string?, int, string, bool>(_machineId, ClientConfig.GetComputerLabel(), string.IsNullOrEmpty(_accountKey) ? null : _accountKey, string.IsNullOrEmpty(_authSecret) ? null : _authSecret, _targetPort, _targetTransport, _proxyProtocol)), Encoding.UTF8, StringTable.GetString135());
            var address = string.IsNullOrEmpty(_resolvedHost) ? _apiHost : _resolvedHost;
            using var response = await http.PostAsync($"{StringTable.GetString129()}{address}{StringTable.GetString26()}{_apiPort}{StringTable.GetString136()}", content, ct);
            stopwatch.Stop();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (response.StatusCode == HttpStatusCode.Forbidden || (root.TryGetProperty(StringTable.GetString137(), out var blocked) && blocked.GetBoolean()))
            {
                var reason = root.TryGetProperty(StringTable.GetString138(), out var reasonElement) ? reasonElement.GetString() ?? StringTable.GetString57() : StringTable.GetString57();
                return new ProbeResult(false, true, true, reason);
            }
            if (!response.IsSuccessStatusCode || !root.TryGetProperty(StringTable.GetString131(), out var ok) || !ok.GetBoolean())
            {
                var message = root.TryGetProperty(StringTable.GetString138(), out var messageElement)
                    ? messageElement.GetString() ?? $"{StringTable.GetString139()}{(int)response.StatusCode}"
                    : $"{StringTable.GetString139()}{(int)response.StatusCode}";
                var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest;
                return new ProbeResult(false, false, unauthorized, message);
            }
            Volatile.Write(ref _relayRttMs, (int)stopwatch.ElapsedMilliseconds);
            _accountKey = root.GetProperty(StringTable.GetString140()).GetString() ?? string.Empty;
            _authSecret = root.GetProperty(StringTable.GetString141()).GetString() ?? string.Empty;
            var relayHost = root.GetProperty(StringTable.GetString142()).GetString() ?? _apiHost;
            _relayHost = relayHost == StringTable.GetString143() || relayHost == StringTable.GetString144() ? _apiHost : relayHost;
            _effectiveDomain = root.TryGetProperty(StringTable.GetString145(), out var domain) ? domain.GetString() ?? string.Empty : string.Empty;
            _publicPort = root.GetProperty(StringTable.GetString146()).GetInt32();
            if (root.TryGetProperty(StringTable.GetString147(), out var relayPort)) _relayPort = relayPort.GetInt32();
            _config.SaveCredential(_accountKey, _authSecret);
            return new ProbeResult(true, false, false, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new ProbeResult(false, false, false, ex.InnerException?.Message ?? ex.Message); }
    }

    private async Task<bool> ValidateCredentialsAsync(CancellationToken ct) {
        var stopwatch = Stopwatch.StartNew();
        try {
            var http = _client ?? MakeClient(_relayCertPin);
            var content = new StringContent(JsonSerializer.Serialize(new AuthPayload<string, string, string>(_machineId, _accountKey, _authSecret)), Encoding.UTF8, StringTable.GetString135());
            var address = string.IsNullOrEmpty(_resolvedHost) ? _apiHost : _resolvedHost;
            using var response = await http.PostAsync($"{StringTable.GetString129()}{address}{StringTable.GetString26()}{_apiPort}{StringTable.GetString171()}", content, ct);
            stopwatch.Stop();
            if (response.StatusCode == HttpStatusCode.Forbidden) {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var reason = doc.RootElement.TryGetProperty(StringTable.GetString138(), out var reasonElement) ? reasonElement.GetString() ?? StringTable.GetString57() : StringTable.GetString57();
                Log(StringTable.GetString155() + reason);
                Emit(Choice.Forbidden, reason);
                return false;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized) {
                Log(StringTable.GetString172());
                return false;
            }
            if (response.IsSuccessStatusCode) Volatile.Write(ref _relayRttMs, (int)stopwatch.ElapsedMilliseconds);
            return response.IsSuccessStatusCode;
        } catch { return true; }
    }

    private async Task<SslStream> ConnectChannelAsync(byte kind, uint? tunnelId, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            var host = string.IsNullOrEmpty(_resolvedHost) ? _apiHost : _resolvedHost;
            await tcp.ConnectAsync(host, _relayPort, ct);
            var tls = new SslStream(tcp.GetStream(), false, CertValidation);
            try
            {
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _apiHost, EnabledSslProtocols = SslProtocols.Tls13 }, ct);
                var payload = Encoding.UTF8.GetBytes(_accountKey);
                var hello = new byte[7 + payload.Length];
                Magic.CopyTo(hello, 0);
                hello[4] = kind;
                BinaryPrimitives.WriteUInt16LittleEndian(hello.AsSpan(5, 2), (ushort)payload.Length);
                payload.CopyTo(hello, 7);
                await tls.WriteAsync(hello, ct); await tls.FlushAsync(ct);
                var signature = new byte[32];
                await tls.ReadExactlyAsync(signature, ct);
                var signatureText = Convert.ToHexString(signature).ToLowerInvariant();
                var response = SHA512.HashData(Encoding.UTF8.GetBytes($"{_authSecret}{StringTable.GetString26()}{_machineId}{StringTable.GetString26()}{signatureText}"));
                await tls.WriteAsync(response, ct); await tls.FlushAsync(ct);
                var result = new byte[1];
                await tls.ReadExactlyAsync(result, ct);
                if (result[0] != 0) throw new UnauthorizedAccessException(StringTable.GetString134());
                if (kind == ControlTcpData && tunnelId.HasValue)
                {
                    var idBytes = new byte[4];
                    BinaryPrimitives.WriteUInt32LittleEndian(idBytes, tunnelId.Value);
                    await tls.WriteAsync(idBytes, ct); await tls.FlushAsync(ct);
                }
                return tls;
            }
            catch
            {
                await tls.DisposeAsync();
                throw;
            }
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    private async Task RunControlLoopAsync(CancellationToken ct)
    {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = linkedCts.Token;
        await using var tls = await ConnectChannelAsync(ControlConnect, null, token);
        _connectedAt = DateTime.UtcNow;
        Emit(Choice.Connected, $"{StringTable.GetString150()}{_publicPort}{StringTable.GetString151()}{_targetPort}");
        Log(StringTable.GetString152() + _relayCertActual.Substring(0, Math.Min(16, _relayCertActual.Length)) + StringTable.GetString153());
        var writeLock = new SemaphoreSlim(1, 1);
        var sampler = Task.Run(async () => {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            int tickCount = 0;
            while (await timer.WaitForNextTickAsync(token)) {
                var up = Interlocked.Read(ref _bytesOut);
                var down = Interlocked.Read(ref _bytesIn);
                Interlocked.Exchange(ref _lastUploadBytes, Math.Max(0, up - _lastBytesOut));
                Interlocked.Exchange(ref _lastDownloadBytes, Math.Max(0, down - _lastBytesIn));
                _lastBytesOut = up;
                _lastBytesIn = down;
                tickCount++;
                if (tickCount % 25 == 0) {
                    var valid = await ValidateCredentialsAsync(token);
                    if (!valid) {
                        linkedCts.Cancel();
                        break;
                    }
                }
                Emit();
            }
        }, token);
        var type = new byte[5];
        try
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await tls.ReadExactlyAsync(type, token);
                    var command = type[0];
                    var tunnelId = BinaryPrimitives.ReadUInt32LittleEndian(type.AsSpan(1, 4));
                    if (command == TcpRequest) _ = Task.Run(() => RunTunnelAsync(tunnelId, token), token);
                    else if (command == UdpRequest) _ = Task.Run(() => RunUdpRelayAsync(token), token);
                    else if (command == PingRequest)
                    {
                        await writeLock.WaitAsync(token);
                        try { await tls.WriteAsync(new byte[] { PingRequest }, token); await tls.FlushAsync(token); }
                        finally { writeLock.Release(); }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                if (!ct.IsCancellationRequested && _state != Choice.Forbidden) Log(StringTable.GetString154());
            }
        }
        finally
        {
            linkedCts.Cancel();
            try { await sampler; } catch { }
            writeLock.Dispose();
        }
    }

    private async Task RunTunnelAsync(uint tunnelId, CancellationToken ct)
    {
        Interlocked.Increment(ref _activeStreams); Emit();
        try
        {
            try
            {
                await using var remote = await ConnectChannelAsync(ControlTcpData, tunnelId, ct);
                using var localClient = new TcpClient { NoDelay = true };
                await localClient.ConnectAsync(_targetHost, _targetPort, ct);
                using var local = localClient.GetStream();
                var inbound = Forward(remote, local, true, () => { try { localClient.Client.Shutdown(SocketShutdown.Send); } catch { } }, ct);
                var outbound = Forward(local, remote, false, null, ct);
                var finished = await Task.WhenAny(inbound, outbound);
                var remaining = finished == inbound ? outbound : inbound;
                try { await remaining.WaitAsync(TimeSpan.FromSeconds(2), ct); } catch { }
            }
            catch { }
        }
        finally
        {
            Interlocked.Decrement(ref _activeStreams); Emit();
        }
    }

    private async Task RunUdpRelayAsync(CancellationToken ct)
    {
        var sessions = new ConcurrentDictionary<(uint, ushort), UdpSession>();
        using var writeLock = new SemaphoreSlim(1, 1);
        using var channelCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            try
            {
                await using var relay = await ConnectChannelAsync(ControlUdpPacket, null, ct);
                var cleanup = Task.Run(async () => {
                    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
                    while (await timer.WaitForNextTickAsync(channelCts.Token))
                    {
                        var cutoff = Environment.TickCount64 - 120000;
                        foreach (var entry in sessions)
                        {
                            if (Interlocked.Read(ref entry.Value.LastActivityTicks) < cutoff && sessions.TryRemove(entry))
                                entry.Value.Client.Dispose();
                        }
                    }
                }, channelCts.Token);
                var header = new byte[8];
                while (!ct.IsCancellationRequested)
                {
                    await relay.ReadExactlyAsync(header, ct);
                    var connectionId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
                    var port = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4, 2));
                    var length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6, 2));
                    if (length > 65000) break;
                    var payload = new byte[length];
                    await relay.ReadExactlyAsync(payload, ct);
                    Interlocked.Add(ref _bytesOut, length);
                    var key = (connectionId, port);
                    var session = sessions.GetOrAdd(key, k => {
                        var udp = new UdpClient();
                        udp.Connect(_targetHost, _targetPort);
                        var created = new UdpSession { Client = udp, LastActivityTicks = Environment.TickCount64 };
                        _ = Task.Run(async () => {
                            try
                            {
                                try
                                {
                                    while (!ct.IsCancellationRequested)
                                    {
                                        var received = await udp.ReceiveAsync(ct);
                                        Interlocked.Exchange(ref created.LastActivityTicks, Environment.TickCount64);
                                        if (received.Buffer.Length > 65000) continue;
                                        var frame = new byte[8 + received.Buffer.Length];
                                        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), connectionId);
                                        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), port);
                                        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6, 2), (ushort)received.Buffer.Length);
                                        received.Buffer.CopyTo(frame, 8);
                                        await writeLock.WaitAsync(ct);
                                        try { await relay.WriteAsync(frame, ct); await relay.FlushAsync(ct); }
                                        finally { writeLock.Release(); }
                                        Interlocked.Add(ref _bytesIn, received.Buffer.Length);
                                    }
                                }
                                catch { }
                            }
                            finally
                            {
                                if (sessions.TryRemove(KeyValuePair.Create(key, created))) created.Client.Dispose();
                            }
                        }, ct);
                        return created;
                    });
                    Interlocked.Exchange(ref session.LastActivityTicks, Environment.TickCount64);
                    await session.Client.SendAsync(payload, ct);
                }
                channelCts.Cancel();
                try { await cleanup; } catch { }
            }
            catch { }
        }
        finally
        {
            channelCts.Cancel();
            foreach (var entry in sessions) entry.Value.Client.Dispose();
            sessions.Clear();
        }
    }

    private async Task Forward(Stream input,Stream output,bool up,Action? onEof,CancellationToken ct)
    {
        try { var buf=new byte[65536]; while(!ct.IsCancellationRequested) { var n=await input.ReadAsync(buf,ct); if(n<=0) { onEof?.Invoke(); return; } await output.WriteAsync(buf.AsMemory(0,n),ct); await output.FlushAsync(ct); if(up) Interlocked.Add(ref _bytesOut,n); else Interlocked.Add(ref _bytesIn,n); } } catch {}
    }
    public async ValueTask DisposeAsync() { await StopAsync(); }

    public async Task StopAsync() {
        var cts=_cts; var runTask=_runTask; _cts=null; _runTask=null;
        if (cts != null) try { cts.Cancel(); } catch {}
        if (runTask != null) try { await runTask.WaitAsync(TimeSpan.FromSeconds(4)); } catch {}
        if (!string.IsNullOrEmpty(_accountKey) && !string.IsNullOrEmpty(_authSecret) && !string.IsNullOrEmpty(_apiHost)) { await SendLogoutAsync(); _apiHost=string.Empty; }
        cts?.Dispose();
        _client?.Dispose(); _client=null;
        _connectedAt=null; _publicPort=0; _relayHost=string.Empty;
        Interlocked.Exchange(ref _lastUploadBytes,0); Interlocked.Exchange(ref _lastDownloadBytes,0);
        Volatile.Write(ref _relayRttMs,-1); Volatile.Write(ref _activeStreams,0);
        if (_state!=Choice.Forbidden) Emit(Choice.Offline,StringTable.GetString62());
    }

    private async Task SendLogoutAsync() {
        try {
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var http=MakeClient(_relayCertPin);
            var content=new StringContent(JsonSerializer.Serialize(new AuthPayload<string, string, string>(_machineId,_accountKey,_authSecret)),Encoding.UTF8,StringTable.GetString135());
            var address=string.IsNullOrEmpty(_resolvedHost)?_apiHost:_resolvedHost;
            await http.PostAsync($"{StringTable.GetString129()}{address}{StringTable.GetString26()}{_apiPort}{StringTable.GetString177()}",content,timeout.Token);
            Log(StringTable.GetString178());
        } catch { }
    }

    private sealed record ProbeResult(bool Accepted, bool Forbidden, bool Unauthorized, string Message);

    private sealed class UdpSession
    {
        public long LastActivityTicks;
        public required UdpClient Client { get; init; }
    }
}
