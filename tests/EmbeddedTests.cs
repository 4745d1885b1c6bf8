/*
 * Exercises the embedded routes mapped under files/ over HTTP: upload, view, download, static
 * serving and delete, plus the interceptor chains registered in the service collection. Uploads go
 * through the Upload helper, which posts a multipart form and reads the new id from the JSON
 * response. Results are checked through the client and through the host's listing of stored files.
 * The interceptor tests register small test interceptors that record their names in a shared list
 * and either pass control to the handler or return without it. The list therefore shows both the
 * call order and where the chain stopped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OnlineStorage.Http.Embedded;

namespace OnlineStorage.Tests;

/// <summary>
/// The embedded routes under files/, for the configured application, with their interceptor chains.
/// </summary>
public class EmbeddedTests
{
    [Fact]
    public async Task Upload_returns_the_new_id_and_view_download_and_static_serve_the_file()
    {
        await using var host = await StorageHost.Start();
        var content = Encoding.UTF8.GetBytes("embedded");

        var id = await Upload(host, content, "e.txt");

        // The view route serves the content inline and the download route as an attachment, with
        // the same bytes from each.
        var view = await host.Client.GetAsync($"files/view?id={id}");
        Assert.Equal("inline", view.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal(content, await view.Content.ReadAsByteArrayAsync());
        var download = await host.Client.GetAsync($"files/download?id={id}");
        Assert.Equal("attachment", download.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal(content, await download.Content.ReadAsByteArrayAsync());
        // Static serving accepts either the id with the stored extension or the id followed by the
        // original name. A different extension gives 404.
        Assert.Equal(content, await host.Client.GetByteArrayAsync($"files/static/{id}.txt"));
        Assert.Equal(content, await host.Client.GetByteArrayAsync($"files/static/{id}/e.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"files/static/{id}.png")).StatusCode);
        // The embedded upload files the record under the host's configured application.
        Assert.Equal(host.App, (await host.StorageClient.LoadFileMetadata(id, "tester"))!.ApplicationName);
    }

    [Fact]
    public async Task Delete_moves_the_file_to_the_recycle_bin()
    {
        await using var host = await StorageHost.Start();
        var id = await Upload(host, [1, 2], "d.bin");

        var response = await host.Client.PostAsJsonAsync("files/delete", new { id });
        // A second delete of an already recycled file still succeeds. The physical file stays,
        // since soft delete keeps it for the bin.
        var again = await host.Client.PostAsJsonAsync("files/delete", new { id });

        Assert.True(response.IsSuccessStatusCode);
        Assert.True(again.IsSuccessStatusCode);
        Assert.Equal(FileState.RecycleBin, (await host.StorageClient.LoadFileInfo(id, "tester")).State);
        Assert.Single(host.StoredFiles());

        // An empty upload is deleted the same way and also ends up in the recycle bin.
        var empty = await Upload(host, [], "e.bin");
        await host.Client.PostAsJsonAsync("files/delete", new { id = empty });
        Assert.Equal(FileState.RecycleBin, (await host.StorageClient.LoadFileInfo(empty, "tester")).State);
    }

    [Fact]
    public async Task Delete_with_soft_delete_disabled_removes_the_record_and_the_file()
    {
        // With soft delete off, delete removes the record and the physical file at once, so the
        // state becomes NotFound.
        await using var host = await StorageHost.Start(configuration => configuration.DisableSoftFilesDelete = true);
        var id = await Upload(host, [1, 2], "d.bin");

        Assert.True((await host.Client.PostAsJsonAsync("files/delete", new { id })).IsSuccessStatusCode);

        Assert.Equal(FileState.NotFound, (await host.StorageClient.LoadFileInfo(id, "tester")).State);
        Assert.Empty(host.StoredFiles());
    }

    [Fact]
    public async Task Upload_interceptors_run_in_order_and_one_that_does_not_call_on_stops_the_upload()
    {
        var calls = new List<string>();
        // Interceptors run in registration order. Each one that calls on hands the upload to the
        // next, and the last one to the store.
        await using var host = await StorageHost.Start(services: services =>
        {
            services.AddSingleton<IUploadFileInterceptor>(new UploadInterceptor("first", calls, callOn: true));
            services.AddSingleton<IUploadFileInterceptor>(new UploadInterceptor("second", calls, callOn: true));
        });
        var id = await Upload(host, [7], "i.bin");
        Assert.Equal(["first", "second"], calls);
        Assert.Equal([7], await host.Download(id));

        calls.Clear();
        // A second host whose first interceptor returns without calling on. The later interceptor
        // never runs and nothing is stored, yet the route still answers with success and the id
        // carried by the stub metadata.
        await using var stopped = await StorageHost.Start(services: services =>
        {
            services.AddSingleton<IUploadFileInterceptor>(new UploadInterceptor("stop", calls, callOn: false));
            services.AddSingleton<IUploadFileInterceptor>(new UploadInterceptor("never", calls, callOn: true));
        });
        var stoppedId = await Upload(stopped, [8], "s.bin");
        Assert.Equal(["stop"], calls);
        Assert.Empty(stopped.StoredFiles());
        Assert.Null(await stopped.StorageClient.LoadFileMetadata(stoppedId, "tester"));
    }

    [Fact]
    public async Task Delete_interceptors_run_in_order_and_one_that_does_not_call_on_stops_the_delete()
    {
        var calls = new List<string>();
        await using var host = await StorageHost.Start(services: services =>
        {
            services.AddSingleton<IDeleteFileInterceptor>(new DeleteInterceptor("first", calls, callOn: true));
            services.AddSingleton<IDeleteFileInterceptor>(new DeleteInterceptor("second", calls, callOn: true));
        });
        var id = await Upload(host, [1], "a.bin");
        await host.Client.PostAsJsonAsync("files/delete", new { id });
        Assert.Equal(["first", "second"], calls);
        Assert.Equal(FileState.RecycleBin, (await host.StorageClient.LoadFileInfo(id, "tester")).State);

        calls.Clear();
        // The stopping interceptor is registered alone here. Because it never calls the handler,
        // the file stays Active.
        await using var stopped = await StorageHost.Start(services: services =>
            services.AddSingleton<IDeleteFileInterceptor>(new DeleteInterceptor("stop", calls, callOn: false)));
        var kept = await Upload(stopped, [2], "b.bin");
        await stopped.Client.PostAsJsonAsync("files/delete", new { id = kept });
        Assert.Equal(["stop"], calls);
        Assert.Equal(FileState.Active, (await stopped.StorageClient.LoadFileInfo(kept, "tester")).State);
    }

    private static async Task<Guid> Upload(StorageHost host, byte[] content, string fileName)
    {
        var response = await host.Client.PostAsync("files/upload", StorageHost.FileContent(content, fileName));
        // Json asserts a success status before parsing, so a refused upload fails the test here
        // rather than returning an id.
        return (Guid)(await StorageHost.Json(response))["id"];
    }

    /// <summary>
    /// Records its name, then either forwards to the next handler or returns stub metadata built
    /// from the incoming file without storing anything. The stub reads file.Id directly, so it
    /// relies on the id being set before the chain runs.
    /// </summary>
    private class UploadInterceptor(string name, List<string> calls, bool callOn) : IUploadFileInterceptor
    {
        public async Task<FileMetadata> UploadFile(FileContentStream file, string requestor, UploadFileHandlerDelegate handler, HttpRequest request, CancellationToken cancellation)
        {
            calls.Add(name);
            return callOn
                ? await handler(file, cancellation)
                : new FileMetadata { Id = file.Id!.Value, Name = file.Name, MimeType = null, SHA256 = [], Length = 0, ApplicationName = "", Creator = null, CreationTime = default };
        }
    }

    /// <summary>
    /// Records its name and forwards the delete only when callOn is true; otherwise the delete ends
    /// here.
    /// </summary>
    private class DeleteInterceptor(string name, List<string> calls, bool callOn) : IDeleteFileInterceptor
    {
        public async Task DeleteFile(Guid fileId, string requestor, DeleteFileHandlerDelegate handler, HttpRequest request, CancellationToken cancellation)
        {
            calls.Add(name);
            if (callOn)
            {
                await handler(fileId, cancellation);
            }
        }
    }
}
