namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Результат разбора vless ссылки
    /// </summary>
    public sealed class VlessParsedLink
    {
        /// <summary>
        /// Данные. Идентификатор пользователя (UUID) для подключения
        /// </summary>
        required public string Uuid { init; get; } = string.Empty;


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
        /// Данные. Транспортный протокол - tcp, ws, grpc, h2, httpupgrade, kcp, xhttp
        /// </summary>
        public required string Transport { init; get; } = LocalConfiguration.NetworkDefaultProtocolVless;


        /// <summary>
        /// Данные. Тип безопасности - none, tls, reality
        /// </summary>
        public required string Security { init; get; } = LocalConfiguration.NetworkDefaultProtocolVlessSecurity;


        /// <summary>
        /// Данные. Flow
        /// </summary>
        public required string? Flow { init; get; }


        /// <summary>
        /// Данные. SNI
        /// </summary>
        public required string? Sni { init; get; }


        /// <summary>
        /// Данные. Отпечаток TLS Client Hello - имитация отпечатка
        /// </summary>
        public required string? Fingerprint { init; get; }


        /// <summary>
        /// Данные. Публичный ключ REALITY
        /// </summary>
        public required string? PublicKey { init; get; }


        /// <summary>
        /// Данные. Short ID для REALITY
        /// </summary>
        public required string? ShortId { init; get; }


        /// <summary>
        /// Данные. Путь транспорта
        /// </summary>
        public required string? Path { init; get; }


        /// <summary>
        /// Данные. HOST запроса HTTP (<see cref="Transport"/>)
        /// </summary>
        public required string? HostHeader { init; get; }


        /// <summary>
        /// Данные. ALPN протоколы
        /// </summary>
        public required string? Alpn { init; get; }


        /// <summary>
        /// Данные. XHTTP: режим (packet-up, stream-up, stream-one, …)
        /// </summary>
        public required string? Mode { init; get; }


        /// <summary>
        /// Данные. XHTTP: URL-encoded-объект extra
        /// </summary>
        public required string? Extra { init; get; }
    }
}
