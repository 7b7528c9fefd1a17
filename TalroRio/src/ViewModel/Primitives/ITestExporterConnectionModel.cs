using System.Threading.Tasks;
using TalroRio.ViewModel.Primitives.ConnectionTesting;

namespace TalroRio.ViewModel.Primitives
{
    /// <summary>
    /// Моделька, реализующая функционал тестирования параметров подключения,
    /// определенных для экспортера
    /// </summary>
    interface ITestExporterConnectionModel
    {
        /// <summary>
        /// Тест подключения
        /// </summary>
        Task TestConnectionAsync();

        /// <summary>
        /// Определяет имеются ли ошибки в конфигурации параметров подключения
        /// </summary>
        bool CanSave();
    }
}
