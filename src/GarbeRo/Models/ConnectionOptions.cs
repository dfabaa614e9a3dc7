namespace GarbeRo.Models;

/// <summary>Result of a health probe of the relay API.</summary>
public sealed class ConnectionOptions
{
    private bool _ok;
    private int _version, _roundTripMs;
    private string _name = string.Empty, _observedPin = string.Empty, _error = string.Empty;

    /// <summary>The server answered ok.</summary>
    public bool GetOk() => _ok;
    public void SetOk(bool value) => _ok = value;
    /// <summary>Server version.</summary>
    public int GetVersion() => _version;
    public void SetVersion(int value) => _version = value;
    /// <summary>Server name.</summary>
    public string GetName() => _name;
    public void SetName(string value) => _name = value;
    /// <summary>Observed SHA-256 pin of the server certificate.</summary>
    public string GetObservedPin() => _observedPin;
    public void SetObservedPin(string value) => _observedPin = value;
    /// <summary>Round trip in ms.</summary>
    public int GetRoundTripMs() => _roundTripMs;
    public void SetRoundTripMs(int value) => _roundTripMs = value;
    /// <summary>Error message of a failed probe.</summary>
    public string GetError() => _error;
    public void SetError(string value) => _error = value;
}
