/*
 * Declares four connection states; Disconnected is zero, so it is the default value.
 */
namespace GarteRio.App.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
