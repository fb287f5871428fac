using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PriviRen.RC.Crypto;

/// <summary>
/// The mutual pinned-key proof that opens every direct lane, and the AES-256-GCM stream it leaves.
/// Each side holds a long-lived ECDSA P-256 identity; the caller pins the peer's SPKI afterwards.
/// </summary>
/// <remarks>
/// <para>Three flights on the raw stream, each a run of <c>[len u16 LE][bytes]</c> fields:
/// initiator → <c>PEERAUTH/1, ephemeral point, identity SPKI</c>;
/// responder → <c>PEERAUTH/1, ephemeral point, identity SPKI, signature</c>;
/// initiator → <c>signature</c>. Both signatures cover the role and a SHA-256 of caRoot, both
/// ephemeral P-256 points and both identities, so a proof made for another session, root or role
/// never verifies.</para>
/// <para>Keys: HMAC-SHA256 over the ECDH secret with the transcript hash as salt, one AES-256-GCM key
/// per direction. Records are <c>[len u32 LE][ciphertext][tag 16]</c>; the 12-byte nonce is the
/// record's sequence number, never sent.</para>
/// </remarks>
internal static class PeerAuth
{
    private const string Version = "PEERAUTH/1";
    private const int MaxField = 1024, PointSize = 65, TagSize = 16, MaxRecord = 64 * 1024;

    /// <summary>A machine's peer-auth identity: the key it signs with and that key's SPKI, a
    /// matched pair.</summary>
    internal sealed class Identity
    {
        /// <summary>The ECDSA P-256 key that signs this side's proof.</summary>
        public required ECDsa SigningKey { get; init; }
        /// <summary>DER SubjectPublicKeyInfo of <see cref="SigningKey"/>: what peers pin.</summary>
        public required byte[] PubSpki { get; init; }
    }

