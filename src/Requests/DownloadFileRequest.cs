namespace OnlineStorage.Requests;

/// <summary>
/// Asks for a file's metadata and physical path; a null RequestedApplication matches any application.
/// </summary>
public class DownloadFileRequest : Request<DownloadFileResponse>
{
    public Guid FileId { get; init; }
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
