using GarteRio.Text;
using GarteRio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;


namespace GarteRio.App.Models
{
    /// <summary>
    /// Данный класс представляет полную информацию о стране для отображения в интерфейсе и для внутреннего состояния.
    /// </summary>
    public partial class SimpleCountryItem : ObservableObject
    {
        /// <summary>
        /// Данные. Отображаемое имя страны
        /// </summary>
        required public string Name { init; get; } = string.Empty;


        /// <summary>
        /// Ping text shown for the country. The generated PingText property raises change
        /// notifications so the view updates after each measurement. It starts empty, so nothing is
        /// shown until a value is assigned.
        /// </summary>
        [ObservableProperty]
        private string _pingText = string.Empty;


        /// <summary>
        /// Данные. Изображение флага страны
        /// </summary>
        required public ImageSource FlagImage { init; get; }


        /// <summary>
        /// Данные. Эмодзи флага страны
        /// </summary>
        required public string FlagEmoji { init; get; } = StringTable.Notification_CountryFlagEmoji;


        /// <summary>
        /// Данные. Выбрана ли страна для проверки в бенчмарке
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = false;
    }
}
