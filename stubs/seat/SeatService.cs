// Stand-in for the seat service that src/Seat.cs signs in against, written from Seat.cs's calls.
// It listens on loopback only (port from the first argument, default 5077) and never grants a seat:
// POST /api/login  {user, password, code} -> blank user or password: ok false with a code;
//                  blank code: needCode true; otherwise ok true, a new "ep." token and the user as name.
// GET  /api/seat   Bearer token -> unknown or missing: 401; issued: allowed false with its name.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5077;
var tokens = new Dictionary<string, string>();
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"seat stand-in on http://127.0.0.1:{port}");
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    object? answer = null;
    if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/api/login")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var body = JsonDocument.Parse(reader.ReadToEnd());
        string Field(string name) => body.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        var user = Field("user");
        if (user.Length == 0 || Field("password").Length == 0) answer = new { ok = false, code = "denied" };
        else if (Field("code").Length == 0) answer = new { ok = false, needCode = true };
        else
        {
            var token = "ep." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = user;
            answer = new { ok = true, token, name = user };
        }
    }
    else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/api/seat")
    {
        var header = request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        if (tokens.TryGetValue(token, out var name)) answer = new { allowed = false, name };
        else context.Response.StatusCode = 401;
    }
    else context.Response.StatusCode = 404;
    var bytes = answer == null ? [] : JsonSerializer.SerializeToUtf8Bytes(answer);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
