namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Pairs a check with the action. The interface does not itself make callers check before
    /// ChangeCurrentDataSource.
    /// </summary>
    public interface IDataSourceChangeable
    {
        /// <summary>
        /// Определяет возможность сменить текущий Data Source
        /// </summary>
        /// <returns>
        /// Истина или ложь в зависимости от возможности сменить текущий Data Source
        /// </returns>
        bool CanChangeCurrentDataSource();

        /// <summary>
        /// Меняет текущий Data Source
        /// </summary>
        void ChangeCurrentDataSource();
    }
}
