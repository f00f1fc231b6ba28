namespace VelviVel;

using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>
/// Holds the signed-in session. Token and Name persist in session.json under Lang.Folder().
/// </summary>
sealed class Seat
{
  // VELVIVEL_SEAT_URL points the program at another seat service, such as the stand-in in stubs/seat.
  static string BaseUrl => Environment.GetEnvironmentVariable("VELVIVEL_SEAT_URL") ?? "https://seat-service.example";
  static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
  public bool Allowed;
  public string Token = "", Name = "";

  public void Load()
  {
    try
    {
      // A missing file keeps the defaults. An unreadable or malformed file clears Token but leaves
      // Name as it was.
      var file = Path.Combine(Lang.Folder(), "session.json"); if (!File.Exists(file)) return;
      using var doc = JsonDocument.Parse(File.ReadAllText(file));
      if (doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String) Token = t.GetString() ?? "";
      if (doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) Name = n.GetString() ?? "";
    }
    catch { Token = ""; }
  }

  public async Task<LoginResult> Login(string user, string password, string code)
  {
    var body = JsonSerializer.Serialize(new { user, password, code });
    using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/login") { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
    HttpResponseMessage response;
    try { response = await Http.SendAsync(message); }
    catch { return new LoginResult { Code = "busy" }; }
    var data = await Read(response); if (data == null) return new LoginResult { Code = "busy" };
    var ok = data.Value.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
    var needCode = data.Value.TryGetProperty("needCode", out var codeValue) && codeValue.ValueKind == JsonValueKind.True;
    var serviceCode = data.Value.TryGetProperty("code", out var codeText) && codeText.ValueKind == JsonValueKind.String ? codeText.GetString() ?? "" : "";
    // Reports "need-code" when the service asks for a code, otherwise the service's own code,
    // which may be empty.
    if (!ok) return new LoginResult { Code = needCode ? "need-code" : serviceCode };
    Token = data.Value.TryGetProperty("token", out var tokenText) && tokenText.ValueKind == JsonValueKind.String ? tokenText.GetString() ?? "" : "";
    // Falls back to the user name that was typed.
    Name = data.Value.TryGetProperty("name", out var nameText) && nameText.ValueKind == JsonValueKind.String ? nameText.GetString() ?? "" : user;
    Save();
    await Refresh();
    // Ok holds whenever a token came back, even without a licensed seat. Code is "buy" whenever
    // Allowed is false.
    return new LoginResult { Ok = Allowed || Token.Length > 0, Code = Allowed ? "ok" : "buy" };
  }

  public async Task Refresh()
  {
    // Cleared first so every early return leaves the seat unlicensed. Tokens without the "ep."
    // prefix never reach the service.
    Allowed = false;
    if (!Token.StartsWith("ep.", StringComparison.Ordinal)) return;
    using var message = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/seat");
    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    HttpResponseMessage response;
    try { response = await Http.SendAsync(message); }
    catch { return; }
    // Only a 401 signs out and persists the cleared session. Other failures keep the token.
    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { Token = ""; Name = ""; Save(); return; }
    var data = await Read(response); if (data == null) return;
    Allowed = data.Value.TryGetProperty("allowed", out var allowed) && allowed.ValueKind == JsonValueKind.True;
    if (data.Value.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString())) Name = name.GetString() ?? Name;
  }

  void Save()
  {
    // Failures are swallowed, so the session may simply not persist.
    try { Directory.CreateDirectory(Lang.Folder()); File.WriteAllText(Path.Combine(Lang.Folder(), "session.json"), JsonSerializer.Serialize(new { token = Token, name = Name })); }
    catch { }
  }

  static async Task<JsonElement?> Read(HttpResponseMessage response)
  {
    // Cloned because the document is disposed on return.
    try { using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); return doc.RootElement.Clone(); }
    catch { return null; }
  }

  public sealed class LoginResult { public bool Ok; public string Code = ""; }
}
