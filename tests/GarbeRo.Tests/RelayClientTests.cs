using System.Net;
using System.Net.Sockets;
using System.Text;
using Choices;
using GarbeRo.Models;
using RelayStub;
using Xunit;

namespace GarbeRo.Tests;

public sealed class RelayClientTests : RelayTestBase
{
    [Fact]
    public async Task HealthProbe_FailsWithoutPinReportingTheObservedOne_AndSucceedsOnlyWithThatPin()
    {
        var server = await StartServerAsync();
        var (engine, _) = NewClient(ClientConfig.LoadOrCreate());

        // An empty pin must fail, yet still report the certificate hash seen, so it can be pinned
        // on first use.
        var unpinned = await engine.ProbeEndpointAsync("127.0.0.1", server.ApiPort, "");
        Assert.False(unpinned.GetOk());
        Assert.Equal(server.CertificatePin, unpinned.GetObservedPin());

        var pinned = await engine.ProbeEndpointAsync("127.0.0.1", server.ApiPort, unpinned.GetObservedPin());
        Assert.True(pinned.GetOk());
        Assert.Equal(RelayServer.Name, pinned.GetName());
        Assert.Equal(RelayServer.Version, pinned.GetVersion());

        // The pin may be written as colon-separated upper-case pairs.
        var pairs = string.Join(":", Enumerable.Range(0, 32).Select(i => server.CertificatePin.Substring(i * 2, 2).ToUpperInvariant()));
        // 32 colon-separated upper-case pairs must match the same hash as the 64 lower-case hex
        // digits.
        Assert.True((await engine.ProbeEndpointAsync("127.0.0.1", server.ApiPort, pairs)).GetOk());

        var wrong = await engine.ProbeEndpointAsync("127.0.0.1", server.ApiPort, new string('0', 64));
        Assert.False(wrong.GetOk());
        Assert.NotEmpty(wrong.GetError());
    }

