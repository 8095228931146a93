using GarteRio.App.Models;

namespace GarteRio.App.Services;

public static class TelegramProxyConfigService
{
    public const int DefaultMtprotoPort = 1443;
    public const string DefaultHost = LocalConfiguration.NetworkLocalIpAddress;
    public const string BuiltInVersion = "MTProto + WebSocket";

    public static TelegramConnectionInfo ResolveConnectionInfo(AppSettings settings)
    {
        // Ports outside 1–65535, including zero or negative values, fall back to 1443.
        var port = settings.TelegramMtprotoPort is > 0 and < 65536
            ? settings.TelegramMtprotoPort
            : DefaultMtprotoPort;

        var secret = settings.TelegramMtprotoSecret;

        return new TelegramConnectionInfo
        {
            Protocol = TelegramProxyProtocol.MtProto,
            Host = DefaultHost,
            Port = port,
            Secret = secret,
            TelegramUrl = BuildMtProtoUrl(DefaultHost, port, secret)
        };
    }

    public static string BuildMtProtoUrl(string host, int port, string? secretHex32)
    {
        if (host is "0.0.0.0" or "::")
            host = DefaultHost;

        var secret = string.IsNullOrWhiteSpace(secretHex32)
            ? TelegramMtProtoSecretService.DefaultSecret
            : "dd" + secretHex32.Trim().ToLowerInvariant();

        return $"tg://proxy?server={host}&port={port}&secret={secret}";
    }

    [Obsolete("Используйте BuildMtProtoUrl")]
    public static string BuildTelegramUrl(string host, int port) =>
        BuildMtProtoUrl(host, port, null);
}
