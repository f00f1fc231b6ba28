/*
 * Reads a PDF that uses classic cross-reference tables into a flat list of numbered objects plus
 * the newest trailer, and writes such a list back as one file with a single new table. Load
 * follows the table chain back from the last startxref to collect object offsets, then lets
 * PdfScan parse each object. Decrypt and Protect load a file and pass every object body through
 * PdfAes.Transform. They then change the /Encrypt entry and its dictionary object, and write the
 * result through Save and WriteNode.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace VelviVel;

internal sealed class PdfFile
{
    public List<PdfObject> Objects = new();
    public PdfDict Trailer = new();
    /// <summary>
    /// Protect stores the key it built here; Decrypt sets it back to null.
    /// </summary>
    public byte[]? Key;

    public PdfObject? Find(int id) => Objects.FirstOrDefault(item => item.Id == id);

    public static PdfFile Load(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 16 || data.Length > 150_000_000) throw new InvalidDataException("pdf-size");
        // Only the newest trailer, the one startxref points to, is kept; older trailers reached
        // through /Prev just add object offsets.
        var trailer = TrailerAt(data, StartXref(data));
        var all = new Dictionary<int, (int Offset, int Gen)>();
        var seen = 0;
        var next = StartXref(data);
        // Sections come newest first, so an id keeps the first, newest offset seen for it; the
        // 32-section cap also ends a /Prev chain that loops back on itself.
        while (seen++ < 32)
        {
            var part = TrailerAt(data, next);
            foreach (var item in part.Entries) if (!all.ContainsKey(item.Key)) all[item.Key] = item.Value;
            if (part.Prev < 0) break;
            next = part.Prev;
        }
        var file = new PdfFile { Trailer = trailer.Trailer };
        foreach (var item in all.OrderBy(item => item.Key))
        {
            if (item.Value.Offset <= 0) continue;
            // A fresh scanner per object starts its nesting count at zero; Offsets lets it follow
            // a stream /Length given as a reference.
            var scan = new PdfScan(data) { Offsets = all };
            var body = scan.ParseIndirect(item.Value.Offset, out var id, out var gen);
            // An offset that leads to an object with another number is dropped rather than stored
            // under the wrong id.
            if (id != item.Key) continue;
            file.Objects.Add(new PdfObject { Id = id, Gen = gen, Body = body });
        }
        return file;
    }

    public void Save(string path)
    {
        var max = 0;
        foreach (var item in Objects) if (item.Id > max) max = item.Id;
        // Latin1 turns each escaped char into one byte, so the header is 15 bytes and the first
        // object written starts at offset 15.
        var header = Encoding.Latin1.GetBytes("%PDF-1.7\n%\xE2\xE3\xCF\xD3\n");
        using var body = new MemoryStream();
        var offsets = new int[max + 1];
        var gens = new int[max + 1];
        var used = new bool[max + 1];
        foreach (var item in Objects.OrderBy(item => item.Id))
        {
            if (item.Id <= 0 || item.Id > max) continue;
            // Table offsets are file positions, so the header length is added to the position
            // inside the body buffer.
            offsets[item.Id] = header.Length + (int)body.Length;
            gens[item.Id] = item.Gen;
            used[item.Id] = true;
            var head = Encoding.ASCII.GetBytes(item.Id.ToString(CultureInfo.InvariantCulture) + " " + item.Gen.ToString(CultureInfo.InvariantCulture) + " obj\n");
            body.Write(head);
            WriteNode(body, item.Body);
            body.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
        }
        // The new file has one complete table, so /Prev is dropped and /Size becomes the highest
        // id plus one: objects 1, 2 and 5 give a /Size of 6.
        Trailer.Items.RemoveAll(item => item.Key == "/Prev");
        Trailer.Set("/Size", new PdfNum { Raw = (max + 1).ToString(CultureInfo.InvariantCulture) });
        var xrefOffset = header.Length + (int)body.Length;
        using var table = new MemoryStream();
        table.Write(Encoding.ASCII.GetBytes("xref\n0 " + (max + 1).ToString(CultureInfo.InvariantCulture) + "\n"));
        // Every entry line is exactly 20 bytes; ids with no object become free entries, and entry
        // 0 heads the free list with generation 65535.
        table.Write(Encoding.ASCII.GetBytes("0000000000 65535 f \n"));
        for (var i = 1; i <= max; i++)
        {
            if (!used[i]) { table.Write(Encoding.ASCII.GetBytes("0000000000 00000 f \n")); continue; }
            table.Write(Encoding.ASCII.GetBytes(offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " " + gens[i].ToString("D5", CultureInfo.InvariantCulture) + " n \n"));
        }
        table.Write(Encoding.ASCII.GetBytes("trailer\n"));
        WriteNode(table, Trailer);
        // startxref points at the xref keyword, which is where TrailerAt expects an x when the
        // file is loaded again.
        table.Write(Encoding.ASCII.GetBytes("\nstartxref\n" + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n"));
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        output.Write(header);
        body.Position = 0;
        body.CopyTo(output);
        table.Position = 0;
        table.CopyTo(output);
    }

    public static bool IsEncrypted(string path)
    {
        // Only InvalidDataException becomes false; other exceptions from Load reach the caller.
        try { return Load(path).Trailer.Get("/Encrypt") is PdfRef; }
        catch (InvalidDataException) { return false; }
    }

    public static bool Decrypt(string source, string dest, string password)
    {
        var file = Load(source);
        // Without an /Encrypt reference the source is copied unchanged over dest and counted as
        // success.
        if (file.Trailer.Get("/Encrypt") is not PdfRef root) { File.Copy(source, dest, true); return true; }
        var dict = file.Find(root.Id)?.Body as PdfDict;
        // A missing or non-dictionary encryption object, or a password PdfAes.Unlock rejects,
        // returns false before anything is written.
        if (dict == null) return false;
        if (!PdfAes.Unlock(dict, password, out var key)) return false;
        // The encryption object is removed first so Transform never sees it.
        file.Objects.RemoveAll(item => item.Id == root.Id);
        foreach (var item in file.Objects) item.Body = PdfAes.Transform(item.Body, key, false);
        file.Trailer.Items.RemoveAll(item => item.Key == "/Encrypt");
        file.Key = null;
        file.Save(dest);
        return true;
    }

    public static byte[]? Protect(string path, string userPassword, string? ownerPassword, int permissions)
    {
        // An empty user password returns null and leaves the file untouched; an empty owner
        // password falls back to the user password.
        if (string.IsNullOrEmpty(userPassword)) return null;
        var file = Load(path);
        file.Trailer.Items.RemoveAll(item => item.Key == "/Encrypt");
        var key = PdfAes.Build(userPassword, string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword!, permissions, out var dictionary);
        // Bodies are transformed before the new dictionary is added, so it is written as Build
        // returned it, under the next id after the highest, or 1 for an empty file.
        foreach (var item in file.Objects) item.Body = PdfAes.Transform(item.Body, key, true);
        var id = file.Objects.Count == 0 ? 1 : file.Objects.Max(item => item.Id) + 1;
        file.Objects.Add(new PdfObject { Id = id, Gen = 0, Body = dictionary });
        file.Trailer.Set("/Encrypt", new PdfRef { Id = id, Gen = 0 });
        // An existing /ID array is kept; otherwise two equal random 16-byte strings are made, the
        // second a copy so the nodes share no array.
        if (file.Trailer.Get("/ID") is not PdfArray)
        {
            var bytes = RandomNumberGenerator.GetBytes(16);
            file.Trailer.Set("/ID", new PdfArray { Items = [new PdfStr{Bytes=bytes}, new PdfStr{Bytes=(byte[])bytes.Clone()}] });
        }
        file.Key = key;
        // The output replaces the input file at path.
        file.Save(path);
        return key;
    }

    private static int StartXref(byte[] data)
    {
        var word = Encoding.ASCII.GetBytes("startxref");
        var index = Last(data, word);
        if (index < 0) throw new InvalidDataException("pdf-xref");
        var at = index + word.Length;
        while (at < data.Length && (data[at] is (byte)' ' or (byte)'\n' or (byte)'\r' or (byte)'\t')) at++;
        var start = at;
        while (at < data.Length && data[at] >= (byte)'0' && data[at] <= (byte)'9') at++;
        if (start == at) throw new InvalidDataException("pdf-xref");
        return int.Parse(Encoding.ASCII.GetString(data, start, at - start), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses one classic section at pos: subsections of a first id and a count, each with count
    /// lines of offset, generation and kind, until the trailer keyword. Only n entries are kept, so
    /// subsection 4 2 fills ids 4 and 5. Anything not starting with x, such as a cross-reference
    /// stream, throws; Prev is -1 without an integer /Prev.
    /// </summary>
    private static (PdfDict Trailer, Dictionary<int, (int Offset, int Gen)> Entries, int Prev) TrailerAt(byte[] data, int pos)
    {
        if (pos < 0 || pos + 4 > data.Length) throw new InvalidDataException("pdf-xref");
        if (data[pos] != (byte)'x') throw new InvalidDataException("pdf-stream-xref");
        var scan = new PdfScan(data) { Index = pos };
        scan.Expect("xref");
        var entries = new Dictionary<int, (int Offset, int Gen)>();
        while (true)
        {
            scan.Skip();
            if (scan.KeywordAhead("trailer")) break;
            var first = scan.ReadInt();
            var count = scan.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var offset = scan.ReadInt();
                var gen = scan.ReadInt();
                scan.Skip();
                var kind = scan.ReadWord();
                if (kind == "n") entries[first + i] = (offset, gen);
            }
        }
        scan.Expect("trailer");
        if (scan.ParseValue() is not PdfDict trailer) throw new InvalidDataException("pdf-trailer");
        var prev = -1;
        if (trailer.Get("/Prev") is PdfNum value && int.TryParse(value.Raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) prev = parsed;
        return (trailer, entries, prev);
    }

    /// <summary>
    /// Searches backward, so the first hit is the last occurrence; -1 when there is none.
    /// </summary>
    private static int Last(byte[] data, byte[] needle)
    {
        for (var i = data.Length - needle.Length; i >= 0; i--)
        {
            var good = true;
            for (var j = 0; j < needle.Length; j++) if (data[i+j] != needle[j]) { good=false; break; }
            if (good) return i;
        }
        return -1;
    }

    /// <summary>
    /// Strings are always written as hex, so their bytes need no escaping; numbers keep their raw
    /// text.
    /// </summary>
    public static void WriteNode(Stream output, PdfNode node)
    {
        switch (node)
        {
            case PdfNull: output.Write(Encoding.ASCII.GetBytes("null")); break;
            case PdfBool item: output.Write(Encoding.ASCII.GetBytes(item.Value ? "true" : "false")); break;
            case PdfNum item: output.Write(Encoding.ASCII.GetBytes(item.Raw)); break;
            // PdfScan decodes #xx in names, so spaces, delimiters and other bytes are escaped again.
            case PdfName item: output.Write(Encoding.ASCII.GetBytes("/" + string.Concat(item.Name.Skip(1).Select(ch => ch > ' ' && ch < 127 && "#()<>[]{}/%".IndexOf(ch) < 0 ? ch.ToString() : "#" + ((int)ch).ToString("X2", CultureInfo.InvariantCulture))))); break;
            case PdfRef item: output.Write(Encoding.ASCII.GetBytes(item.Id.ToString(CultureInfo.InvariantCulture) + " " + item.Gen.ToString(CultureInfo.InvariantCulture) + " R")); break;
            case PdfStr item: output.Write(Encoding.ASCII.GetBytes("<" + Convert.ToHexString(item.Bytes) + ">")); break;
            case PdfArray item:
                output.Write(Encoding.ASCII.GetBytes("["));
                for (var i = 0; i < item.Items.Count; i++) { if (i > 0) output.WriteByte((byte)' '); WriteNode(output,item.Items[i]); }
                output.Write(Encoding.ASCII.GetBytes("]")); break;
            case PdfDict item:
                // /Length is reset on the node itself to the Stream byte count, so it matches the
                // bytes written after the dictionary.
                if (item.Stream != null) item.Set("/Length", new PdfNum { Raw = item.Stream.Length.ToString(CultureInfo.InvariantCulture) });
                output.Write(Encoding.ASCII.GetBytes("<<"));
                foreach (var pair in item.Items) { output.Write(Encoding.ASCII.GetBytes(pair.Key)); output.WriteByte((byte)' '); WriteNode(output, pair.Value); }
                output.Write(Encoding.ASCII.GetBytes(">>"));
                if (item.Stream != null) { output.Write(Encoding.ASCII.GetBytes("\nstream\n")); output.Write(item.Stream); output.Write(Encoding.ASCII.GetBytes("\nendstream")); }
                break;
        }
    }
}
