/*
 * Selects one active file to load, by its id and application name.
 */
namespace OnlineStorage.Store;

internal class LoadActiveFileQuery
{
    public Guid FileId { get; init; }
    public string ApplicationName { get; init; }
}
