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
        public string Password { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Адрес сервера
        /// </summary>
        public string Host { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Порт сервера
        /// </summary>
        public int Port { init; get; } = 443;


        /// <summary>
        /// Данные. Название подключения
        /// </summary>
        public string Name { init; get; } = string.Empty;


        /// <summary>
        /// Данные. SNI для TLS
        /// </summary>
        public string? Sni { init; get; }


        /// <summary>
        /// Данные. Отключить проверку сертификата
        /// </summary>
        public bool Insecure { init; get; }


        /// <summary>
        /// Данные. ALPN протоколы
        /// </summary>
        public string? Alpn { init; get; }


        /// <summary>
        /// Данные. Отпечаток TLS Client Hello - имитация отпечатка
        /// </summary>
        public string? Fingerprint { init; get; }
    }
}
