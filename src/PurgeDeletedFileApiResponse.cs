namespace OnlineStorage;

/// <summary>
/// Ответ на запрос <see cref="IOnlineStorage.PurgeDeletedFile"/>
/// </summary>
public class PurgeDeletedFileApiResponse
{
    /// <summary>
    /// Файл удалён
    /// </summary>
    public bool Purged { get; init; }
}
