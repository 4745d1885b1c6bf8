/*
 * Names an active file's metadata to delete, by file id and application name.
 */
namespace OnlineStorage.Store;

internal class DeleteActiveFileMetadataQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; }
}
