/*
 * Plain request bodies for the account API: each holds string properties that default to empty,
 * and AlsatroJsonContext writes them under JSON names from StringTable, not under these property
 * names.
 */
namespace JsonSourceGeneration;

// Request bodies of the account API; only the client builds them, so they stay internal.

internal sealed class LoginRequest
{
    /// <summary>
    /// The empty default means an unset field is written as an empty string rather than JSON null.
    /// </summary>
    public string Login { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

internal sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

internal sealed class EmailChangeRequest
{
    public string NewEmail { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

internal sealed class NicknameRequest
{
    public string Nickname { get; set; } = string.Empty;
}

internal sealed class EmailRequest
{
    public string Email { get; set; } = string.Empty;
}

internal sealed class TariffRequest
{
    public string Tariff { get; set; } = string.Empty;
}
