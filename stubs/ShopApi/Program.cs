// Stand-in for the shop's HTTP API, so that evnevex can be tried and tested on a machine that
// cannot reach the shop. It serves the three read-only endpoints from a JSON file (SHOPAPI_DATA,
// default: the data.json beside this file) and answers 401 to any key but SHOPAPI_KEY.
using System.Text.Json.Nodes;

string key = Environment.GetEnvironmentVariable("SHOPAPI_KEY") is { Length: > 0 } value
    ? value
    : throw new InvalidOperationException("set SHOPAPI_KEY to the key the stand-in accepts");
string dataFile = Environment.GetEnvironmentVariable("SHOPAPI_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json");
JsonNode data = JsonNode.Parse(File.ReadAllText(dataFile))!;
string today = DateTime.Now.ToString("yyyy-MM-dd");

WebApplication app = WebApplication.Create(args);
app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-Api-Key"] != key)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapGet("/documents", (string from, string to) =>
    Select("documents", x => InRange(x["DatiGeneraliDocumento"]?["Data"], from, to)));
app.MapGet("/returns", (string? from, string? to, bool? open) => open == true
    ? Select("returns", x => (string?)x["Stato"] == "Aperto" || ((string?)x["Stato"] == "Chiuso" && InRange(x["DataUltimaModifica"], today, today)))
    : from is null || to is null
        ? Results.BadRequest("from and to, or open=true")
        : Select("returns", x => InRange(x["DataUltimaModifica"], from, to)));
app.MapGet("/rientri", () => Select("rientri", _ => true));
app.Run();

// The day of a timestamp ("2026-12-01T10:15:00") against a range of yyyy-MM-dd days, both ends included.
static bool InRange(JsonNode? timestamp, string from, string to)
{
    string day = ((string?)timestamp ?? string.Empty).Split('T')[0];
    return string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0;
}

IResult Select(string endpoint, Func<JsonNode, bool> keep) =>
    Results.Json(new JsonArray(data[endpoint]!.AsArray().OfType<JsonNode>().Where(keep).Select(x => x.DeepClone()).ToArray()));
