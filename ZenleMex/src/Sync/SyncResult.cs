namespace ZenleMex.Sync
{
    /// <summary>
    /// Success is 0, so an unset SyncResult reads as Success.
    /// </summary>
    public enum SyncResult
    {
        /// <summary>Данные отправлены успешно</summary>
        Success,
        /// <summary>Новых изменений не обнаружено</summary>
        NoChanges,
        /// <summary>Ошибка синхронизации</summary>
        Failed
    }
}
