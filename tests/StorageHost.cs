/*
 * Starts a real Kestrel web app for each test and tears it down afterwards, with helpers for the
 * storage API used across the tests. Start registers the storage services with PostgreSQL,
 * anonymous access and schema update on, then applies the test's own configuration and service
 * changes after those defaults. It maps the API under storage and the embedded routes under files,
 * then binds the client to the address the server picked. Each host gets a random application name
 * and a temp Root, which DisposeAsync deletes. The assembly attribute makes tests run one at a
 * time.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlineStorage.Tests;

/// <summary>
/// A web app on 127.0.0.1 that joins the storage as a host does, with its own application name and
/// storage folder, on the PostgreSQL database that .ci/run starts.
/// </summary>
internal sealed class StorageHost : IAsyncDisposable
{
    /// <summary>
    /// The environment variable, when set, overrides the local default database.
    /// </summary>
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("ONLINESTORAGE_TEST_DB")
        ?? "Host=127.0.0.1;Username=onlinestorage;Password=onlinestorage;Database=onlinestorage";

    public const string Api = "storage/api/v2/files/";

    /// <summary>
    /// The name is App plus the first 12 hex characters of a new Guid, so the records and
    /// application folders of different hosts do not collide.
    /// </summary>
    public string App { get; } = "App" + Guid.NewGuid().ToString("N")[..12];
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "onlinestorage-tests", Guid.NewGuid().ToString("N"));
    public WebApplication Web { get; private set; }
    public HttpClient Client { get; private set; }

    public static async Task<StorageHost> Start(
        Action<OnlineStorageConfiguration> configure = null, Action<IServiceCollection> services = null)
    {
        var host = new StorageHost();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; the real address is read back after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddOnlineStorageServices(configuration =>
        {
            configuration.DataProvider = DataProviderName.PostgreSql;
            configuration.ConnectionString = ConnectionString;
            configuration.FilesStoragePath = host.Root;
            configuration.ApplicationName = host.App;
            configuration.AllowAnonymous = true;
            configuration.UpdateDatabaseSchemaOnStartup = true;
            // The test's configure runs last, so it can override any default set above.
            configure?.Invoke(configuration);
        });
        // Extra services are added after the storage services, so test interceptors or
        // authentication join those registrations.
        services?.Invoke(builder.Services);

        host.Web = builder.Build();
        // Storage routes go under storage and embedded ones under files, matching the paths the
        // tests request.
        host.Web.UseOnlineStorage("storage");
        host.Web.UseOnlineStorageEmbedded("files");
        await host.Web.StartAsync();

        // The trailing slash on the base address lets relative URLs such as files/ping append to
        // it instead of replacing its last segment.
        var address = host.Web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        host.Client = new HttpClient { BaseAddress = new Uri(address + "/") };
        return host;
    }

    public T Service<T>() => Web.Services.GetRequiredService<T>();

    /// <summary>
    /// The client is resolved from the app's services, as the app itself would get it.
    /// </summary>
    public OnlineStorage.Http.Embedded.IOnlineStorageClient StorageClient => Service<OnlineStorage.Http.Embedded.IOnlineStorageClient>();

    /// <summary>
    /// The single multipart part is named file and carries the given file name.
    /// </summary>
    public static MultipartFormDataContent FileContent(byte[] content, string fileName) =>
        new() { { new ByteArrayContent(content), "file", fileName } };

    /// <summary>
    /// POST upload of a whole file with the FileId and ApplicationName headers.
    /// </summary>
    public Task<HttpResponseMessage> Upload(Guid fileId, string fileName, byte[] content, string app = null) =>
        Send(HttpMethod.Post, Api + "upload", FileContent(content, fileName), ("FileId", fileId.ToString()), ("ApplicationName", app ?? App));

    /// <summary>
    /// Fails the test unless the upload succeeded, then returns the parsed JSON body.
    /// </summary>
    public async Task<JsonNode> UploadOk(Guid fileId, string fileName, byte[] content, string app = null)
    {
        var response = await Upload(fileId, fileName, content, app);
        return await Json(response);
    }

    /// <summary>
    /// Headers are added to this one request rather than to the client's defaults, so they don't
    /// carry over into later calls.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        return await Client.SendAsync(request);
    }

    public static async Task<JsonNode> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The body is read before the check so that a failure message shows both status and body.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonNode.Parse(text);
    }

    public async Task<JsonNode> PostJson(string url) => await Json(await Client.PostAsync(url, null));

    public async Task<JsonNode> GetJson(string url) => await Json(await Client.GetAsync(url));

    /// <summary>
    /// Downloads through the API route with the host's app unless another is given, and fails the
    /// test on any non-success status.
    /// </summary>
    public async Task<byte[]> Download(Guid fileId, string app = null)
    {
        var response = await Client.GetAsync($"{Api}download?id={fileId}&app={app ?? App}");
        Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The physical files under the storage folder.
    /// </summary>
    public string[] StoredFiles() =>
        Directory.Exists(Root) ? Directory.GetFiles(Root, "*", SearchOption.AllDirectories) : [];

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first and the folder is removed last, after the app has been
        // disposed.
        Client.Dispose();
        await Web.DisposeAsync();
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, true);
        }
    }
}

/// <summary>
/// Signs in the user named by the request's User header; a request without it stays anonymous.
/// </summary>
internal class HeaderAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// Without the header the result is NoResult, which leaves the request anonymous, so protected
    /// routes answer 401.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("User", out var user))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // The header value becomes the Name claim; the Creator header check in SettingsTests shows
        // the storage reading it as the user's name.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user.ToString())], Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
