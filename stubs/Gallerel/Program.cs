// Stand-in for the Gallerel cloud (identity, Cloud Files, cloud servers), which cannot be had here.
// It serves on 127.0.0.1 only what the Dorrevio.Net clients call. Usage: Gallerel PORT STATE.json
// STATE.json holds the users (password, account id, default region, enabled, admin), their
// containers per region with their byte sizes, and their host servers per region. It is
// written back after each change; tokens live as long as the process.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

string root = $"http://127.0.0.1:{args[0]}";
string statePath = args[1];
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var users = JsonSerializer.Deserialize<Dictionary<string, User>>(File.ReadAllText(statePath), json);
var tokens = new Dictionary<string, string>();          // Token: user name
JsonNode reply = null;                                  // The body of the answer being made

var listener = new HttpListener();
listener.Prefixes.Add(root + "/");
listener.Start();
Console.WriteLine($"Gallerel stand-in listening on {root}");
while (true) {
    var ctx = listener.GetContext();
    try {
        reply = null;
        ctx.Response.StatusCode = Serve(ctx.Request, ctx.Response);
        if (reply != null) {
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(reply.ToJsonString()));
        }
    } catch (Exception e) {
        Console.Error.WriteLine(e);
        ctx.Response.StatusCode = 500;
    }
    ctx.Response.Close();
}

int Serve(HttpListenerRequest req, HttpListenerResponse resp)
{
    var path = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    string caller = tokens.GetValueOrDefault(req.Headers["X-Auth-Token"] ?? "");
    switch (path) {
        case ["v2.0", "tokens"] when req.HttpMethod == "POST": {
            var cred = JsonNode.Parse(req.InputStream)["auth"]["passwordCredentials"];
            string name = (string)cred["username"];
            if (!users.TryGetValue(name, out var user) || user.Password != (string)cred["password"]) {
                return 401;
            }
            return user.Enabled ? Reply(Access(name, user)) : 403;
        }
        case ["v2.0", "impersonation-tokens"] when req.HttpMethod == "POST": {
            if (caller == null || !users[caller].Admin) {
                return 401;
            }
            string name = (string)JsonNode.Parse(req.InputStream)["user"]["username"];
            if (!users.TryGetValue(name, out var user)) {
                return 404;
            }
            return user.Enabled ? Reply(Access(name, user)) : 403;
        }
        case ["files", var region, var account, ..] when path.Length <= 4: {
            var owner = users.FirstOrDefault(u => u.Value.Account == account);
            if (owner.Value == null) {
                return 404;
            }
            if (caller != owner.Key) {
                return 401;
            }
            var containers = owner.Value.Containers.GetValueOrDefault(region) ?? new();
            if (path.Length == 3 && req.HttpMethod == "HEAD") {
                resp.Headers["X-Account-Container-Count"] = containers.Count.ToString();
                return 204;
            }
            if (path.Length == 3 || !containers.TryGetValue(path[3], out long bytes)) {
                return 404;
            }
            if (req.HttpMethod == "DELETE") {
                containers.Remove(path[3]);
                File.WriteAllText(statePath, JsonSerializer.Serialize(users, json));
            } else {
                resp.Headers["X-Container-Bytes-Used"] = bytes.ToString();
            }
            return 204;
        }
        case ["servers", var region, var account, "servers", var id] when req.HttpMethod == "GET": {
            if (caller == null || users[caller].Account != account) {
                return 401;
            }
            bool found = users[caller].Servers.GetValueOrDefault(region)?.Contains(id) ?? false;
            return found ? Reply(new JsonObject { ["server"] = new JsonObject { ["id"] = id } }) : 404;
        }
    }
    return 404;
}

// The access of a login: its token, account, default region and endpoints in every region.
JsonObject Access(string name, User user)
{
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = name;
    var regions = users.Values.SelectMany(u => u.Containers.Keys.Concat(u.Servers.Keys).Append(u.Region)).Distinct();
    JsonObject Endpoints(string service) =>
        new(regions.Select(r => KeyValuePair.Create(r, (JsonNode)$"{root}/{service}/{r}/{user.Account}")));
    return new JsonObject {
        ["access"] = new JsonObject {
            ["token"] = new JsonObject { ["id"] = token, ["tenant"] = new JsonObject { ["id"] = user.Account } },
            ["user"] = new JsonObject { ["name"] = name, ["defaultRegion"] = user.Region },
            ["serviceCatalog"] = new JsonObject { ["cloudFiles"] = Endpoints("files"), ["cloudServers"] = Endpoints("servers") }
        }
    };
}

int Reply(JsonNode body)
{
    reply = body;
    return 200;
}

class User
{
    public string Password { get; set; }
    public string Account { get; set; }
    public string Region { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Admin { get; set; }
    public Dictionary<string, Dictionary<string, long>> Containers { get; set; } = new();
    public Dictionary<string, List<string>> Servers { get; set; } = new();
}
