namespace OnlineStorage.Requests;

/// <summary>
/// Reserves a file's path for a later upload; AllowAppend lets each upload add to the file.
/// </summary>
public class CreateUploadTicketRequest : Request<CreateUploadTicketResponse>
{
    public Guid FileId { get; init; }
    public string FileName { get; init; }
    public string MimeType { get; init; }
    public bool AllowAppend { get; init; }
    public string Partition { get; init; }
    public string ApplicationName { get; init; }
    public string RequestorName { get; init; }
}
