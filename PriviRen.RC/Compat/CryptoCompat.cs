// Compat: cryptography members of newer .NET that .NET Framework 4.8 lacks, named exactly as the
// API they stand for.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PriviRen.RC.Compat;

internal static class CryptoCompat
{
    extension(HMACSHA256)
    {
        /// <summary>HMAC-SHA256 of <paramref name="source"/> under <paramref name="key"/>.</summary>
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source);
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        /// <summary>PBKDF2 with the given hash: <paramref name="outputLength"/> bytes.</summary>
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }

        /// <summary>PBKDF2 of a UTF-8 password with the given hash.</summary>
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength) =>
            Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm, outputLength);
    }

    extension(PublicKey key)
    {
        /// <summary>The key as a DER SubjectPublicKeyInfo: its algorithm identifier (OID and
        /// parameters) and the key bits.</summary>
        public byte[] ExportSubjectPublicKeyInfo()
        {
            byte[] oid = Der(0x06, EncodeOid(key.Oid.Value!));
            byte[] parameters = key.EncodedParameters?.RawData is { Length: > 0 } p ? p : new byte[] { 0x05, 0x00 };
            byte[] algorithm = Der(0x30, Concat(oid, parameters));
            byte[] bits = Der(0x03, Concat(new byte[] { 0x00 }, key.EncodedKeyValue.RawData));
            return Der(0x30, Concat(algorithm, bits));
        }
    }

    private const string EcPublicKey = "1.2.840.10045.2.1";

    extension(ECDsa key)
    {
        /// <summary>The public key as a DER SubjectPublicKeyInfo (id-ecPublicKey, named curve,
        /// uncompressed point).</summary>
        public byte[] ExportSubjectPublicKeyInfo()
        {
            ECParameters p = key.ExportParameters(false);
            Oid curve = p.Curve.Oid;
            byte[] algorithm = Der(0x30, Concat(Der(0x06, EncodeOid(EcPublicKey)),
                                                Der(0x06, EncodeOid(curve.Value ?? new Oid(curve.FriendlyName).Value!))));
            byte[] point = Concat(new byte[] { 0x00, 0x04 }, Concat(p.Q.X!, p.Q.Y!));
            return Der(0x30, Concat(algorithm, Der(0x03, point)));
        }

        /// <summary>Imports the public key of a DER SubjectPublicKeyInfo of a named-curve EC key;
        /// <paramref name="bytesRead"/> is the length of that structure.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            AsnDecoder.ReadSequence(source, AsnEncodingRules.DER, out int spkiOffset, out int spkiLength, out bytesRead);
            ReadOnlySpan<byte> spki = source.Slice(spkiOffset, spkiLength);
            AsnDecoder.ReadSequence(spki, AsnEncodingRules.DER, out int algOffset, out int algLength, out int algRead);
            ReadOnlySpan<byte> alg = spki.Slice(algOffset, algLength);
            if (AsnDecoder.ReadObjectIdentifier(alg, AsnEncodingRules.DER, out int oidRead) != EcPublicKey)
                throw new CryptographicException("The key is not an EC public key.");
            string curve = AsnDecoder.ReadObjectIdentifier(alg.Slice(oidRead), AsnEncodingRules.DER, out _);
            byte[] point = AsnDecoder.ReadBitString(spki.Slice(algRead), AsnEncodingRules.DER, out _, out _);
            if (point.Length % 2 != 1 || point[0] != 0x04)
                throw new CryptographicException("Only uncompressed EC points are supported.");
            int n = point.Length / 2;
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.CreateFromValue(curve),
                Q = new ECPoint { X = point.AsSpan(1, n).ToArray(), Y = point.AsSpan(1 + n, n).ToArray() },
            });
        }
    }

    private static byte[] EncodeOid(string dotted)
    {
        string[] parts = dotted.Split('.');
        var body = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
        for (int i = 2; i < parts.Length; i++)
        {
            ulong v = ulong.Parse(parts[i]);
            var chunk = new Stack<byte>();
            chunk.Push((byte)(v & 0x7F));
            while ((v >>= 7) != 0) chunk.Push((byte)(0x80 | (v & 0x7F)));
            body.AddRange(chunk);
        }
        return body.ToArray();
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        var b = new List<byte> { tag };
        int n = content.Length;
        if (n < 0x80) b.Add((byte)n);
        else
        {
            var len = new Stack<byte>();
            while (n > 0) { len.Push((byte)(n & 0xFF)); n >>= 8; }
            b.Add((byte)(0x80 | len.Count));
            b.AddRange(len);
        }
        b.AddRange(content);
        return b.ToArray();
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }
}
