namespace OnlineStorage.Store;

/// <summary>
/// Loads an active file; a null RequestedApplication matches any application.
/// </summary>
internal class LoadFileQuery
{
    public Guid FileId { get; init; }
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
}
