/*
 * Tokenizes and parses PDF object syntax straight from a byte array, with Index as the single
 * cursor every method reads and advances. Skip passes whitespace and % comments. KeywordAhead
 * peeks at a keyword and always restores Index, so callers test with it and then consume with
 * Expect. ParseValue picks a node type from the first byte and recurses through ReadArray and
 * ReadDict, whose shared nesting count limits depth; ParseIndirect wraps it to read an id gen obj
 * header, an optional stream and endobj.
 */
using System.Globalization;
using System.Text;

namespace VelviVel;

internal sealed class PdfScan(byte[] data)
{
    /// <summary>
    /// Parse methods start at this position and leave it after what they consumed.
    /// </summary>
    public int Index;
    // Arrays and dictionaries nested deeper than MaxNesting are refused before the stack runs out.
    private const int MaxNesting = 512;
    private int nesting;
    // The file's object offsets by id, through which an indirect stream /Length is read.
    public Dictionary<int, (int Offset, int Gen)>? Offsets;

    public void Skip()
    {
        while (Index < data.Length)
        {
            var value = data[Index];
            // Whitespace here is NUL, tab, LF, CR and space; a % comment runs to the line end, and
            // the loop then consumes the break.
            if (value is 0 or 9 or 10 or 13 or 32) { Index++; continue; }
            if (value != '%') return;
            while (Index < data.Length && data[Index] is not (byte)'\n' and not (byte)'\r') Index++;
        }
    }

    public bool KeywordAhead(string word)
    {
        var old = Index;
        Skip();
        var ok = true;
        foreach (var ch in word)
        {
            if (Index >= data.Length || data[Index] != ch) { ok = false; break; }
            Index++;
        }
        if (ok && Index < data.Length)
        {
            var next = data[Index];
            // A match counts only when followed by end of data, whitespace or a delimiter, so true
            // is not found inside trueish, while R still matches in 3 0 R/Foo.
            if (next is not (32 or 13 or 10 or 9 or 60 or 62 or 91 or 93 or 40 or 47 or 37)) ok = false;
        }
        Index = old;
        return ok;
    }

    /// <summary>
    /// Matches bytes only, with no check on what follows; callers test with KeywordAhead first when
    /// a boundary matters.
    /// </summary>
    public void Expect(string word)
    {
        Skip();
        foreach (var ch in word)
        {
            if (Index >= data.Length || data[Index] != ch) throw new InvalidDataException("pdf-token");
            Index++;
        }
    }

