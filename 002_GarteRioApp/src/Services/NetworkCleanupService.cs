namespace GarteRio.App.Services;

/// <summary>Cleanup after proxy / VPN sessions so native games and apps are not left broken.</summary>
public static class NetworkCleanupService
{
    /// <summary>
    /// Each step has its own try, so a failure in proxy repair still lets owned processes be
    /// stopped.
    /// </summary>
    public static void RestoreOnShutdown()
    {
        try
        {
            NetworkConnectivityGuard.RepairLocalNetworkStack();
        }
        catch
        {
            // best effort
        }

        // Runs after the proxy is restored, so settings no longer point at a local proxy once it
        // is gone.
        try
        {
            VpnRuntimeCleanup.StopOwnedProcesses();
        }
        catch
        {
            // best effort
        }
    }
}
