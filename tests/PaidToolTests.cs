/*
 * Exercises the paid tools in two ways: through a MainForm whose seat the test sets Allowed, or
 * directly through PdfBook, PdfOffice and PdfSign. On the form it presses tool buttons, calls
 * private handlers by reflection and answers the dialogs they open. Results are checked in
 * extracted words and text, rendered pixels, reopened files, Open XML parts and qpdf's report.
 * Page clicks are view pixels with y running down. PdfBook positions are points with y rising from
 * the bottom of an 842-point page.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;

namespace VelviVel.Tests;

/// <summary>
/// The paid tools, behind the seat check: each test's own MainForm is given Allowed, or the tool
/// runs through the PdfBook, PdfOffice and PdfSign calls that MainForm makes.
/// </summary>
public class PaidToolTests
{
    /// <summary>
    /// Invokes MainForm's private PageClick handler with a null sender and a single left-button
    /// click at view pixel (x, y).
    /// </summary>
    static void Click(MainForm form, int x, int y) => Help.Call(form, "PageClick", null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

    [Fact]
    public void SaveWritesTheSourceOrAChosenPath()
    {
        var path = Help.Pdf("Before");
        // Drawing marks the book Dirty and saving to its own Source clears the flag; the reopen on
        // the next line shows the text reached the disk.
        using (var book = PdfBook.Open(path, null)) { book.DrawText(0, 72, 600, "After", 14); Assert.True(book.Dirty); book.Save(book.Source); Assert.False(book.Dirty); }
        using (var book = PdfBook.Open(path, null)) Assert.Contains("After", book.PageText(0));
        using var created = PdfBook.Create();
        Assert.Equal(1, created.PageCount);
        // A created book has one A4 page, 595 by 842 points.
        Assert.Equal((595.0, 842.0), (created.Doc.Pages[0].Width.Point, created.Doc.Pages[0].Height.Point));
        var chosen = Help.Temp("new.pdf");
        created.Save(chosen);
        // Saving a created book to a chosen path makes that path its Source.
        Assert.Equal(chosen, created.Source);
    }

    [Fact]
    public void TextFillCommentAndStampLandWhereThePageWasClicked()
    {
        using var form = Help.Window(Help.Pdf("Base"), paid: true);
        var book = Help.Get<PdfBook>(form, "book");
        // ToPdf maps view pixel (300, 600) to page points before any tool runs, so the Typed word
        // can be checked against it.
        var point = (PointF)Help.Call(form, "ToPdf", new Point(300, 600));
        // Arms a tool by its button, then clicks the page inside Help.Answer so the dialog the
        // click opens gets the typed texts and OK. An empty mode afterwards means the tool
        // disarmed after one placement.
        void Place(string tool, int x, int y, params string[] typed)
        {
            Help.Click(form, tool);
            Help.Answer(form, () => Click(form, x, y), Help.Fill("OK", typed));
            Assert.Equal("", Help.Get<string>(form, "mode"));
        }
        Place("addText", 300, 600, "Typed");
        Place("fill", 300, 900, "Filled");
        Place("comment", 100, 1100, "Noted");
        // The stamp gets no typed text, so Fill only presses OK.
        Place("stamp", 500, 1100);
        var typed = book.Words(0).Single(word => word.Text == "Typed");
        // The bounds are lopsided: Left may be 1 point left of the click or 4 right, and Top 1
        // point above or 6 below.
        Assert.InRange(typed.Left, point.X - 1, point.X + 4);
        Assert.InRange(typed.Top, point.Y - 6, point.Y + 1);
        Assert.Contains("Filled", book.PageText(0));
        Assert.Contains("Noted", book.PageText(0));
        // A stamp starts with "VelviVel" filled in.
        Assert.Contains("VelviVel", book.PageText(0));
    }

    [Fact]
    public void ChangeTextCoversTheOldWordAndDrawsTheNewOneWhereItStood()
    {
        using var form = Help.Window(Help.Pdf("Oldwordlong"), paid: true);
        var book = Help.Get<PdfBook>(form, "book");
        // The page holds one word, so Single picks Oldwordlong.
        var old = book.Words(0).Single();
        // The click aims 5 points into the word at its vertical middle; for a Left of 72, x is 77
        // * 110 / 72, truncated to 117 pixels.
        Help.Click(form, "changeText");
        // 110 dpi: a PDF point is 110 / 72 pixels, and y counts down from the page's top.
        Help.Answer(form, () => Click(form, (int)((old.Left + 5) * 110 / 72), (int)((842 - (old.Bottom + old.Top) / 2) * 110 / 72)), Help.Fill("OK", "i"));
        // Replace called again with the original word must answer false.
        Assert.False(book.Replace(0, old, " "));
        var word = book.Words(0).Single(item => item.Text == "i");
        Assert.InRange(word.Left, old.Left - 1, old.Left + 3);
        // The new word must start within a few points of the old left edge, with its top between
        // the old bottom and just above the old top.
        Assert.InRange(word.Top, old.Bottom, old.Top + 3);
        // The old word is under a white box: the right half of where it stood renders white.
        using var image = book.Render(0, 72);
        for (var x = (int)((old.Left + old.Right) / 2); x < (int)old.Right; x++)
            for (var y = (int)(842 - old.Top + 2); y < (int)(842 - old.Bottom - 2); y++)
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(x, y).ToArgb());
    }

    [Fact]
    public void ImageIsDrawnOnThePage()
    {
        var png = Help.Temp("dot.png");
        using (var bitmap = new Bitmap(40, 30)) { using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Red); bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
        using var book = PdfBook.Open(Help.Pdf("Picture"), null);
        // Placed at 100, 300 with size 180 by 120 points, so its centre is at 190, 360.
        book.DrawImage(0, png, 100, 300, 180, 120);
        using var image = book.Render(0, 72);
        // At 72 dpi, page y 360 becomes row 842 - 360 = 482, counted from the top.
        var pixel = image.GetPixel(190, 842 - 360);
        // Red is judged with margins, R above 200 and G below 60, which leaves room for
        // resampling.
        Assert.True(pixel.R > 200 && pixel.G < 60, pixel.ToString());
    }

    [Fact]
    public void MeasureTakesTwoClicksThenDisarms()
    {
        using var form = Help.Window(Help.Pdf("Ruler"), paid: true);
        Help.Click(form, "measure");
        // The tool stays armed until a second page click.
        Assert.Equal("measure", Help.Get<string>(form, "mode"));
        Click(form, 0, 0);
        // 110 dpi: 220 pixels are 144 points.
        Click(form, 220, 0);
        // The status gives 144 points as 144.0 pt, 2.00 in (144 / 72) and 50.8 mm (2 * 25.4). The
        // expected text uses the current culture's decimal sign, as ToString does here.
        Assert.Equal(144.0.ToString("0.0") + " pt · " + 2.0.ToString("0.00") + " in · " + 50.8.ToString("0.0") + " mm", Help.Status(form));
        Assert.Equal("", Help.Get<string>(form, "mode"));
    }

    [Fact]
    public void PagesRotateMoveAddAndDeleteButNeverTheLast()
    {
        using var book = PdfBook.Open(Help.Pdf("First", "Second"), null);
        // With two pages, Move(0, 1) puts First at index 1, and Move(1, 0) restores the order.
        book.Move(0, 1);
        Assert.Contains("First", book.PageText(1));
        book.Move(1, 0);
        Assert.Contains("First", book.PageText(0));
        book.Rotate(0, 90);
        Assert.Equal(90, book.Doc.Pages[0].Rotate);
        // AddBlank appends a third page; deleting indices 2 and 1 then leaves only the first.
        book.AddBlank();
        Assert.Equal(3, book.PageCount);
        book.Delete(2);
        book.Delete(1);
        // The refused delete leaves the page in place, as the saved copy's count of 1 shows.
        Assert.Equal("pdf-last-page", Assert.Throws<InvalidDataException>(() => book.Delete(0)).Message);
        var saved = Help.Temp("pages.pdf");
        book.Save(saved);
        using var back = PdfBook.Open(saved, null);
        Assert.Equal(1, back.PageCount);
        // The 90-degree rotation survives the save and reload.
        Assert.Equal(90, back.Doc.Pages[0].Rotate);
    }

    [Fact]
    public void SignIsAppliedWhenSaved()
    {
        var pfx = Help.Temp("paid.pfx");
        // MakeCert writes a PFX protected by "pw" whose subject name is what Signer and TryVerify
        // report.
        PdfSign.MakeCert(pfx, "pw", "Cy Signer");
        var path = Help.Temp("signed.pdf");
        // Setting CertPath and CertPassword leaves signing to Save, which sets Signer once it
        // signs.
        using (var book = PdfBook.Open(Help.Pdf("To sign"), null)) { book.CertPath = pfx; book.CertPassword = "pw"; book.Save(path); Assert.Equal("Cy Signer", book.Signer); }
        Assert.True(PdfSign.TryVerify(path, null, out var name));
        Assert.Equal("Cy Signer", name);
        // A changed byte inside the signed range breaks the signature.
        var bytes = File.ReadAllBytes(path);
        // Only the lowest bit of byte 20 is flipped, so the file length stays the same.
        bytes[20] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.False(PdfSign.TryVerify(path, null, out _));
        // A wrong certificate password fails the save and leaves no temporary copy behind.
        var temp = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "velvivel"));
        using (var book = PdfBook.Open(Help.Pdf("Not signed"), null))
        {
            (book.CertPath, book.CertPassword) = (pfx, "wrong");
            // ThrowsAny also accepts subclasses of CryptographicException for the wrong-password
            // case.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => book.Save(Help.Temp("unsigned.pdf")));
        }
        Assert.Equal(temp, Directory.GetFiles(Path.Combine(Path.GetTempPath(), "velvivel")));
    }

    [Fact]
    public void SignKeepsANestedPageTreeAndTheFirstPagesAnnotationsAndFormFields()
    {
        var path = Help.Pdf("First", "Second");
        // The file is reshaped at the object level through PdfFile, where the page tree can be
        // rebuilt by hand.
        var file = PdfFile.Load(path);
        // Resolves a reference to its object's body, cast to a dictionary; a missing object or
        // other body type would throw.
        PdfDict Body(PdfNode node) => (PdfDict)file.Find(((PdfRef)node).Id)!.Body;
        PdfNode Parse(string text) => new PdfScan(System.Text.Encoding.ASCII.GetBytes(text)).ParseValue();
        var root = Body(file.Trailer.Get("/Root"));
        var kids = (PdfArray)Body(root.Get("/Pages")).Get("/Kids");
        // New object numbers start one above the highest in the file, so node to node + 3 cannot
        // collide with existing ones.
        var node = file.Objects.Max(item => item.Id) + 1;
        // Both pages move under an intermediate node; the first page's /Annots and the catalog's
        // /AcroForm are indirect, and hold one text field.
        file.Objects.Add(new PdfObject { Id = node, Body = new PdfDict { Items = { ("/Type", Parse("/Pages")), ("/Parent", root.Get("/Pages")), ("/Count", Parse("2")), ("/Kids", kids) } } });
        // The widget is both the first page's only annotation and the form's only field: the
        // Annots array and the Fields entry below both refer to it.
        file.Objects.Add(new PdfObject { Id = node + 1, Body = Parse("<</Type /Annot /Subtype /Widget /FT /Tx /T (Name) /Rect [72 72 200 90]>>") });
        file.Objects.Add(new PdfObject { Id = node + 2, Body = Parse($"[{node + 1} 0 R]") });
        file.Objects.Add(new PdfObject { Id = node + 3, Body = Parse($"<</Fields [{node + 1} 0 R]>>") });
        // Each page's /Parent now points at the new node, and the root Pages node keeps only that
        // node as its kid, giving two levels.
        foreach (var kid in kids.Items) Body(kid).Set("/Parent", Parse($"{node} 0 R"));
        Body(kids.Items[0]).Set("/Annots", Parse($"{node + 2} 0 R"));
        Body(root.Get("/Pages")).Set("/Kids", Parse($"[{node} 0 R]"));
        root.Set("/AcroForm", Parse($"{node + 3} 0 R"));
        // The reshaped file is saved unsigned first, so Sign starts from the nested tree.
        file.Save(path);
        var pfx = Help.Temp("tree.pfx");
        PdfSign.MakeCert(pfx, "pw", "Tree Signer");
        // Sign writes its result to the same path, as the reopen below shows.
        PdfSign.Sign(path, pfx, "pw", null);
        using var book = PdfBook.Open(path, null);
        Assert.Equal("Tree Signer", book.Signer);
        Assert.Equal(2, book.PageCount);
        Assert.Contains("Second", book.PageText(1));
        // Each count is 2 where the file held 1, so signing added to the existing /Annots and
        // /Fields instead of replacing them.
        Assert.Equal(2, book.Doc.Pages[0].Elements.GetArray("/Annots")!.Elements.Count);
        Assert.Equal(2, book.Doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!.Elements.Count);
    }

    [Fact]
    public void PagesDialogRefusesToDeleteTheLastPage()
    {
        using var form = Help.Window(Help.Pdf("Only", "Other"), paid: true);
        // Clicks the dialog button whose text is the localized key, then closes the dialog.
        Action<Form> press(string key) => dialog => { Help.All<Button>(dialog).First(button => button.Text == Lang.T(key)).PerformClick(); dialog.Close(); };
        Help.Answer(form, () => Help.Click(form, "pages"), press("deletePage"));
        // After one delete the status ends with the page label and 1 / 1.
        Assert.EndsWith(Lang.T("pageLabel") + " 1 / 1", Help.Status(form));
        Help.Answer(form, () => Help.Click(form, "pages"), press("deletePage"));
        // With one page left, the second delete is refused and the status shows the lastPage text.
        Assert.Equal(Lang.T("lastPage"), Help.Status(form));
    }

    [Fact]
    public void SecureAndSignThroughTheirDialogsApplyWhenSaved()
    {
        var path = Help.Pdf("Guarded");
        var pfx = Help.Temp("dialog.pfx");
        PdfSign.MakeCert(pfx, "cert-pw", "Di Signer");
        using var form = Help.Window(path, paid: true);
        string shown = null;
        // Ticks the sensitive box, types user-pw into the first visible text box and presses the
        // localized save button.
        Action<Form> sensitive = dialog => { Help.All<CheckBox>(dialog).Single(box => box.Text == Lang.T("sensitive")).Checked = true; Help.Fill(Lang.T("save"), "user-pw")(dialog); };
        // The message box that follows the secure dialog is read into shown and closed.
        Help.Answer(form, () => Help.Click(form, "secure"), sensitive, Help.Message(text => shown = text));
        var book = Help.Get<PdfBook>(form, "book");
        // "Sensitive" unticks every permission and, with no owner password given, makes one.
        Assert.StartsWith("own-", book.OwnerPassword);
        // The message shown ends with the generated owner password.
        Assert.EndsWith(book.OwnerPassword, shown);
        Assert.False(book.AllowPrint || book.AllowCopy || book.AllowEdit);
        // Sign first opens a file dialog, answered through Mono's combo box, then a password
        // prompt.
        Help.Answer(form, () => Help.Click(form, "sign"), Help.Pick(pfx), Help.Fill("OK", "cert-pw"));
        Help.Click(form, "save");
        Help.Call(form, "ApplyText");
        Assert.EndsWith(Lang.T("signedBy") + " Di Signer", Help.Status(form));
        // qpdf opens the saved file with the owner password and must report printing not allowed,
        // so the dialog's choices reached the file.
        Assert.Contains("print high resolution: not allowed", Help.Run("qpdf", $"--show-encryption --password={book.OwnerPassword} \"{path}\"").Output);
    }

    [Fact]
    public void CombineAppendsAndCompareListsTheDifferingPages()
    {
        var other = Help.Pdf("Alpha", "Beta");
        using var book = PdfBook.Open(Help.Pdf("Alpha", "Gamma"), null);
        // Books with the same page texts compare to an empty string.
        using (var same = PdfBook.Open(Help.Pdf("Alpha", "Gamma"), null)) Assert.Equal("", PdfBook.Compare(book, same));
        // Only differing pages are listed, numbered from 1, with the left book's text after "-"
        // and the right's after "+".
        using (var right = PdfBook.Open(other, null)) Assert.Equal("Page 2\n- Gamma\n+ Beta", PdfBook.Compare(book, right));
        // Import appends both pages of other after the book's own two.
        book.Import(other, null);
        Assert.Equal(4, book.PageCount);
        Assert.Contains("Beta", book.PageText(3));
    }

    [Fact]
    public void ExportWritesWordExcelAndPowerPoint()
    {
        using var book = PdfBook.Open(Help.Pdf("Exported words", "More"), null);
        string docx = Help.Temp("out.docx"), xlsx = Help.Temp("out.xlsx"), pptx = Help.Temp("out.pptx");
        PdfOffice.Word(book, docx);
        PdfOffice.Excel(book, xlsx);
        PdfOffice.PowerPoint(book, pptx);
        using (var word = WordprocessingDocument.Open(docx, false)) Assert.Contains("Exported words", word.MainDocumentPart!.Document.Body!.InnerText);
        using (var excel = SpreadsheetDocument.Open(xlsx, false)) Assert.Contains("Exported words", excel.WorkbookPart!.WorksheetParts.Single().Worksheet.InnerText);
        using var slides = PresentationDocument.Open(pptx, false);
        // One slide per page, each carrying exactly one image part.
        Assert.Equal(2, slides.PresentationPart!.SlideParts.Count());
        Assert.All(slides.PresentationPart.SlideParts, slide => Assert.Single(slide.ImageParts));
        // A deck without a slide master, layouts or sizes does not open.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(slides));
    }

    [Fact]
    public void ShareSavesFirstThenPutsTheFileOnTheClipboard()
    {
        var path = Help.Pdf("Shared");
        using var form = Help.Window(path, paid: true);
        Help.Click(form, "share");
        // Share saves the book to its source path, then puts that single path on the clipboard as
        // a file drop list.
        Assert.Equal(Lang.T("shareDone"), Help.Status(form));
        Assert.Equal(path, Clipboard.GetFileDropList().Cast<string>().Single());
    }
}
