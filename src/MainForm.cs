/*
 * A Windows Forms window that opens a PDF as a PdfBook, renders one page at a time into a
 * PictureBox inside a scrolling panel, and routes toolbar buttons to viewing, editing and file
 * actions. Page tools work in two steps: a button arms a mode string, then the next click on the
 * page is turned into PDF points by ToPdf and applied in PageClick, which re-renders through
 * ShowPage and clears the mode. Every button added with the paid flag calls NeedPaid first, which
 * opens the sign-in dialog when the Seat does not allow the action, and most also call NeedBook.
 * Button captions come from Lang keys and are rewritten by ApplyText after a language change or
 * sign-in. The book, the page index and the zoom percentage are shared by all handlers.
 */
using System.Security.Cryptography;
namespace VelviVel;

sealed class MainForm : Form
{
    /// <summary>
    /// Sign-in state: Allowed gates the paid tools and page clicks, and Name and Token are read by
    /// ApplyText and Account.
    /// </summary>
    readonly Seat seat = new();
    readonly Panel view = new() { AutoScroll = true, Dock = DockStyle.Fill, BackColor = Color.FromArgb(226, 232, 234) };
    readonly PictureBox page = new() { SizeMode = PictureBoxSizeMode.Zoom };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 4, 8, 0) };
    readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 72 };
    readonly TextBox search = new() { Width = 140 };
    /// <summary>
    /// Null until a file is opened or created, or after a failed open; every handler checks it or
    /// goes through NeedBook.
    /// </summary>
    PdfBook? book;
    /// <summary>
    /// Zero-based index of the shown page; ShowPage clamps it to the book's range.
    /// </summary>
    int index;
    /// <summary>
    /// Render percentage, changed in steps of 20 and held between 60 and 240: zooming out from 110
    /// gives 90, 70, then 60.
    /// </summary>
    int zoom = 110;
    /// <summary>
    /// Empty means no tool is armed; Arm sets it, and PageClick clears it after a measurement or a
    /// successful placement.
    /// </summary>
    string mode = "";
    /// <summary>
    /// First measure click in PDF points, or null while waiting for it.
    /// </summary>
    PointF? first;
    /// <summary>
    /// Keyed by the untranslated key, so ApplyText can look captions up again after the language
    /// changes.
    /// </summary>
    readonly Dictionary<string, Button> tools = new();
    public MainForm()
    {
        Text = "VelviVel";
        Width = 1180; Height = 780; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9);
        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 78, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        Add(bar, "open", OpenFile);
        Add(bar, "save", SaveFile, paid: true);
        Add(bar, "print", PrintFile);
        // Prev and next pass out-of-range indexes on purpose; ShowPage clamps them, so prev on the
        // first page stays put.
        Add(bar, "prev", () => ShowPage(index - 1));
        Add(bar, "next", () => ShowPage(index + 1));
        Add(bar, "zoomOut", () => { zoom = Math.Max(60, zoom - 20); ShowPage(index); });
        Add(bar, "zoomIn", () => { zoom = Math.Min(240, zoom + 20); ShowPage(index); });
        // The search box is added just before its button so they sit side by side on the wrapping
        // bar.
        bar.Controls.Add(search); Add(bar, "search", FindText);
        Add(bar, "addText", () => Arm("text"), true);
        Add(bar, "changeText", () => Arm("replace"), true);
        Add(bar, "image", () => Arm("image"), true);
        Add(bar, "pages", Organize, true);
        Add(bar, "comment", () => Arm("comment"), true);
        Add(bar, "stamp", () => Arm("stamp"), true);
        // Clearing first makes each measurement start fresh even if an earlier one was left half
        // done.
        Add(bar, "measure", () => { first = null; Arm("measure"); }, true);
        // "fill" has no branch of its own in PageClick, so a click in this mode asks for text and
        // draws it at size 14 like addText.
        Add(bar, "fill", () => Arm("fill"), true);
        Add(bar, "sign", SignFile, true);
        Add(bar, "secure", SecureFile, true);
        Add(bar, "create", CreateFile, true);
        Add(bar, "combine", CombineFile, true);
        Add(bar, "export", ExportFile, true);
        Add(bar, "share", ShareFile, true);
        Add(bar, "compare", CompareFile, true);
        Add(bar, "login", Account);
        Add(bar, "about", About);
        language.Items.AddRange(Lang.Codes.Cast<object>().ToArray());
        // A new selection switches the active Lang language and rewrites all captions and the
        // status line.
        language.SelectedIndexChanged += (_, _) => { if (language.SelectedItem is string code) { Lang.Use(code); ApplyText(); } };
        bar.Controls.Add(language);
        view.Controls.Add(page);
        page.MouseClick += PageClick;
        Controls.Add(view); Controls.Add(status); Controls.Add(bar);
        // Lang is loaded before the combo box is set, so Lang.Code holds the loaded language;
        // setting SelectedItem raises the handler above when the index changes.
        Lang.Load();
        language.SelectedItem = Lang.Code;
        ApplyText();
        seat.Load();
        // The saved seat is applied straight away, then refreshed once the window is visible, and
        // the captions are redone with the refreshed state.
        Shown += async (_, _) => { await seat.Refresh(); ApplyText(); };
    }
    void ApplyText()
    {
        foreach (KeyValuePair<string, Button> item in tools)
            item.Value.Text = Lang.T((item.Value.Tag as string) is { } key && key.StartsWith("paid:", StringComparison.Ordinal) ? key[5..] : item.Key);
        // The status line names the seat holder only when a name is known, and adds the signer of
        // the open book when it has one.
        status.Text = seat.Allowed ? Lang.T("paidStatus") + (seat.Name.Length > 0 ? " · " + seat.Name : "") : Lang.T("freeStatus");
        if (!string.IsNullOrEmpty(book?.Signer)) status.Text += " · " + Lang.T("signedBy") + " " + book.Signer;
    }
    bool NeedPaid()
    {
        // When the seat is not allowed, the sign-in dialog is offered once and the seat is checked
        // again before giving up.
        if (seat.Allowed) return true;
        Account();
        if (seat.Allowed) return true;
        status.Text = Lang.T("needSeat"); return false;
    }
    bool NeedBook()
    {
        if (book != null) return true;
        // The readFail text also serves as the message for having no book open.
        status.Text = Lang.T("readFail"); return false;
    }
    void Arm(string next)
    {
        if (!NeedPaid() || !NeedBook()) return;
        mode = next;
        // Only replace and measure have their own hints; every other mode shows the askText
        // prompt.
        status.Text = Lang.T(next == "replace" ? "replaceHint" : next == "measure" ? "measureHint" : "askText");
    }
    void OpenFile()
    {
        using OpenFileDialog dialog = new() { Filter = "PDF|*.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // For an encrypted file a password is asked first; cancelling or leaving it empty returns
        // before the current book is touched.
        string? password = PdfFile.IsEncrypted(dialog.FileName) ? Ask(Lang.T("passwordNeeded"), "", true) : null;
        if (PdfFile.IsEncrypted(dialog.FileName) && string.IsNullOrEmpty(password)) return;
        // The old book is disposed before the new one opens, so a failed open leaves no book at
        // all and the catch sets it to null.
        try { book?.Dispose(); book = PdfBook.Open(dialog.FileName, password); index = 0; ShowPage(0); }
        catch { book = null; status.Text = string.IsNullOrEmpty(password) ? Lang.T("readFail") : Lang.T("wrongPassword"); }
    }
    void ShowPage(int next)
    {
        if (book == null) return;
        // With 5 pages, a request for page -1 shows page 0 and a request for page 5 shows page 4.
        index = Math.Clamp(next, 0, book.PageCount - 1);
        Image? old = page.Image;
        page.Image = book.Render(index, zoom);
        // The control takes the image's size, so Zoom shows it unscaled and ToPdf maps clicks exactly.
        page.Size = page.Image.Size;
        // The previous bitmap is disposed only after the new one is in place, so the control never
        // holds a disposed image.
        old?.Dispose();
        status.Text = Lang.T("pageLabel") + " " + (index + 1) + " / " + book.PageCount;
        // A paid seat prefixes the page label, which otherwise replaces whatever status was shown
        // before.
        if (seat.Allowed) status.Text = Lang.T("paidStatus") + " · " + status.Text;
    }
    void PageClick(object? sender, MouseEventArgs e)
    {
        // Clicks do nothing unless a book is open, a tool is armed and the seat is still allowed.
        if (book == null || mode.Length == 0 || !seat.Allowed) return;
        PointF point = ToPdf(e.Location);
        if (mode == "measure")
        {
            if (first == null) { first = point; return; }
            PointF start = first.Value; first = null;
            float dx = point.X - start.X, dy = point.Y - start.Y;
            // Both points are in PDF points, 72 to the inch: clicks 216 points apart across and
            // 288 down give 360 pt, 5.00 in and 127.0 mm.
            double inch = Math.Sqrt(dx * dx + dy * dy) / 72.0;
            status.Text = (inch * 72).ToString("0.0") + " pt · " + inch.ToString("0.00") + " in · " + (inch * 25.4).ToString("0.0") + " mm";
            // The mode is cleared after the second click, so another measurement needs the tool
            // armed again.
            mode = "";
            return;
        }
        if (mode == "replace")
        {
            // PDF y grows upward, so a word box runs from Bottom up to Top; where boxes overlap,
            // the last matching word in Words' order wins.
            PdfWord? word = book.Words(index).LastOrDefault(word => point.X >= word.Left && point.X <= word.Right && point.Y >= word.Bottom && point.Y <= word.Top);
            // A miss keeps the replace mode armed so the user can click again.
            if (word == null) { status.Text = Lang.T("noText"); return; }
            string? value = Ask(Lang.T("askText"), word.Text, false);
            if (string.IsNullOrWhiteSpace(value)) return;
            book.Replace(index, word, value); ShowPage(index); return;
        }
        if (mode == "image")
        {
            using OpenFileDialog dialog = new() { Filter = "Image|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The image is placed at the clicked point with a fixed size of 180 by 120; a
            // cancelled file dialog leaves the mode armed.
            book.DrawImage(index, dialog.FileName, point.X, point.Y, 180, 120);
        }
        else
        {
            // A stamp starts with "VelviVel" filled in; comments and text start empty. A blank or
            // cancelled answer leaves the mode armed for another click.
            string? value = Ask(Lang.T(mode == "comment" ? "askComment" : mode == "stamp" ? "askStamp" : "askText"), mode == "stamp" ? "VelviVel" : "");
            if (string.IsNullOrWhiteSpace(value)) return;
            if (mode == "comment") book.Comment(index, point.X, point.Y, value);
            else if (mode == "stamp") book.Stamp(index, point.X, point.Y, value);
            else book.DrawText(index, point.X, point.Y, value, 14);
        }
        // Reached only after an image, comment, stamp or text has been added, so the page is
        // redrawn before the mode is cleared.
        ShowPage(index);
        mode = "";
    }
    PointF ToPdf(Point click)
    {
        Image? image = page.Image;
        if (image == null || book == null) return PointF.Empty;
        PdfSharp.Pdf.PdfPage pdfPage = book.Doc.Pages[index];
        // This maps a pixel to a PDF point by its fraction of the rendered image. ShowPage sizes the
        // PictureBox to the image, so the click's pixel is the image's pixel.
        float x = (float)click.X / image.Width * (float)pdfPage.Width.Point;
        // The y axis is flipped because PDF y grows upward: on a 792-point page rendered 1100
        // pixels tall, a click at y 275 gives 792 - 198 = 594.
        float y = (float)pdfPage.Height.Point - (float)click.Y / image.Height * (float)pdfPage.Height.Point;
        return new PointF(x, y);
    }
    void SaveFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        // A book with a Source saves over that file without asking; a new book asks for a path
        // first.
        string? path = book!.Source;
        if (string.IsNullOrEmpty(path))
        {
            using SaveFileDialog dialog = new() { Filter = "PDF|*.pdf", FileName = "VelviVel.pdf" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        // The page is rendered again after saving so the view shows what was written.
        try { book.Save(path); status.Text = Lang.T("saved"); ShowPage(index); }
        catch { status.Text = Lang.T("readFail"); }
    }
    void PrintFile()
    {
        if (book == null) return;
        using System.Drawing.Printing.PrintDocument document = new();
        // The page is captured now, so the print shows the page that was current when Print was
        // pressed.
        int printed = index;
        // Printing is not gated by the seat; it renders one page at 120 percent, draws it into the
        // margin rectangle and stops after that page.
        document.PrintPage += (_, args) => { using Bitmap image = book.Render(printed, 120); args.Graphics?.DrawImage(image, args.MarginBounds); args.HasMorePages = false; };
        using PrintDialog dialog = new() { Document = document };
        if (dialog.ShowDialog(this) == DialogResult.OK) document.Print();
    }
    void FindText()
    {
        if (book == null) return;
        string value = search.Text.Trim();
        if (value.Length == 0) return;
        for (int step = 0; step < book.PageCount; step++)
        {
            // The search starts on the page after the current one and wraps: with 5 pages and
            // index 3 it checks 4, 0, 1, 2 and finally 3.
            int target = (index + 1 + step) % book.PageCount;
            if (book.PageText(target).Contains(value, StringComparison.OrdinalIgnoreCase)) { ShowPage(target); return; }
        }
        status.Text = Lang.T("noText");
    }
    void Organize()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using Form sheet = new() { Text = Lang.T("pages"), Width = 280, Height = 260, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        FlowLayoutPanel stack = new() { Dock = DockStyle.Fill };
        void Button(string key, Action action)
        {
            Button button = new() { Text = Lang.T(key), AutoSize = true };
            // Each action is followed by a re-render so the main view follows the page while the
            // dialog stays open; InvalidDataException is the one failure turned into a message.
            button.Click += (_, _) => { try { action(); ShowPage(index); } catch (InvalidDataException) { status.Text = Lang.T("lastPage"); } };
            stack.Controls.Add(button);
        }
        Button("rotate", () => book!.Rotate(index, 90));
        // On the first page the target is also 0, so Move is called with the same index for both
        // arguments.
        Button("moveUp", () => { int next = Math.Max(0, index - 1); book!.Move(index, next); index = next; });
        Button("moveDown", () => { int next = Math.Min(book!.PageCount - 1, index + 1); book!.Move(index, next); index = next; });
        Button("blankPage", () => book!.AddBlank());
        // Delete throws when removing the last remaining page, and the button then shows lastPage
        // rather than the page. Otherwise the index is pulled back so it stays within the shorter book.
        Button("deletePage", () => { book!.Delete(index); index = Math.Min(index, book.PageCount - 1); });
        sheet.Controls.Add(stack);
        sheet.ShowDialog(this);
    }
    void SignFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using OpenFileDialog dialog = new() { Filter = "PFX|*.pfx" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string? password = Ask(Lang.T("certificate"), "", true);
        if (string.IsNullOrEmpty(password)) return;
        // Only the certificate path and password are stored on the book and it is marked dirty;
        // this method writes nothing to disk.
        book!.CertPath = dialog.FileName; book.CertPassword = password; book.Dirty = true;
        status.Text = Lang.T("certificate");
    }
    void SecureFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using Form sheet = new() { Text = Lang.T("secure") + " AES-256", Width = 420, Height = 360, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        TextBox user = new() { Width = 360, UseSystemPasswordChar = true };
        TextBox owner = new() { Width = 360, UseSystemPasswordChar = true };
        CheckBox print = new() { Text = Lang.T("allowPrint"), Checked = true, AutoSize = true };
        CheckBox copy = new() { Text = Lang.T("allowCopy"), Checked = true, AutoSize = true };
        CheckBox edit = new() { Text = Lang.T("allowEdit"), Checked = true, AutoSize = true };
        CheckBox sensitive = new() { Text = Lang.T("sensitive"), AutoSize = true };
        // Ticking sensitive clears all three permissions; unticking it does not restore them.
        sensitive.CheckedChanged += (_, _) => { if (sensitive.Checked) print.Checked = copy.Checked = edit.Checked = false; };
        Button ok = new() { Text = Lang.T("save"), DialogResult = DialogResult.OK };
        FlowLayoutPanel stack = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
        stack.Controls.Add(new Label { Text = Lang.T("userPassword"), AutoSize = true }); stack.Controls.Add(user);
        stack.Controls.Add(new Label { Text = Lang.T("ownerPassword"), AutoSize = true }); stack.Controls.Add(owner);
        stack.Controls.Add(print); stack.Controls.Add(copy); stack.Controls.Add(edit); stack.Controls.Add(sensitive); stack.Controls.Add(ok);
        sheet.Controls.Add(stack); sheet.AcceptButton = ok;
        // Cancelling or leaving the user password empty changes nothing on the book.
        if (sheet.ShowDialog(this) != DialogResult.OK || user.Text.Length == 0) return;
        string ownerText = owner.Text;
        if (sensitive.Checked && (ownerText.Length == 0 || ownerText == user.Text))
        {
            // A sensitive file gets an owner password that differs from the user password: "own-"
            // plus 12 hex digits from 6 random bytes, shown once in a message box.
            ownerText = "own-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            MessageBox.Show(this, Lang.T("ownerShown") + "\n" + ownerText, "VelviVel");
        }
        book!.UserPassword = user.Text; book.OwnerPassword = ownerText;
        // The settings are only stored on the book and marked dirty; this method writes nothing to
        // disk.
        book.AllowPrint = print.Checked; book.AllowCopy = copy.Checked; book.AllowEdit = edit.Checked; book.Dirty = true;
        status.Text = "AES-256";
    }
    void CreateFile()
    {
        if (!NeedPaid()) return;
        // Only the seat is checked, since no open book is needed; any open book is disposed and
        // replaced by the new one.
        book?.Dispose(); book = PdfBook.Create(); index = 0; ShowPage(0);
    }
    void CombineFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using OpenFileDialog dialog = new() { Filter = "PDF|*.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The password is null for an unencrypted file, and also when the prompt is cancelled.
        string? password = PdfFile.IsEncrypted(dialog.FileName) ? Ask(Lang.T("passwordNeeded"), "", true) : null;
        // The imported pages are shown from the last page of the book.
        try { book!.Import(dialog.FileName, password); ShowPage(book.PageCount - 1); }
        catch { status.Text = Lang.T("readFail"); }
    }
    void ExportFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using SaveFileDialog dialog = new() { Filter = "Word|*.docx|PowerPoint|*.pptx|Excel|*.xlsx" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The format follows the chosen file's extension; anything other than .pptx or .xlsx
            // is exported as Word.
            if (dialog.FileName.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase)) PdfOffice.PowerPoint(book!, dialog.FileName);
            else if (dialog.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) PdfOffice.Excel(book!, dialog.FileName);
            else PdfOffice.Word(book!, dialog.FileName);
            status.Text = Lang.T("exportDone");
        }
        catch { status.Text = Lang.T("readFail"); }
    }
    void ShareFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        // An unsaved or dirty book is saved first, because the clipboard shares the file on disk.
        // If that save is cancelled or fails, the check below stops the share.
        if (string.IsNullOrEmpty(book!.Source) || book.Dirty) SaveFile();
        if (string.IsNullOrEmpty(book.Source) || book.Dirty || !System.IO.File.Exists(book.Source)) return;
        // The saved file's path goes on the clipboard as a file-drop list, so pasting in a file
        // window copies the file itself.
        System.Windows.Forms.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { book.Source });
        status.Text = Lang.T("shareDone");
    }
    void CompareFile()
    {
        if (!NeedPaid() || !NeedBook()) return;
        using OpenFileDialog dialog = new() { Filter = "PDF|*.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string? password = PdfFile.IsEncrypted(dialog.FileName) ? Ask(Lang.T("passwordNeeded"), "", true) : null;
        try
        {
            using PdfBook other = PdfBook.Open(dialog.FileName, password);
            string text = PdfBook.Compare(book!, other);
            // An empty comparison result is shown as the noDiff text.
            MessageBox.Show(this, text.Length == 0 ? Lang.T("noDiff") : text, Lang.T("diffTitle"));
        }
        catch { status.Text = Lang.T("readFail"); }
    }
    void Account()
    {
        // A token starting with "ep." together with a known name counts as a kept sign-in, and the
        // dialog is not shown.
        if (seat.Token.StartsWith("ep.", StringComparison.Ordinal) && seat.Name.Length > 0) { MessageBox.Show(this, Lang.T("signKept"), "VelviVel"); return; }
        using Form sheet = new() { Text = Lang.T("signTitle"), Width = 420, Height = 280, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        Label help = new() { Text = Lang.T("signHelp"), Width = 360, Height = 48 };
        TextBox user = new() { Width = 360 }, password = new() { Width = 360, UseSystemPasswordChar = true };
        Label codeLabel = new() { Text = Lang.T("code"), AutoSize = true, Visible = false };
        TextBox code = new() { Width = 360, Visible = false };
        Button ok = new() { Text = Lang.T("signIn"), DialogResult = DialogResult.OK };
        FlowLayoutPanel stack = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
        stack.Controls.Add(help);
        stack.Controls.Add(new Label { Text = Lang.T("userId"), AutoSize = true }); stack.Controls.Add(user);
        stack.Controls.Add(new Label { Text = Lang.T("password"), AutoSize = true }); stack.Controls.Add(password);
        stack.Controls.Add(codeLabel); stack.Controls.Add(code); stack.Controls.Add(ok);
        sheet.Controls.Add(stack); sheet.AcceptButton = ok;
        while (true)
        {
            // The same form is shown again after a need-code answer, so DialogResult is reset and
            // the typed user name and password are kept.
            sheet.DialogResult = DialogResult.None;
            if (sheet.ShowDialog(this) != DialogResult.OK) return;
            // Login runs on a thread-pool thread while the UI thread waits for its result, so
            // nothing inside it needs the blocked UI thread to finish.
            Seat.LoginResult result = Task.Run(() => seat.Login(user.Text.Trim(), password.Text, code.Text.Trim())).GetAwaiter().GetResult();
            // Only "need-code" asks again, after showing the code field; every other result,
            // including a failure, ends the loop.
            if (result.Code != "need-code") break;
            codeLabel.Visible = code.Visible = true; sheet.Height = 340; status.Text = Lang.T("code");
        }
        ApplyText();
        // A sign-in that did not grant a seat leaves the needSeat message in the status line.
        if (!seat.Allowed) status.Text = Lang.T("needSeat");
    }
    void About() => MessageBox.Show(this, Lang.T("aboutBody"), Lang.T("about"));
    /// <summary>
    /// Returns the typed text, or null when the window is closed without OK; secret masks the
    /// input.
    /// </summary>
    static string? Ask(string title, string value, bool secret = false)
    {
        using Form sheet = new() { Text = title, Width = 420, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        TextBox text = new() { Text = value, Width = 360, UseSystemPasswordChar = secret };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK };
        FlowLayoutPanel stack = new() { Dock = DockStyle.Fill, Padding = new Padding(12) };
        stack.Controls.Add(text); stack.Controls.Add(ok);
        sheet.Controls.Add(stack); sheet.AcceptButton = ok;
        return sheet.ShowDialog() == DialogResult.OK ? text.Text : null;
    }
    /// <summary>
    /// Creates a toolbar button whose caption is filled in later by ApplyText.
    /// </summary>
    void Add(FlowLayoutPanel bar, string key, Action act, bool paid = false)
    {
        Button button = new() { AutoSize = true, Margin = new Padding(3), Tag = key };
        button.Click += (_, _) => act();
        // A repeated key would replace the earlier dictionary entry, though both buttons would
        // stay on the bar.
        tools[key] = button;
        bar.Controls.Add(button);
        // Tag is set to the plain key first and then given the "paid:" prefix, which ApplyText
        // strips when it reads the caption key.
        if (paid) button.Tag = "paid:" + key;
    }
}
