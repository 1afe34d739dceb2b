/*
 * Plain stand-in for the Elasticsearch, OpenSearch and Typesense servers, used only so the
 * project's code runs here. It answers nothing but their pings and health paths:
 *   HEAD and GET /  -> Elasticsearch/OpenSearch root (with the X-elastic-product header that the
 *                      Elasticsearch client's product check reads, and the version info on GET);
 *   GET /health     -> Typesense health.
 * Start: dotnet SearchServer.dll --urls http://127.0.0.1:PORT
 */
var app = WebApplication.Create(args);

app.MapMethods("/", new[] { "GET", "HEAD" }, (HttpContext context) =>
{
    context.Response.Headers["X-elastic-product"] = "Elasticsearch";
    if (HttpMethods.IsHead(context.Request.Method))
        return Results.Ok();

    return Results.Json(new
    {
        name = "search-stub",
        cluster_name = "search-stub",
        cluster_uuid = "search-stub-cluster",
        version = new
        {
            number = "7.17.0",
            build_flavor = "default",
            build_type = "docker",
            build_hash = "stub",
            build_date = "2022-01-01T00:00:00.000Z",
            build_snapshot = false,
            lucene_version = "8.11.1",
            minimum_wire_compatibility_version = "6.8.0",
            minimum_index_compatibility_version = "6.0.0-beta1"
        },
        tagline = "You Know, for Search"
    });
});

app.MapGet("/health", () => Results.Json(new { ok = true }));

app.Run();
