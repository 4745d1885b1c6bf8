namespace OnlineStorage;

/// <summary>
/// Ответ на запрос <see cref="IOnlineStorage.InfoFile"/>
/// </summary>
public class LoadFileInfoApiResponse
{
    /// <summary>
    /// Данные файла
    /// </summary>
    public required FileInfo? FileInfo { get; init; }
}
