namespace Constants;

/// <summary>
/// Text and protocol constants of the client, one accessor per entry.
/// </summary>
public static class StringTable
{
    public static string GetString5() => "—";
    public static string GetString7() => "…";
    public static string GetString17() => "RenmeNia";
    public static string GetString20() => "127.0.0.1";
    public static string GetString22() => "udp";
    public static string GetString26() => ":";
    public static string GetString28() => ")";
    public static string GetString31() => "localhost";
    public static string GetString57() => "Esta máquina foi bloqueada pelo servidor.";
    public static string GetString62() => "Desconectado.";

    // Log line: "[HH:mm:ss] message".
    public static string GetString84() => "[";
    /// <summary>
    /// This is a .NET custom format with a 24-hour clock, so 14:05:09 stays "14:05:09" with no
    /// AM/PM.
    /// </summary>
    public static string GetString85() => "HH:mm:ss";
    public static string GetString86() => "] ";
    public static string GetString87() => "";

    // Relay handshake magic, 4 ASCII bytes.
    public static string GetString88() => "RNRL";

    // Tray.
    public static string GetString89() => "RenmeNia — desconectado";
    public static string GetString90() => "Abrir";
    public static string GetString91() => "Segoe UI";
    public static string GetString92() => "Conectar";
    public static string GetString93() => "Copiar endereço público";
    public static string GetString94() => "Sair";
    /// <summary>
    /// This is a WPF pack URI, so it resolves only if tray.ico is built into the application
    /// assembly under Assets.
    /// </summary>
    public static string GetString95() => "pack://application:,,,/Assets/tray.ico";
    public static string GetString96() => "Conectado (";
    public static string GetString97() => "Conectado";
    public static string GetString98() => "Conectando…";
    public static string GetString99() => "Reconectando…";
    public static string GetString100() => "Bloqueado pelo servidor";
    public static string GetString101() => "Desconectar";
    public static string GetString102() => "O app continua na bandeja do sistema.";
    public static string GetString103() => "O túnel continua ativo em segundo plano.";

    // Relay API: URLs, content type and JSON keys.
    public static string GetString129() => "https://";
    public static string GetString130() => "/api/health";
    public static string GetString131() => "ok";
    /// <summary>
    /// The client tests compare the values read under these two keys with RelayServer.Version and
    /// RelayServer.Name.
    /// </summary>
    public static string GetString132() => "version";
    public static string GetString133() => "name";
    public static string GetString134() => "O relay recusou a autenticação do canal.";
    public static string GetString135() => "application/json";
    public static string GetString136() => "/api/register";
    public static string GetString137() => "blocked";
    public static string GetString138() => "message";
    public static string GetString139() => "HTTP ";
    public static string GetString140() => "accountKey";
    public static string GetString141() => "authSecret";
    public static string GetString142() => "relayHost";
    public static string GetString143() => "0.0.0.0";
    public static string GetString144() => "::";
    public static string GetString145() => "domain";
    public static string GetString146() => "publicPort";
    public static string GetString147() => "relayPort";
    public static string GetString148() => "relay.example";
    public static string GetString149() => "127.0.0.1";

    // Engine status and log messages.
    public static string GetString150() => "Porta pública ";
    public static string GetString151() => " → local ";
    public static string GetString152() => "Canal de controle aberto (pin TLS ";
    public static string GetString153() => "…).";
    public static string GetString154() => "Canal de controle encerrado pelo servidor.";
    public static string GetString155() => "Bloqueado: ";
    public static string GetString156() => "Credenciais recusadas: ";
    public static string GetString157() => "Registro falhou: ";
    public static string GetString158() => "; nova tentativa em ";
    public static string GetString159() => "s";
    public static string GetString160() => "Nova tentativa em ";
    public static string GetString161() => "s: ";
    public static string GetString162() => "Registrado na porta pública ";
    public static string GetString163() => ", abrindo canal…";
    public static string GetString164() => "Conta ";
    public static string GetString165() => " publicada em ";
    public static string GetString166() => " → ";
    public static string GetString167() => "Conexão perdida: ";
    public static string GetString168() => "; reconectando em ";
    public static string GetString169() => "Reconectando em ";
    public static string GetString170() => "/api/verify";
    public static string GetString171() => "/api/validate";
    public static string GetString172() => "Credenciais não aceitas pelo servidor; reconectando.";
    public static string GetString173() => "Conectando a ";
    public static string GetString174() => "Iniciando túnel para ";
    public static string GetString175() => " (";
    public static string GetString176() => ") via ";
    public static string GetString177() => "/api/logout";
    public static string GetString178() => "Logout enviado ao servidor.";
}
