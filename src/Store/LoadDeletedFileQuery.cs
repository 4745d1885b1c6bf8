/*
 * Selects one deleted file to load, by its id and application name.
 */
namespace OnlineStorage.Store;

internal class LoadDeletedFileQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; }
}
