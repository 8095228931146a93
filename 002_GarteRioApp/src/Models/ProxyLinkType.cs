/*
 * Declares five link types; Vless is zero, so it is the default value.
 */
namespace GarteRio.App.Models;

public enum ProxyLinkType
{
    Vless,
    Hysteria2,
    Hysteria,
    Vmess,
    Trojan
}
