using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Stubs.Server;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

/// <summary>
/// The real Program over HTTP, with the stand-in server for the outside services on its own port.
/// </summary>
public class AppFixture : IAsyncLifetime
{
    public WebApplication StandIn { get; private set; }
    public WebApplicationFactory<Program> Factory { get; private set; }
    public HttpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        // The hotel detail downloads name the provider's own host: they reach the stand-in as a proxy.
        Environment.SetEnvironmentVariable("http_proxy", StandInServer.DefaultUrl);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        StandIn = StandInServer.Build([]);
        await StandIn.StartAsync();
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public async Task DisposeAsync()
    {
        Factory.Dispose();
        await StandIn.StopAsync();
    }

    public string ContentRoot => Factory.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().ContentRootPath;

    public async Task<JObject> GetJsonAsync(string path)
    {
        return JObject.Parse(await Client.GetStringAsync(path));
    }

    /// <summary>
    /// Content of the messages CAP stored as published under a name, newest first.
    /// </summary>
    public async Task<List<string>> PublishedAsync(string name, string contains)
    {
        var config = Factory.Services.GetRequiredService<IConfiguration>();
        await using var connection = new NpgsqlConnection(config.GetConnectionString("Default"));
        await connection.OpenAsync();
        for (var i = 0; i < 50; i++)
        {
            await using var command = new NpgsqlCommand("select \"Content\" from cap.published where \"Name\" = @name and \"Content\" like @contains order by \"Added\" desc", connection);
            command.Parameters.AddWithValue("name", name);
            command.Parameters.AddWithValue("contains", "%" + contains + "%");
            var rows = new List<string>();
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    rows.Add(reader.GetString(0));
                }
            }
            if (rows.Count > 0)
            {
                return rows;
            }
            await Task.Delay(100);
        }
        return [];
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

/// <summary>
/// A tenant's settings file written under the program's Config folder for one test, removed afterwards.
/// </summary>
public sealed class TemporaryTenant : IDisposable
{
    public string OwnerId { get; } = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

    private readonly string _folder;

    public TemporaryTenant(AppFixture app, string file, Func<string, string> json)
    {
        _folder = Path.Combine(app.ContentRoot, "Config", "Dev", OwnerId);
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, file), json(OwnerId));
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }
}