    /// <summary>Proves this side's identity to the peer and checks the peer's proof over
    /// <paramref name="raw"/>. The listener is the initiator. Returns the encrypted stream and the
    /// peer's identity SPKI, which the caller pins; throws when the peer's proof does not verify.</summary>
    public static async Task<(EncryptedStream Stream, byte[] PeerPubSpki)> HandshakeAsync(Stream raw, bool isInitiator,
        Identity me, string caRoot, Action<string> log, CancellationToken ct)
    {
        // A peer that goes silent must not hold the handshake past the caller's deadline.
        using var reg = ct.Register(() => { try { raw.Dispose(); } catch { } });
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = eph.ExportParameters(false).Q;
        var myPoint = new byte[PointSize];
        myPoint[0] = 0x04;
        Buffer.BlockCopy(q.X!, 0, myPoint, 1, 32);
        Buffer.BlockCopy(q.Y!, 0, myPoint, 33, 32);

        byte[] peerPoint, peerSpki, th;
        if (isInitiator)
        {
            await WriteFieldsAsync(raw, ct, Encoding.ASCII.GetBytes(Version), myPoint, me.PubSpki).ConfigureAwait(false);
            (peerPoint, peerSpki) = await ReadHelloAsync(raw, ct).ConfigureAwait(false);
            th = Transcript(caRoot, myPoint, me.PubSpki, peerPoint, peerSpki);
            Verify(peerSpki, "responder", th, await ReadFieldAsync(raw, ct).ConfigureAwait(false));
            await WriteFieldsAsync(raw, ct, me.SigningKey.SignData(Proof("initiator", th), HashAlgorithmName.SHA256)).ConfigureAwait(false);
        }
        else
        {
            (peerPoint, peerSpki) = await ReadHelloAsync(raw, ct).ConfigureAwait(false);
            th = Transcript(caRoot, peerPoint, peerSpki, myPoint, me.PubSpki);
            await WriteFieldsAsync(raw, ct, Encoding.ASCII.GetBytes(Version), myPoint, me.PubSpki,
                me.SigningKey.SignData(Proof("responder", th), HashAlgorithmName.SHA256)).ConfigureAwait(false);
            Verify(peerSpki, "initiator", th, await ReadFieldAsync(raw, ct).ConfigureAwait(false));
        }

        using var peerEph = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = peerPoint.AsSpan(1, 32).ToArray(), Y = peerPoint.AsSpan(33, 32).ToArray() },
        });
        var prk = HMACSHA256.HashData(th, eph.DeriveKeyFromHash(peerEph.PublicKey, HashAlgorithmName.SHA256));
        var i2r = HMACSHA256.HashData(prk, Encoding.ASCII.GetBytes("PriviRen.RC lane key initiator->responder"));
        var r2i = HMACSHA256.HashData(prk, Encoding.ASCII.GetBytes("PriviRen.RC lane key responder->initiator"));
        log($"[PEERAUTH] peer proved key {Convert.ToBase64String(SHA256.HashData(peerSpki)).Substring(0, 12)}… "
            + $"({(isInitiator ? "initiator" : "responder")}; ECDH P-256, ECDSA P-256/SHA-256) — AES-256-GCM keys derived.");
        return (new EncryptedStream(raw, isInitiator ? i2r : r2i, isInitiator ? r2i : i2r), peerSpki);
    }

    private static async Task<(byte[] Point, byte[] Spki)> ReadHelloAsync(Stream raw, CancellationToken ct)
    {
        var version = Encoding.ASCII.GetString(await ReadFieldAsync(raw, ct).ConfigureAwait(false));
        if (version != Version) throw new CryptographicException($"peer speaks '{version}', not {Version}");
        var point = await ReadFieldAsync(raw, ct).ConfigureAwait(false);
        if (point.Length != PointSize || point[0] != 0x04) throw new CryptographicException("peer's ephemeral key is malformed");
        return (point, await ReadFieldAsync(raw, ct).ConfigureAwait(false));
    }

    private static byte[] Transcript(string caRoot, byte[] iPoint, byte[] iSpki, byte[] rPoint, byte[] rSpki) =>
        SHA256.HashData(Pack(Encoding.ASCII.GetBytes(Version), Encoding.UTF8.GetBytes(caRoot ?? ""), iPoint, iSpki, rPoint, rSpki));

    /// <summary>Each field as <c>[len u16 LE][bytes]</c>, back to back.</summary>
    private static byte[] Pack(params byte[][] fields)
    {
        var ms = new MemoryStream();
        foreach (var f in fields)
        {
            ms.WriteByte((byte)f.Length); ms.WriteByte((byte)(f.Length >> 8));
            ms.Write(f, 0, f.Length);
        }
        return ms.ToArray();
    }

    private static byte[] Proof(string role, byte[] th)
    {
        var label = Encoding.ASCII.GetBytes(Version + " " + role + "\n");
        var b = new byte[label.Length + th.Length];
        Buffer.BlockCopy(label, 0, b, 0, label.Length);
        Buffer.BlockCopy(th, 0, b, label.Length, th.Length);
        return b;
    }

    private static void Verify(byte[] peerSpki, string peerRole, byte[] th, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(peerSpki, out _);
        if (!key.VerifyData(Proof(peerRole, th), signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("peer's proof does not verify against the key it presented (key mismatch)");
    }

    private static async Task WriteFieldsAsync(Stream raw, CancellationToken ct, params byte[][] fields)
    {
        var b = Pack(fields);
        await raw.WriteAsync(b, 0, b.Length, ct).ConfigureAwait(false);
        await raw.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadFieldAsync(Stream raw, CancellationToken ct)
    {
        var len = new byte[2];
        if (!await ReadExactAsync(raw, len, ct).ConfigureAwait(false)) throw new EndOfStreamException("peer closed the lane during the handshake");
        int n = len[0] | (len[1] << 8);
        if (n == 0 || n > MaxField) throw new CryptographicException($"peer-auth field of {n} B is out of range");
        var f = new byte[n];
        if (!await ReadExactAsync(raw, f, ct).ConfigureAwait(false)) throw new EndOfStreamException("peer closed the lane during the handshake");
        return f;
    }

    /// <summary>Fills <paramref name="buf"/>; false at a clean end of stream before its first byte.</summary>
    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = await s.ReadAsync(buf, off, buf.Length - off, ct).ConfigureAwait(false);
            if (n <= 0)
            {
                if (off == 0) return false;
                throw new EndOfStreamException("peer closed the lane mid-record");
            }
            off += n;
        }
        return true;
    }

    /// <summary>The lane after the handshake: a full-duplex stream of AES-256-GCM records, one key
    /// per direction. One reader and any number of writers may use it at once.</summary>
    internal sealed class EncryptedStream : Stream
    {
        private readonly Stream _raw;
        private readonly AesGcm _send, _recv;
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private long _sendSeq, _sendBytes, _recvSeq, _recvBytes;
        private byte[] _plain = Array.Empty<byte>();
        private int _plainOff;

        internal EncryptedStream(Stream raw, byte[] sendKey, byte[] recvKey)
        {
            _raw = raw;
            _send = new AesGcm(sendKey, TagSize);
            _recv = new AesGcm(recvKey, TagSize);
        }

        /// <summary>Records and plaintext bytes sent so far, for diagnostics.</summary>
        public string SendPosition => $"tx record {Interlocked.Read(ref _sendSeq):N0}, {Interlocked.Read(ref _sendBytes):N0} B";
        /// <summary>Records and plaintext bytes received so far, for diagnostics.</summary>
        public string RecvPosition => $"rx record {Interlocked.Read(ref _recvSeq):N0}, {Interlocked.Read(ref _recvBytes):N0} B";

        private static byte[] Nonce(long seq)
        {
            var n = new byte[12];
            BinaryPrimitives.WriteInt64LittleEndian(n.AsSpan(4), seq);
            return n;
        }

        /// <summary>Seals one record (caller holds the send gate).</summary>
        private byte[] Seal(byte[] buffer, int offset, int count)
        {
            var rec = new byte[4 + count + TagSize];
            BinaryPrimitives.WriteInt32LittleEndian(rec, count);
            _send.Encrypt(Nonce(_sendSeq), buffer.AsSpan(offset, count), rec.AsSpan(4, count), rec.AsSpan(4 + count, TagSize));
            Interlocked.Increment(ref _sendSeq);
            Interlocked.Add(ref _sendBytes, count);
            return rec;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _sendGate.Wait();
            try
            {
                for (int o = 0; o < count; o += MaxRecord)
                {
                    var rec = Seal(buffer, offset + o, Math.Min(MaxRecord, count - o));
                    _raw.Write(rec, 0, rec.Length);
                }
            }
            finally { _sendGate.Release(); }
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                for (int o = 0; o < count; o += MaxRecord)
                {
                    var rec = Seal(buffer, offset + o, Math.Min(MaxRecord, count - o));
                    await _raw.WriteAsync(rec, 0, rec.Length, ct).ConfigureAwait(false);
                }
            }
            finally { _sendGate.Release(); }
        }

        /// <summary>Reads decrypted bytes; 0 when the peer closed the lane at a record boundary. A
        /// record that fails authentication throws.</summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            if (count == 0) return 0;
            while (_plainOff >= _plain.Length)
            {
                var head = new byte[4];
                if (!await ReadExactAsync(_raw, head, ct).ConfigureAwait(false)) return 0;
                int len = BinaryPrimitives.ReadInt32LittleEndian(head);
                if (len < 0 || len > MaxRecord) throw new IOException($"lane record of {len} B is out of range ({RecvPosition})");
                var body = new byte[len + TagSize];
                if (!await ReadExactAsync(_raw, body, ct).ConfigureAwait(false)) throw new EndOfStreamException("peer closed the lane mid-record");
                var plain = new byte[len];
                try { _recv.Decrypt(Nonce(Interlocked.Read(ref _recvSeq)), body.AsSpan(0, len), body.AsSpan(len, TagSize), plain); }
                catch (CryptographicException ex) { throw new IOException($"lane record failed authentication ({RecvPosition})", ex); }
                Interlocked.Increment(ref _recvSeq);
                Interlocked.Add(ref _recvBytes, len);
                _plain = plain;
                _plainOff = 0;
            }
            int n = Math.Min(count, _plain.Length - _plainOff);
            Buffer.BlockCopy(_plain, _plainOff, buffer, offset, n);
            _plainOff += n;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override void Flush() => _raw.Flush();
        public override Task FlushAsync(CancellationToken ct) => _raw.FlushAsync(ct);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _raw.Dispose(); } catch { }
                _send.Dispose();
                _recv.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
