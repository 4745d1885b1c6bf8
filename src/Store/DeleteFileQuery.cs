namespace OnlineStorage.Store;

/// <summary>
/// Moves an active file to the recycle bin, recording who deleted it and when.
/// </summary>
internal class DeleteFileQuery
{
    public Guid FileId { get; init; }
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
