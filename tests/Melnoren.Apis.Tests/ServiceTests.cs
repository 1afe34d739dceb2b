/*
 * Runs CategoryService and ProductService against a live MongoDB database named by configuration,
 * building each service with ActivatorUtilities from the started host's container. InitializeAsync
 * starts the host before each test and DisposeAsync stops it afterwards, so both services share
 * one IMongoDatabase for that test. Each test tags its records with a fresh GUID marker and
 * filters on it, so counts see only that test's rows even when the database holds others. The
 * first test is one ordered sequence in which every count depends on the inserts, upserts and
 * deletes before it.
 */
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Example.Entities;
using Melnoren.Example.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The public calls of MongoService, as a service's own code makes them, on services built by the
/// container the way the library builds them.
/// </summary>
public sealed class ServiceTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private ICategoryService _categories = null!;
    private IProductService _products = null!;

    public async Task InitializeAsync()
    {
        // The connection string comes from the mongo__ConnectionString environment variable when
        // it is set, otherwise from a local default; the database name is fixed.
        _app = await TestHost.StartAsync(new()
        {
            ["mongo:ConnectionString"] = Environment.GetEnvironmentVariable("mongo__ConnectionString") ?? "mongodb://127.0.0.1:27117",
            ["mongo:Database"] = "services"
        });
        // CreateInstance fills the constructor from the host's services, so the service types need
        // no registration of their own.
        _categories = ActivatorUtilities.CreateInstance<CategoryService>(_app.Services);
        _products = ActivatorUtilities.CreateInstance<ProductService>(_app.Services);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task Service_calls_insert_count_upsert_and_delete()
    {
        var marker = Guid.NewGuid().ToString("N");
        // For i = 0, 1, 2 the descriptions come out a, a, b, which the Distinct check below relies
        // on.
        var inserted = Enumerable.Range(0, 3).Select(i => new Category { Name = $"{marker} {i}", Description = i < 2 ? "a" : "b" }).ToList();
        await _categories.InsertMany(inserted);
        Assert.Equal(3, inserted.Select(x => x.Code).Distinct().Count());
        // The expected Code is the current year and month as six digits, then five digits, then
        // three upper-case letters or digits.
        Assert.All(inserted, x => Assert.Matches($@"^{DateTime.Now:yyyyMM}\d{{5}}[A-Z0-9]{{3}}$", x.Code));

        Assert.Equal(3, await _categories.Count(x => x.Name!.StartsWith(marker)));
        // Distinct over a, a, b yields two values; Order removes any dependence on the order the
        // server returns them in.
        Assert.Equal(["a", "b"], (await _categories.Distinct(x => x.Name!.StartsWith(marker), x => x.Description)).Order());

        // One request updates a stored record, the other inserts a new one.
        var requests = new List<(string Code, string Name)> { (inserted[0].Code, $"{marker} changed"), ($"{marker}-NEW", $"{marker} new") };
        await _categories.BulkUpsert(requests, r => x => x.Code == r.Code, r => _categories.CreateUpdateExpression().Set(x => x.Name, r.Name), 1);
        // The three inserted records plus the one new record from the second request give 4,
        // because the first request only renamed an existing record.
        Assert.Equal(4, await _categories.Count(x => x.Name!.StartsWith(marker)));
        Assert.Equal($"{marker} changed", (await _categories.GetByIdOrCode(inserted[0].Code))!.Name);
        Assert.False(string.IsNullOrEmpty((await _categories.GetByIdOrCode($"{marker}-NEW"))!.Id));

        // This returns the document as stored before the Set, so inserted[1] still shows its
        // original description a.
        var before = await _categories.FindOneBeforeUpdate(x => x.Code == inserted[1].Code, _categories.CreateUpdateExpression().Set(x => x.Description, "c"));
        Assert.Equal("a", before!.Description);
        // On a miss the before-image is null, but the upsert still writes a record whose Name is
        // the marker, which the next line reads back with an empty update.
        Assert.Null(await _categories.FindOneBeforeUpsert(x => x.Code == $"{marker}-UPSERT", _categories.CreateUpdateExpression().Set(x => x.Name, marker)));
        Assert.Equal(marker, (await _categories.FindOneAfterUpsert(x => x.Code == $"{marker}-UPSERT", _categories.CreateUpdateExpression()))!.Name);

        // After inserted[2] is deleted, the marker set holds inserted[0], inserted[1], the NEW
        // record and the UPSERT record, which is the 4 checked after UpdateMany.
        var deleted = await _categories.FindOneDelete(x => x.Code == inserted[2].Code);
        Assert.Equal(inserted[2].Name, deleted!.Name);
        await _categories.UpdateMany(x => x.Name!.StartsWith(marker), _categories.CreateUpdateExpression().Set(x => x.Status, "INACTIVE"));
        Assert.Equal(4, await _categories.Count(x => x.Name!.StartsWith(marker) && x.Status == "INACTIVE"));
        await _categories.DeleteMany(x => x.Name!.StartsWith(marker));
        Assert.Equal(0, await _categories.Count(x => x.Name!.StartsWith(marker)));
    }

    [Fact]
    public async Task Indexes_are_created_and_views_streamed()
    {
        await _categories.CreateIndexes();
        var database = _app.Services.GetRequiredService<IMongoDatabase>();
        var indexes = await (await database.GetCollection<BsonDocument>("category").Indexes.ListAsync()).ToListAsync();
        Assert.Contains("category_code_name_created", indexes.Select(x => x["name"].AsString));

        var category = new Category { Name = "Camera" };
        await _categories.InsertOne(category);
        var marker = Guid.NewGuid().ToString("N");
        await _products.InsertMany([
            new Product { Name = $"{marker} a", CategoryCode = category.Code },
            new Product { Name = $"{marker} b", CategoryCode = "GONE" }
        ]);

        // A product naming a missing category keeps its place, without a category.
        var views = new List<ProductView>();
        // Sorting by Name puts the marker a product first, so views[0] is the one with a real
        // category and views[1] is the one pointing at GONE.
        await foreach (var view in _products.GetAsyncViewByExpression(x => x.Name!.StartsWith(marker), _products.CreateSortExpression().Ascending(x => x.Name!)))
            views.Add(view);
        Assert.Equal("Camera", views[0].Category?.Name);
        Assert.Null(views[1].Category);
    }
}
