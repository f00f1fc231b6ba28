using System.Text.Json;

namespace VelviVel;

// UI language. Strings are loaded from text.json next to the executable: a single JSON object
// keyed by language code, each holding a key-to-text map. Missing values fall back to the "id"
// strings and then to the key itself. The chosen language is saved in lang.txt.
internal static class Lang
{
    public static readonly string[] Codes = { "id", "en", "zh", "ja", "es" };
    public static string Code = "id";

    private static Dictionary<string, Dictionary<string, string>> all = new(StringComparer.Ordinal);

    public static void Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "text.json");
        if (!File.Exists(path)) return;
        // A malformed file throws here rather than falling back; a JSON null yields null and keeps
        // the previous strings.
        var dict = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        if (dict is null) return;
        all = new Dictionary<string, Dictionary<string, string>>(dict, StringComparer.Ordinal);
        var saved = "";
        // The saved language is read only after text.json loads, so without that file Code stays
        // "id" even if lang.txt exists.
        try { saved = File.ReadAllText(Path.Combine(Folder(), "lang.txt")).Trim(); } catch { }
        if (Codes.Contains(saved)) Code = saved;
    }

    public static void Use(string code)
    {
        // Unknown codes are ignored and not saved; a failed save still leaves Code switched for
        // this session.
        if (!Codes.Contains(code)) return;
        Code = code;
        try
        {
            Directory.CreateDirectory(Folder());
            File.WriteAllText(Path.Combine(Folder(), "lang.txt"), code);
        }
        catch { }
    }

    public static string T(string key)
    {
        // An empty string in the chosen language counts as missing, but an empty "id" value is
        // returned as is.
        if (all.TryGetValue(Code, out var d) && d.TryGetValue(key, out var s) && s.Length > 0) return s;
        if (all.TryGetValue("id", out var id) && id.TryGetValue(key, out var fb)) return fb;
        return key;
    }

    public static string Folder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasavo", "Pdf");
}
