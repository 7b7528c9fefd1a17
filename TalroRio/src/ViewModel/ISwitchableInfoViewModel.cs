namespace TalroRio.ViewModel
{
    /// <summary>
    /// Переключаемое между режимом установки синхронизации
    /// и режимом информирования о ее состоянии представление
    /// </summary>
    interface ISwitchableInfoViewModel
    {
        /// <summary>
        /// Переключает режим установки синхронизации
        ///     и режим информирования о ее состоянии представление
        /// </summary>
        void SwitchSync();
    }
}
