namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Результат разбора trojan ссылки
    /// </summary>
    public sealed class TrojanParsedLink
    {
        /// <summary>
        /// Данные. Пароль
        /// </summary>
        public required string Password { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Адрес сервера
        /// </summary>
        public required string Host { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Порт сервера
        /// </summary>
        public required int Port { init; get; } = 443;


        /// <summary>
        /// Данные. Название подключения
        /// </summary>
        public required string Name { init; get; } = string.Empty;


        /// <summary>
        /// Данные. SNI для TLS
        /// </summary>
        public required string? Sni { init; get; }


        /// <summary>
        /// Данные. Отключить проверку сертификата
        /// </summary>
        public required bool Insecure { init; get; }


        /// <summary>
        /// Данные. ALPN протоколы
        /// </summary>
        public required string? Alpn { init; get; }


        /// <summary>
        /// Данные. Отпечаток TLS Client Hello - имитация отпечатка
        /// </summary>
        public required string? Fingerprint { init; get; }
    }
}
