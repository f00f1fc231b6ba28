/*
 * Tree of PDF values: each node class holds one value kind, PdfDict adds optional stream bytes,
 * and PdfObject pairs a body with its object number and generation.
 */
namespace VelviVel;

internal abstract class PdfNode
{
}

internal sealed class PdfNum : PdfNode
{
    public string Raw = "0";
}

internal sealed class PdfName : PdfNode
{
    public string Name = "/";
}

internal sealed class PdfRef : PdfNode
{
    public int Id;
    public int Gen;
}

internal sealed class PdfStr : PdfNode
{
    public byte[] Bytes = Array.Empty<byte>();
}

internal sealed class PdfArray : PdfNode
{
    public List<PdfNode> Items = new();
}

internal sealed class PdfDict : PdfNode
{
    /// <summary>
    /// An ordered list: Get searches from the end so the last duplicate key wins, and Set removes
    /// all earlier entries and appends, moving the key to the end.
    /// </summary>
    public List<(string Key, PdfNode Value)> Items = new();
    public byte[] Stream;

    public PdfNode Get(string key)
    {
        for (var i = Items.Count - 1; i >= 0; i--)
            if (Items[i].Key == key) return Items[i].Value;
        return null;
    }

    public void Set(string key, PdfNode value)
    {
        Items.RemoveAll(item => item.Key == key);
        Items.Add((key, value));
    }
}

internal sealed class PdfBool : PdfNode
{
    public bool Value;
}

internal sealed class PdfNull : PdfNode
{
}

internal sealed class PdfObject
{
    public int Id;
    public int Gen;
    public PdfNode Body = new PdfNull();
}
