/*
 * Reports whether the requested deleted file was purged.
 */
namespace OnlineStorage.Requests
{
    public class PurgeDeletedFileResponse
    {
        public bool Purged { get; init; }
    }
}
