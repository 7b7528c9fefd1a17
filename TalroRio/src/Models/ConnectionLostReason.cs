using System.ServiceModel;
using TalraVan.Logging;

namespace TalroRio.Models
{
    /// <summary>
    /// Возможные причины потери соединения
    /// </summary>
    public enum ConnectionLostReason
    {
        /// <summary>
        /// Неверное имя пользователя или пароль
        /// </summary>
        WrongLogin,

        /// <summary>
        /// Пустой результат
        /// </summary>
        EmptyResult,

        /// <summary>
        /// Иные ошибки
        /// </summary>
        Error,

        /// <summary>
        /// Сбой канала
        /// </summary>
        ChannelFailed,

        /// <summary>
        /// Открытые клиент и сервер UI разных типов
        /// </summary>
        MultipleUIFound,
    }
}
