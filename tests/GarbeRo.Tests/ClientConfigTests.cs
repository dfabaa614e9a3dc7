using GarbeRo.Models;
using Xunit;

namespace GarbeRo.Tests;

public sealed class ClientConfigTests : RelayTestBase
{
    [Fact]
    public void SettingsProfilesAndPerServerCredentials_SurviveSaveAndLoad()
    {
        var config = ClientConfig.LoadOrCreate();
        // This checks that the config path lies under the test folder before anything is saved, so
        // Save writes only there.
        Assert.StartsWith(Folder, ClientConfig.ConfigPath);
        config.ServerHost = "relay-a.test";
        config.ApiPort = 9443;
        config.TargetPort = 19132;
        config.Transport = "tcp";
        config.MaskEndpoint = true;
        config.Profiles.Add(new TunnelProfile { Name = "Minecraft", TargetHost = "127.0.0.1", TargetPort = 25565, Transport = "tcp", ServerHost = "relay-a.test", ApiPort = 9443 });
        config.SaveCredential("key-a", "secret-a");
        config.ServerHost = "relay-b.test";
        config.SaveCredential("key-b", "secret-b");
        config.Save();

        var loaded = ClientConfig.LoadOrCreate();
        Assert.Equal(("relay-b.test", 9443, 19132, "tcp", true), (loaded.ServerHost, loaded.ApiPort, loaded.TargetPort, loaded.Transport, loaded.MaskEndpoint));
        Assert.Equal("Minecraft", Assert.Single(loaded.Profiles).Name);
        Assert.Equal("key-b", loaded.FindCredential()?.AccountKey);
        // Credentials are found by server host and API port, so switching back to relay-a finds
        // secret-a and a different port finds nothing.
        loaded.ServerHost = "relay-a.test";
        Assert.Equal("secret-a", loaded.FindCredential()?.AuthSecret);
        loaded.ApiPort = 8080;
        Assert.Null(loaded.FindCredential());

        loaded.ApiPort = 9443;
        loaded.RemoveCredential();
        Assert.Null(ClientConfig.LoadOrCreate().FindCredential());
        // The machine fingerprint must be the same across loads, because the relay ties an account
        // to it.
        Assert.Equal(config.GetMachineFingerprint(), loaded.GetMachineFingerprint());
    }

    [Fact]
    public void UnreadableConfigFile_IsReplacedByWorkingDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientConfig.ConfigPath)!);
        // A malformed file must not throw. LoadOrCreate falls back to defaults instead.
        File.WriteAllText(ClientConfig.ConfigPath, "{ not json");

        var config = ClientConfig.LoadOrCreate();

        Assert.Equal((8080, 32025, "127.0.0.1"), (config.ApiPort, config.RelayPort, config.TargetHost));
        // Reloading gives the same transport, so the replaced file holds working values.
        Assert.Equal(config.Transport, ClientConfig.LoadOrCreate().Transport);
    }
}
