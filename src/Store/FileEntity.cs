namespace OnlineStorage.Store;

/// <summary>
/// Record of an active file.
/// </summary>
internal class FileEntity
{
    public Guid Id { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Location of the physical file; a deduplicated or linked file points at the content it shares.
    /// </summary>
    public string FilePath { get; init; }
    public string MimeType { get; init; }
    /// <summary>
    /// Content hash stored as raw bytes; empty for appended files.
    /// </summary>
    public byte[] SHA256 { get; init; }
    public long Length { get; init; }
    public string ApplicationName { get; init; }
    public string Creator { get; init; }
    public DateTime CreationTime { get; init; }
}
