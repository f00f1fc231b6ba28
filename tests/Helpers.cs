using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelviVel.Tests;

/// <summary>
/// Files made for one test, and the reflection that reaches MainForm's own handlers.
/// </summary>
internal static class Help
{
    public static string Temp(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "velvivel-tests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + "-" + name);
    }

    /// <summary>
    /// A saved book whose pages hold the given texts, one page each.
    /// </summary>
    public static string Pdf(params string[] pages)
    {
        var path = Temp("book.pdf");
        using var book = PdfBook.Create();
        for (var i = 0; i < pages.Length; i++)
        {
            if (i > 0) book.AddBlank();
            book.DrawText(i, 72, 760, pages[i], 16);
        }
        book.Save(path);
        return path;
    }

    /// <summary>
    /// The checkout's top folder, the one that holds stubs/.
    /// </summary>
    public static string Root()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        return root;
    }

    public static (int Code, string Output) Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        // Standard error is read alongside, so neither pipe can fill up and stall the process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Any)!.GetValue(target);

    public static void Set(object target, string name, object value) => target.GetType().GetField(name, Any)!.SetValue(target, value);

    public static object Call(object target, string name, params object[] args) => target.GetType().GetMethod(name, Any)!.Invoke(target, args);

    /// <summary>
    /// Clicks a tool bar button as the user would, through its Click handler.
    /// </summary>
    public static void Click(MainForm form, string tool) =>
        typeof(Button).GetMethod("OnClick", Any)!.Invoke(Get<Dictionary<string, Button>>(form, "tools")[tool], [EventArgs.Empty]);

    /// <summary>
    /// A window holding the book at path, with its seat given Allowed by the test itself.
    /// </summary>
    public static MainForm Window(string path, bool paid = false)
    {
        var form = new MainForm();
        Get<Seat>(form, "seat").Allowed = paid;
        if (path != null)
        {
            Set(form, "book", PdfBook.Open(path, null));
            Call(form, "ShowPage", 0);
        }
        return form;
    }

    public static string Status(MainForm form) => Get<Label>(form, "status").Text;

    /// <summary>
    /// Runs a handler and answers the dialogs it opens, one step for each in turn, from a timer that
    /// ticks inside their modal loops.
    /// </summary>
    public static void Answer(Form main, Action handler, params Action<Form>[] steps)
    {
        var queue = new Queue<Action<Form>>(steps);
        Form last = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(open => open != main && open.Visible);
            if (dialog == null || dialog == last || queue.Count == 0) return;
            last = dialog;
            dialog.VisibleChanged += (_, _) => last = null;
            queue.Dequeue()(dialog);
        };
        timer.Start();
        handler();
        Assert.Empty(queue);
    }

    public static IEnumerable<T> All<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(child => child is T found ? [found] : All<T>(child));

    /// <summary>
    /// Picks a file in Mono's file dialog.
    /// </summary>
    public static Action<Form> Pick(string path) => dialog =>
    {
        All<ComboBox>(dialog).First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        All<Button>(dialog).First(button => button.Text == "Open").PerformClick();
    };

    /// <summary>
    /// Reads a message box's text (Mono keeps it in msgbox_text), then closes it.
    /// </summary>
    public static Action<Form> Message(Action<string> seen) => dialog =>
    {
        seen(Get<string>(dialog, "msgbox_text"));
        dialog.Close();
    };

    /// <summary>
    /// Types the texts into a dialog's text boxes in order, then clicks its button with that text.
    /// </summary>
    public static Action<Form> Fill(string button, params string[] texts) => dialog =>
    {
        var boxes = All<TextBox>(dialog).Where(box => box.Visible).ToList();
        for (var i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
        All<Button>(dialog).First(item => item.Text == button).PerformClick();
    };
}
