/*
 * Sends a typed request asynchronously and returns the response type that the request declares.
 */
using OnlineStorage.Requests;

namespace OnlineStorage;

interface IOnlineStorage
{
    Task<RESPONSE> SendRequest<RESPONSE>(Request<RESPONSE> request, CancellationToken cancellationToken);
}
