// Stand-in for the vendor's selector API, not the real service. It serves the one route that
// TelemetryQueue.ReportInstallation posts lifecycle events to, for whichever host name the request
// came in on, records each accepted event as one line with that host, and refuses anything else.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var record = app.Configuration["record"] ?? "received.log";
var gate = new object();

app.MapPost("/gp/revit/api/v1/lifecycle-events", async (HttpContext context) =>
{
    JsonElement lifecycle;
    try
    {
        lifecycle = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }
    if (!WellFormed(lifecycle))
    {
        return Results.UnprocessableEntity();
    }
    lock (gate)
    {
        File.AppendAllText(record, context.Request.Host + " " + JsonSerializer.Serialize(lifecycle) + Environment.NewLine);
    }
    return Results.Accepted();
});
app.Run();

// A lifecycle event as ReadLifecycleReceipt builds it: an event id, an install or uninstall type,
// when it happened, the client's version and the Revit years it covered.
static bool WellFormed(JsonElement lifecycle)
{
    string? Text(string name) => lifecycle.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    return lifecycle.ValueKind == JsonValueKind.Object
        && Guid.TryParse(Text("event_id"), out _)
        && (Text("event_type") == "install_completed" || Text("event_type") == "uninstall_completed")
        && DateTimeOffset.TryParse(Text("occurred_at"), out _)
        && !string.IsNullOrEmpty(Text("client_version"))
        && lifecycle.TryGetProperty("revit_versions", out var years) && years.ValueKind == JsonValueKind.Array && years.GetArrayLength() > 0
        && years.EnumerateArray().All(year => year.ValueKind == JsonValueKind.Number);
}
