using System.Security.Cryptography;
using System.Text;

namespace VelviVel;

/// <summary>
/// The standard security handler of ISO 32000-2 at /V 5 /R 6: AES-256 with the SHA-2 password
/// hash (Algorithm 2.B), so that other PDF readers open what it writes.
/// </summary>
internal static class PdfAes
{
    /// <summary>
    /// The /P value: bits 7, 8 and 13 to 32 are always set; print sets bits 3 and 12, copy bits 5
    /// and 10, edit bits 4, 6, 9 and 11.
    /// </summary>
    public static int Flags(bool print, bool copy, bool edit)
    {
        var value = unchecked((int)0xFFFFF0C0);
        if (print) value |= 4 | 2048;
        if (copy) value |= 16 | 512;
        if (edit) value |= 8 | 32 | 256 | 1024;
        return value;
    }

    public static byte[] Build(string user, string owner, int permissions, out PdfDict dictionary)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // U and O each hold the hash, an 8-byte validation salt and an 8-byte key salt; the owner
        // hashes also take the 48 bytes of U.
        var userSalt = RandomNumberGenerator.GetBytes(16);
        var u = Hash(user, Slice(userSalt, 0, 8), []).Concat(userSalt).ToArray();
        var ue = Cipher(Hash(user, Slice(userSalt, 8, 16), []), key, CipherMode.CBC, true);
        var ownerSalt = RandomNumberGenerator.GetBytes(16);
        var o = Hash(owner, Slice(ownerSalt, 0, 8), u).Concat(ownerSalt).ToArray();
        var oe = Cipher(Hash(owner, Slice(ownerSalt, 8, 16), u), key, CipherMode.CBC, true);
        // Perms (Algorithm 10): P low-order first, 0xFF bytes, 'T' for encrypted metadata, "adb",
        // then four random bytes, encrypted with the file key.
        var perms = new byte[16];
        for (var i = 0; i < 8; i++) perms[i] = i < 4 ? (byte)(permissions >> (8 * i)) : (byte)0xFF;
        Encoding.ASCII.GetBytes("Tadb").CopyTo(perms, 8);
        RandomNumberGenerator.GetBytes(4).CopyTo(perms, 12);
        var filter = new PdfDict();
        filter.Set("/AuthEvent", new PdfName { Name = "/DocOpen" });
        filter.Set("/CFM", new PdfName { Name = "/AESV3" });
        filter.Set("/Length", new PdfNum { Raw = "32" });
        var filters = new PdfDict();
        filters.Set("/StdCF", filter);
        dictionary = new PdfDict();
        dictionary.Set("/Filter", new PdfName { Name = "/Standard" });
        dictionary.Set("/V", new PdfNum { Raw = "5" });
        dictionary.Set("/R", new PdfNum { Raw = "6" });
        dictionary.Set("/Length", new PdfNum { Raw = "256" });
        dictionary.Set("/CF", filters);
        dictionary.Set("/StmF", new PdfName { Name = "/StdCF" });
        dictionary.Set("/StrF", new PdfName { Name = "/StdCF" });
        dictionary.Set("/U", new PdfStr { Bytes = u });
        dictionary.Set("/UE", new PdfStr { Bytes = ue });
        dictionary.Set("/O", new PdfStr { Bytes = o });
        dictionary.Set("/OE", new PdfStr { Bytes = oe });
        dictionary.Set("/P", new PdfNum { Raw = permissions.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        dictionary.Set("/Perms", new PdfStr { Bytes = Cipher(key, perms, CipherMode.ECB, true) });
        return key;
    }

    public static bool Unlock(PdfDict dictionary, string password, out byte[] key)
    {
        key = [];
        if (dictionary.Get("/R") is not PdfNum { Raw: "6" }) return false;
        if (dictionary.Get("/U") is not PdfStr { Bytes.Length: >= 48 } u || dictionary.Get("/O") is not PdfStr { Bytes.Length: >= 48 } o) return false;
        var user = Slice(u.Bytes, 0, 48);
        // The owner password is tried first, then the user password (Algorithm 2.A).
        if (Hash(password, Slice(o.Bytes, 32, 40), user).SequenceEqual(Slice(o.Bytes, 0, 32)) && dictionary.Get("/OE") is PdfStr { Bytes.Length: 32 } oe)
        {
            key = Cipher(Hash(password, Slice(o.Bytes, 40, 48), user), oe.Bytes, CipherMode.CBC, false);
            return true;
        }
        if (Hash(password, Slice(user, 32, 40), []).SequenceEqual(Slice(user, 0, 32)) && dictionary.Get("/UE") is PdfStr { Bytes.Length: 32 } ue)
        {
            key = Cipher(Hash(password, Slice(user, 40, 48), []), ue.Bytes, CipherMode.CBC, false);
            return true;
        }
        return false;
    }

    public static PdfNode Transform(PdfNode node, byte[] key, bool encrypt)
    {
        switch (node)
        {
            case PdfStr item:
                return new PdfStr { Bytes = encrypt ? Pack(key, item.Bytes) : Unpack(key, item.Bytes) };
            case PdfArray item:
                return new PdfArray { Items = item.Items.Select(value => Transform(value, key, encrypt)).ToList() };
            case PdfDict item:
                var dict = new PdfDict { Items = item.Items.Select(pair => (pair.Key, Transform(pair.Value, key, encrypt))).ToList() };
                if (item.Stream != null) dict.Stream = encrypt ? Pack(key, item.Stream) : Unpack(key, item.Stream);
                return dict;
            default:
                return node;
        }
    }

    /// <summary>
    /// A random 16-byte IV followed by AES-256-CBC with PKCS#7 padding.
    /// </summary>
    public static byte[] Pack(byte[] key, byte[] plain)
    {
        using var aes = Make(key, CipherMode.CBC, PaddingMode.PKCS7);
        aes.IV = RandomNumberGenerator.GetBytes(16);
        using var encryptor = aes.CreateEncryptor();
        return aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
    }

    /// <summary>
    /// Never throws: zero bytes padded after the last block (a signature slot) are left out, and
    /// padding that does not check is kept as data.
    /// </summary>
    public static byte[] Unpack(byte[] key, byte[] packed)
    {
        var end = packed.Length;
        while (end > 0 && packed[end - 1] == 0) end--;
        end = Math.Min(packed.Length - packed.Length % 16, (end + 15) / 16 * 16);
        if (end < 32) return [];
        using var aes = Make(key, CipherMode.CBC, PaddingMode.None);
        aes.IV = Slice(packed, 0, 16);
        using var decryptor = aes.CreateDecryptor();
        var plain = decryptor.TransformFinalBlock(packed, 16, end - 16);
        var pad = plain[plain.Length - 1];
        if (pad is < 1 or > 16 || plain.Skip(plain.Length - pad).Any(value => value != pad)) return plain;
        return Slice(plain, 0, plain.Length - pad);
    }

    /// <summary>
    /// Known answer: the user password hash and validation salt of a file that qpdf encrypted with
    /// AES-256 and the user password "velvivel-user".
    /// </summary>
    public static bool HashOk() =>
        Hash("velvivel-user", Convert.FromHexString("c3f958efd7a18acd"), [])
            .SequenceEqual(Convert.FromHexString("e77ce690fb85931f0b9541b35ab63ab50556c12d94da1bd3c66e3cc1623706bb"));

    /// <summary>
    /// Algorithm 2.B: the password, up to 127 UTF-8 bytes, hashed with the salt and the user key
    /// (empty for user passwords) over at least 64 rounds of AES-128 and SHA-256/384/512.
    /// </summary>
    private static byte[] Hash(string password, byte[] salt, byte[] userKey)
    {
        var secret = Encoding.UTF8.GetBytes(password ?? "");
        if (secret.Length > 127) secret = Slice(secret, 0, 127);
        byte[] k;
        using (var sha = SHA256.Create()) k = sha.ComputeHash(secret.Concat(salt).Concat(userKey).ToArray());
        var e = Array.Empty<byte>();
        for (var round = 0; round < 64 || e[e.Length - 1] > round - 32; round++)
        {
            var block = secret.Concat(k).Concat(userKey).ToArray();
            var k1 = new byte[block.Length * 64];
            for (var i = 0; i < 64; i++) block.CopyTo(k1, i * block.Length);
            using (var aes = Make(Slice(k, 0, 16), CipherMode.CBC, PaddingMode.None))
            {
                aes.IV = Slice(k, 16, 32);
                using var encryptor = aes.CreateEncryptor();
                e = encryptor.TransformFinalBlock(k1, 0, k1.Length);
            }
            var sum = 0;
            for (var i = 0; i < 16; i++) sum += e[i];
            using HashAlgorithm next = (sum % 3) switch { 0 => SHA256.Create(), 1 => SHA384.Create(), _ => SHA512.Create() };
            k = next.ComputeHash(e);
        }
        return Slice(k, 0, 32);
    }

    /// <summary>
    /// AES-256 without padding and with a zero IV, as UE, OE and Perms use it.
    /// </summary>
    private static byte[] Cipher(byte[] key, byte[] data, CipherMode mode, bool encrypt)
    {
        using var aes = Make(key, mode, PaddingMode.None);
        aes.IV = new byte[16];
        using var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        return transform.TransformFinalBlock(data, 0, data.Length);
    }

    private static byte[] Slice(byte[] data, int start, int end)
    {
        var part = new byte[end - start];
        Array.Copy(data, start, part, 0, part.Length);
        return part;
    }

    private static Aes Make(byte[] key, CipherMode mode, PaddingMode padding)
    {
        var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = mode;
        aes.Padding = padding;
        return aes;
    }
}
