/*
 * Reports whether the requested deleted file was restored.
 */
namespace OnlineStorage.Requests
{
    public class RestoreDeletedFileResponse
    {
        public bool Restored { get; init; }
    }
}
