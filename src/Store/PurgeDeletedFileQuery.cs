/*
 * Passed to IFilesStore.PurgeDeletedFileAsync to name a deleted file by id and application.
 */
namespace OnlineStorage.Store;

internal class PurgeDeletedFileQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; }
}
