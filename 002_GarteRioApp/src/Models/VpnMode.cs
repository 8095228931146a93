/*
 * Declares two modes; Tun is zero, so it is the default value.
 */
namespace GarteRio.App.Models;

public enum VpnMode
{
    Tun,
    SystemProxy
}
