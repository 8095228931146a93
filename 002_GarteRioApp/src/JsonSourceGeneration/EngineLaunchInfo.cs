/*
 * Carries engine launch details: command, engine path, binary directory, arguments, success flag
 * and error text.
 */
using GarteRio.Text;

namespace JsonSourceGeneration;

internal sealed class EngineLaunchInfo
{
    /// <summary>
    /// Unlike the other string properties, starts with StringTable.guh()'s result rather than null.
    /// </summary>
    public string Cmd { get; set; } = StringTable.guh();

    public string? EnginePath { get; set; }

    public string? BinDir { get; set; }

    public string[]? Args { get; set; }

    public bool Ok { get; set; }

    public string? Error { get; set; }
}
