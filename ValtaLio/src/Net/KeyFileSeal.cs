/*
 * Stand-in for Windows DPAPI off Windows: secrets are sealed with AES-GCM under a random key kept
 * in DataDir/secret.key, a file only the service's own user may read. On Windows, Protect keeps
 * using DPAPI and this class is never reached.
 */
using System.Security.Cryptography;
using System.Text;
using Syvenia.Core;

namespace ValtaLio.Net;

public static class KeyFileSeal
{
    private static readonly Lazy<byte[]> Key = new(() =>
    {
        var path = Path.Combine(AppInfo.DataDir, "secret.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(AppInfo.DataDir);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var f = new FileStream(path, new FileStreamOptions
               { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            f.Write(key);
        return key;
    });

    /// <summary>nonce(12) + tag(16) + 암호문 의 base64.</summary>
    public static string Seal(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var box = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var aes = new AesGcm(Key.Value, 16);
        aes.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(28), box.AsSpan(12, 16));
        return Convert.ToBase64String(box);
    }

    /// <summary>다른 키로 봉인됐거나 바뀐 값이면 CryptographicException.</summary>
    public static string Open(string sealedText)
    {
        var box = Convert.FromBase64String(sealedText);
        var plain = new byte[box.Length - 28];
        using var aes = new AesGcm(Key.Value, 16);
        aes.Decrypt(box.AsSpan(0, 12), box.AsSpan(28), box.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
