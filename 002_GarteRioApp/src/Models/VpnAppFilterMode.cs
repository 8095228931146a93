/*
 * Declares three filter modes; All is zero, so it is the default value.
 */
namespace GarteRio.App.Models;

public enum VpnAppFilterMode
{
    All,
    OnlySelected,
    ExceptSelected
}
