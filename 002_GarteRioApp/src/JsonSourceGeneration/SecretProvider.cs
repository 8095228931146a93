using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GarteRio.App.Models;
using GarteRio.Text;

namespace JsonSourceGeneration
{
    internal static class SecretProvider
    {
        private static readonly Regex SecretPattern = new Regex(StringTable.jie(), RegexOptions.Compiled);

        /// <summary>
        /// Возвращает секрет MTProto из настроек, если он задан в допустимом формате,
        /// иначе создаёт случайный 16-байтовый секрет в шестнадцатеричном виде.
        /// </summary>
        public static string ResolveSecret(AppSettings settings)
        {
            // The pattern is matched against the trimmed value, so surrounding whitespace never
            // causes rejection.
            if (!string.IsNullOrWhiteSpace(settings.TelegramMtprotoSecret) && SecretPattern.IsMatch(settings.TelegramMtprotoSecret.Trim()))
            {
                // Lower-casing keeps returned secrets in the same case as generated ones.
                return settings.TelegramMtprotoSecret.Trim().ToLowerInvariant();
            }
            // Fallback yields 32 lowercase hex characters from 16 bytes of a cryptographic RNG, so
            // a fresh secret is produced on each call when settings hold none.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

    }
}
