/*
 * Drives the main window through Help's reflection helpers: they read private fields such as page,
 * index and zoom and the status text, and they click buttons by name. WindowTests cover the page
 * view's size and its pixel-to-point mapping, the paging and zoom limits, wrapping search,
 * printing to the default printer and the signer named in the status. DialogTests cover opening
 * files with and without a password, a file that is no PDF, and the about message.
 */
namespace VelviVel.Tests;

public class WindowTests
{
    [Fact]
    public void PageTakesTheImageSizeAndClicksMapToPagePoints()
    {
        using var form = Help.Window(Help.Pdf("View"));
        var page = Help.Get<PictureBox>(form, "page");
        Assert.Equal(page.Image.Size, page.Size);
        // 110 dpi: an A4 page is 595 x 842 points, 909 x 1286 pixels.
        Assert.Equal(909, page.Width);
        // ToPdf scales back and flips y from the bottom: pixel (454, 321) gives x = 454 × 72 / 110
        // ≈ 297.2 and y = 842 − 321 × 72 / 110 ≈ 631.9.
        var point = (PointF)Help.Call(form, "ToPdf", new Point(page.Width / 2, page.Height / 4));
        Assert.InRange(point.X, 296, 299);
        Assert.InRange(point.Y, 630, 633);
    }

    [Fact]
    public void PrevAndNextStayInTheBookAndZoomStaysBetween60And240()
    {
        using var form = Help.Window(Help.Pdf("One", "Two"));
        // Prev on the first page stays at 0, and the second next on a two-page book stays at index
        // 1.
        Help.Click(form, "prev");
        Assert.Equal(0, Help.Get<int>(form, "index"));
        Help.Click(form, "next");
        Help.Click(form, "next");
        Assert.Equal(1, Help.Get<int>(form, "index"));
        Assert.Equal(Lang.T("pageLabel") + " 2 / 2", Help.Status(form));
        for (var i = 0; i < 10; i++) Help.Click(form, "zoomIn");
        Assert.Equal(240, Help.Get<int>(form, "zoom"));
        // Width follows zoom as dots per inch: 595 × 240 / 72 ≈ 1983.
        Assert.Equal(1983, Help.Get<PictureBox>(form, "page").Width);
        for (var i = 0; i < 10; i++) Help.Click(form, "zoomOut");
        Assert.Equal(60, Help.Get<int>(form, "zoom"));
    }

    [Fact]
    public void SearchFindsTheNextPageWrappingRound()
    {
        using var form = Help.Window(Help.Pdf("apple", "banana", "apple pie"));
        var box = Help.Get<TextBox>(form, "search");
        // The match ignores case and starts after the current page, so from page 0 it lands on
        // "apple pie" at 2, then wraps round to 0.
        box.Text = "APPLE";
        Help.Click(form, "search");
        Assert.Equal(2, Help.Get<int>(form, "index"));
        Help.Click(form, "search");
        Assert.Equal(0, Help.Get<int>(form, "index"));
        box.Text = "cherry";
        Help.Click(form, "search");
        Assert.Equal(Lang.T("noText"), Help.Status(form));
        // A blank query leaves the page where it is: next moves to 1, and the search keeps it at
        // 1.
        box.Text = "  ";
        Help.Click(form, "next");
        Help.Click(form, "search");
        Assert.Equal(1, Help.Get<int>(form, "index"));
    }

    [Fact]
    public void PrintSendsTheCurrentPageToThePrinter()
    {
        // .ci/run gives the machine cups-pdf as its default printer; it writes each job to ~/PDF.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        Directory.CreateDirectory(folder);
        // Taken before printing, so the job's file is the one new name afterwards.
        var before = Directory.GetFiles(folder);
        using var form = Help.Window(Help.Pdf("One", "Two"));
        Help.Click(form, "next");
        Help.Answer(form, () => Help.Click(form, "print"), Help.Fill("OK"));
        // The spooler writes the file a while later; it is read once it is whole.
        int pages = 0, images = 0;
        // Up to 100 tries 300 ms apart; while the file is missing or half written, Single or
        // PdfPig throws, the error is dropped and the loop tries again.
        for (var i = 0; i < 100 && pages == 0; i++)
        {
            Thread.Sleep(300);
            try
            {
                using var copy = UglyToad.PdfPig.PdfDocument.Open(Directory.GetFiles(folder).Except(before).Single());
                (pages, images) = (copy.NumberOfPages, copy.GetPage(1).GetImages().Count());
            }
            catch (Exception) { }
        }
        // Only the current page is printed, and it arrives with at least one image on it.
        Assert.Equal(1, pages);
        Assert.NotEqual(0, images);
    }

    [Fact]
    public void StatusNamesTheSignerOfASignedFile()
    {
        var pfx = Help.Temp("status.pfx");
        PdfSign.MakeCert(pfx, "pw", "Bo Signer");
        var path = Help.Temp("signed.pdf");
        using (var book = PdfBook.Open(Help.Pdf("Signed"), null)) { book.CertPath = pfx; book.CertPassword = "pw"; book.Save(path); }
        using var form = Help.Window(path);
        // ApplyText rebuilds the status text, which then ends with signedBy and the certificate's
        // name.
        Help.Call(form, "ApplyText");
        Assert.EndsWith(Lang.T("signedBy") + " Bo Signer", Help.Status(form));
    }
}

public class DialogTests
{
    [Fact]
    public void OpenAsksThePasswordAndTellsAWrongOneFromAFileThatIsNoPdf()
    {
        var secured = Help.Temp("open.pdf");
        // Only a user password is set, so opening asks for it.
        using (var book = PdfBook.Open(Help.Pdf("Opened"), null)) { book.UserPassword = "pw"; book.Save(secured); }
        using var form = Help.Window(null);
        // A wrong password gives wrongPassword, and the right one opens the one-page file.
        Help.Answer(form, () => Help.Click(form, "open"), Help.Pick(secured), Help.Fill("OK", "bad"));
        Assert.Equal(Lang.T("wrongPassword"), Help.Status(form));
        Help.Answer(form, () => Help.Click(form, "open"), Help.Pick(secured), Help.Fill("OK", "pw"));
        Assert.Equal(Lang.T("pageLabel") + " 1 / 1", Help.Status(form));
        Help.Answer(form, () => Help.Click(form, "open"), Help.Pick(Help.Pdf("One", "Two")));
        Assert.Equal(Lang.T("pageLabel") + " 1 / 2", Help.Status(form));
        var text = Help.Temp("notes.pdf");
        File.WriteAllText(text, "no PDF here, only some words");
        // A text file gives readFail, not wrongPassword.
        Help.Answer(form, () => Help.Click(form, "open"), Help.Pick(text));
        Assert.Equal(Lang.T("readFail"), Help.Status(form));
    }

    [Fact]
    public void AboutShowsTheAboutText()
    {
        using var form = Help.Window(null);
        string shown = null;
        // The message text is captured through the callback, then compared with aboutBody.
        Help.Answer(form, () => Help.Click(form, "about"), Help.Message(text => shown = text));
        Assert.Equal(Lang.T("aboutBody"), shown);
    }
}
