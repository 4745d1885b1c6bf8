using System.Collections.Generic;

namespace OnlineStorage;

/// <summary>
/// Ответ на запрос списка файлов
/// </summary>
public class GetFilesApiResponse
{
    /// <summary>
    /// Данные файлов
    /// </summary>
    public IReadOnlyList<FileMetadata> Files { get; init; } = [];
}
