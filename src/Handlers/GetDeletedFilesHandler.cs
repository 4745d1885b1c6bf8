using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса списка удаленных файлов
/// </summary>
internal class GetDeletedFilesHandler : IRequestHandler<GetDeletedFilesRequest, GetDeletedFilesResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly ILogger<GetDeletedFilesHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса списка удаленных файлов
	/// </summary>
	public GetDeletedFilesHandler(IOnlineStorageStore store, ILogger<GetDeletedFilesHandler> logger)
	{
		_store = store;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса списка удаленных файлов
	/// </summary>
	/// <param name="request">Запрос списка удаленных файлов</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<GetDeletedFilesResponse> Handle(GetDeletedFilesRequest request, CancellationToken cancellationToken)
	{
		try
		{
			// Paging is normalized here: a negative Skip becomes 0, and a Take of zero or less
			// becomes 100. There is no upper limit on Take.
			var entities = await _store.GetDeletedFiles(new()
			{
				ApplicationName = request.RequestedApplication,
				Skip = Math.Max(request.Skip, 0),
				Take = request.Take <= 0 ? 100 : request.Take
			}, cancellationToken);
			// Entities are mapped to metadata, so physical paths are not returned.
			return new GetDeletedFilesResponse()
			{
                Files = entities.Select(x => x.ToDeletedFileMetadata()).ToList()
			};
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка при попытке получить список удаленных файлов.");
			throw new OnlineStorageException("Возникла ошибка при попытке получить список удаленных файлов.", exception);
		}
	}
}
