/*
 * Defines the in-process client for storing, listing, reading and deleting files; every call
 * carries a requestor name and an optional application name. Rarer operations sit behind two
 * sub-interfaces, reached through the Advanced and RecycleBin properties.
 */
namespace OnlineStorage.Http.Embedded;

public interface IOnlineStorageClient
{
    Task<FileMetadata> UploadFile(FileContentStream file, string requestorName, string partition, string? applicationName = default, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same parameters and result as UploadFile, so callers can switch between creating and
    /// appending without other changes.
    /// </summary>
    Task<FileMetadata> AppendFile(FileContentStream file, string requestorName, string partition, string? applicationName = default, CancellationToken cancellationToken = default);
    Task<FileInfo> LoadFileInfo(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    /// <summary>
    /// Paged by skip and take, in the same form that Routes.V2.BuildFilesUrl writes into the query
    /// string.
    /// </summary>
    Task<IReadOnlyList<FileMetadata>> GetFiles(int skip, int take, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike LoadFileInfo, the result is nullable, so a missing file can come back as null rather
    /// than as a value.
    /// </summary>
    Task<FileMetadata?> LoadFileMetadata(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    Task<FileContentWithMetadata> DownloadFile(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    Task DeleteFile(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);

    IOnlineStorageClientAdvanced Advanced { get; }
    IOnlineStorageClientRecycleBin RecycleBin { get; }
}

public interface IOnlineStorageClientAdvanced
{
    /// <summary>
    /// Sits apart from DeleteFile, whose interface also offers a recycle bin with restore and
    /// purge.
    /// </summary>
    Task DeleteFilePermanently(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
}

public interface IOnlineStorageClientRecycleBin
{
    /// <summary>
    /// Paged the same way as GetFiles, but it yields DeletedFileMetadata entries.
    /// </summary>
    Task<IReadOnlyList<DeletedFileMetadata>> GetDeletedFiles(int skip, int take, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    /// <summary>
    /// Restore and purge each report a bool, so the caller has to check the result rather than rely
    /// on the call alone.
    /// </summary>
    Task<bool> RestoreDeletedFile(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
    Task<bool> PurgeDeletedFile(Guid fileId, string requestorName, string? applicationName = default, CancellationToken cancellationToken = default);
}
