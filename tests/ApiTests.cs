/*
 * Exercises the storage's HTTP API end to end. Each test starts its own StorageHost, calls the
 * routes through its HTTP client, and checks the JSON replies, the headers, the files left on disk
 * and the state that the info route reports. Uploads, deletes and tickets made in early steps are
 * what later steps check, so the steps within each test depend on running in order. Helpers at the
 * end build the ticketed upload calls and read the info reply.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OnlineStorage.Tests;

/// <summary>
/// The HTTP API under storage/api/v2/files/, as a client calls it.
/// </summary>
public class ApiTests
{
    /// <summary>
    /// The API route prefix, shared with StorageHost so that the tests and the theory data build
    /// the same URLs.
    /// </summary>
    private const string Api = StorageHost.Api;

    [Theory]
    [InlineData("storage/ping")]
    [InlineData("files/ping")]
    public async Task Ping_of_the_api_and_of_the_embedded_routes_answers_ready(string url)
    {
        await using var host = await StorageHost.Start();
        // Both prefixes must answer with the same plain text.
        Assert.Equal("Ready", await host.Client.GetStringAsync(url));
    }

    [Fact]
    public async Task Upload_returns_metadata_stores_under_application_folders_and_download_returns_the_bytes()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        var content = Encoding.UTF8.GetBytes("first file");

        // The reply's metadata sits under fileMetadata.
        var metadata = (await host.UploadOk(id, "notes.txt", content))["fileMetadata"]!;

        Assert.Equal("notes.txt", (string)metadata["name"]);
        // The MIME type is expected to follow from the .txt extension.
        Assert.Equal("text/plain", (string)metadata["mimeType"]);
        Assert.Equal(content.Length, (long)metadata["length"]);
        // System.Text.Json writes a byte[] as base64 and camel-cases SHA256 as shA256, so the hash
        // is compared in that form.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(content)), (string)metadata["shA256"]);
        var hex = id.ToString("D");
        // Expected layout: root, application, the first two and the next two hex digits of the id,
        // then the id with the original extension; for example, id 3f2a9c10-... lands at
        // 3f/2a/3f2a9c10-....txt under the application folder.
        Assert.True(File.Exists(Path.Combine(host.Root, host.App, hex[..2], hex[2..4], hex + ".txt")));
        Assert.Equal(content, await host.Download(id));
    }

    [Fact]
    public async Task Same_content_under_another_id_keeps_one_physical_copy_and_both_ids_download_it()
    {
        await using var host = await StorageHost.Start();
        var (first, second, other) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var content = Encoding.UTF8.GetBytes("shared content");

        await host.UploadOk(first, "a.txt", content);
        await host.UploadOk(second, "b.txt", content);
        await host.UploadOk(other, "c.txt", Encoding.UTF8.GetBytes("other content"));

        // Three uploads with two distinct contents: the duplicate must not add a physical file.
        Assert.Equal(2, host.StoredFiles().Length);
        Assert.Equal(content, await host.Download(first));
        // Both ids must still download the shared bytes.
        Assert.Equal(content, await host.Download(second));
    }

    [Fact]
    public async Task Chunked_upload_appends_each_chunk_in_order_and_a_whole_one_under_a_ticket_replaces_the_file()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        var ticket = await StartUpload(host, id, "log.txt", allowAppend: true);

        var first = await UploadChunk(host, id, ticket, "one,");
        var second = await UploadChunk(host, id, ticket, "two");

        // Each append reports the file's total length: "one," is 4 bytes, and "one,two" is 7.
        Assert.Equal(4, (long)first["fileMetadata"]!["length"]);
        Assert.Equal(7, (long)second["fileMetadata"]!["length"]);
        Assert.Equal("one,two", Encoding.UTF8.GetString(await host.Download(id)));

        var whole = Guid.NewGuid();
        // Without AllowAppend, each upload under the ticket replaces the content.
        var wholeTicket = await StartUpload(host, whole, "log.txt", allowAppend: false);
        await UploadChunk(host, whole, wholeTicket, "a longer text");
        await host.StorageClient.DeleteFile(whole, "tester");
        // The ticket still works after the file is deleted. "short" is shorter than "a longer
        // text", so a leftover tail would show if the old content were overwritten without
        // truncation.
        await UploadChunk(host, whole, wholeTicket, "short");
        Assert.Equal("short", Encoding.UTF8.GetString(await host.Download(whole)));
        // A second delete followed by a re-upload must behave the same way.
        await host.StorageClient.DeleteFile(whole, "tester");
        await UploadChunk(host, whole, wholeTicket, "short");
        Assert.Equal("short", Encoding.UTF8.GetString(await host.Download(whole)));
    }

    [Fact]
    public async Task Chunked_upload_refuses_an_unknown_ticket_and_a_ticketless_upload_refuses_an_existing_file()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();

        // An unknown ticket must be refused before anything reaches disk.
        var unknownTicket = await host.Send(HttpMethod.Post, Api + "upload", StorageHost.FileContent([1, 2], "x.bin"),
            ("FileId", id.ToString()), ("UploadTicket", Guid.NewGuid().ToString()));
        Assert.False(unknownTicket.IsSuccessStatusCode);
        Assert.Empty(host.StoredFiles());

        await host.UploadOk(id, "x.bin", [1, 2]);
        // Without a ticket, an upload to an existing id must fail and leave the first bytes in
        // place.
        Assert.False((await host.Upload(id, "x.bin", [3, 4, 5])).IsSuccessStatusCode);
        Assert.Equal([1, 2], await host.Download(id));
    }

    [Fact]
    public async Task Download_sends_an_attachment_with_the_file_headers_and_view_sends_it_inline()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        var content = Encoding.UTF8.GetBytes("<p>page</p>");
        await host.UploadOk(id, "page.html", content);

        var download = await host.Client.GetAsync($"{Api}download?id={id}&app={host.App}");
        // The download is sent as an attachment, with the file's metadata in the response headers.
        Assert.Equal("attachment", download.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal(host.App, download.Headers.GetValues("ApplicationName").Single());
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(content)), download.Headers.GetValues("SHA256").Single());
        Assert.True(download.Headers.Contains("CreationTime"));
        Assert.Equal(content, await download.Content.ReadAsByteArrayAsync());
        // A non-ASCII creator name must survive the Creator header, which carries it escaped.
        var byName = await host.StorageClient.UploadFile(ClientTests.File("n.txt", "named"), "Иван", null);
        var named = await host.Client.GetAsync($"{Api}download?id={byName.Id}&app={host.App}");
        Assert.Equal("Иван", Uri.UnescapeDataString(named.Headers.GetValues("Creator").Single()));

        // The view route serves the same bytes inline, with the MIME type taken from the .html
        // name.
        var view = await host.Client.GetAsync($"{Api}view?id={id}&app={host.App}");
        Assert.Equal("inline", view.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("text/html", view.Content.Headers.ContentType!.MediaType);
        Assert.Equal(content, await view.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Static_serves_by_id_with_extension_or_by_id_and_name_and_refuses_a_wrong_one()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        var content = Encoding.UTF8.GetBytes("body { }");
        await host.UploadOk(id, "site.css", content);

        // The static route accepts the id with the file's extension, or the id followed by the
        // file's name.
        Assert.Equal(content, await host.Client.GetByteArrayAsync($"{Api}static/{id}.css"));
        Assert.Equal(content, await host.Client.GetByteArrayAsync($"{Api}static/{id}/site.css"));
        // A wrong extension, a wrong name, an unknown id or another application's header each give
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"{Api}static/{id}.js")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"{Api}static/{id}/other.css")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"{Api}static/{Guid.NewGuid()}.css")).StatusCode);
        var otherApplication = await host.Send(HttpMethod.Get, $"{Api}static/{id}.css", null, ("ApplicationName", "Other" + host.App));
        Assert.Equal(HttpStatusCode.NotFound, otherApplication.StatusCode);

        // Once deleted, the file is no longer served statically.
        await host.StorageClient.DeleteFile(id, "tester");
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"{Api}static/{id}.css")).StatusCode);
    }

    [Fact]
    public async Task Meta_returns_the_metadata()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        await host.UploadOk(id, "data.json", Encoding.UTF8.GetBytes("{}"));

        // "{}" is two bytes, and the .json name gives a JSON MIME type.
        var metadata = (await host.GetJson($"{Api}meta?id={id}&app={host.App}"))["fileMetadata"]!;

        Assert.Equal(id, (Guid)metadata["id"]);
        Assert.Equal("application/json", (string)metadata["mimeType"]);
        Assert.Equal(2, (long)metadata["length"]);
    }

    [Fact]
    public async Task Info_tells_active_recycled_and_unknown_files_apart()
    {
        await using var host = await StorageHost.Start();
        var (active, deleted) = (Guid.NewGuid(), Guid.NewGuid());
        await host.UploadOk(active, "a.txt", [1]);
        await host.UploadOk(deleted, "d.txt", [2]);
        await host.StorageClient.DeleteFile(deleted, "tester");

        var activeInfo = await Info(host, active);
        // The JSON carries FileState as a number, so both sides are compared as int.
        Assert.Equal((int)FileState.Active, (int)activeInfo["state"]);
        Assert.True((bool)activeInfo["physicalFileExists"]);
        Assert.Equal("a.txt", (string)activeInfo["metadata"]!["name"]);

        var deletedInfo = await Info(host, deleted);
        Assert.Equal((int)FileState.RecycleBin, (int)deletedInfo["state"]);
        Assert.True((bool)deletedInfo["physicalFileExists"]);
        // A recycled file keeps its physical file and reports who deleted it.
        Assert.Equal("tester", (string)deletedInfo["deletedMetadata"]!["deleter"]);

        Assert.Equal((int)FileState.NotFound, (int)(await Info(host, Guid.NewGuid()))["state"]);
    }

    [Fact]
    public async Task List_pages_the_active_files_of_the_application()
    {
        await using var host = await StorageHost.Start();
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        for (var i = 0; i < ids.Length; i++)
        {
            await host.UploadOk(ids[i], $"f{i}.txt", [(byte)i]);
        }
        // Neither the other application's file nor the deleted file may appear in the list.
        await host.UploadOk(Guid.NewGuid(), "elsewhere.txt", [9], "Other" + host.App);
        await host.StorageClient.DeleteFile(ids[2], "tester");

        var all = (await host.GetJson($"storage/api/v2/files?app={host.App}"))["files"]!.AsArray();
        // The files come back in upload order.
        Assert.Equal(ids[..2], all.Select(x => (Guid)x!["id"]));

        // skip=1 and take=1 over the two remaining files give the second one.
        var page = (await host.GetJson($"storage/api/v2/files?app={host.App}&skip=1&take=1"))["files"]!.AsArray();
        Assert.Equal(ids[1], (Guid)page.Single()!["id"]);
    }

    [Fact]
    public async Task Paging_reads_a_negative_skip_as_zero_and_a_take_of_zero_or_less_as_one_hundred()
    {
        await using var host = await StorageHost.Start();
        for (var i = 0; i < 3; i++)
        {
            await host.UploadOk(Guid.NewGuid(), $"f{i}.txt", [(byte)i]);
        }

        // Per the test name, a skip of -5 or -1 reads as 0 and a take of 0 or -1 reads as 100, so
        // all three files come back, both through the client and through the HTTP route.
        Assert.Equal(3, (await host.StorageClient.GetFiles(-5, 0, "tester")).Count);
        Assert.Equal(3, (await host.StorageClient.GetFiles(-1, -1, "tester")).Count);
        Assert.Equal(3, (await host.GetJson($"storage/api/v2/files?app={host.App}&skip=-5&take=0"))["files"]!.AsArray().Count);
    }

    [Fact]
    public async Task Deleted_lists_the_recycle_bin_and_restore_brings_a_file_back()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        await host.UploadOk(id, "a.txt", [1, 2, 3]);
        await host.StorageClient.DeleteFile(id, "tester");

        var deleted = (await host.GetJson($"{Api}deleted?app={host.App}&skip=0&take=10"))["files"]!.AsArray();
        Assert.Equal(id, (Guid)deleted.Single()!["id"]);
        Assert.Equal("tester", (string)deleted.Single()!["deleter"]);

        // The first restore moves the row back; the second finds no recycled row and reports
        // false.
        Assert.True((bool)(await host.PostJson($"{Api}restoreDeleted?id={id}&app={host.App}"))["restored"]);
        Assert.False((bool)(await host.PostJson($"{Api}restoreDeleted?id={id}&app={host.App}"))["restored"]);
        Assert.Empty((await host.GetJson($"{Api}deleted?app={host.App}"))["files"]!.AsArray());
        // The restored file downloads with its original bytes.
        Assert.Equal([1, 2, 3], await host.Download(id));
    }

    [Fact]
    public async Task Purge_removes_a_recycled_file_for_good()
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        await host.UploadOk(id, "a.txt", [1, 2, 3]);
        await host.StorageClient.DeleteFile(id, "tester");

        // The purge is sent twice, and only the first finds the recycled row.
        Assert.True((bool)(await host.PostJson($"{Api}purgeDeleted?id={id}&app={host.App}"))["purged"]);
        Assert.False((bool)(await host.PostJson($"{Api}purgeDeleted?id={id}&app={host.App}"))["purged"]);
        Assert.Equal((int)FileState.NotFound, (int)(await Info(host, id))["state"]);
        // The purge also removed the physical file.
        Assert.Empty(host.StoredFiles());
    }

    [Fact]
    public async Task DeletePermanently_removes_an_active_a_recycled_or_a_ticket_only_file()
    {
        await using var host = await StorageHost.Start();
        var (active, recycled, ticketOnly) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await host.UploadOk(active, "a.txt", [1]);
        await host.UploadOk(recycled, "r.txt", [2]);
        await host.StorageClient.DeleteFile(recycled, "tester");
        var ticket = await StartUpload(host, ticketOnly, "t.txt", allowAppend: true);

        // One route removes a file in any of its states, including one that has only a ticket.
        foreach (var id in new[] { active, recycled, ticketOnly })
        {
            Assert.True((await host.Client.PostAsync($"{Api}deletePermanently?id={id}&app={host.App}", null)).IsSuccessStatusCode);
            Assert.Equal((int)FileState.NotFound, (int)(await Info(host, id))["state"]);
        }

        Assert.Empty(host.StoredFiles());
        var chunk = await host.Send(HttpMethod.Post, Api + "upload", StorageHost.FileContent([1], "t.txt"),
            ("FileId", ticketOnly.ToString()), ("UploadTicket", ticket.ToString()));
        // The old ticket must no longer accept a chunk, so deletePermanently removed the ticket as
        // well.
        Assert.False(chunk.IsSuccessStatusCode);
    }

    /// <summary>
    /// Each URL lacks either the application or the file id; {id} and {app} are filled in before
    /// the request is sent.
    /// </summary>
    [Theory]
    [InlineData("GET", "storage/api/v2/files")]
    [InlineData("GET", Api + "deleted")]
    [InlineData("GET", Api + "info?id={id}")]
    [InlineData("POST", Api + "restoreDeleted?id={id}")]
    [InlineData("POST", Api + "purgeDeleted?id={id}")]
    [InlineData("POST", Api + "deletePermanently?id={id}")]
    [InlineData("GET", Api + "info?app={app}")]
    [InlineData("POST", Api + "restoreDeleted?app={app}")]
    [InlineData("POST", Api + "purgeDeleted?app={app}")]
    [InlineData("POST", Api + "deletePermanently?app={app}")]
    [InlineData("GET", Api + "download?app={app}")]
    public async Task A_request_without_the_application_or_the_file_id_is_refused(string method, string url)
    {
        await using var host = await StorageHost.Start();
        var id = Guid.NewGuid();
        await host.UploadOk(id, "a.txt", [1]);

        var response = await host.Send(new HttpMethod(method), url.Replace("{id}", id.ToString()).Replace("{app}", host.App));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // A refused request must leave the uploaded file active.
        Assert.Equal((int)FileState.Active, (int)(await Info(host, id))["state"]);
    }

    [Fact]
    public async Task An_upload_without_the_file_id_is_refused()
    {
        await using var host = await StorageHost.Start();

        // The application is sent as a header; only the file id is missing.
        var response = await host.Send(HttpMethod.Post, Api + "upload", StorageHost.FileContent([1], "a.txt"), ("ApplicationName", host.App));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Empty(host.StoredFiles());
    }

    /// <summary>
    /// Opens a ticketed upload through startUpload and returns the ticket from the reply; unlike
    /// the other helpers, it is internal rather than private.
    /// </summary>
    internal static async Task<Guid> StartUpload(StorageHost host, Guid id, string fileName, bool allowAppend)
    {
        var response = await host.Client.PostAsJsonAsync(Api + "startUpload",
            new StartUploadFileApiRequest { FileId = id, FileName = fileName, ApplicationName = host.App, AllowAppend = allowAppend });
        return (Guid)(await StorageHost.Json(response))["uploadTicket"];
    }

    /// <summary>
    /// Sends the file id and the ticket as FileId and UploadTicket headers, and returns the parsed
    /// reply.
    /// </summary>
    private static async Task<JsonNode> UploadChunk(StorageHost host, Guid id, Guid ticket, string text) =>
        await StorageHost.Json(await host.Send(HttpMethod.Post, Api + "upload",
            StorageHost.FileContent(Encoding.UTF8.GetBytes(text), "log.txt"),
            ("FileId", id.ToString()), ("UploadTicket", ticket.ToString())));

    /// <summary>
    /// Returns the fileInfo node of the info reply for the host's application.
    /// </summary>
    private static async Task<JsonNode> Info(StorageHost host, Guid id) =>
        (await host.GetJson($"{Api}info?id={id}&app={host.App}"))["fileInfo"]!;
}
