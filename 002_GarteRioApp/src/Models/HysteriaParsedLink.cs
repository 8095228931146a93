namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Результат разбора hysteria / hy1 ссылки
    /// </summary>
    public sealed class HysteriaParsedLink
    {
        /// <summary>
        /// Данные. <para>Пароль(аутентификация) для подключения</para>
        /// <para>Authentication</para>
        /// </summary>
        public string Auth { init; get; } = string.Empty;


        /// <summary>
        /// Данные. <para>Публичный IP-адрес или доменный адрес</para>
        /// <para>Servers</para>
        /// </summary>
        public string Host { init; get; } = string.Empty;


        /// <summary>
        /// Данные. <para>Порт сервера</para>
        /// <para>Servers</para>
        /// </summary>
        public int Port { init; get; } = 443;


        /// <summary>
        /// Данные. Имя подключения
        /// </summary>
        public string Name { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Транспортный протокол
        /// </summary>
        public string Protocol { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Пароль обфускации (obfsParam)
        /// </summary>
        public string Obfs { init; get; } = string.Empty;


        /// <summary>
        /// Данные. SNI для TLS
        /// </summary>
        public string Sni { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Отключить проверку сертификата
        /// </summary>
        public bool Insecure { init; get; }


        /// <summary>
        /// Данные. Ограничение upload bandwidth (Mbps)
        /// </summary>
        public string UpMbps { init; get; }


        /// <summary>
        /// Данные. Ограничение download bandwidth (Mbps)
        /// </summary>
        public string DownMbps { init; get; }
    }
}
