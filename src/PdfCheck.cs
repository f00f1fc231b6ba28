/*
 * Runs the whole pipeline on files in a temporary folder: create, reopen, merge, encrypt and sign,
 * decrypt, read back, export to docx, verify and compare. The first failing check throws
 * InvalidDataException with a short code, and Stage holds the step reached. Probe also sets
 * PdfGfx.FromTop, which every later drawing call relies on.
 */
using System.IO.Compression;

namespace VelviVel;

internal static class PdfCheck
{
    /// <summary>
    /// Serves as user password, certificate password and the base of the owner password.
    /// </summary>
    public const string SamplePassword = "velvivel-check";
    public static string Stage = "";

    public static void Run()
    {
        Stage = "hash";
        if (!PdfAes.HashOk()) throw new InvalidDataException("hash");
        var dir = Path.Combine(Path.GetTempPath(), "velvivel");
        Directory.CreateDirectory(dir);
        var plain = Path.Combine(dir, "created.pdf");
        var other = Path.Combine(dir, "second.pdf");
        var merged = Path.Combine(dir, "merged.pdf");
        var encrypted = Path.Combine(dir, "encrypted.pdf");
        var docx = Path.Combine(dir, "out.docx");
        var pfx = Path.Combine(dir, "check.pfx");
        using (var book = PdfBook.Create())
        {
            book.DrawText(0, 72, 760, "VelviVel check", 18);
            book.Save(plain);
        }
        Stage = "probe";
        // Runs before any further drawing, since it decides the coordinate flip that later
        // DrawText calls use.
        Probe(plain);
        using (var book = PdfBook.Open(plain, null))
        {
            var text = book.PageText(0);
            if (!text.Contains("VelviVel", StringComparison.Ordinal) ||
                !text.Contains("check", StringComparison.Ordinal))
                throw new InvalidDataException("text");
            // The second file has two pages: the original one plus this new page.
            book.AddBlank();
            book.DrawText(1, 72, 760, "Page two", 16);
            book.Save(other);
        }
        Stage = "encrypt";
        using (var book = PdfBook.Open(plain, null))
        {
            book.Import(other, null);
            // The one-page file plus the two imported pages makes 3.
            if (book.PageCount != 3) throw new InvalidDataException("combine");
            book.UserPassword = SamplePassword;
            book.OwnerPassword = SamplePassword + "-owner";
            book.AllowPrint = false;
            book.AllowCopy = false;
            book.AllowEdit = false;
            PdfSign.MakeCert(pfx, SamplePassword, "VelviVel Check");
            book.CertPath = pfx;
            book.CertPassword = SamplePassword;
            book.Save(encrypted);
        }
        Stage = "encrypted-flag";
        if (!PdfFile.IsEncrypted(encrypted)) throw new InvalidDataException("encrypt");
        var open = Path.Combine(dir, "plain.pdf");
        Stage = "reject";
        // A wrong password must be rejected before the right one is tried.
        if (PdfFile.Decrypt(encrypted, open, "wrong-password")) throw new InvalidDataException("reject");
        Stage = "decrypt";
        if (!PdfFile.Decrypt(encrypted, open, SamplePassword)) throw new InvalidDataException("decrypt");
        Stage = "read-back";
        using (var book = PdfBook.Open(encrypted, SamplePassword))
        {
            if (!book.PageText(0).Contains("check", StringComparison.Ordinal))
                throw new InvalidDataException("roundtrip");
            PdfOffice.Word(book, docx);
        }
        // The exported document's main part must contain the text as well.
        using (var zip = ZipFile.OpenRead(docx))
        using (var reader = new StreamReader((zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("docx")).Open()))
        {
            if (!reader.ReadToEnd().Contains("check", StringComparison.Ordinal))
                throw new InvalidDataException("docx");
        }
        Stage = "verify";
        if (!PdfSign.TryVerify(encrypted, SamplePassword, out var signed) || signed.Length == 0)
            throw new InvalidDataException("sign");
        using (var left = PdfBook.Open(plain, null))
        using (var right = PdfBook.Open(other, null))
        {
            // Both files share page 1, but page 2 exists only on the right, so the result must not
            // be empty.
            if (PdfBook.Compare(left, right).Length == 0) throw new InvalidDataException("compare");
        }
        // The encrypted result is kept under a second name too; the other working files are
        // removed.
        File.Copy(encrypted, Path.Combine(dir, "pypdf-check.pdf"), true);
        TryDelete(plain);
        TryDelete(other);
        TryDelete(merged);
        TryDelete(open);
        TryDelete(docx);
        TryDelete(pfx);
    }

    private static void Probe(string path)
    {
        using var book = PdfBook.Open(path, null);
        var word = book.Words(0).FirstOrDefault(item => item.Text.Contains("VelviVel", StringComparison.Ordinal));
        if (word == null) throw new InvalidDataException("probe");
        // The text was drawn at PDF y 760. A Top above 700 means it landed near the top and
        // FromTop stays true; a Bottom below 140 means it was flipped, so FromTop becomes false.
        var topDown = word.Top > 700;
        var bottomUp = word.Bottom < 140;
        if (!topDown && !bottomUp) throw new InvalidDataException("origin");
        PdfGfx.FromTop = topDown;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
