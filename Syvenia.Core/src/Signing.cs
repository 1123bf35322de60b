/*
 * The JSON options every part shares (pipe, peer HTTP and files), and the signed envelope that
 * carries policies and licence keys: the payload is the base64url of the UTF-8 JSON, and the
 * signature is the P-256 ECDSA (SHA-256) signature of those JSON bytes, also base64url.
 */
using System.Security.Cryptography;
using System.Buffers.Text;
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>서명된 본문 — Payload 와 Signature 는 base64url.</summary>
public sealed record SignedEnvelope(string Payload, string Signature);

/// <summary>공용 JSON 설정과 서명/검증.</summary>
public static class Signing
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>값을 JSON 으로 만들어 비밀키 PEM 으로 서명한다.</summary>
    public static SignedEnvelope Sign<T>(T value, string privateKeyPem)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        return new SignedEnvelope(Base64Url.EncodeToString(data),
            Base64Url.EncodeToString(key.SignData(data, HashAlgorithmName.SHA256)));
    }

    /// <summary>서명을 공개키 PEM 으로 확인하고 본문을 읽는다. 서명이 맞지 않으면 CryptographicException.</summary>
    public static T Verify<T>(SignedEnvelope env, string publicKeyPem)
    {
        var data = Base64Url.DecodeFromChars(env.Payload);
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(data, Base64Url.DecodeFromChars(env.Signature), HashAlgorithmName.SHA256))
            throw new CryptographicException("서명이 맞지 않습니다.");
        return JsonSerializer.Deserialize<T>(data, Json) ?? throw new JsonException("빈 본문");
    }

    /// <summary>스트림 전체의 SHA-256 (소문자 16진).</summary>
    public static string Sha256Hex(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));
}
