namespace OnlineStorage.Store;

/// <summary>
/// Finds the active and deleted files of one application with the same length and content hash.
/// </summary>
internal class FindDuplicatesQuery
{
    public string ApplicationName { get; init; }
    public long Length { get; init; }
    public byte[] SHA256 { get; init; }
}
