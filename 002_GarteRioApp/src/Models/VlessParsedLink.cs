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
        public string Uuid { init; get; } = string.Empty;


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
        /// Данные. Транспортный протокол - tcp, ws, grpc, h2, httpupgrade, kcp, xhttp
        /// </summary>
        public string Transport { init; get; } = LocalConfiguration.NetworkDefaultProtocolVless;


        /// <summary>
        /// Данные. Тип безопасности - none, tls, reality
        /// </summary>
        public string Security { init; get; } = LocalConfiguration.NetworkDefaultProtocolVlessSecurity;


        /// <summary>
        /// Данные. Flow
        /// </summary>
        public string? Flow { init; get; }


        /// <summary>
        /// Данные. SNI
        /// </summary>
        public string? Sni { init; get; }


        /// <summary>
        /// Данные. Отпечаток TLS Client Hello - имитация отпечатка
        /// </summary>
        public string? Fingerprint { init; get; }


        /// <summary>
        /// Данные. Публичный ключ REALITY
        /// </summary>
        public string? PublicKey { init; get; }


        /// <summary>
        /// Данные. Short ID для REALITY
        /// </summary>
        public string? ShortId { init; get; }


        /// <summary>
        /// Данные. Путь транспорта
        /// </summary>
        public string? Path { init; get; }


        /// <summary>
        /// Данные. HOST запроса HTTP (<see cref="Transport"/>)
        /// </summary>
        public string? HostHeader { init; get; }


        /// <summary>
        /// Данные. ALPN протоколы
        /// </summary>
        public string? Alpn { init; get; }


        /// <summary>
        /// Данные. XHTTP: режим (packet-up, stream-up, stream-one, …)
        /// </summary>
        public string? Mode { init; get; }


        /// <summary>
        /// Данные. XHTTP: URL-encoded-объект extra
        /// </summary>
        public string? Extra { init; get; }
    }
}
