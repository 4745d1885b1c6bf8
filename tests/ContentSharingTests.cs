/*
 * Checks that records pointing at the same physical content share it. The cases are a link created
 * through the IOnlineStorage request pipeline, three uploads of identical bytes, and, as a
 * contrast, two appended files with identical text. Each test counts physical files under the
 * host's Root after deletes and purges, expecting a file to disappear only when no active or
 * recycled record still refers to it. Appended files are expected to be stored separately and
 * removed one by one.
 */
using System.Text;
using OnlineStorage.Requests;

namespace OnlineStorage.Tests;

/// <summary>
/// Records that share one physical content: the physical file stays while any record still holds it.
/// </summary>
public class ContentSharingTests
{
    [Fact]
    public async Task A_link_sent_through_the_storage_shares_the_linked_file_content()
    {
        await using var host = await StorageHost.Start();
        var (source, link) = (Guid.NewGuid(), Guid.NewGuid());
        await host.UploadOk(source, "source.txt", Encoding.UTF8.GetBytes("linked"));

        // The link is made by sending a CreateFileLinkRequest straight to the IOnlineStorage
        // service. The response carries the linked file's metadata, so its name is the source's.
        var response = await host.Service<IOnlineStorage>().SendRequest(new CreateFileLinkRequest
        {
            LinkedFileId = source, FileId = link, ApplicationName = host.App, RequestorName = "tester", RequestTime = DateTime.Now
        }, CancellationToken.None);

        Assert.Equal("source.txt", response.FileMetadata.Name);
        Assert.Equal("linked", Encoding.UTF8.GetString(await host.Download(link)));
        // Permanently deleting the source leaves the link readable and the one physical file in
        // place.
        await host.StorageClient.Advanced.DeleteFilePermanently(source, "tester");
        Assert.Equal("linked", Encoding.UTF8.GetString(await host.Download(link)));
        Assert.Single(host.StoredFiles());
    }

    [Fact]
    public async Task Purge_and_permanent_delete_keep_shared_content_until_the_last_record_goes()
    {
        await using var host = await StorageHost.Start();
        var client = host.StorageClient;
        var (active, recycled, purged) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var content = Encoding.UTF8.GetBytes("shared");
        // The same bytes uploaded under three ids count as shared content, so removing two of the
        // records still leaves one physical file.
        foreach (var id in new[] { active, recycled, purged })
        {
            await host.UploadOk(id, "s.txt", content);
        }
        await client.DeleteFile(recycled, "tester");
        await client.DeleteFile(purged, "tester");

        Assert.True(await client.RecycleBin.PurgeDeletedFile(purged, "tester"));
        await client.Advanced.DeleteFilePermanently(active, "tester");
        Assert.Single(host.StoredFiles());
        // A record in the recycle bin still holds the content, so PhysicalFileExists stays true
        // for it.
        Assert.True((await client.LoadFileInfo(recycled, "tester")).PhysicalFileExists);

        Assert.True(await client.RecycleBin.PurgeDeletedFile(recycled, "tester"));
        Assert.Empty(host.StoredFiles());
    }

    [Fact]
    public async Task Appended_files_have_no_hash_and_never_count_as_shared()
    {
        await using var host = await StorageHost.Start();
        var client = host.StorageClient;
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        await client.AppendFile(ClientTests.File("a.log", "same", first), "tester", null);
        await client.AppendFile(ClientTests.File("a.log", "same", second), "tester", null);
        // Identical text appended under two ids still gives two physical files, so each delete
        // below removes its own.
        Assert.Equal(2, host.StoredFiles().Length);

        await client.Advanced.DeleteFilePermanently(first, "tester");
        await client.DeleteFile(second, "tester");
        Assert.True(await client.RecycleBin.PurgeDeletedFile(second, "tester"));

        Assert.Empty(host.StoredFiles());
    }
}
