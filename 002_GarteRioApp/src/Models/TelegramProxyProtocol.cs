namespace GarteRio.App.Models;

/// <summary>
/// Protocol the Telegram Desktop client is pointed at via <c>tg://</c> deep links.
/// </summary>
public enum TelegramProxyProtocol
{
    /// <summary>
    /// Classic SOCKS5 deep link. Opens with username + password pre-filled; the user confirms
    /// once in Telegram's proxy dialog.
    /// </summary>
    Socks5,

    /// <summary>
    /// MTProto deep link. Same UX as SOCKS5 (one confirm click in Telegram),
    /// but reliability and speed depend on Telegram's MTProto-on-VLESS behavior.
    /// </summary>
    MtProto
}
