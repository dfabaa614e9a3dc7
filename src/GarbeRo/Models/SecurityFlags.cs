namespace GarbeRo.Models;

/// <summary>Result of a credentials check against the relay API.</summary>
public sealed class SecurityFlags
{
    private bool _accepted, _blocked;
    private string _message = string.Empty;

    /// <summary>The server accepted the machine.</summary>
    public void SetAccepted(bool value) => _accepted = value;
    /// <summary>The server blocked the machine.</summary>
    public void SetBlocked(bool value) => _blocked = value;
    /// <summary>Reason or error message.</summary>
    public void SetMessage(string value) => _message = value;
}
