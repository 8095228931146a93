/*
 * Detects an autostart launch by matching any command-line argument case-insensitively, and treats
 * a failure to read the arguments as a normal launch.
 */
namespace GarteRio.App.Services;

public static class AutostartLaunchHelper
{
    public const string AutostartArgument = "--autostart";

    public static bool IsAutostartLaunch()
    {
        try
        {
            return Environment.GetCommandLineArgs()
                .Any(arg => string.Equals(arg, AutostartArgument, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }
}
