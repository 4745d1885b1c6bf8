
/*
 * Carries the file info returned for a LoadFileInfoRequest.
 */
namespace OnlineStorage.Requests
{
    public class LoadFileInfoResponse
    {
        public FileInfo FileInfo { get; init; }
    }
}
