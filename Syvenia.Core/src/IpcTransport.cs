/*
 * Sends one request to the service over a named pipe and reads one reply, with each JSON message
 * framed by a length prefix. IpcClient opens a new connection for every call, writes the request
 * and then reads the response, so both ends must use the same Signing.Json options.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>
/// 파이프 위의 프레이밍: [4바이트 little-endian 길이][UTF-8 JSON 본체].
/// </summary>
public static class IpcWire
{
    private const int MaxMessage = 4 * 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(message, Signing.Json);
        var len = new byte[4];
        // Example: a 300-byte body gets the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(len, data.Length);
        await stream.WriteAsync(len, ct);
        await stream.WriteAsync(data, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await stream.ReadExactlyAsync(lenBuf, ct);
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // Checked before allocating, so a bad prefix cannot force an oversized buffer; zero-length
        // bodies are also rejected.
        if (len <= 0 || len > MaxMessage) throw new InvalidDataException("잘못된 메시지 길이");
        var buf = new byte[len];
        await stream.ReadExactlyAsync(buf, ct);
        return JsonSerializer.Deserialize<T>(buf, Signing.Json)!;
    }
}

public static class IpcClient
{
    /// <summary>서비스에 요청 하나를 보내고 응답을 받는다.</summary>
    public static async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken ct = default)
    {
        await using var pipe = new NamedPipeClientStream(".", AppInfo.PipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(TimeSpan.FromSeconds(3), ct);
        await IpcWire.WriteAsync(pipe, request, ct);
        // The fallback covers a body that deserializes to JSON null.
        return await IpcWire.ReadAsync<IpcResponse>(pipe, ct)
               ?? new IpcResponse(false, "서비스 응답이 비어 있습니다.", null);
    }

    /// <summary>
    /// The argument travels as a JSON string inside Arg, so it ends up serialized twice on the
    /// wire.
    /// </summary>
    public static Task<IpcResponse> SendAsync<T>(string command, T arg, CancellationToken ct = default)
        => SendAsync(new IpcRequest(command, JsonSerializer.Serialize(arg, Signing.Json)), ct);
}
