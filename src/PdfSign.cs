/*
 * Signs a PDF by appending an incremental update and checks such signatures afterwards. Sign
 * copies the first page and its parent, adds a hidden signature widget, signature dictionary and
 * catalog, then writes xref and trailer sections that chain back to the old xref. The signature
 * dictionary reserves a fixed-width /ByteRange and a zero-filled /Contents hole. Both are filled
 * in place after the full output exists, so no byte offset shifts. TryVerify rereads the last
 * /ByteRange, requires it to cover the whole file except that hole, and checks the CMS signature
 * over the covered bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VelviVel;

/// <summary>
/// เซ็น PDF แบบ PKCS7 detached (adbe.pkcs7.detached) โดยต่อท้ายไฟล์
/// เป็น incremental update และตรวจลายเซ็นที่มีอยู่
/// </summary>
internal static class PdfSign
{
    /// <summary>ที่ว่างของ /Contents <hex> — มีขนาดคงที่ก่อนยัดลายเซ็น</summary>
    const int Room = 16384;

    /// <summary>เซ็นไฟล์ PDF แล้วคืนชื่อผู้ลงนาม</summary>
    public static string Sign(string path, string certPath, string certPassword,
        byte[]? key)
    {
        // EphemeralKeySet keeps the private key in memory rather than in a key store. Exportable
        // lets the key be used for signing.
        var cert = new X509Certificate2(certPath, certPassword,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        if (!cert.HasPrivateKey) { throw new InvalidDataException("pdf-cert"); }
        var original = File.ReadAllBytes(path);
        var file = PdfFile.Load(path);
        if (file.Trailer.Get("/Root") is not PdfRef rootRef) { throw new InvalidDataException("pdf-root"); }
        if (file.Find(rootRef.Id)?.Body is not PdfDict root) { throw new InvalidDataException("pdf-root"); }
        // New ids start one past the highest existing id. For example, if the highest id is 10,
        // then sig is 11, widget is 12, page is 13 (when a page is found) and catalog is 14, and
        // /Size ends at 15.
        var size = file.Objects.Max(item => item.Id) + 1;
        var sigId = size++;
        var widId = size++;
        // page แรกถือ widget ของลายเซ็น
        var newPage = 0;
        var parentId = 0;
        PdfDict? pageDict = null, parentDict = null;
        if (root.Get("/Pages") is PdfRef pagesRef
            && file.Find(pagesRef.Id)?.Body is PdfDict rootPages)
        {
            var leaf = FirstPage(file, rootPages);
            if (leaf > 0)
            {
                newPage = size++;
                // The copy is written under a new id, and the parent's /Kids entry is repointed to
                // it. This means the original page object is never overwritten.
                pageDict = CloneDict((PdfDict)file.Find(leaf)!.Body);
                // The page's own parent, which may sit below the root, is written again under its
                // own id, so the rest of the page tree stays as it is.
                parentId = pageDict.Get("/Parent") is PdfRef parentRef ? parentRef.Id : pagesRef.Id;
                pageDict.Set("/Parent", new PdfRef { Id = parentId, Gen = 0 });
                // /Annots ของ page ทำสำเนาใหม่แล้วเพิ่ม widget
                var pageAnnots = Resolve(file, pageDict.Get("/Annots")) as PdfArray;
                var newAnnots = pageAnnots != null
                    ? CloneArray(pageAnnots) : new PdfArray();
                newAnnots.Items.Add(new PdfRef { Id = widId, Gen = 0 });
                pageDict.Set("/Annots", newAnnots);
                parentDict = CloneDict((PdfDict)file.Find(parentId)!.Body);
                // /Kids is copied, with the new page in the old page's place
                if (parentDict.Get("/Kids") is PdfArray kids)
                {
                    var newKids = CloneArray(kids);
                    var at = newKids.Items.FindIndex(item => item is PdfRef kid && kid.Id == leaf);
                    if (at >= 0)
                    { newKids.Items[at] = new PdfRef { Id = newPage, Gen = 0 }; }
                    parentDict.Set("/Kids", newKids);
                }
            }
        }
        // Catalog: its /Pages stays, as the rewritten parent keeps its id. The form keeps its
        // fields and gains the signature's.
        var catalog = CloneDict(root);
        var acroForm = Resolve(file, root.Get("/AcroForm")) is PdfDict form ? CloneDict(form) : new PdfDict();
        acroForm.Set("/SigFlags", new PdfNum { Raw = "3" });
        // Existing fields are kept and the signature widget is appended, so earlier form fields
        // and signatures stay listed.
        var fields = Resolve(file, acroForm.Get("/Fields")) is PdfArray had ? CloneArray(had) : new PdfArray();
        fields.Items.Add(new PdfRef { Id = widId, Gen = 0 });
        acroForm.Set("/Fields", fields);
        catalog.Set("/AcroForm", acroForm);
        var catId = size++;
        // widget field ลายเซ็น — Rect [0,0,0,0] ไม่วาดบนหน้า, /P คือ page แรก
        var widget = new PdfDict();
        // The widget doubles as the signature field. /FT /Sig makes it a field, /Subtype /Widget
        // makes it an annotation, and /V links it to the signature dictionary.
        widget.Set("/FT", new PdfName { Name = "/Sig" });
        widget.Set("/Type", new PdfName { Name = "/Annot" });
        widget.Set("/Subtype", new PdfName { Name = "/Widget" });
        // When a file key is given, strings are packed with it, since strings inside an encrypted
        // file are read back through that key.
        widget.Set("/T", Wrap(key, Encoding.ASCII.GetBytes("VelviVel")));
        widget.Set("/V", new PdfRef { Id = sigId, Gen = 0 });
        widget.Set("/F", new PdfNum { Raw = "4" });
        widget.Set("/Rect", new PdfArray { Items = new List<PdfNode>
        {
            new PdfNum { Raw = "0" }, new PdfNum { Raw = "0" },
            new PdfNum { Raw = "0" }, new PdfNum { Raw = "0" },
        } });
        if (newPage > 0) { widget.Set("/P", new PdfRef { Id = newPage, Gen = 0 }); }
        var reason = Wrap(key, Encoding.ASCII.GetBytes("VelviVel"));
        // PDF date string with a fixed UTC+7 offset. For example, 2 PM at that offset gives
        // D:…140000+07'00'.
        var signed = Wrap(key, Encoding.ASCII.GetBytes(
            "D:" + DateTimeOffset.Now.ToOffset(TimeSpan.FromHours(7))
                .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "+07'00'"));
        // ทุก object ใหม่ต้องลง xref ให้ครบ
        var offsets = new Dictionary<int, int>();
        using var appendix = new MemoryStream();
        // Writes one object and records its absolute file offset, meaning the original length plus
        // its position in the appendix, for the xref entry that points at "id 0 obj".
        void Obj(int id, PdfNode node)
        {
            appendix.WriteByte((byte)'\n');
            offsets[id] = original.Length + (int)appendix.Length;
            appendix.Write(Encoding.ASCII.GetBytes(
                id.ToString(CultureInfo.InvariantCulture) + " 0 obj\n"));
            PdfFile.WriteNode(appendix, node);
            appendix.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
        }
        if (pageDict != null && parentDict != null)
        {
            Obj(newPage, pageDict);
            Obj(parentId, parentDict);
        }
        Obj(widId, widget);
        var sig = new PdfDict();
        sig.Set("/Type", new PdfName { Name = "/Sig" });
        sig.Set("/Filter", new PdfName { Name = "/Adobe.PPKLite" });
        sig.Set("/SubFilter", new PdfName { Name = "/adbe.pkcs7.detached" });
        sig.Set("/Reason", reason);
        sig.Set("/M", signed);
        // Four ten-digit zero fields. The real values are later formatted with D10 into exactly
        // the same width, so patching them shifts nothing that follows.
        var byteRangeHint = "[" + string.Concat(Enumerable.Repeat('0', 10)) + " "
            + string.Concat(Enumerable.Repeat('0', 10)) + " "
            + string.Concat(Enumerable.Repeat('0', 10)) + " "
            + string.Concat(Enumerable.Repeat('0', 10)) + "]";
        // The hole holds Room bytes as hex, so 16384 bytes take 32768 hex characters, all zero
        // until the signature is known.
        var slot = new string('0', Room * 2);
        appendix.WriteByte((byte)'\n');
        offsets[sigId] = original.Length + (int)appendix.Length;
        appendix.Write(Encoding.ASCII.GetBytes(
            sigId.ToString(CultureInfo.InvariantCulture) + " 0 obj\n<<"));
        // The signature dictionary is written by hand rather than through Obj. This way /ByteRange
        // and /Contents land at positions whose offsets are known.
        foreach (var (name, value) in sig.Items)
        {
            appendix.Write(Encoding.ASCII.GetBytes(name + " "));
            PdfFile.WriteNode(appendix, value);
        }
        appendix.Write(Encoding.ASCII.GetBytes("/ByteRange " + byteRangeHint));
        // contentsPos points at the '<' of the hex string, so the first byte range ends just
        // before it.
        var contentsPos = original.Length + (int)appendix.Length + "/Contents ".Length;
        appendix.Write(Encoding.ASCII.GetBytes("/Contents <" + slot + ">"));
        appendix.Write(Encoding.ASCII.GetBytes(">>\nendobj\n"));
        Obj(catId, catalog);
        var xrefOffset = original.Length + (int)appendix.Length;
        var touched = new List<int>();
        // Each xref subsection lists a single object ("id 1"). Ids are sorted because subsections
        // are expected in ascending order.
        if (parentId > 0) { touched.Add(newPage); touched.Add(parentId); }
        touched.Add(widId); touched.Add(sigId); touched.Add(catId);
        appendix.Write(Encoding.ASCII.GetBytes("xref\n"));
        foreach (var id in touched.OrderBy(item => item))
        {
            appendix.Write(Encoding.ASCII.GetBytes(
                id.ToString(CultureInfo.InvariantCulture) + " 1\n"
                + offsets[id].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n"));
        }
        var trailer = new PdfDict();
        trailer.Set("/Size", new PdfNum { Raw = size.ToString(CultureInfo.InvariantCulture) });
        trailer.Set("/Root", new PdfRef { Id = catId, Gen = 0 });
        // /Prev chains this xref to the file's previous one, taken from the last startxref in the
        // original bytes.
        trailer.Set("/Prev", new PdfNum { Raw = StartOf(original).ToString(CultureInfo.InvariantCulture) });
        if (file.Trailer.Get("/Encrypt") is { } encrypt) { trailer.Set("/Encrypt", encrypt); }
        if (file.Trailer.Get("/ID") is PdfArray kept) { trailer.Set("/ID", kept); }
        appendix.Write(Encoding.ASCII.GetBytes("trailer\n"));
        PdfFile.WriteNode(appendix, trailer);
        appendix.Write(Encoding.ASCII.GetBytes("\nstartxref\n"
            + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n"));
        var bytes = appendix.ToArray();
        var output = new byte[original.Length + bytes.Length];
        Buffer.BlockCopy(original, 0, output, 0, original.Length);
        Buffer.BlockCopy(bytes, 0, output, original.Length, bytes.Length);
        // The search starts at the appendix, so any /ByteRange left in the original file by an
        // earlier signature is skipped.
        var brPos = IndexOf(output, Encoding.ASCII.GetBytes("/ByteRange ["), original.Length);
        // rangeEnd is the index of the closing '>', so the signed ranges exclude the whole "<hex>"
        // including both delimiters.
        var rangeEnd = contentsPos + 1 + slot.Length;
        var real = string.Join(" ",
            0.ToString("D10", CultureInfo.InvariantCulture),
            contentsPos.ToString("D10", CultureInfo.InvariantCulture),
            (rangeEnd + 1).ToString("D10", CultureInfo.InvariantCulture),
            (output.Length - (rangeEnd + 1)).ToString("D10", CultureInfo.InvariantCulture));
        var realBytes = Encoding.ASCII.GetBytes(real);
        Buffer.BlockCopy(realBytes, 0, output, brPos + "/ByteRange [".Length, realBytes.Length);
        // The covered bytes are everything before '<' followed by everything after '>'. This
        // matches the patched /ByteRange, which has already been written into output, so the
        // digest includes the real ranges.
        var tailLength = output.Length - (rangeEnd + 1);
        var covered = new byte[contentsPos + tailLength];
        Buffer.BlockCopy(output, 0, covered, 0, contentsPos);
        Buffer.BlockCopy(output, rangeEnd + 1, covered, contentsPos, tailLength);
        var cms = new SignedCms(new ContentInfo(covered), detached: true);
        // EndCertOnly embeds just the signer certificate. silent: true prevents any interactive
        // prompt when the key is accessed.
        cms.ComputeSignature(new CmsSigner(cert) { IncludeOption = X509IncludeOption.EndCertOnly }, silent: true);
        var packet = cms.Encode();
        // PDF เข้ารหัส → ห่อลายเซ็นด้วย key ของไฟล์
        if (key != null) { packet = PdfAes.Pack(key, packet); }
        // The packet is limited to Room bytes because each byte becomes two hex characters filling
        // the fixed slot. Packing with the file key adds to its size.
        if (packet.Length > Room) { throw new InvalidDataException("pdf-sig-room"); }
        // Trailing '0' padding keeps the hex string at its reserved length, so the file length and
        // the ranges stay valid.
        var hex = Encoding.ASCII.GetBytes(Convert.ToHexString(packet).PadRight(slot.Length, '0'));
        Buffer.BlockCopy(hex, 0, output, contentsPos + 1, hex.Length);
        File.WriteAllBytes(path, output);
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }

    /// <summary>ตรวจลายเซ็น + ว่า byte ที่ถูกเซ็น ยังเป็นไฟล์เดิม ไหม</summary>
    public static bool TryVerify(string path, string? password, out string name)
    {
        // name stays empty on every false return. Any exception during parsing, decoding or
        // signature checking is caught and returned as false.
        name = "";
        try
        {
            var data = File.ReadAllBytes(path);
            var key = Encoding.ASCII.GetBytes("/ByteRange [");
            // Only the last signature in the file is examined.
            var hit = LastOf(data, key);
            if (hit < 0) { return false; }
            var ranges = new int[4];
            var pos = hit + key.Length;
            for (var i = 0; i < 4; i++)
            {
                while (pos < data.Length && data[pos] == ' ') { pos++; }
                var start = pos;
                while (pos < data.Length && data[pos] >= '0' && data[pos] <= '9') { pos++; }
                // An empty digit run makes int.Parse throw, which ends in false.
                ranges[i] = int.Parse(Encoding.ASCII.GetString(data, start, pos - start),
                    CultureInfo.InvariantCulture);
            }
            var contentsKey = Encoding.ASCII.GetBytes("/Contents <");
            var contentsAt = IndexOf(data, contentsKey, hit);
            if (contentsAt < 0) { return false; }
            contentsAt += contentsKey.Length;
            var end = contentsAt;
            // end stops at the first '>', which is the closing delimiter of the hex string.
            while (end < data.Length && data[end] != '>') { end++; }
            // ByteRange ต้องครอบทั้งไฟล์ ยกเว้นเฉพาะ /Contents <hex>
            if (ranges[0] != 0 || ranges[1] != contentsAt - 1 || ranges[2] != end + 1
                || (long)ranges[2] + ranges[3] != data.Length)
            { return false; }
            var hex = Encoding.ASCII.GetString(data, contentsAt, end - contentsAt).Trim();
            // An odd-length hex string is completed with a trailing zero, as PDF hex strings are
            // read.
            if (hex.Length % 2 == 1) { hex += "0"; }
            // The zero padding after the DER packet stays in blob, so decoding must accept
            // trailing bytes.
            var blob = Convert.FromHexString(hex);
            byte[]? unlock = null;
            if (!string.IsNullOrEmpty(password))
            {
                // The file key is derived only when a password is supplied and the trailer's
                // /Encrypt references a dictionary that unlocks.
                var whole = PdfFile.Load(path);
                if (whole.Trailer.Get("/Encrypt") is PdfRef encryptRef
                    && whole.Find(encryptRef.Id)?.Body is PdfDict enc
                    && PdfAes.Unlock(enc, password, out var fileKey))
                { unlock = fileKey; }
            }
            // A packed blob begins with its random IV, which can start with 0x30 as CMS DER does,
            // so it is unpacked unless it reads as CMS as it stands.
            if (unlock != null && blob.Length >= 32 && blob.Length % 16 == 0
                && !IsCms(blob))
            { blob = PdfAes.Unpack(unlock, blob); }
            var covered = new byte[ranges[1] + ranges[3]];
            Buffer.BlockCopy(data, ranges[0], covered, 0, ranges[1]);
            Buffer.BlockCopy(data, ranges[2], covered, ranges[1], ranges[3]);
            var cms = new SignedCms(new ContentInfo(covered), detached: true);
            cms.Decode(blob);
            // Only the signature is checked, not the certificate chain, so self-signed
            // certificates from MakeCert pass.
            cms.CheckSignature(verifySignatureOnly: true);
            // The name comes from the first signer's embedded certificate, or is empty when none
            // is embedded.
            var signerCert = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
            name = signerCert == null
                ? "" : signerCert.GetNameInfo(X509NameType.SimpleName, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reports whether the bytes decode as CMS, without checking any signature.
    /// </summary>
    static bool IsCms(byte[] blob)
    {
        try { new SignedCms().Decode(blob); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>page แรก (ใน document order ตาม /Kids)</summary>
    static int FirstPage(PdfFile file, PdfDict pages)
    {
        // Only an inline /Kids array is walked. Otherwise the result is 0.
        if (pages.Get("/Kids") is not PdfArray kids) { return 0; }
        // Depth-first search in /Kids order, which skips non-references and objects that cannot be
        // found. It returns the first /Page id, or 0 when none exists anywhere below.
        foreach (var node in kids.Items)
        {
            if (node is not PdfRef reference) { continue; }
            if (file.Find(reference.Id)?.Body is not PdfDict item) { continue; }
            if (item.Get("/Type") is PdfName kind && kind.Name == "/Page") { return reference.Id; }
            if (item.Get("/Type") is PdfName pkind && pkind.Name == "/Pages")
            {
                var first = FirstPage(file, item);
                if (first > 0) { return first; }
            }
        }
        return 0;
    }

    /// <summary>สร้าง PFX แบบ self-signed สำหรับเซ็น PDF</summary>
    public static void MakeCert(string path, string password, string name)
    {
        // RSA 2048 with SHA-256 PKCS#1 v1.5. The certificate is valid from one day ago to two
        // years ahead, and its key usage is limited to digital signatures.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, false));
        var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
    }

    /// <summary>
    /// The clone is shallow. The entry list is new, but values and the stream are shared, so Set on
    /// the clone leaves the source untouched while nested nodes are not copied.
    /// </summary>
    static PdfDict CloneDict(PdfDict source)
    {
        var clone = new PdfDict();
        foreach (var (itemKey, itemValue) in source.Items) { clone.Items.Add((itemKey, itemValue)); }
        clone.Stream = source.Stream;
        return clone;
    }

    /// <summary>An indirect reference gives the object it names; any other value is itself.</summary>
    static PdfNode? Resolve(PdfFile file, PdfNode? node) =>
        node is PdfRef reference ? file.Find(reference.Id)?.Body : node;

    /// <summary>
    /// Shallow copy: adding items affects only the copy, and the elements are shared.
    /// </summary>
    static PdfArray CloneArray(PdfArray source)
    {
        return new PdfArray { Items = new List<PdfNode>(source.Items) };
    }

    /// <summary>
    /// Returns the offset written after the last "startxref", skipping CR, LF and spaces before the
    /// digits.
    /// </summary>
    static int StartOf(byte[] data)
    {
        var key = Encoding.ASCII.GetBytes("startxref");
        var at = LastOf(data, key) + key.Length;
        while (at < data.Length && data[at] is (byte)'\r' or (byte)'\n' or (byte)' ') { at++; }
        var start = at;
        while (at < data.Length && data[at] >= '0' && data[at] <= '9') { at++; }
        return int.Parse(Encoding.ASCII.GetString(data, start, at - start),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Naive forward byte search from the start index. Returns -1 when there is no match.
    /// </summary>
    static int IndexOf(byte[] data, byte[] needle, int from = 0)
    {
        for (var i = from; i + needle.Length <= data.Length; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            { if (data[i + j] != needle[j]) { match = false; break; } }
            if (match) { return i; }
        }
        return -1;
    }

    /// <summary>
    /// Backward search that returns the start of the last match, or -1.
    /// </summary>
    static int LastOf(byte[] data, byte[] needle)
    {
        for (var i = data.Length - needle.Length; i >= 0; i--)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            { if (data[i + j] != needle[j]) { match = false; break; } }
            if (match) { return i; }
        }
        return -1;
    }

    /// <summary>สตริงใน PDF — ห่อด้วย key เมื่อ PDF เข้ารหัส</summary>
    internal static PdfStr Wrap(byte[]? crypt, byte[] plain) =>
        new PdfStr { Bytes = crypt == null ? plain : PdfAes.Pack(crypt, plain) };
}
