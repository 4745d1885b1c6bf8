using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса списка файлов
/// </summary>
internal class GetFilesHandler : IRequestHandler<GetFilesRequest, GetFilesResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly ILogger<GetFilesHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса списка файлов
	/// </summary>
	public GetFilesHandler(IOnlineStorageStore store, ILogger<GetFilesHandler> logger)
	{
		_store = store;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса списка файлов
	/// </summary>
	/// <param name="request">Запрос списка файлов</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<GetFilesResponse> Handle(GetFilesRequest request, CancellationToken cancellationToken)
	{
		try
		{
			// Same paging rules as the recycle-bin listing: Skip is at least 0, and a Take of zero
			// or less becomes 100.
			var entities = await _store.GetFiles(new()
			{
				ApplicationName = request.RequestedApplication,
				Skip = Math.Max(request.Skip, 0),
				Take = request.Take <= 0 ? 100 : request.Take
			}, cancellationToken);
			return new GetFilesResponse()
			{
				Files = entities.Select(x => x.ToFileMetadata()).ToList()
			};
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка при попытке получить список файлов вне корзины.");
			throw new OnlineStorageException("Возникла ошибка при попытке получить список файлов вне корзины.", exception);
		}
	}
}
