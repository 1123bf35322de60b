/*
 * Frames each message as a four-byte length followed by that many bytes of UTF-8 JSON. Both
 * methods use the same BitConverter byte order and Signing.Json options.
 */
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>길이 프리픽스(int32) + JSON 프레임. 자기 완결적(딜리미터 없음).</summary>
public static class IpcWire
{
    private const int MaxMessage = 4 * 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Signing.Json);
        await stream.WriteAsync(BitConverter.GetBytes(bytes.Length), ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await stream.ReadExactlyAsync(lenBuf, ct);
        var len = BitConverter.ToInt32(lenBuf);
        // Checked before allocating: zero, negative or more than 4,194,304 bytes is rejected.
        if (len is <= 0 or > MaxMessage) throw new InvalidDataException("잘못된 메시지 길이");
        var buf = new byte[len];
        await stream.ReadExactlyAsync(buf, ct);
        return JsonSerializer.Deserialize<T>(buf, Signing.Json);
    }
}
