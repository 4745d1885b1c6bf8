namespace OnlineStorage.Requests;

/// <summary>
/// Creates the file FileId that shares the content of LinkedFileId; a null FileName keeps the
/// linked file's name.
/// </summary>
public class CreateFileLinkRequest : Request<CreateFileLinkResponse>
{
    public Guid LinkedFileId { get; init; }
    public Guid FileId { get; init; }
    public string FileName { get; init; }
    public string Partition { get; init; }
    public string ApplicationName { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
