/*
 * Checks configuration switches of the storage registration. These are AllowAnonymous turned off
 * with a header-based authentication scheme, UpdateDatabaseSchemaOnStartup against an empty
 * PostgreSQL schema, and the store picked when no provider is set. The schema test creates its own
 * schema on the test database and points the connection's search path at it, so its table counts
 * stay apart from other tests' tables.
 */
using System.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using OnlineStorage.Store;
using OnlineStorage.Store.SqlServer;

namespace OnlineStorage.Tests;

/// <summary>
/// The settings that change how the storage is joined: anonymous access, the schema at start and the provider.
/// </summary>
public class SettingsTests
{
    [Fact]
    public async Task Without_anonymous_access_every_route_but_the_api_static_ones_requires_a_user()
    {
        // The Header scheme from StorageHost signs in whoever the User header names, so adding or
        // removing the header switches the client between a user and anonymous.
        await using var host = await StorageHost.Start(
            configuration => configuration.AllowAnonymous = false,
            services => services.AddAuthorization().AddAuthentication("Header")
                .AddScheme<AuthenticationSchemeOptions, HeaderAuthentication>("Header", null));
        var id = Guid.NewGuid();

        // Ping, upload and listing, under both storage/ and files/, all answer 401 while no User
        // header is sent, and nothing reaches disk.
        var refused = new[]
        {
            await host.Client.GetAsync("storage/ping"),
            await host.Client.GetAsync("files/ping"),
            await host.Upload(id, "a.txt", [1]),
            await host.Client.PostAsync("files/upload", StorageHost.FileContent([1], "a.txt")),
            await host.Client.GetAsync($"storage/api/v2/files?app={host.App}"),
        };
        Assert.All(refused, response => Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode));
        Assert.Empty(host.StoredFiles());

        host.Client.DefaultRequestHeaders.Add("User", "alice");
        await host.UploadOk(id, "a.txt", [1]);
        var download = await host.Client.GetAsync($"{StorageHost.Api}download?id={id}&app={host.App}");
        // The Creator response header carries the signed-in user's name.
        Assert.Equal("alice", download.Headers.GetValues("Creator").Single());

        host.Client.DefaultRequestHeaders.Remove("User");
        // Static files under the API stay open without a user, while the embedded static route
        // still needs one.
        Assert.Equal([1], await host.Client.GetByteArrayAsync($"{StorageHost.Api}static/{id}.txt"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync($"files/static/{id}.txt")).StatusCode);
    }

    [Fact]
    public async Task An_empty_database_gets_its_tables_when_the_app_starts_only_if_asked()
    {
        var schema = "s" + Guid.NewGuid().ToString("N");
        await using var connection = new NpgsqlConnection(StorageHost.ConnectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand($"CREATE SCHEMA {schema}", connection).ExecuteNonQueryAsync();
        var connectionString = StorageHost.ConnectionString + ";Search Path=" + schema;
        var tables = new NpgsqlCommand($"SELECT count(*) FROM information_schema.tables WHERE table_schema = '{schema}'", connection);

        await using (await StorageHost.Start(configuration =>
                     {
                         configuration.ConnectionString = connectionString;
                         configuration.UpdateDatabaseSchemaOnStartup = false;
                     }))
        {
            // With the update turned off, the fresh schema stays empty.
            Assert.Equal(0L, await tables.ExecuteScalarAsync());
        }

        await using (await StorageHost.Start(configuration => configuration.ConnectionString = connectionString))
        {
            // A start with the defaults, which have schema update on, creates three tables in the
            // fresh schema.
            Assert.Equal(3L, await tables.ExecuteScalarAsync());
        }

        await new NpgsqlCommand($"DROP SCHEMA {schema} CASCADE", connection).ExecuteNonQueryAsync();
    }

    [Fact]
    public void Sql_server_is_the_default_provider()
    {
        // Only a connection string is set, so the type of the resolved store shows the default
        // provider.
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddOnlineStorageServices(configuration => configuration.ConnectionString = "Server=none");

        using var provider = services.BuildServiceProvider();

        Assert.IsType<SqlServerStore>(provider.GetRequiredService<IOnlineStorageStore>());
    }
}
