using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;


namespace GarteRio.App.Models
{
    /// <summary>
    /// Результат проверки одного из предустановленных онлайн-сервисов
    /// </summary>
    public partial class ServiceCheckItem : ObservableObject
    {
        /// <summary>
        /// Данные. Режим проверки, определяет назначение этого сервиса в бенчмарке
        /// </summary>
        public required ServiceTestMode Mode { init; get; }


        /// <summary>
        /// Данные. Название сервиса
        /// </summary>
        [ObservableProperty]
        private string _name = string.Empty;


        /// <summary>
        /// Данные. Адрес проверяемого эндпоинта
        /// </summary>
        [ObservableProperty]
        private string _target = string.Empty;


        /// <summary>
        /// Данные. Итоговый статус
        /// </summary>
        [ObservableProperty]
        private string _status = StringTable.ServiceCheck_PendingStatus;


        /// <summary>
        /// Данные. Задержка ответа
        /// </summary>
        [ObservableProperty]
        private string _latency = StringTable.ServiceCheck_PendingStatus;


        /// <summary>
        /// Данные. Подробности проверки
        /// </summary>
        [ObservableProperty]
        private string _details = StringTable.ServiceCheck_PendingStatus;
    }
}
