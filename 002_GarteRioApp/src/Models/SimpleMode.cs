/*
 * Declares two modes; Accelerator is zero, so it is the default value.
 */
namespace GarteRio.App.Models;

public enum SimpleMode
{
    Accelerator,
    Vpn
}
