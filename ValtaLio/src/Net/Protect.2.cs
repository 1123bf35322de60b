/*
 * Seals strings with DPAPI at machine scope, so any account on this machine can open them but
 * another machine cannot.
 */
using System.Security.Cryptography;

namespace ValtaLio.Net;

/// <summary>DPAPI (LocalMachine) – 회사 키 보관.</summary>
public static class Protect
{
    public static string Seal(string text)
        => Convert.ToBase64String(
            ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));

    public static string Open(string sealedText)
        => System.Text.Encoding.UTF8.GetString(
            ProtectedData.Unprotect(Convert.FromBase64String(sealedText), null, DataProtectionScope.LocalMachine));
}
