using GarteRio.Text;
using GarteRio.App.Services;
using System;


namespace GarteRio.App.Models
{
    /// <summary>
    /// Данные. Сохранённый профиль vless ссылки пользователя
    /// </summary>
    public sealed class VlessProfile
    {
        /// <summary>
        /// Данные. Уникальный идентификатор ссылки VLESS
        /// </summary>
        public Guid Id { set; get; } = Guid.NewGuid();


        /// <summary>
        /// Данные. Отображаемое имя профиля
        /// </summary>
        public string Name { set; get; } = StringTable.VlessProfiles_DefaultProfileName;


        /// <summary>
        /// Данные. VLESS URI для подключения
        /// </summary>
        public string Uri { set; get; } = string.Empty;


        /// <summary>
        /// Данные. Флаг активного профиля
        /// </summary>
        public bool IsActive { set; get; }
    }
}
