namespace GarteRio.App.Common;

/// <summary>Session log channels of engine output.</summary>
public static class SessionLogChannels
{
    public const string Xray = "Xray";
}
