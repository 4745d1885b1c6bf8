using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Embedded;

/// <summary>
/// Вариант класса <see cref="OnlineStorageClient"/> для встроенного варианта сервера.
/// </summary>
/// <remarks>
/// Созданные объекты этого класса не посылают запросы через HTTP, а отправляют из напрямую объекту <see cref="OnlineStorage"/>.
/// </remarks>
internal partial class EmbeddedOnlineStorageClient : IOnlineStorageClient, IOnlineStorageClientAdvanced, IOnlineStorageClientRecycleBin
{
   #region Public members

   /// <summary>
   /// Create a new instance of OnlineStorageClient class. This constructor is used in WEB Application.
   /// </summary>
   /// <param name="onlineStorage">Reference to <see cref="OnlineStorage"/> object.</param>
   /// <param name="contentTypeProvider">Provider of the MIME-type objects.</param>
   /// <param name="configuration">Embedded onlinestorage server configuration.</param>
   public EmbeddedOnlineStorageClient(
      IOnlineStorage onlineStorage,
      IContentTypeProvider contentTypeProvider,
      IOptions<OnlineStorageConfiguration> configuration)
   {
      // Requests go directly to the in-process storage, with no HTTP hop.
      _onlineStorage = onlineStorage;
      _contentTypeProvider = contentTypeProvider;
      _configuration = configuration;
   }

   /// <summary>
   /// Advanced and RecycleBin return this same object, viewed through narrower interfaces.
   /// </summary>
   public IOnlineStorageClientAdvanced Advanced => this;

   public IOnlineStorageClientRecycleBin RecycleBin => this;

   #endregion

   #region Private functions

   private readonly IOnlineStorage _onlineStorage;
   private readonly IOptions<OnlineStorageConfiguration> _configuration;
   private readonly IContentTypeProvider _contentTypeProvider;

   // Если имя приложения не задано в вызове метода, а соответствующая настройка в конфигурации сервера 
   // указана, то используется значение из конфигурации.
   private string DefaultApplicationName => _configuration.Value?.ApplicationName ?? string.Empty;

   /// <summary>
   /// Local time is used for request timestamps, not UTC.
   /// </summary>
   private static DateTime GetCurrentTime() => DateTime.Now;
   
   #endregion
}
