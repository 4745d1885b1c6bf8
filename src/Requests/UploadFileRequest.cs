namespace OnlineStorage.Requests;

/// <summary>
/// Stores a stream as a file. With an UploadTicket the file's name, application and path come from
/// the ticket; without one they come from this request.
/// </summary>
public class UploadFileRequest : Request<UploadFileResponse>
{
    public Guid FileId { get; init; }
    public Guid? UploadTicket { get; init; }
    public Stream FileStream { get; init; }
    public string FileName { get; init; }
    public string MimeType { get; init; }
    public string Partition { get; init; }
    public string ApplicationName { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
