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
        /// Данные. Имя подключения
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
        /// Данные. Тип обфускации
        /// </summary>
        public required string? ObfsType { init; get; }

        /// <summary>
        /// Данные. Пароль обфускации
        /// </summary>
        public required string? ObfsPassword { init; get; }

        /// <summary>
        /// Данные. Диапазон портов для port hopping
        /// </summary>
        public required string? PortHopping { init; get; }

        /// <summary>
        /// Данные. Интервал смены порта
        /// </summary>
        public required string? HopInterval { init; get; }

        /// <summary>
        /// Данные. SHA-256 pin для верификации сертификата
        /// </summary>
        public required string? PinSha256 { init; get; }

        /// <summary>
        /// Данные. Ограничение upload bandwidth (Mbps)
        /// </summary>
        public required int? UpMbps { init; get; }

        /// <summary>
        /// Данные. Ограничение download bandwidth (Mbps)
        /// </summary>
        public required int? DownMbps { init; get; }
    }
}
