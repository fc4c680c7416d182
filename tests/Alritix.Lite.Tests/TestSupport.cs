/*
 * Shared helpers for the tests. TestHandler stands in for marketplace and supplier servers, and
 * TestData creates SQLite databases in temp files, writes fixture files and wires a
 * SynchronizationService to repositories over one context.
 */
using System.Net;
using System.Text;
using Alritix.Lite.Core.Services;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Repositories;
using Alritix.Lite.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

// SynchronizationService keeps one static run lock: its tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alritix.Lite.Tests;

/// <summary>Answers HTTP requests from the test's own function and keeps what was sent.</summary>
internal sealed class TestHandler(Func<HttpRequestMessage, string, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    /// <summary>
    /// Lets tests supply a synchronous answer by wrapping its result in a completed task.
    /// </summary>
    public TestHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
        : this((request, body) => Task.FromResult(answer(request, body)))
    {
    }

    /// <summary>
    /// Holds each request with its body in send order, and tests index it to check particular
    /// calls.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before answering, so tests can parse it later from Sent.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request, body));
        // Recording comes first, so a request counts as sent even when the answer blocks or fails.
        return await answer(request, body);
    }
}

internal static class TestData
{
    public static AppDbContext CreateDb(string? path = null)
    {
        // Without a path, each call gets a new unique file, so tests do not share data; passing a
        // path reopens an existing database.
        path ??= Path.Combine(Path.GetTempPath(), $"alritix-{Guid.NewGuid():N}.db");
        return new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path}").Options);
    }

    public static async Task<AppDbContext> CreateInitializedDbAsync()
    {
        // The returned context is owned by the caller, who must dispose it.
        var db = CreateDb();
        await new DatabaseInitializer(db).InitializeAsync();
        return db;
    }

    public static string WriteFile(string extension, byte[] content)
    {
        var path = Path.Combine(Path.GetTempPath(), $"alritix-{Guid.NewGuid():N}{extension}");
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// All three marketplace clients share one HttpClient over the given handler, so Sent lists
    /// their requests in a single order. The file reader gets a plain HttpClient, so its traffic
    /// never reaches the handler.
    /// </summary>
    public static SynchronizationService CreateSync(AppDbContext db, HttpMessageHandler marketplaces)
    {
        var http = new HttpClient(marketplaces);
        return new SynchronizationService(
            new SupplierRepository(db),
            new SupplierFileReader(new HttpClient()),
            new ProductRepository(db),
            new PriceRuleRepository(db),
            new GeneralSettingsRepository(db),
            new PriceRuleCalculator(),
            new OzonApiClient(http),
            new WildberriesApiClient(http),
            new YandexMarketApiClient(http),
            new SyncLogRepository(db));
    }
}
