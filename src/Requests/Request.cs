using MediatR;

namespace OnlineStorage.Requests;

/// <summary>
/// Base of every request sent through <see cref="IOnlineStorage"/>; TResponse is the type its handler returns.
/// </summary>
public abstract class Request<TResponse> : IRequest<TResponse>
{
}
