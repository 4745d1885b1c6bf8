/*
 * Asks for one page of deleted files, with Skip as the page offset and Take as the page size, plus
 * caller details.
 */
namespace OnlineStorage.Requests;

public class GetDeletedFilesRequest : Request<GetDeletedFilesResponse>
{
    public string RequestedApplication { get; init; }
    public string RequestorName { get; init; }
    public DateTime RequestTime { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
}
