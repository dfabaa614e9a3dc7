namespace GarbeRo.Models;

/// <summary>A saved tunnel: the target and the server it is published through.</summary>
public sealed class TunnelProfile
{
    public string Name { get; set; } = string.Empty;
    public string TargetHost { get; set; } = string.Empty;
    public int TargetPort { get; set; }
    public string Transport { get; set; } = string.Empty;
    public bool ProxyProtocolV2 { get; set; }
    public string ServerHost { get; set; } = string.Empty;
    public string PublicDomain { get; set; } = string.Empty;
    public int ApiPort { get; set; }
    public int RelayPort { get; set; }
}
