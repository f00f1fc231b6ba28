/*
 * Checks the low-level PDF layer. PdfScan parses one value from ASCII text and PdfFile.WriteNode
 * writes one back. PdfFile.Load and Save round-trip a file made by Help.Pdf, and refusals are told
 * apart by their InvalidDataException message.
 */
using System.Text;

namespace VelviVel.Tests;

public class FileTests
{
    static PdfNode Parse(string text) => new PdfScan(Encoding.ASCII.GetBytes(text)).ParseValue();

    static string Write(PdfNode node)
    {
        using var output = new MemoryStream();
        PdfFile.WriteNode(output, node);
        return Encoding.ASCII.GetString(output.ToArray());
    }

    [Fact]
    public void NamesWithEscapedBytesSurviveARoundTrip()
    {
        // The key /N appears twice: the write below shows both entries kept, while Get answers the
        // later value "6".
        var dict = (PdfDict)Parse("<</FontName /ABC+Segoe#20WP /Kids [3 0 R] /N 5 /N 6>>");
        Assert.Equal("/ABC+Segoe WP", ((PdfName)dict.Get("/FontName")).Name);
        Assert.Equal(3, ((PdfRef)((PdfArray)dict.Get("/Kids")).Items[0]).Id);
        Assert.Equal("6", ((PdfNum)dict.Get("/N")).Raw);
        // The space in the name is escaped again as #20 on output, and each dict entry follows the
        // previous value with no separating space.
        Assert.Equal("<</FontName /ABC+Segoe#20WP/Kids [3 0 R]/N 5/N 6>>", Write(dict));
    }

    [Fact]
    public void DeepNestingIsRefused()
    {
        Assert.IsType<PdfArray>(Parse(new string('[', 100) + new string(']', 100)));
        Assert.Equal("pdf-depth", Assert.Throws<InvalidDataException>(() => Parse(new string('[', 100000))).Message);
        Assert.Equal("pdf-key", Assert.Throws<InvalidDataException>(() => Parse("<<1 2>>")).Message);
    }

    [Fact]
    public void SavedObjectsLoadBack()
    {
        var path = Help.Pdf("Round trip");
        var file = PdfFile.Load(path);
        var copy = Help.Temp("copy.pdf");
        file.Save(copy);
        Assert.Equal(file.Objects.Count, PdfFile.Load(copy).Objects.Count);
        using var book = PdfBook.Open(copy, null);
        Assert.Contains("Round trip", book.PageText(0));
        // A header and one object, with no xref table or trailer after it, is refused with
        // pdf-xref.
        File.WriteAllBytes(copy, Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj\n<<>>\nendobj\n"));
        Assert.Equal("pdf-xref", Assert.Throws<InvalidDataException>(() => PdfFile.Load(copy)).Message);
    }
}
