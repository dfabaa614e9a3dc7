namespace GarbeRo.Models;

/// <summary>Result of a health probe of the relay API.</summary>
public sealed class ConnectionOptions
{
    private bool _enabled;
    private int _retries, _limit;
    private string _host = string.Empty, _path = string.Empty, _token = string.Empty;

    /// <summary>The server answered ok.</summary>
    public bool GetEnabled() => _enabled;
    public void SetEnabled(bool value) => _enabled = value;
    /// <summary>Server version.</summary>
    public int GetRetries() => _retries;
    public void SetRetries(int value) => _retries = value;
    /// <summary>Server name.</summary>
    public string GetHost() => _host;
    public void SetHost(string value) => _host = value;
    /// <summary>Observed SHA-256 pin of the server certificate.</summary>
    public string GetPath() => _path;
    public void SetPath(string value) => _path = value;
    /// <summary>Round trip in ms.</summary>
    public int GetLimit() => _limit;
    public void SetLimit(int value) => _limit = value;
    /// <summary>Error message of a failed probe.</summary>
    public string GetToken() => _token;
    public void SetToken(string value) => _token = value;
}
