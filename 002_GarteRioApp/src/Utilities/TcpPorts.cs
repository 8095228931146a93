namespace GarteRio.App.Utilities;

/// <summary>winws port lists.</summary>
public static class TcpPorts
{
    public const string HttpHttps = "80,443";
}
