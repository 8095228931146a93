/*
 * Keeps only letters and digits and upper-cases them, so " ab-12 c" becomes "AB12C"; null gives an
 * empty string.
 */
namespace GarteRio.App.Services;

public static class LinkCodeNormalizer
{
    public static string Normalize(string? raw)
    {
        return new string((raw ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }
}
