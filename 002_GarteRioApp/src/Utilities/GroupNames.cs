namespace GarteRio.App.Utilities;

/// <summary>Group names of DpiGamesPatchService's ARGS line pattern.</summary>
public static class GroupNames
{
    public const string Indent = "indent";
    public const string Body = "body";
}
