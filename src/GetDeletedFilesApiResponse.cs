using System.Collections.Generic;

namespace OnlineStorage;

/// <summary>
/// Ответ на запрос списка удалённых файлов
/// </summary>
public class GetDeletedFilesApiResponse
{
    /// <summary>
    /// Данные удалённых файлов
    /// </summary>
    public IReadOnlyList<DeletedFileMetadata> Files { get; init; } = [];
}
