// Stand-in of the program's backend server (not shipped with the sources): IoT devices and the
// telemetry routes of 019 SynergyTestEndpoint, with values computed from the time.
using System.Globalization;
using System.Text.Json.Nodes;

public static partial class BackendServer
{
    private static void MapIot(WebApplication app, BackendState s)
    {
        var devices = s.Iot["devices"].AsArray();

        app.MapGet("/api/v3/iot-client/list-devices", () => Results.Json(new JsonArray(devices.Select(d => (JsonNode)new JsonObject
        {
            ["Id"] = d["Id"].DeepClone(),
            ["DeviceRefId"] = d["DeviceRefId"].DeepClone(),
            ["DisplayName"] = d["DisplayName"]?.DeepClone(),
            ["DataPoints"] = new JsonArray(d["DataPoints"].AsArray().Select(p => (JsonNode)DataPoint(d, p, DateTime.UtcNow)).ToArray())
        }).ToArray())));

        app.MapPost("/api/v3/iot-client/latest-values", async (HttpRequest req) =>
        {
            var keys = (await req.ReadFormAsync())["compositeKeys"];
            var now = DateTime.UtcNow;
            return Results.Json(new JsonArray(devices.SelectMany(d => d["DataPoints"].AsArray().Select(p => DataPoint(d, p, now)))
                .Where(p => keys.Contains((string)p["CompositeKey"])).Select(p => (JsonNode)p).ToArray()));
        });

        // Telemetry (the endpoint URL is {server}/telemetry): device ids, then payloads whose
        // "payload" is a JSON object of data point id to value text.
        app.MapGet("/telemetry/deviceids", () => Results.Json(new JsonArray(devices.Select(d => (JsonNode)(string)d["DeviceRefId"]).ToArray())));

        app.MapGet("/telemetry/latest", (HttpRequest req) =>
        {
            var ids = req.Query["deviceIds"];
            var now = DateTime.UtcNow;
            return Results.Json(new JsonArray(devices.Where(d => ids.Count == 0 || ids.Contains((string)d["DeviceRefId"]))
                .Select(d => Payload(d, now)).ToArray()));
        });

        app.MapGet("/telemetry/timespan", (string deviceId, string startTime, string endTime) =>
        {
            var style = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (!DateTime.TryParse(startTime, CultureInfo.InvariantCulture, style, out var from)
                || !DateTime.TryParse(endTime, CultureInfo.InvariantCulture, style, out var to) || to < from)
            {
                return Results.BadRequest();
            }
            var d = devices.FirstOrDefault(x => (string)x["DeviceRefId"] == deviceId);
            var step = TimeSpan.FromTicks(Math.Max((to - from).Ticks / 100, TimeSpan.TicksPerSecond));
            var list = new JsonArray();
            for (var t = from; d != null && t <= to; t += step)
            {
                list.Add(Payload(d, t));
            }
            return Results.Json(list);
        });
    }

    private static string Value(JsonNode p, DateTime time)
    {
        double t = (time - DateTime.UnixEpoch).TotalSeconds;
        double v = (double)p["base"] + (double)p["amplitude"] * Math.Sin(2 * Math.PI * t / (double)p["period"]);
        return Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);
    }

    private static JsonObject DataPoint(JsonNode d, JsonNode p, DateTime now) => new()
    {
        ["DataPointRefId"] = p["DataPointRefId"].DeepClone(),
        ["CompositeKey"] = (string)d["DeviceRefId"] + "/" + (string)p["DataPointRefId"],
        ["DisplayName"] = p["DisplayName"]?.DeepClone(),
        ["Type"] = p["Type"]?.DeepClone(),
        ["LatestValueData"] = Value(p, now),
        ["LatestValueDataLastModified"] = now.ToString("o", CultureInfo.InvariantCulture)
    };

    private static JsonNode Payload(JsonNode d, DateTime time)
    {
        var values = new JsonObject();
        foreach (var p in d["DataPoints"].AsArray())
        {
            values[(string)p["DataPointRefId"]] = Value(p, time);
        }
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["deviceId"] = d["DeviceRefId"].DeepClone(),
            ["eventUtcTime"] = time.ToString("o", CultureInfo.InvariantCulture),
            ["payload"] = values.ToJsonString()
        };
    }
}
