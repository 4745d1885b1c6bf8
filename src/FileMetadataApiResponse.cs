namespace OnlineStorage;

/// <summary>
/// Ответ на запрос загрузки файла <see cref="IOnlineStorage.UploadFile"/>
/// </summary>
public class FileMetadataApiResponse
{
    /// <summary>
    /// Метадата файла
    /// </summary>
    public required FileMetadata FileMetadata { get; init; }
}
