namespace OnlineStorage.Requests;

public class DownloadFileResponse
{
    /// <summary>
    /// Where the content lies on disk; a shared content's path for a deduplicated or linked file.
    /// </summary>
    public string PhysicalFilePath { get; init; }

    public FileMetadata FileMetadata { get; init; }
}
