/*
 * Carries the file id and caller details for a request to delete a file permanently.
 */
namespace OnlineStorage.Requests;

public class DeleteFilePermanentlyRequest : Request<DeleteFilePermanentlyResponse>
{
    public Guid FileId { get; init; }
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
