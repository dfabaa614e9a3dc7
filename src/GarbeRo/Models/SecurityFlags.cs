namespace GarbeRo.Models;

/// <summary>Result of a credentials check against the relay API.</summary>
public sealed class SecurityFlags
{
    private bool _compressed, _encrypted;
    private string _secret = string.Empty;

    /// <summary>The server accepted the machine.</summary>
    public void SetCompressed(bool value) => _compressed = value;
    /// <summary>The server blocked the machine.</summary>
    public void SetEncrypted(bool value) => _encrypted = value;
    /// <summary>Reason or error message.</summary>
    public void SetSecret(string value) => _secret = value;
}
