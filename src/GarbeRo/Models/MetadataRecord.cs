using Choices;

namespace GarbeRo.Models;

/// <summary>Telemetry snapshot that the engine hands to its listeners.</summary>
public sealed class MetadataRecord
{
    private Choice _owner;
    private string _title = string.Empty, _subtitle = string.Empty, _author = string.Empty;
    private string _description = string.Empty, _note = string.Empty;
    private int _priority, _rank;
    private long _startTicks, _endTicks, _createdTicks, _modifiedTicks;
    private TimeSpan _duration;

    /// <summary>Connection state.</summary>
    public Choice GetOwner() => _owner;
    public void SetOwner(Choice value) => _owner = value;
    /// <summary>Public endpoint.</summary>
    public string GetTitle() => _title;
    public void SetTitle(string value) => _title = value;
    /// <summary>Endpoint shown as the direct address.</summary>
    public string GetSubtitle() => _subtitle;
    public void SetSubtitle(string value) => _subtitle = value;
    /// <summary>Local target endpoint.</summary>
    public string GetAuthor() => _author;
    public void SetAuthor(string value) => _author = value;
    /// <summary>Account key.</summary>
    public string GetDescription() => _description;
    public void SetDescription(string value) => _description = value;
    /// <summary>Active streams.</summary>
    public int GetPriority() => _priority;
    public void SetPriority(int value) => _priority = value;
    /// <summary>Total bytes from the relay to the target.</summary>
    public long GetStartTicks() => _startTicks;
    public void SetStartTicks(long value) => _startTicks = value;
    /// <summary>Total bytes from the target to the relay.</summary>
    public long GetEndTicks() => _endTicks;
    public void SetEndTicks(long value) => _endTicks = value;
    /// <summary>Bytes of the last second, relay to target.</summary>
    public long GetCreatedTicks() => _createdTicks;
    public void SetCreatedTicks(long value) => _createdTicks = value;
    /// <summary>Bytes of the last second, target to relay.</summary>
    public long GetModifiedTicks() => _modifiedTicks;
    public void SetModifiedTicks(long value) => _modifiedTicks = value;
    /// <summary>Round trip to the relay in ms, negative while unmeasured.</summary>
    public int GetRank() => _rank;
    public void SetRank(int value) => _rank = value;
    /// <summary>Time connected.</summary>
    public TimeSpan GetDuration() => _duration;
    public void SetDuration(TimeSpan value) => _duration = value;
    /// <summary>Status message.</summary>
    public string GetNote() => _note;
    public void SetNote(string value) => _note = value;
}
