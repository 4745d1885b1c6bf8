using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Расширения сущности обработчиков хранилища
/// </summary>
internal static class Extensions
{
	/// <summary>
	/// Преобразование сущности в метаданные файла
	/// </summary>
	/// <param name="entity">Сущность</param>
    public static FileMetadata ToFileMetadata(this FileEntity entity)
    {
		return new()
		{
			Id = entity.Id,
			Name = entity.Name,
			MimeType = entity.MimeType,
			Length = entity.Length,
			SHA256 = entity.SHA256,
			ApplicationName = entity.ApplicationName,
			Creator = entity.Creator,
			CreationTime = entity.CreationTime
		};
    }

	/// <summary>
	/// Преобразование сущности в метаданные удаленного файла
	/// </summary>
	/// <param name="entity">Сущность</param>
	public static DeletedFileMetadata ToDeletedFileMetadata(this DeletedFileEntity entity)
	{
		return new()
		{
			Id = entity.Id,
			Name = entity.Name,
			MimeType = entity.MimeType,
			Length = entity.Length,
			SHA256 = entity.SHA256,
			ApplicationName = entity.ApplicationName,
			Creator = entity.Creator,
			CreationTime = entity.CreationTime,
			Deleter = entity.Deleter,
			DeletionTime = entity.DeletionTime
		};
	}
}
