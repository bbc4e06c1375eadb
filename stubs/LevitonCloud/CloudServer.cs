// Replacement for the My Leviton cloud API (a server that can't be had here): a small working HTTP
// server on 127.0.0.1 that serves every path the driver calls, from an account loaded from a data
// file and kept in memory. Logins give access tokens; every other request needs a known token (else
// 401). A PUT to a switch changes what the next GET returns; executing an activity or a room scene
// applies its device states; an unknown id gives 404. Each request is logged.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace LevitonCloud;

public sealed class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonObject _data;
    private readonly Dictionary<string, string> _sessions = new(); // access token -> person id
    private readonly object _lock = new();
    private readonly Action<string> _log;

    public CloudServer(int port, string dataFile, Action<string> log)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _log = log;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    /// <summary>Reads or changes the account in memory, as the app or a device would.</summary>
    public T Update<T>(Func<JsonObject, T> change)
    {
        lock (_lock) return change(_data);
    }

    /// <summary>Forgets every access token, as a restart of this in-memory server does.</summary>
    public void EndSessions()
    {
        lock (_lock) _sessions.Clear();
    }

    public void Dispose() => _listener.Close();

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        using var reader = new StreamReader(request.InputStream);
        var body = reader.ReadToEnd();
        (int Status, JsonNode? Result) answer;
        lock (_lock) answer = Handle(request.HttpMethod, request.Url!.AbsolutePath.Trim('/').Split('/'), ParseQuery(request.Url.Query), body);
        _log($"{request.HttpMethod} {request.Url.AbsolutePath} -> {answer.Status}");

        var json = answer.Result ?? new JsonObject { ["error"] = new JsonObject { ["statusCode"] = answer.Status } };
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        context.Response.StatusCode = answer.Status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, JsonNode?) Handle(string method, string[] path, Dictionary<string, string> query, string body)
    {
        if (path is not ["api", .. var route]) return (404, null);
        if (method == "POST" && route is ["Person", "login"]) return Login(body);
        if (!query.TryGetValue("access_token", out var token) || !_sessions.TryGetValue(token, out var personId))
            return (401, null);

        query.TryGetValue("filter[where][residenceId]", out var filterResidence);
        return (method, route) switch
        {
            ("GET", ["Person", var id, "residentialPermissions"]) =>
                id == personId ? Ok(Where("residentialPermissions", "personId", id)) : (401, null),
            ("GET", ["Residences", var id]) => Found(Find("residences", id)),
            ("GET", ["Residences", var id, "iotSwitches"]) => Ok(Where("iotSwitches", "residenceId", id)),
            ("GET", ["Residences", var id, "residentialRooms"]) => Ok(Where("residentialRooms", "residenceId", id)),
            ("GET", ["Residences", var id, "residentialActivities"]) => Ok(Where("residentialActivities", "residenceId", id)),
            ("GET", ["ResidentialAccounts", var id, "residences"]) => Ok(Where("residences", "residentialAccountId", id)),
            ("GET", ["IotSwitches"]) => Ok(Where("iotSwitches", "residenceId", filterResidence)),
            ("GET", ["ResidentialRooms"]) => Ok(Where("residentialRooms", "residenceId", filterResidence)),
            ("GET", ["IotSwitches", var id]) => Found(Find("iotSwitches", id)),
            ("PUT", ["IotSwitches", var id]) => Found(Merge(Find("iotSwitches", id), JsonNode.Parse(body)!.AsObject())),
            ("GET", ["ResidentialRooms", var id, "residentialScenes"]) => Ok(Where("residentialScenes", "residentialRoomId", id)),
            ("POST", ["ResidentialActivities", "execute"]) => Execute("residentialActivities", body),
            ("POST", ["ResidentialScenes", "execute"]) => Execute("residentialScenes", body),
            _ => (404, null)
        };
    }

    private (int, JsonNode?) Login(string body)
    {
        var credentials = JsonNode.Parse(body);
        var person = _data["person"]!;
        if ((string?)credentials?["email"] != (string?)person["email"] || (string?)credentials?["password"] != (string?)person["password"])
            return (401, null);

        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
        _sessions[token] = person["id"]!.ToString();
        return (200, new JsonObject
        {
            ["id"] = token,
            ["ttl"] = _data["tokenTtlSeconds"]!.DeepClone(),
            ["created"] = DateTime.UtcNow.ToString("o"),
            ["userId"] = person["id"]!.DeepClone()
        });
    }

    /// <summary>Applies each device state the activity or scene holds.</summary>
    private (int, JsonNode?) Execute(string collection, string body)
    {
        var item = Find(collection, JsonNode.Parse(body)?["id"]?.ToString());
        if (item == null) return (404, null);
        foreach (var state in item["devices"]!.AsArray())
            Merge(Find("iotSwitches", state!["id"]!.ToString()), state.AsObject());
        return (200, item.DeepClone());
    }

    private static JsonObject? Merge(JsonObject? device, JsonObject changes)
    {
        if (device == null) return null;
        foreach (var (name, value) in changes)
            if (name != "id") device[name] = value?.DeepClone();
        return device;
    }

    private JsonObject? Find(string collection, string? id)
        => _data[collection]!.AsArray().Select(n => n!.AsObject()).FirstOrDefault(n => n["id"]!.ToString() == id);

    /// <summary>Every item of the collection whose field equals the value; all of them when no value is given.</summary>
    private JsonArray Where(string collection, string field, string? value)
        => new(_data[collection]!.AsArray().Where(n => value == null || n![field]?.ToString() == value).Select(n => n!.DeepClone()).ToArray());

    private static (int, JsonNode?) Ok(JsonNode node) => (200, node);

    private static (int, JsonNode?) Found(JsonObject? node) => node == null ? (404, null) : (200, node.DeepClone());

    private static Dictionary<string, string> ParseQuery(string query)
        => query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.Last().ElementAtOrDefault(1) ?? ""));
}
