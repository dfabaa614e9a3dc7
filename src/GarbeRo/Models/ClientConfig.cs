using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Constants;

namespace GarbeRo.Models;

/// <summary>
/// Settings of the client, persisted as JSON at <see cref="ConfigPath"/>, with the credentials
/// that the relay issued, one pair per server.
/// </summary>
public sealed class ClientConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GarbeRo", "config.json");

    public string ServerHost { get; set; } = "127.0.0.1";
    public string PublicDomain { get; set; } = string.Empty;
    public int ApiPort { get; set; } = 8080;
    public int RelayPort { get; set; } = 32025;
    public string TargetHost { get; set; } = StringTable.GetString20();
    public int TargetPort { get; set; } = 25565;
    public string Transport { get; set; } = StringTable.GetString22();
    public bool ProxyProtocolV2 { get; set; }
    public string CertPinSha256 { get; set; } = string.Empty;
    public bool RunInBackground { get; set; }
    public bool MaskEndpoint { get; set; }
    public List<TunnelProfile> Profiles { get; set; } = new();
    public Dictionary<string, ServerCredential> Credentials { get; set; } = new();

    public static ClientConfig LoadOrCreate()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigPath)) ?? new ClientConfig();
        }
        catch (JsonException)
        {
            // An unreadable file is replaced by the defaults below.
        }
        var config = new ClientConfig();
        config.Save();
        return config;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>SHA-256 of the machine's name: the same on every call and start.</summary>
    public string GetMachineFingerprint() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

    public static string GetComputerLabel() => Environment.MachineName;

    /// <summary>Credentials are kept per server, so switching servers keeps each account.</summary>
    public string GetCredentialKey() => $"{ServerHost.Trim().ToLowerInvariant()}:{ApiPort}";

    public ServerCredential? FindCredential() => Credentials.GetValueOrDefault(GetCredentialKey());

    public void SaveCredential(string accountKey, string authSecret)
    {
        Credentials[GetCredentialKey()] = new ServerCredential { AccountKey = accountKey, AuthSecret = authSecret };
        Save();
    }

    public void RemoveCredential()
    {
        Credentials.Remove(GetCredentialKey());
        Save();
    }
}

public sealed class ServerCredential
{
    public string AccountKey { get; set; } = string.Empty;
    public string AuthSecret { get; set; } = string.Empty;
}
