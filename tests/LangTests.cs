/*
 * Checks Lang. A lookup falls back from the chosen language to "id" and then to the key itself,
 * unknown codes leave the choice alone, and the choice is saved to lang.txt. MainForm's combo
 * relabels the window. Each test ends by switching back to "id".
 */
using System.Reflection;

namespace VelviVel.Tests;

public class LangTests
{
    static string Saved => File.ReadAllText(Path.Combine(Lang.Folder(), "lang.txt"));

    [Fact]
    public void ChosenLanguageWithFallbackToIdAndKeyAndUnknownCodesIgnored()
    {
        // The private static table all is swapped for a two-language one and restored in finally,
        // so the assertions do not depend on the shipped texts.
        var field = typeof(Lang).GetField("all", BindingFlags.Static | BindingFlags.NonPublic)!;
        var shipped = field.GetValue(null);
        field.SetValue(null, new Dictionary<string, Dictionary<string, string>>
        {
            ["id"] = new() { ["open"] = "Buka", ["save"] = "Simpan" },
            ["en"] = new() { ["open"] = "Open", ["save"] = "" },
        });
        try
        {
            Lang.Use("en");
            Assert.Equal("Open", Lang.T("open"));
            // An empty text in "en" counts as missing, so the "id" text Simpan is used.
            Assert.Equal("Simpan", Lang.T("save"));
            Assert.Equal("noSuchKey", Lang.T("noSuchKey"));
            Lang.Use("xx");
            Assert.Equal("en", Lang.Code);
            Assert.Equal("en", Saved);
        }
        finally { field.SetValue(null, shipped); Lang.Use("id"); }
    }

    [Fact]
    public void EveryKeyTheWindowUsesHasTextInEveryLanguage()
    {
        Lang.Load();
        var source = File.ReadAllText(Path.Combine(Help.Root(), "src", "MainForm.cs"));
        // Gathers lowercase camelCase literals passed to Lang.T, Add(bar, ...) or Button(...), or
        // written after "? " or ": " in MainForm.cs. The aboutBody assertion guards against the
        // pattern matching nothing.
        var keys = System.Text.RegularExpressions.Regex.Matches(source, "(?:Lang\\.T\\(|Add\\(bar, |Button\\(|\\? |: )\"([a-z][a-zA-Z]+)\"").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Contains("aboutBody", keys);
        foreach (var code in Lang.Codes)
        {
            Lang.Use(code);
            foreach (var key in keys) Assert.True(Lang.T(key) != key, code + " " + key);
        }
        Lang.Use("id");
    }

    [Fact]
    public void ComboSwitchesEveryTextAtOnceAndKeepsTheChoice()
    {
        using var form = Help.Window(null);
        Help.Get<ComboBox>(form, "language").SelectedItem = "ja";
        Assert.Equal("開く", Help.Get<Dictionary<string, Button>>(form, "tools")["open"].Text);
        Assert.Equal("保存", Help.Get<Dictionary<string, Button>>(form, "tools")["save"].Text);
        Assert.Equal("無料版", Help.Status(form));
        // Choosing a language in the combo also writes its code to lang.txt.
        Assert.Equal("ja", Saved);
        Lang.Use("id");
        Lang.Load();
        Assert.Equal("id", Lang.Code);
    }
}
