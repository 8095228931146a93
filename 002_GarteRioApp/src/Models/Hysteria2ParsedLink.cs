namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Результат разбора hysteria2 / hy2 ссылки
    /// </summary>
    public sealed class Hysteria2ParsedLink
    {
        /// <summary>
        /// Данные. Пароль(аутентификация) для подключения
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
        /// Данные. Имя подключения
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
        /// Данные. Тип обфускации
        /// </summary>
        public string? ObfsType { init; get; }

        /// <summary>
        /// Данные. Пароль обфускации
        /// </summary>
        public string? ObfsPassword { init; get; }

        /// <summary>
        /// Данные. Диапазон портов для port hopping
        /// </summary>
        public string? PortHopping { init; get; }

        /// <summary>
        /// Данные. Интервал смены порта
        /// </summary>
        public string? HopInterval { init; get; }

        /// <summary>
        /// Данные. SHA-256 pin для верификации сертификата
        /// </summary>
        public string? PinSha256 { init; get; }

        /// <summary>
        /// Данные. Ограничение upload bandwidth (Mbps)
        /// </summary>
        public int? UpMbps { init; get; }

        /// <summary>
        /// Данные. Ограничение download bandwidth (Mbps)
        /// </summary>
        public int? DownMbps { init; get; }
    }
}
