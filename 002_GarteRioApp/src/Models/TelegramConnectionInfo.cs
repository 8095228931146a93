using GarteRio.App.Services;


namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Информация о локальном порте прокси для Telegram
    /// </summary>
    public sealed class TelegramConnectionInfo
    {
        /// <summary>
        /// Данные. Протокол: SOCKS5 или MTProto
        /// </summary>
        required public TelegramProxyProtocol Protocol { init; get; }


        /// <summary>
        /// Данные. Локальный адрес прокси
        /// </summary>
        public required string Host { init; get; } = LocalConfiguration.NetworkLocalIpAddress;


        /// <summary>
        /// Данные. Прослушиваемый локальный порт
        /// </summary>
        public required int Port { init; get; } = TelegramProxyConfigService.DefaultMtprotoPort;


        /// <summary>
        /// Данные. Секретный код ссылки подключения
        /// </summary>
        required public string? Secret { init; get; }



        /// <summary>
        /// Данные. Ссылка на Telegram прокси
        /// </summary>
        public required string TelegramUrl { init; get; } = string.Empty;


        /// <summary>
        /// Данные. Название текущего протокола
        /// </summary>
        public string ProtocolLabel => Protocol == TelegramProxyProtocol.MtProto ? "MTProto (с обфускацией)" : "SOCKS5 (без обфускации)";
    }
}
