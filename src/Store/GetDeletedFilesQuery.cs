/*
 * Store-level paging query for one application's deleted files, using Skip and Take.
 */
namespace OnlineStorage.Store;

internal class GetDeletedFilesQuery
{
    public string ApplicationName { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
}
