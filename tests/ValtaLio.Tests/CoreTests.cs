/*
 * Checks two core pieces: an IPC frame written to a stream reads back equal, with the first four
 * bytes holding the length of the rest, and licence keys that are malformed or carry no valid
 * signature are refused with different messages.
 */
using System.Buffers.Text;
using System.Text;
using Syvenia.Core;
using Xunit;

namespace ValtaLio.Tests;

public sealed class CoreTests
{
    [Fact]
    public async Task IpcFrameWrittenIsReadBack()
    {
        using var s = new MemoryStream();
        await IpcWire.WriteAsync(s, new IpcRequest("search", "견적서"), default);
        // BitConverter reads the Int32 prefix in machine byte order, and it must equal the stream
        // length minus those 4 bytes.
        Assert.Equal(s.Length - 4, BitConverter.ToInt32(s.GetBuffer(), 0));
        s.Position = 0;
        Assert.Equal(new IpcRequest("search", "견적서"), await IpcWire.ReadAsync<IpcRequest>(s, default));
    }

    [Fact]
    public void LicenseKeyRefusesMalformedAndUnsignedKeys()
    {
        Assert.False(LicenseKey.TryParse("LDK1.abc", out var info, out var error));
        Assert.Equal("인증키 형식이 올바르지 않습니다.", error);
        // A well-formed payload without the maker's signature.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{\"licenseId\":\"x\",\"plan\":\"Business\",\"seats\":99}"));
        // A three-part key whose payload decodes but whose signature part is bogus gets the
        // validity message rather than the format one, and leaves info null.
        Assert.False(LicenseKey.TryParse($"LDK1.{payload}.AAAA", out info, out error));
        Assert.Null(info);
        Assert.Equal("인증키가 유효하지 않습니다.", error);
    }
}
