namespace OnlineStorage.Requests;

/// <summary>
/// Asks for a file to be moved to the recycle bin, recording who asked, for which application and when.
/// </summary>
public class DeleteFileRequest : Request<DeleteFileResponse>
{
    public Guid FileId { get; init; }
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