    [Fact]
    public async Task Tunnel_StartConnectsAndSavesCredentials_StopGoesOfflineAndFreesThePublicPort()
    {
        var server = await StartServerAsync();
        var config = ConfigFor(server, "tcp", 25565);
        var (engine, telemetry) = NewClient(config);

        await engine.StartAsync();
        var connected = await telemetry.WaitForAsync(Choice.Connected);
        var publicPort = PortOf(connected.GetPublicEndpoint());
        Assert.Equal($"127.0.0.1:{publicPort}", connected.GetPublicEndpoint());
        Assert.Equal("127.0.0.1:25565", connected.GetTargetEndpoint());
        var saved = ClientConfig.LoadOrCreate().FindCredential();
        Assert.Equal(connected.GetAccountKey(), saved?.AccountKey);

        await engine.StopAsync();
        Assert.Equal(Choice.Offline, engine.State);
        using var probe = new TcpClient();
        // A refused connection shows that Stop sent the logout and the relay closed the public
        // listener.
        await Assert.ThrowsAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, publicPort));

        // A start again signs in with the saved credentials and keeps the account.
        telemetry.Clear();
        await engine.StartAsync();
        // The account key matches the one saved before, so a restart signs in and does not
        // register a new account.
        Assert.Equal(saved!.AccountKey, (await telemetry.WaitForAsync(Choice.Connected)).GetAccountKey());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TcpForwarding_BytesReachTheLocalServerAndComeBack(bool proxyProtocol)
    {
        // The echo task accepts one connection only, which is enough for a single player.
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = Task.Run(async () =>
        {
            using var local = await echo.AcceptTcpClientAsync();
            await local.GetStream().CopyToAsync(local.GetStream());
        });
        var server = await StartServerAsync();
        var config = ConfigFor(server, "tcp", ((IPEndPoint)echo.LocalEndpoint).Port);
        config.ProxyProtocolV2 = proxyProtocol;
        var (engine, telemetry) = NewClient(config);
        await engine.StartAsync();
        var publicPort = PortOf((await telemetry.WaitForAsync(Choice.Connected)).GetPublicEndpoint());

        using var player = new TcpClient();
        await player.ConnectAsync(IPAddress.Loopback, publicPort);
        var stream = player.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        if (proxyProtocol)
        {
            // The local server first receives the v2 header carrying the player's address.
            var header = new byte[28];
            // The echo server sends back everything it gets, so the 28-byte header returns to the
            // player ahead of "ping".
            await stream.ReadExactlyAsync(header, timeout.Token);
            // These are the 12-byte PROXY v2 signature, then 0x21 for version 2 with the PROXY
            // command, and 0x11 for TCP over IPv4.
            Assert.Equal(new byte[] { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A, 0x21, 0x11 }, header[..14]);
            // Bytes 24 and 25 hold the source port big-endian, which must be the player's own
            // port.
            Assert.Equal(((IPEndPoint)player.Client.LocalEndPoint!).Port, header[24] << 8 | header[25]);
        }
        var answer = new byte[4];
        await stream.ReadExactlyAsync(answer, timeout.Token);
        Assert.Equal("ping", Encoding.ASCII.GetString(answer));
    }

    [Fact]
    public async Task UdpForwarding_DatagramReachesTheLocalServerAndTheAnswerComesBack()
    {
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var received = await echo.ReceiveAsync();
                // The reply is reversed, so a correct answer proves the datagram passed through
                // the local server and was not reflected.
                await echo.SendAsync(received.Buffer.Reverse().ToArray(), received.RemoteEndPoint);
            }
        });
        var server = await StartServerAsync();
        var (engine, telemetry) = NewClient(ConfigFor(server, "udp", ((IPEndPoint)echo.Client.LocalEndPoint!).Port));
        await engine.StartAsync();
        var publicPort = PortOf((await telemetry.WaitForAsync(Choice.Connected)).GetPublicEndpoint());

        using var player = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The UDP channel opens after Connected, so the first datagrams may be dropped.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await player.SendAsync(Encoding.ASCII.GetBytes("hello"), new IPEndPoint(IPAddress.Loopback, publicPort));
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try
            {
                var answer = await player.ReceiveAsync(wait.Token);
                Assert.Equal("olleh", Encoding.ASCII.GetString(answer.Buffer));
                return;
            }
            catch (OperationCanceledException) { }
        }
        Assert.Fail("No answer through the public UDP port.");
    }

    [Fact]
    public async Task BlockedMachine_VerifyAndStartBothEndForbiddenWithTheServersReason()
    {
        var config = ClientConfig.LoadOrCreate();
        var server = await StartServerAsync(config.GetMachineFingerprint());
        config = ConfigFor(server, "tcp", 25565);
        var (engine, telemetry) = NewClient(config);

        await engine.VerifyCredentialsAsync(config.ServerHost, config.ApiPort, config.CertPinSha256);
        Assert.Equal(Choice.Forbidden, engine.State);
        await telemetry.WaitForAsync(Choice.Forbidden, RelayServer.BlockedMessage);

        telemetry.Clear();
        await engine.StartAsync();
        await telemetry.WaitForAsync(Choice.Forbidden, RelayServer.BlockedMessage);
        // A forbidden start must leave no credential saved.
        Assert.Null(config.FindCredential());
    }

    [Fact]
    public async Task UnknownCredentials_StartEndsOfflineWithTheServersMessage_AndAfterRemovalRegistersAnew()
    {
        var server = await StartServerAsync();
        var config = ConfigFor(server, "tcp", 25565);
        // This key was never issued by this relay, so the first start gets 401.
        config.SaveCredential("not-issued-here", "secret");
        var (engine, telemetry) = NewClient(config);

        await engine.StartAsync();
        await telemetry.WaitForAsync(Choice.Offline, RelayServer.UnknownCredentialsMessage);
        // A 401 keeps the saved credential. Only the explicit RemoveCredential below drops it.
        Assert.Equal("not-issued-here", config.FindCredential()?.AccountKey);

        config.RemoveCredential();
        telemetry.Clear();
        await engine.StartAsync();
        var connected = await telemetry.WaitForAsync(Choice.Connected);
        Assert.NotEqual("not-issued-here", connected.GetAccountKey());
        Assert.Equal(connected.GetAccountKey(), config.FindCredential()?.AccountKey);
    }

    [Fact]
    public async Task ServerDown_StartKeepsReconnectingWithTheError()
    {
        // Binding and then stopping a listener yields a port that refuses connections, so the API
        // stays unreachable.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var config = ClientConfig.LoadOrCreate();
        config.ServerHost = "127.0.0.1";
        config.ApiPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var (engine, telemetry) = NewClient(config);

        await engine.StartAsync();
        var reconnecting = await telemetry.WaitForAsync(Choice.Reconnecting);
        Assert.NotEmpty(reconnecting.GetMessage());
        // After a connection failure the engine stays in Reconnecting rather than giving up to
        // Offline.
        Assert.Equal(Choice.Reconnecting, engine.State);
    }
}
