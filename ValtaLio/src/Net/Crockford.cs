/*
 * Encodes bytes as Crockford Base32 text for identifiers that people read and type, and normalises
 * typed input so it can be compared with encoded values.
 */
namespace ValtaLio.Net;

/// <summary>
/// Crockford Base32 — 사람이 타이핑하고 읽기 쉬운 식별값 표시.
/// 알파벳은 0-9, A-Z에서 I, L, O, U를 제외한 32자.
/// 정규화는 글자·숫자 외 제거, 소문자 대문자화, I/L → 1, O → 0.
/// </summary>
public static class Crockford
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>바이트를 Base32로 인코딩한다(5비트씩, 마지막은 0 패딩).</summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        System.Text.StringBuilder sb = new();
        // buffer holds the bits not yet written out, and bits counts them. Only the low bits are
        // ever read, so high bits lost when the int overflows after a few bytes do no harm.
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1f]);
                bits -= 5;
            }
        }
        // Leftover bits are shifted left and padded with zeros. For one byte 0xFF, the first five
        // bits 11111 give 'Z', then the remaining 111 padded to 11100 give 'W', so the result is
        // "ZW".
        if (bits > 0)
            sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1f]);
        return sb.ToString();
    }

    /// <summary>사용자 입력을 표준 형태로 고친다(대소문자·공백·대시·I/L/O 모호성).</summary>
    public static string Normalize(string text)
        => new string(text.ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .Select(c => c switch { 'I' or 'L' => '1', 'O' => '0', _ => c })
            .ToArray());
}
