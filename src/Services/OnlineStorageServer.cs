using MediatR;
using OnlineStorage.Requests;

namespace OnlineStorage.Services;

/// <summary>
/// Sends each request to its handler through MediatR.
/// </summary>
internal class OnlineStorageServer : IOnlineStorage
{
    private readonly IMediator _mediator;

    public OnlineStorageServer(IMediator mediator)
    {
        _mediator = mediator;
    }

    public Task<RESPONSE> SendRequest<RESPONSE>(Request<RESPONSE> request, CancellationToken cancellationToken) =>
        _mediator.Send(request, cancellationToken);
}
