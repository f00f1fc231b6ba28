/*
 * Wraps an editable PDFsharp document together with the settings used to protect and sign it on
 * save. Each edit draws onto a page through XGraphics or rearranges pages, then sets Dirty and
 * clears fresh. The next PlainBytes call therefore saves the document to a temporary file, caches
 * those bytes and reopens the document from them. Rendering with PDFtoImage and word extraction
 * with PdfPig both read those cached bytes. An encrypted source is first decrypted to a temporary
 * plain copy, which Dispose deletes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace VelviVel;

internal sealed class PdfBook : IDisposable
{
    public string Source = "";
    public PdfDocument Doc = new();
    /// <summary>
    /// When non-empty, Save encrypts with it; Open stores the password that decrypted the source,
    /// so a reopened encrypted file is protected again on save.
    /// </summary>
    public string UserPassword;
    /// <summary>
    /// Empty means Save reuses the user password as the owner password.
    /// </summary>
    public string OwnerPassword;
    public bool AllowPrint = true;
    public bool AllowCopy = true;
    public bool AllowEdit = true;
    /// <summary>
    /// Save signs only when both this path and CertPassword are non-empty.
    /// </summary>
    public string CertPath;
    public string CertPassword;
    /// <summary>
    /// Name from verifying the opened file, or from signing during Save; empty when neither
    /// produced one.
    /// </summary>
    public string Signer = "";
    /// <summary>
    /// Set by every edit and cleared only by a Save that completes.
    /// </summary>
    public bool Dirty;
    /// <summary>
    /// Path of the decrypted temporary copy of an encrypted source, deleted in Dispose.
    /// </summary>
    private string plain;
    /// <summary>
    /// Bytes from the last PlainBytes call; fresh says whether they still match Doc, and every edit
    /// sets it false.
    /// </summary>
    private byte[] cache;
    private bool fresh;

    public int PageCount => Doc.PageCount;

    /// <summary>
    /// Starts with one blank page and counts as unsaved, so closing it without saving can be
    /// detected through Dirty.
    /// </summary>
    public static PdfBook Create()
    {
        PdfGfx.Prepare();
        var book = new PdfBook { Doc = { Info = { Creator = "VelviVel" } } };
        book.AddBlank();
        book.Dirty = true;
        book.fresh = false;
        return book;
    }

    /// <summary>
    /// For an encrypted file, an empty password and a failed decrypt both throw the same
    /// "pdf-password" error. The signer check always reads the original path, not the decrypted
    /// copy.
    /// </summary>
    public static PdfBook Open(string path, string password)
    {
        PdfGfx.Prepare();
        var book = new PdfBook { Source = path };
        var work = path;
        if (PdfFile.IsEncrypted(path))
        {
            if (string.IsNullOrEmpty(password)) throw new InvalidDataException("pdf-password");
            var open = TempPdf();
            if (!PdfFile.Decrypt(path, open, password)) throw new InvalidDataException("pdf-password");
            book.plain = open;
            book.UserPassword = password;
            work = open;
            book.Signer = SignerOf(path, password);
        }
        else book.Signer = SignerOf(path, null);
        book.Doc = PdfReader.Open(work, PdfDocumentOpenMode.Modify);
        return book;
    }

    /// <summary>
    /// Yields bytes for rendering: the raw file when unencrypted, accepted only above 16 bytes,
    /// otherwise the decrypted content. On false, bytes still holds the raw file, and the temporary
    /// copy is removed even if decryption throws.
    /// </summary>
    public static bool CanRender(string path, string password, out byte[] bytes)
    {
        bytes = File.ReadAllBytes(path);
        if (!PdfFile.IsEncrypted(path)) return bytes.Length > 16;
        if (string.IsNullOrEmpty(password)) return false;
        var open = TempPdf();
        try
        {
            if (!PdfFile.Decrypt(path, open, password)) return false;
            bytes = File.ReadAllBytes(open);
            return true;
        }
        finally
        {
            TryDelete(open);
        }
    }

    public void AddBlank()
    {
        var page = Doc.AddPage();
        page.Width = XUnit.FromPoint(595);
        page.Height = XUnit.FromPoint(842);
        Dirty = true;
        fresh = false;
    }

    /// <summary>
    /// Coordinates are PDF coordinates converted by ToGfx; blank text returns early and leaves
    /// Dirty unchanged.
    /// </summary>
    public void DrawText(int pageIndex, double pdfX, double pdfY, string text, double size)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var page = PageAt(pageIndex);
        using var gfx = XGraphics.FromPdfPage(page);
        var font = PdfGfx.Font(size);
        var point = ToGfx(page, pdfX, pdfY);
        gfx.DrawString(text, font, XBrushes.Black, point, XStringFormats.TopLeft);
        Dirty = true;
        fresh = false;
    }

    /// <summary>
    /// Covers a word found by Words with a white box and writes the new text at its left edge;
    /// blank text changes nothing and returns false.
    /// </summary>
    public bool Replace(int pageIndex, PdfWord word, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var page = PageAt(pageIndex);
        using var gfx = XGraphics.FromPdfPage(page);
        // With FromTop, PdfPig's Top is flipped by the page height, e.g. 842 - 770 = 72 from the
        // top edge; otherwise Bottom is used unchanged.
        var y = PdfGfx.FromTop ? page.Height.Point - word.Top : word.Bottom;
        var pad = 1.0;
        // The box is 2 units wider and taller than the word so its edges are covered too.
        gfx.DrawRectangle(XBrushes.White, word.Left, y, word.Width + pad * 2, word.Height + pad * 2);
        // Font size is 80% of the word height with a floor of 8, e.g. a 12-high word gives 9.6.
        gfx.DrawString(text, PdfGfx.Font(Math.Max(8, word.Height * 0.8)), XBrushes.Black,
            new XPoint(word.Left, y), XStringFormats.TopLeft);
        Dirty = true;
        fresh = false;
        return true;
    }

    public void DrawImage(int pageIndex, string imagePath, double pdfX, double pdfY, double width, double height)
    {
        var page = PageAt(pageIndex);
        using var gfx = XGraphics.FromPdfPage(page);
        using var image = XImage.FromFile(imagePath);
        // Adding height turns the given lower-left corner into the top-left corner that DrawImage
        // expects.
        var point = ToGfx(page, pdfX, pdfY + height);
        gfx.DrawImage(image, point.X, point.Y, width, height);
        Dirty = true;
        fresh = false;
    }

    public void Stamp(int pageIndex, double pdfX, double pdfY, string label)
    {
        var page = PageAt(pageIndex);
        using var gfx = XGraphics.FromPdfPage(page);
        var font = PdfGfx.Font(14);
        var size = gfx.MeasureString(label, font);
        // The box is at least 80 by 28, otherwise the label size plus 16 across and 10 down,
        // leaving the 8 and 4 insets used below.
        var w = Math.Max(80, size.Width + 16);
        var h = Math.Max(28, size.Height + 10);
        // As with images, pdfX and pdfY name the box's lower-left corner.
        var point = ToGfx(page, pdfX, pdfY + h);
        gfx.DrawRectangle(XPens.DarkRed, XBrushes.White, point.X, point.Y, w, h);
        gfx.DrawString(label, font, XBrushes.DarkRed, new XPoint(point.X + 8, point.Y + 4), XStringFormats.TopLeft);
        Dirty = true;
        fresh = false;
    }

    public void Comment(int pageIndex, double pdfX, double pdfY, string text)
    {
        var page = PageAt(pageIndex);
        using var gfx = XGraphics.FromPdfPage(page);
        var font = PdfGfx.Font(10);
        // Allows 6 units per character, clamped to 80..220, e.g. 20 characters give 120; the note
        // is always 48 high.
        var w = Math.Min(220, Math.Max(80, text.Length * 6));
        var point = ToGfx(page, pdfX, pdfY + 48);
        gfx.DrawRectangle(XPens.Goldenrod, new XSolidBrush(XColor.FromArgb(255, 255, 236, 160)),
            point.X, point.Y, w, 48);
        gfx.DrawString(text, font, XBrushes.Black, new XRect(point.X + 6, point.Y + 4, w - 12, 40), XStringFormats.TopLeft);
        Dirty = true;
        fresh = false;
    }

    public void Rotate(int pageIndex, int degrees)
    {
        var page = PageAt(pageIndex);
        // Adds to the current rotation, e.g. 270 + 180 wraps to 90.
        page.Rotate = (page.Rotate + degrees) % 360;
        Dirty = true;
        fresh = false;
    }

    public void Delete(int pageIndex)
    {
        // A document must keep at least one page.
        if (Doc.PageCount <= 1) throw new InvalidDataException("pdf-last-page");
        Doc.Pages.RemoveAt(pageIndex);
        Dirty = true;
        fresh = false;
    }

    public void Move(int from, int to)
    {
        // Equal or out-of-range indexes are ignored and leave Dirty unchanged.
        if (from == to || from < 0 || to < 0 || from >= Doc.PageCount || to >= Doc.PageCount) return;
        Doc.Pages.MovePage(from, to);
        Dirty = true;
        fresh = false;
    }

    /// <summary>
    /// Appends every page of another file; an encrypted one goes through a temporary decrypted
    /// copy, deleted afterwards even on failure.
    /// </summary>
    public void Import(string path, string password)
    {
        var work = path;
        string open = null;
        if (PdfFile.IsEncrypted(path))
        {
            if (string.IsNullOrEmpty(password)) throw new InvalidDataException("pdf-password");
            open = TempPdf();
            if (!PdfFile.Decrypt(path, open, password)) throw new InvalidDataException("pdf-password");
            work = open;
        }
        try
        {
            using var other = PdfReader.Open(work, PdfDocumentOpenMode.Import);
            for (var i = 0; i < other.PageCount; i++)
                Doc.AddPage(other.Pages[i]);
            Dirty = true;
            fresh = false;
        }
        finally
        {
            if (open != null) TryDelete(open);
        }
    }

    /// <summary>
    /// Renders from the serialized bytes, so pending edits are first saved by PlainBytes; the page
    /// is encoded as PNG and loaded into a Bitmap.
    /// </summary>
    public Bitmap Render(int pageIndex, int dpi)
    {
        var bytes = PlainBytes();
        using var bitmap = PDFtoImage.Conversion.ToImage(bytes, pageIndex, options: new PDFtoImage.RenderOptions(Dpi: dpi));
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }

    public List<PdfWord> Words(int pageIndex)
    {
        var list = new List<PdfWord>();
        using var stream = new MemoryStream(PlainBytes());
        using var pig = PigDocument.Open(stream);
        // Out-of-range indexes give an empty list, and PdfPig numbers pages from 1, hence
        // pageIndex + 1.
        if (pageIndex < 0 || pageIndex >= pig.NumberOfPages) return list;
        foreach (var word in pig.GetPage(pageIndex + 1).GetWords())
        {
            if (string.IsNullOrWhiteSpace(word.Text)) continue;
            var box = word.BoundingBox;
            list.Add(new PdfWord
            {
                Text = word.Text,
                Left = box.Left,
                Bottom = box.Bottom,
                Right = box.Right,
                Top = box.Top
            });
        }
        return list;
    }

    public string PageText(int pageIndex) => string.Join(" ", Words(pageIndex).Select(item => item.Text));

    /// <summary>
    /// Pages are compared by extracted text, and a page missing from one book counts as empty. Each
    /// differing page gives "Page n", then "- " left and "+ " right text cut to 240 characters; the
    /// result is empty when every page matches.
    /// </summary>
    public static string Compare(PdfBook left, PdfBook right)
    {
        var lines = new List<string>();
        var count = Math.Max(left.PageCount, right.PageCount);
        for (var i = 0; i < count; i++)
        {
            var a = i < left.PageCount ? left.PageText(i) : "";
            var b = i < right.PageCount ? right.PageText(i) : "";
            if (a == b) continue;
            lines.Add("Page " + (i + 1));
            if (a.Length > 0) lines.Add("- " + Trim(a));
            if (b.Length > 0) lines.Add("+ " + Trim(b));
        }
        return lines.Count == 0 ? "" : string.Join("\n", lines);
    }

    /// <summary>
    /// Writes the plain bytes, then protects and signs only the second temporary copy. The target
    /// is written only by the final copy, so an earlier failure leaves it as it was. Source and
    /// Dirty change only after success.
    /// </summary>
    public void Save(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var open = TempPdf();
        var keep = TempPdf();
        // Both temporary copies, the plain one among them, are removed even when a step throws.
        try
        {
            File.WriteAllBytes(open, PlainBytes());
            File.Copy(open, keep, true);
            byte[] key = null;
            if (!string.IsNullOrEmpty(UserPassword))
            {
                var owner = string.IsNullOrEmpty(OwnerPassword) ? UserPassword : OwnerPassword;
                // Protect's returned key goes to Sign; without a user password it stays null.
                key = PdfFile.Protect(keep, UserPassword, owner, PdfAes.Flags(AllowPrint, AllowCopy, AllowEdit));
            }
            if (!string.IsNullOrEmpty(CertPath) && !string.IsNullOrEmpty(CertPassword))
                Signer = PdfSign.Sign(keep, CertPath, CertPassword, key);
            File.Copy(keep, path, true);
        }
        finally
        {
            TryDelete(open);
            TryDelete(keep);
        }
        Source = path;
        Dirty = false;
    }

    /// <summary>
    /// Serializes only when edits happened since the last call. Doc is disposed and reopened from
    /// the saved file, so any page object fetched earlier belongs to the old document; PageAt
    /// fetches pages afresh each time.
    /// </summary>
    public byte[] PlainBytes()
    {
        if (cache != null && fresh) return cache;
        var open = TempPdf();
        Doc.Save(open);
        cache = File.ReadAllBytes(open);
        Doc.Dispose();
        Doc = PdfReader.Open(open, PdfDocumentOpenMode.Modify);
        TryDelete(open);
        fresh = true;
        return cache;
    }

    public void Dispose()
    {
        Doc.Dispose();
        if (plain != null) TryDelete(plain);
    }

    private PdfPage PageAt(int index)
    {
        // The index is zero-based.
        if (index < 0 || index >= Doc.PageCount) throw new ArgumentOutOfRangeException(nameof(index));
        return Doc.Pages[index];
    }

    /// <summary>
    /// With FromTop, y is flipped by the page height, e.g. pdfY 760 on an 842-high page becomes 82.
    /// </summary>
    private static XPoint ToGfx(PdfPage page, double pdfX, double pdfY)
    {
        if (PdfGfx.FromTop) return new XPoint(pdfX, page.Height.Point - pdfY);
        return new XPoint(pdfX, pdfY);
    }

    private static string SignerOf(string path, string password)
    {
        return PdfSign.TryVerify(path, password, out var name) ? name : "";
    }

    private static string Trim(string text) => text.Length > 240 ? text[..240] : text;

    /// <summary>
    /// Each call gives a new unique name inside a shared temporary subfolder.
    /// </summary>
    private static string TempPdf()
    {
        var dir = Path.Combine(Path.GetTempPath(), "velvivel");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");
    }

    /// <summary>
    /// Failures are swallowed so cleanup never masks the original error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
