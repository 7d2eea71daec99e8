// Stand-in for the NorreRo content host, written for this project: the program. Settings come from
// the command line (--culture de --languages de,en --ai true --origin URL --admin false --data FILE
// --assets DIR --port N or --urls http://127.0.0.1:N) or the environment (NORRERO_CULTURE, …).
using NorreRo.Host;
using NorreRo.Plugin.Blog;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("NORRERO_").AddCommandLine(args);
var c = builder.Configuration;
var urls = c["urls"] ?? $"http://127.0.0.1:{c["port"] ?? "5080"}";
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);

bool Flag(string key, bool fallback) => c[key] is { } v ? v is "1" or "on" or "yes" || v.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;
var culture = (c["culture"] ?? "de").Trim().ToLowerInvariant();
var settings = new HostSettings
{
    Culture = culture,
    Languages = (c["languages"] ?? culture).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => l.ToLowerInvariant()).ToList(),
    Ai = Flag("ai", true),
    Origin = c["origin"] ?? urls.Split(';')[0],
    Admin = Flag("admin", false),
    DataFile = c["data"] ?? new HostSettings().DataFile,
    Assets = c["assets"],
};

var host = new PluginHost(settings, new BlogPlugin());
await host.StartAsync();
Console.WriteLine($"NorreRo host stand-in: blog plugin on {urls}; culture {settings.Culture}, languages {string.Join(",", host.Languages)}, " +
    $"AI {(settings.Ai ? "on" : "off")}, origin {settings.Origin}, admin visitor {settings.Admin}, data {settings.DataFile}");

var app = builder.Build();
app.Run(async http =>
{
    var r = http.Request;
    var form = new Dictionary<string, string>();
    var body = "";
    // /api/… takes a JSON body whatever its content type; pages take posted forms.
    if (r.Path.StartsWithSegments("/api") && HttpMethods.IsPost(r.Method))
        body = await new StreamReader(r.Body).ReadToEndAsync();
    else if (r.HasFormContentType)
        foreach (var (k, v) in await r.ReadFormAsync()) form[k] = v.ToString();
    var answer = await host.HandleAsync(new HostRequest(r.Method.ToUpperInvariant(), r.Path.Value ?? "/")
    {
        Query = r.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
        Form = form,
        Body = body,
    }, http.RequestAborted);
    http.Response.StatusCode = answer.Status;
    http.Response.ContentType = answer.ContentType;
    if (answer.Location is not null) http.Response.Headers.Location = answer.Location;
    await http.Response.WriteAsync(answer.Body);
});
app.Run();
