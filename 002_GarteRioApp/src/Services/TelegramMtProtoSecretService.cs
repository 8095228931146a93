namespace GarteRio.App.Services;

/// <summary>MTProto secrets for the Telegram proxy link.</summary>
public static class TelegramMtProtoSecretService
{
    /// <summary>
    /// Complete link secret used while no secret is saved yet: the "dd" (padded) prefix and 16 zero
    /// bytes in hex. The bridge saves its own secret on start, so a running bridge never shows this one.
    /// </summary>
    public const string DefaultSecret = "dd00000000000000000000000000000000";
}
