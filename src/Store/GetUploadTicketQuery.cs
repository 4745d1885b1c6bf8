namespace OnlineStorage.Store;

/// <summary>
/// Loads the upload ticket of a file.
/// </summary>
internal class GetUploadTicketQuery
{
    public Guid FileId { get; init; }
}
