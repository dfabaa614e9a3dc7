using Choices;

namespace GarbeRo.Models;

/// <summary>Telemetry snapshot that the engine hands to its listeners.</summary>
public sealed class MetadataRecord
{
    private Choice _state;
    private string _publicEndpoint = string.Empty, _displayEndpoint = string.Empty, _targetEndpoint = string.Empty;
    private string _accountKey = string.Empty, _message = string.Empty;
    private int _activeStreams, _relayRttMs;
    private long _bytesOut, _bytesIn, _lastUploadBytes, _lastDownloadBytes;
    private TimeSpan _duration;

    /// <summary>Connection state.</summary>
    public Choice GetState() => _state;
    public void SetState(Choice value) => _state = value;
    /// <summary>Public endpoint.</summary>
    public string GetPublicEndpoint() => _publicEndpoint;
    public void SetPublicEndpoint(string value) => _publicEndpoint = value;
    /// <summary>Endpoint shown as the direct address.</summary>
    public string GetDisplayEndpoint() => _displayEndpoint;
    public void SetDisplayEndpoint(string value) => _displayEndpoint = value;
    /// <summary>Local target endpoint.</summary>
    public string GetTargetEndpoint() => _targetEndpoint;
    public void SetTargetEndpoint(string value) => _targetEndpoint = value;
    /// <summary>Account key.</summary>
    public string GetAccountKey() => _accountKey;
    public void SetAccountKey(string value) => _accountKey = value;
    /// <summary>Active streams.</summary>
    public int GetActiveStreams() => _activeStreams;
    public void SetActiveStreams(int value) => _activeStreams = value;
    /// <summary>Total bytes from the relay to the target.</summary>
    public long GetBytesOut() => _bytesOut;
    public void SetBytesOut(long value) => _bytesOut = value;
    /// <summary>Total bytes from the target to the relay.</summary>
    public long GetBytesIn() => _bytesIn;
    public void SetBytesIn(long value) => _bytesIn = value;
    /// <summary>Bytes of the last second, relay to target.</summary>
    public long GetLastUploadBytes() => _lastUploadBytes;
    public void SetLastUploadBytes(long value) => _lastUploadBytes = value;
    /// <summary>Bytes of the last second, target to relay.</summary>
    public long GetLastDownloadBytes() => _lastDownloadBytes;
    public void SetLastDownloadBytes(long value) => _lastDownloadBytes = value;
    /// <summary>Round trip to the relay in ms, negative while unmeasured.</summary>
    public int GetRelayRttMs() => _relayRttMs;
    public void SetRelayRttMs(int value) => _relayRttMs = value;
    /// <summary>Time connected.</summary>
    public TimeSpan GetDuration() => _duration;
    public void SetDuration(TimeSpan value) => _duration = value;
    /// <summary>Status message.</summary>
    public string GetMessage() => _message;
    public void SetMessage(string value) => _message = value;
}
