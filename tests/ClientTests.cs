/*
 * Drives the in-process storage client against a freshly started StorageHost. It covers uploads,
 * appends, listing, metadata, downloads, soft delete, partitions and the recycle bin. Each test
 * starts its own host with a random application name and temp folder and disposes it at the end,
 * so one test never sees another's records or physical files. Results are checked through the
 * client and also through the host's HTTP download and its listing of files on disk. The File
 * helper at the end builds the upload payloads for these tests and for ContentSharingTests.
 */
using System.Text;
using OnlineStorage.Http.Embedded;

namespace OnlineStorage.Tests;

/// <summary>
/// The in-process client, as the app's services hand it out.
/// </summary>
public class ClientTests
{
    [Fact]
    public async Task Client_uploads_appends_lists_loads_downloads_and_deletes()
    {
        await using var host = await StorageHost.Start();
        var client = host.StorageClient;

        // The requestor argument becomes the record's Creator, as asserted below. The last
        // argument is the partition name, and null leaves it unset.
        var uploaded = await client.UploadFile(File("a.txt", "whole"), "tester", null);
        // Both appends carry the same id, so the second adds to the first: "ab" plus "cd" gives
        // the length 4 asserted below and the content "abcd" read back later.
        var appendId = Guid.NewGuid();
        await client.AppendFile(File("b.log", "ab", appendId), "tester", null);
        var appended = await client.AppendFile(File("b.log", "cd", appendId), "tester", null);

        Assert.Equal(4, appended.Length);
        Assert.Equal("tester", uploaded.Creator);
        // Listing returns the two files in the order they were first stored. The appended file
        // appears once even though it was sent twice.
        Assert.Equal([uploaded.Id, appendId], (await client.GetFiles(0, 10, "tester")).Select(x => x.Id));
        Assert.Equal("a.txt", (await client.LoadFileMetadata(uploaded.Id, "tester"))!.Name);
        // An unknown id gives null metadata rather than an exception.
        Assert.Null(await client.LoadFileMetadata(Guid.NewGuid(), "tester"));
        var download = await client.DownloadFile(appendId, "tester");
        // Disposing the reader also disposes the download stream.
        using (var reader = new StreamReader(download.Stream!))
        {
            Assert.Equal("abcd", await reader.ReadToEndAsync());
        }

        // Deleting through the client is soft by default: the record stays with state RecycleBin
        // and the requestor recorded as Deleter.
        await client.DeleteFile(uploaded.Id, "tester");
        var info = await client.LoadFileInfo(uploaded.Id, "tester");
        Assert.Equal(FileState.RecycleBin, info.State);
        Assert.Equal("tester", info.DeletedMetadata!.Deleter);
    }

    [Fact]
    public async Task Client_uploads_into_a_configured_partition()
    {
        // The absolute partition lives outside the host's Root, so disposing the host does not
        // remove it, and the test deletes it itself at the end.
        var partitionRoot = Path.Combine(Path.GetTempPath(), "onlinestorage-tests", Guid.NewGuid().ToString("N"));
        await using var host = await StorageHost.Start(configuration => configuration.Partitions =
        [
            new PartitionConfiguration { Name = "Relative", Path = "relative" },
            new PartitionConfiguration { Name = "Absolute", Path = partitionRoot }
        ]);

        // Partition names match without regard to case: "relative" selects the partition
        // configured as "Relative".
        var relative = await host.StorageClient.UploadFile(File("r.txt", "relative"), "tester", "relative");
        var absolute = await host.StorageClient.UploadFile(File("a.txt", "absolute"), "tester", "Absolute");

        // A relative partition path nests under the storage root, so only the relative upload
        // shows up among the host's stored files. The absolute one is counted under partitionRoot
        // instead.
        Assert.StartsWith(Path.Combine(host.Root, "relative") + "/", host.StoredFiles().Single());
        Assert.Single(Directory.GetFiles(partitionRoot, "*", SearchOption.AllDirectories));
        Assert.Equal("relative", Encoding.UTF8.GetString(await host.Download(relative.Id)));
        Assert.Equal("absolute", Encoding.UTF8.GetString(await host.Download(absolute.Id)));
        Directory.Delete(partitionRoot, true);
    }

    [Fact]
    public async Task Client_recycle_bin_lists_restores_and_purges_and_advanced_deletes_for_good()
    {
        await using var host = await StorageHost.Start();
        var client = host.StorageClient;
        var restored = await client.UploadFile(File("r.txt", "restored"), "tester", null);
        var purged = await client.UploadFile(File("p.txt", "purged"), "tester", null);
        var removed = await client.UploadFile(File("d.txt", "removed"), "tester", null);
        // Two of the three files go to the recycle bin. The third stays active until it is removed
        // permanently, bypassing the bin.
        await client.DeleteFile(restored.Id, "tester");
        await client.DeleteFile(purged.Id, "tester");

        Assert.Equal([restored.Id, purged.Id], (await client.RecycleBin.GetDeletedFiles(0, 10, "tester")).Select(x => x.Id));
        Assert.True(await client.RecycleBin.RestoreDeletedFile(restored.Id, "tester"));
        Assert.True(await client.RecycleBin.PurgeDeletedFile(purged.Id, "tester"));
        // A second purge of the same id returns false, since nothing is left in the bin for it.
        Assert.False(await client.RecycleBin.PurgeDeletedFile(purged.Id, "tester"));
        await client.Advanced.DeleteFilePermanently(removed.Id, "tester");

        // After the restore, purge and permanent delete, only the restored file remains: it is
        // listed, downloadable and the single physical file.
        Assert.Empty(await client.RecycleBin.GetDeletedFiles(0, 10, "tester"));
        Assert.Equal([restored.Id], (await client.GetFiles(0, 10, "tester")).Select(x => x.Id));
        Assert.Equal("restored", Encoding.UTF8.GetString(await host.Download(restored.Id)));
        Assert.Single(host.StoredFiles());
    }

    /// <summary>
    /// Builds an upload payload from UTF-8 text. A null id lets the storage assign one, while a
    /// given id lets repeated appends target the same file.
    /// </summary>
    internal static FileContentStream File(string name, string text, Guid? id = null) =>
        new() { Id = id, Name = name, Stream = new MemoryStream(Encoding.UTF8.GetBytes(text)) };
}
