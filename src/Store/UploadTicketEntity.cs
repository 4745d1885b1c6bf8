namespace OnlineStorage.Store;

/// <summary>
/// A reserved upload: the file's name, application and path, taken by the uploads that carry its FileId.
/// </summary>
internal class UploadTicketEntity
{
    public Guid FileId { get; init; }
    public string FileName { get; init; }
    public string FilePath { get; init; }
    public string MimeType { get; init; }
    public bool AllowAppend { get; init; }
    public string ApplicationName { get; init; }
    public string Creator { get; init; }
    public DateTime CreationTime { get; init; }
}