    public int ReadInt()
    {
        var text = ReadWord();
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) throw new InvalidDataException("pdf-number");
        return value;
    }

    public string ReadWord()
    {
        Skip();
        var start = Index;
        while (Index < data.Length)
        {
            var value = data[Index];
            // Stops at whitespace, %, (, /, <, >, [ and ]; an empty word, as when the cursor sits
            // on a delimiter, throws pdf-word.
            if (value is 9 or 10 or 13 or 32 or 37 or 40 or 47 or 60 or 62 or 91 or 93) break;
            Index++;
        }
        if (start == Index) throw new InvalidDataException("pdf-word");
        return Encoding.ASCII.GetString(data, start, Index - start);
    }

    public PdfNode ParseIndirect(int offset, out int id, out int gen)
    {
        Index = offset;
        id = ReadInt();
        gen = ReadInt();
        Expect("obj");
        var body = ParseValue();
        if (body is PdfDict dict && KeywordAhead("stream")) ReadStream(dict);
        // A missing endobj is tolerated rather than treated as an error.
        if (KeywordAhead("endobj")) Expect("endobj");
        return body;
    }

    private void ReadStream(PdfDict dict)
    {
        Expect("stream");
        // One end-of-line after stream is skipped, CR, LF or both, so the data starts at its first
        // byte.
        if (Index < data.Length && data[Index] == (byte)'\r') Index++;
        if (Index < data.Length && data[Index] == (byte)'\n') Index++;
        var value = dict.Get("/Length");
        // An indirect /Length is read by parsing the referenced object with a separate scanner,
        // leaving this cursor alone; without Offsets or that id the reference stays and pdf-length
        // is thrown.
        if (value is PdfRef link && Offsets != null && Offsets.TryGetValue(link.Id, out var entry)) value = new PdfScan(data).ParseIndirect(entry.Offset, out _, out _);
        if (value is not PdfNum length || !int.TryParse(length.Raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var part)) throw new InvalidDataException("pdf-length");
        // The data is copied raw, with filters untouched, and must fit inside the file.
        if (part < 0 || Index + part > data.Length) throw new InvalidDataException("pdf-length");
        dict.Stream = new byte[part];
        Buffer.BlockCopy(data, Index, dict.Stream, 0, part);
        Index += part;
        Expect("endstream");
    }

    public PdfNode ParseValue()
    {
        Skip();
        if (Index >= data.Length) throw new InvalidDataException("pdf-end");
        var value = data[Index];
        if (value == (byte)'/') return new PdfName { Name = ReadName() };
        if (value == (byte)'(') return new PdfStr { Bytes = ReadLiteral() };
        if (value == (byte)'<')
        {
            if (Index + 1 < data.Length && data[Index + 1] == (byte)'<') return ReadDict();
            return new PdfStr { Bytes = ReadHex() };
        }
        if (value == (byte)'[') return ReadArray();
        if (KeywordAhead("true")) { Expect("true"); return new PdfBool { Value = true }; }
        if (KeywordAhead("false")) { Expect("false"); return new PdfBool { Value = false }; }
        if (KeywordAhead("null")) { Expect("null"); return new PdfNull(); }
        var text = ReadWord();
        // After an integer, a second integer and R make a reference, as in 5 0 R; otherwise Index
        // rewinds to just after the first number. In [5 0 6] the 5 stays a number, and in 5]
        // ReadWord throws on ] and the catch rewinds.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            var old = Index;
            try
            {
                if (int.TryParse(ReadWord(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var gen) && KeywordAhead("R"))
                {
                    Expect("R");
                    return new PdfRef { Id = id, Gen = gen };
                }
            }
            catch (InvalidDataException) { }
            Index = old;
        }
        // Any other word, including reals such as 1.5, is kept as a PdfNum holding its raw text.
        return new PdfNum { Raw = text };
    }

    private string ReadName()
    {
        Index++;
        var text = new StringBuilder("/");
        while (Index < data.Length)
        {
            var value = data[Index];
            if (value is 9 or 10 or 13 or 32 or 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93) break;
            // #xx is decoded to one char, so /A#20B becomes the name /A B; the leading slash is
            // part of the stored name.
            if (value == (byte)'#' && Index + 2 < data.Length)
            {
                text.Append((char)Convert.ToInt32(Encoding.ASCII.GetString(data, Index + 1, 2), 16));
                Index += 3;
            }
            else { text.Append((char)value); Index++; }
        }
        return text.ToString();
    }

    private byte[] ReadLiteral()
    {
        Index++;
        using var output = new MemoryStream();
        // depth counts unescaped parentheses, so balanced inner pairs stay in the string and only
        // the closing one that brings depth to 0 is dropped; an unclosed string ends at end of
        // data.
        var depth = 1;
        while (Index < data.Length && depth > 0)
        {
            var value = data[Index++];
            if (value == (byte)'\\' && Index < data.Length)
            {
                var next = data[Index++];
                switch (next)
                {
                    case (byte)'n': output.WriteByte(10); break;
                    case (byte)'r': output.WriteByte(13); break;
                    case (byte)'t': output.WriteByte(9); break;
                    case (byte)'b': output.WriteByte(8); break;
                    case (byte)'f': output.WriteByte(12); break;
                    default:
                        // Up to three octal digits make one byte, so \101 gives 65; other escaped
                        // bytes such as \( or \\ are written as themselves without touching depth.
                        if (next >= (byte)'0' && next <= (byte)'7')
                        {
                            var part = ((char)next).ToString();
                            var count = 0;
                            while (count < 2 && Index < data.Length && data[Index] >= (byte)'0' && data[Index] <= (byte)'7') { part += (char)data[Index++]; count++; }
                            output.WriteByte(Convert.ToByte(part, 8));
                        }
                        // A backslash at the end of a line continues the string: the line break is dropped.
                        else if (next == (byte)'\r') { if (Index < data.Length && data[Index] == (byte)'\n') Index++; }
                        else if (next != (byte)'\n') output.WriteByte(next);
                        break;
                }
                continue;
            }
            if (value == (byte)'(') depth++;
            if (value == (byte)')') { depth--; if (depth == 0) break; }
            output.WriteByte(value);
        }
        return output.ToArray();
    }

    private byte[] ReadHex()
    {
        Index++;
        var text = new StringBuilder();
        while (Index < data.Length && data[Index] != (byte)'>')
        {
            var value = data[Index++];
            if (value is not (9 or 10 or 13 or 32)) text.Append((char)value);
        }
        if (Index < data.Length && data[Index] == (byte)'>') Index++;
        // Whitespace is ignored and an odd digit count is padded with 0, so <ABC> gives bytes AB
        // and C0.
        if (text.Length % 2 == 1) text.Append('0');
        return Convert.FromHexString(text.ToString());
    }

    private PdfArray ReadArray()
    {
        // Arrays and dictionaries share one counter, so mixed nesting counts toward the same
        // limit.
        if (++nesting > MaxNesting) throw new InvalidDataException("pdf-depth");
        Index++;
        var array = new PdfArray();
        while (true)
        {
            Skip();
            if (Index < data.Length && data[Index] == (byte)']') { Index++; break; }
            array.Items.Add(ParseValue());
        }
        nesting--;
        return array;
    }

    private PdfDict ReadDict()
    {
        if (++nesting > MaxNesting) throw new InvalidDataException("pdf-depth");
        Index += 2;
        var dict = new PdfDict();
        while (true)
        {
            Skip();
            if (Index + 1 < data.Length && data[Index] == (byte)'>' && data[Index + 1] == (byte)'>') { Index += 2; break; }
            // Keys must be names, else pdf-key; entries are appended in order, so a repeated key
            // stays as a second entry.
            if (ParseValue() is not PdfName key) throw new InvalidDataException("pdf-key");
            dict.Items.Add((key.Name, ParseValue()));
        }
        nesting--;
        return dict;
    }
}
