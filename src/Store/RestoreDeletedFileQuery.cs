/*
 * Selects one deleted file to restore, by its id and application name.
 */
namespace OnlineStorage.Store;

internal class RestoreDeletedFileQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; }
}
