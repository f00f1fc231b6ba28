/*
 * Checks PdfBook's password protection and signing in two ways: from the outside with the qpdf
 * command-line tool, and from the inside by reopening the files, including files that qpdf itself
 * encrypted. Secured builds the shared input, a one-page book saying "Secret page" with a user and
 * an owner password, three permission flags and, optionally, a signing certificate.
 * HashAndPackRules tests the PdfAes helpers directly.
 */
namespace VelviVel.Tests;

public class SecurityTests
{
    static string Secured(bool print, bool copy, bool edit, string cert = null)
    {
        var path = Help.Temp("secured.pdf");
        using var book = PdfBook.Open(Help.Pdf("Secret page"), null);
        book.UserPassword = "user-pw";
        book.OwnerPassword = "owner-pw";
        (book.AllowPrint, book.AllowCopy, book.AllowEdit) = (print, copy, edit);
        // The certificate password matches the one the signed test gives MakeCert.
        if (cert != null) (book.CertPath, book.CertPassword) = (cert, "cert-pw");
        book.Save(path);
        return path;
    }

    [Fact]
    public void SecuredBookOpensInQpdfWithEitherPasswordAndItsPermissions()
    {
        var path = Secured(print: true, copy: false, edit: false);
        Assert.True(PdfFile.IsEncrypted(path));
        var user = Help.Run("qpdf", $"--show-encryption --password=user-pw \"{path}\"");
        Assert.Equal(0, user.Code);
        // R = 6 is the revision of the PDF standard security handler used for AES-256 encryption.
        Assert.Contains("R = 6", user.Output);
        // print true shows as high-resolution printing allowed; copy false and edit false show as
        // extract and modify not allowed.
        Assert.Contains("print high resolution: allowed", user.Output);
        Assert.Contains("extract for any purpose: not allowed", user.Output);
        Assert.Contains("modify anything: not allowed", user.Output);
        // The owner password is recognised as the owner's, and a wrong one is refused.
        Assert.Contains("Supplied password is owner password", Help.Run("qpdf", $"--show-encryption --password=owner-pw \"{path}\"").Output);
        Assert.Contains("Incorrect password", Help.Run("qpdf", $"--show-encryption --password=wrong \"{path}\"").Output);
    }

    [Fact]
    public void OpenTakesEitherPasswordAndRefusesAWrongOrMissingOne()
    {
        var path = Secured(true, true, true);
        foreach (var password in new[] { "user-pw", "owner-pw" })
            using (var book = PdfBook.Open(path, password))
                Assert.Contains("Secret page", book.PageText(0));
        // A wrong password and none at all both give InvalidDataException with the message
        // pdf-password.
        Assert.Equal("pdf-password", Assert.Throws<InvalidDataException>(() => PdfBook.Open(path, "wrong")).Message);
        Assert.Equal("pdf-password", Assert.Throws<InvalidDataException>(() => PdfBook.Open(path, null)).Message);
    }

    [Fact]
    public void OpensAFileThatQpdfEncrypted()
    {
        var path = Help.Temp("qpdf.pdf");
        // The arguments set user password qu, owner password qo and a 256-bit key, with object
        // streams turned off.
        var result = Help.Run("qpdf", $"--object-streams=disable --encrypt qu qo 256 -- \"{Help.Pdf("From qpdf")}\" \"{path}\"");
        Assert.Equal(0, result.Code);
        using var book = PdfBook.Open(path, "qu");
        Assert.Contains("From qpdf", book.PageText(0));
        // In QDF mode qpdf writes each stream's /Length as an object of its own.
        var qdf = Help.Temp("qdf.pdf");
        Help.Run("qpdf", $"--qdf --object-streams=disable --encrypt qu qo 256 -- \"{Help.Pdf("From qdf")}\" \"{qdf}\"");
        using var fromQdf = PdfBook.Open(qdf, "qu");
        Assert.Contains("From qdf", fromQdf.PageText(0));
    }

    [Fact]
    public void SecuredAndSignedBookNamesItsSigner()
    {
        var pfx = Help.Temp("signer.pfx");
        PdfSign.MakeCert(pfx, "cert-pw", "Ann Signer");
        var path = Secured(true, true, true, pfx);
        // TryVerify reads the file with the user password and hands back the name given to
        // MakeCert.
        Assert.True(PdfSign.TryVerify(path, "user-pw", out var name));
        Assert.Equal("Ann Signer", name);
        using var book = PdfBook.Open(path, "user-pw");
        Assert.Equal("Ann Signer", book.Signer);
        Assert.Contains("Secret page", book.PageText(0));
        // qpdf exits 2 on errors; PDFsharp's own streams give it warnings only (3).
        Assert.NotEqual(2, Help.Run("qpdf", $"--check --password=user-pw \"{path}\"").Code);
    }

    [Fact]
    public void CombineAndCompareTakeAnEncryptedFileWithItsPassword()
    {
        var secured = Secured(true, true, true);
        using var book = PdfBook.Open(Help.Pdf("Secret page"), null);
        using (var other = PdfBook.Open(secured, "user-pw"))
            Assert.Equal("", PdfBook.Compare(book, other));
        // Import refuses the encrypted file without a password; with the owner password it appends
        // that file's page, making two pages.
        Assert.Throws<InvalidDataException>(() => book.Import(secured, null));
        book.Import(secured, "owner-pw");
        Assert.Equal(2, book.PageCount);
        Assert.Contains("Secret page", book.PageText(1));
    }

    [Fact]
    public void HashAndPackRules()
    {
        Assert.True(PdfAes.HashOk());
        var key = new byte[32];
        // Three bytes pack to 32.
        var packed = PdfAes.Pack(key, [1, 2, 3]);
        Assert.Equal(32, packed.Length);
        // A signature slot pads the packed value with zero bytes; unpacking ignores them.
        Assert.Equal(new byte[] { 1, 2, 3 }, PdfAes.Unpack(key, packed.Concat(new byte[64]).ToArray()));
        // Eight bytes unpack to an empty result.
        Assert.Empty(PdfAes.Unpack(key, new byte[8]));
        // With print only, the flags add 4 (print) and 2048 (high-quality print), the PDF
        // permission bits, to the base value; copy's 16 and modify's 8 stay clear.
        Assert.Equal(unchecked((int)0xFFFFF0C0) | 4 | 2048, PdfAes.Flags(true, false, false));
        // A dictionary holding only /R 4 does not unlock.
        Assert.False(PdfAes.Unlock(new PdfDict { Items = { ("/R", new PdfNum { Raw = "4" }) } }, "x", out _));
    }
}
