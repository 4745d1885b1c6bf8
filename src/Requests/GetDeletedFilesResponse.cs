/*
 * Holds a page of deleted-file metadata; Files defaults to an empty array rather than null when
 * not set.
 */
namespace OnlineStorage.Requests;

public class GetDeletedFilesResponse
{
    public IReadOnlyList<DeletedFileMetadata> Files { get; init; } = Array.Empty<DeletedFileMetadata>();
}
