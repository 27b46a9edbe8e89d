// A stand-in for the TMDB API, for runs and tests here (no network to api.themoviedb.org).
// It listens on loopback only and answers the v3 routes the client (TmdbMetadataService) calls under
// /3/ and the image server under /t/p/{size}/{file}, from its own small data set (tmdb-data.json).
//
// Start: dotnet run --project stubs/TmdbStub -- --urls http://127.0.0.1:5080 [--token T] [--data F]
//   --urls  or TMDB_STUB_URLS   address to bind (loopback only; port 0 picks a free port)
//   --token or TMDB_STUB_TOKEN  accepted Bearer token(s), comma-separated; default "quabenor-stub-token"
//   --data  or TMDB_STUB_DATA   data file; default tmdb-data.json beside the program (re-read when it changes)
//   TMDB_STUB_LOG=1             one line per request on stderr
// The first stdout line is the bound base URL (e.g. http://127.0.0.1:5080); nothing else goes to stdout.
// Point the client at it with QUABENOR_TMDB_API_URL={url}/3/ and QUABENOR_TMDB_IMAGE_URL={url}/t/p/.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Quabenor.Stubs.Tmdb;

string? Option(string name, string env)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : Environment.GetEnvironmentVariable(env);
}

string urls = Option("--urls", "TMDB_STUB_URLS") ?? "http://127.0.0.1:5080";
foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    string host = new Uri(url.Trim()).Host.Trim('[', ']');
    if (host != "localhost" && !(IPAddress.TryParse(host, out IPAddress? address) && IPAddress.IsLoopback(address)))
    {
        Console.Error.WriteLine($"TmdbStub: {url} is not a loopback address.");
        return 2;
    }
}
HashSet<string> tokens = (Option("--token", "TMDB_STUB_TOKEN") ?? "quabenor-stub-token")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
var source = new TmdbDataSource(Option("--data", "TMDB_STUB_DATA") ?? Path.Combine(AppContext.BaseDirectory, "tmdb-data.json"));
bool log = Environment.GetEnvironmentVariable("TMDB_STUB_LOG") == "1";
_ = source.Current; // fails at start, not at the first request, when the data file is unreadable

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(urls);
var app = builder.Build();

app.Run(async context =>
{
    HttpRequest request = context.Request;
    string path = request.Path.Value ?? "/";
    int status;
    byte[] body;
    string contentType;
    if (path.StartsWith("/t/p/", StringComparison.Ordinal))
    {
        // The image server: /t/p/{size}/{file}. No token needed (the real one asks none either).
        string[] parts = path["/t/p/".Length..].Split('/', 2);
        byte[]? image = parts.Length == 2 ? source.Current.Image(parts[0], "/" + parts[1]) : null;
        (status, body, contentType) = image is null
            ? (404, Encoding.UTF8.GetBytes("Not Found"), "text/plain")
            : (200, image, "image/png");
    }
    else
    {
        JsonNode result;
        if (!path.StartsWith("/3/", StringComparison.Ordinal))
            (status, result) = TmdbData.Error(404, 34, "The resource you requested could not be found.");
        else if (!IsAuthorized(request.Headers.Authorization.ToString()))
            (status, result) = TmdbData.Error(401, 7, "Invalid API key: You must be granted a valid key.");
        else
            (status, result) = source.Current.Handle(path[3..].Trim('/').Split('/'), request.Query);
        body = JsonSerializer.SerializeToUtf8Bytes(result, json);
        contentType = "application/json;charset=utf-8";
    }
    if (status == 200)
    {
        string etag = "W/\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..32] + "\"";
        context.Response.Headers.ETag = etag;
        context.Response.Headers.CacheControl = "public, max-age=60";
        if (request.Headers.IfNoneMatch.Contains(etag)) status = 304;
    }
    if (log) Console.Error.WriteLine($"{request.Method} {path}{request.QueryString} {status}");
    context.Response.StatusCode = status;
    if (status == 304) return;
    context.Response.ContentType = contentType;
    await context.Response.Body.WriteAsync(body);
});

bool IsAuthorized(string header) =>
    header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.Contains(header["Bearer ".Length..].Trim());

await app.StartAsync();
Console.WriteLine(app.Urls.First());
await app.WaitForShutdownAsync();
return 0;
