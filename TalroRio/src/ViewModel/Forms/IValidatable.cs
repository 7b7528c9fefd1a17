namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Модель, пригодная для валидации
    /// </summary>
    public interface IValidatable
    {
        /// <summary>
        /// Производит валидацию вызывающей модели
        /// </summary>
        /// <returns>True or False в зависимости от результатов валидации</returns>
        bool Validate();
    }
}
