namespace OnlineStorage;

/// <summary>
/// Ответ на запрос <see cref="IOnlineStorage.RestoreDeletedFile"/>
/// </summary>
public class RestoreDeletedFileApiResponse
{
    /// <summary>
    /// Файл восстановлен
    /// </summary>
    public bool Restored { get; init; }
}
