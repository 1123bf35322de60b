/*
 * Seals a byte stream with AES-GCM in chunks of up to 1 MiB and reverses it. The output is the
 * four-byte magic and a random eight-byte stream id, then for each chunk a four-byte plaintext
 * length, a fresh random 12-byte nonce, the 16-byte tag and a ciphertext as long as the plaintext.
 * Each chunk's tag also covers the stream id, its index and whether it is the last (shorter than
 * 1 MiB, possibly empty), so dropped, reordered or spliced chunks fail to decrypt. Streams with the
 * older magic, which has no stream id and no such binding, are still read. EncryptAsync and
 * DecryptAsync share this layout, and both use ReadFullAsync to fill buffers across short reads.
 * The byte-array helpers only wrap them over MemoryStreams.
 */
using System.Security.Cryptography;

namespace ValtaLio.Backup;

/// <summary>
/// 서버로 올라가는 바이트를 AES-256-GCM으로 싸는 스트림 캡슐.
/// 조각마다 평문 길이 + 12바이트 난수 nonce + 16바이트 인증태그를 붙인다 —
/// 조각이 위조·손상되면 복호화 실패(인증 실패)로 드러난다.
/// </summary>
public static class BackupCrypto
{
    static readonly byte[] Magic = "LDB2"u8.ToArray();
    static readonly byte[] LegacyMagic = "LDB1"u8.ToArray();
    const int Chunk = 1 << 20;

    /// <summary>평문(src) → 암호문(dst). 평문을 다 읽으면 종료한다.</summary>
    public static async Task EncryptAsync(Stream src, Stream dst, byte[] key, CancellationToken ct)
    {
        // The tag size given here must match the 16-byte tag buffers used in both directions.
        using var gcm = new AesGcm(key, 16);
        await dst.WriteAsync(Magic, ct);
        var id = RandomNumberGenerator.GetBytes(8);
        await dst.WriteAsync(id, ct);
        long index = 0;
        var plain = new byte[Chunk];
        var cipher = new byte[Chunk];
        var nonce = new byte[12];
        var tag = new byte[16];
        int n;
        do
        {
            // A full 1 MiB read means more may follow, and a short read is the last chunk. For
            // input that is an exact multiple of 1 MiB, one extra pass reads 0 and writes an empty
            // last chunk, so the end is always marked. Empty input yields only that empty chunk.
            n = await ReadFullAsync(src, plain, ct);
            // Each chunk gets its own random nonce, stored beside it so decryption can pass the
            // same one back.
            RandomNumberGenerator.Fill(nonce);
            gcm.Encrypt(nonce, plain.AsSpan(0, n), cipher.AsSpan(0, n), tag, Bound(id, index++, n < Chunk));
            await dst.WriteAsync(BitConverter.GetBytes(n), ct);           // 이 조각의 평문 길이
            await dst.WriteAsync(nonce, ct);
            await dst.WriteAsync(tag, ct);
            await dst.WriteAsync(cipher.AsMemory(0, n), ct);
        } while (n >= Chunk);                                            // 마지막 조각이 조각 크기보다 작으면 끝
    }

    /// <summary>암호문 → 평문. 태그가 맞지 않으면(위조·손상·잘림) 예외.</summary>
    public static async Task DecryptAsync(Stream src, Stream dst, byte[] key, CancellationToken ct)
    {
        using var gcm = new AesGcm(key, 16);
        var head = new byte[4];
        // A stream shorter than four bytes, or with a different header, is rejected before any
        // chunk is read.
        if (await ReadFullAsync(src, head, ct) != 4 || !head.AsSpan().SequenceEqual(Magic) && !head.AsSpan().SequenceEqual(LegacyMagic))
            throw new CryptographicException("백업 형식이 아닙니다.");
        var bound = head.AsSpan().SequenceEqual(Magic);
        var id = new byte[8];
        if (bound && await ReadFullAsync(src, id, ct) != 8) throw new CryptographicException("백업 조각이 잘렸습니다.");
        long index = 0;
        var last = false;
        int got;
        var len = new byte[4];
        var nonce = new byte[12];
        var tag = new byte[16];
        var cipher = new byte[Chunk];
        var plain = new byte[Chunk];
        // The loop ends after the chunk marked last, or, in the older form, when no length bytes
        // remain. A stream that ends inside a length field is cut.
        while (!last && (got = await ReadFullAsync(src, len, ct)) > 0)
        {
            if (got != 4) throw new CryptographicException("백업 조각이 잘렸습니다.");
            var n = BitConverter.ToInt32(len);
            // A length outside 1..Chunk (0..Chunk for the last chunk of the bound form) could not
            // come from EncryptAsync and would overrun the buffers, so it is rejected before
            // reading further.
            if (n < (bound ? 0 : 1) || n > Chunk) throw new CryptographicException("백업 조각이 손상되었습니다.");
            if (await ReadFullAsync(src, nonce, ct) != 12 || await ReadFullAsync(src, tag, ct) != 16
                || await ReadFullAsync(src, cipher.AsMemory(0, n), ct) != n)
                throw new CryptographicException("백업 조각이 잘렸습니다.");
            last = bound && n < Chunk;
            gcm.Decrypt(nonce, cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), bound ? Bound(id, index++, last) : null);   // 변조되면 AuthenticationTagException
            // Each chunk is written only after its tag checks, so dst may already hold earlier
            // chunks when a later one throws.
            await dst.WriteAsync(plain.AsMemory(0, n), ct);
        }
        // Without its last chunk, the bound form was cut at a chunk boundary.
        if (bound && !last) throw new CryptographicException("백업 조각이 잘렸습니다.");
    }

    /// <summary>조각 태그가 함께 덮는 값: 스트림 id, 조각 순번, 마지막 조각 여부.</summary>
    static byte[] Bound(byte[] id, long index, bool last) =>
        [.. id, .. BitConverter.GetBytes(index), (byte)(last ? 1 : 0)];

    /// <summary>메모리 안의 바이트 배열을 암호화한다.</summary>
    public static async Task<byte[]> EncryptBytesAsync(byte[] data, byte[] key, CancellationToken ct)
    {
        using var src = new MemoryStream(data);
        using var dst = new MemoryStream();
        await EncryptAsync(src, dst, key, ct);
        return dst.ToArray();
    }

    /// <summary>암호문 스트림을 메모리 안의 평문 바이트로 되돌린다.</summary>
    public static async Task<byte[]> DecryptBytesAsync(Stream src, byte[] key, CancellationToken ct)
    {
        using var dst = new MemoryStream();
        await DecryptAsync(src, dst, key, ct);
        return dst.ToArray();
    }

    /// <summary>길이만큼 채울 때까지 읽는다(스트림 Read는 짧게 돌아갈 수 있다). 파일 끝이면 지금까지 읽은 수.</summary>
    static async Task<int> ReadFullAsync(Stream s, Memory<byte> buf, CancellationToken ct)
    {
        // ReadAsync may return fewer bytes than asked, so this loops. A zero return means end of
        // stream, and the partial count goes back to the caller; for example, a stream that ends
        // two bytes into a length field returns 2.
        var total = 0;
        while (total < buf.Length)
        {
            var n = await s.ReadAsync(buf[total..], ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
    static Task<int> ReadFullAsync(Stream s, byte[] buf, CancellationToken ct) => ReadFullAsync(s, buf.AsMemory(), ct);
}
