namespace GarbeRo.Models;

// Request bodies of the relay API; the property names are the JSON field names.

public sealed record CredentialPair<TMachine, TName>(TMachine MachineId, TName MachineName);

public sealed record AuthPayload<TMachine, TKey, TSecret>(TMachine MachineId, TKey AccountKey, TSecret AuthSecret);

public sealed record RegistrationPayload<TMachine, TName, TKey, TSecret, TPort, TTransport, TProxy>(
    TMachine MachineId, TName MachineName, TKey AccountKey, TSecret AuthSecret,
    TPort TargetPort, TTransport Transport, TProxy ProxyProtocolV2);
