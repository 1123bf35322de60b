/*
 * Decides whether an update installer may run by comparing its Authenticode signer with the
 * running program's. The running executable's certificate is read first. The installer must then
 * pass a WinVerifyTrust check through the caller's open file handle, and its signer subject must
 * equal the program's.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Syvenia.Core;

/// <summary>
/// Authenticode 서명 검증. WinVerifyTrust 를 P/Invoke 한다(신뢰 루트 + 코드 서명 정책 + 인증서 폐기 확인).
/// </summary>
public static class Authenticode
{
    /// <summary>업데이트 설치 파일을 서명으로 검증한다. 자기 자신이 서명되지 않았으면 허용하고, 아니면 같은 서명자만 허용한다.</summary>
    public static bool UpdateAllowed(string setupPath, SafeHandle lockedFile)
    {
        using var own = SignerCert(Environment.ProcessPath);
        // An unsigned running program yields no certificate, and the installer is then allowed
        // with no check at all.
        if (own is null) return true;
        if (!WinTrust.Verify(setupPath, lockedFile)) return false;
        using var upd = SignerCert(setupPath);
        // Compared by subject name string; an installer without a readable certificate yields
        // false.
        return upd is not null && upd.SubjectName.Name == own.SubjectName.Name;
    }

    /// <summary>파일의 서명자(리프) 인증서. 서명이 없으면 null.</summary>
    public static X509Certificate2? SignerCert(string? file)
    {
        // Any failure, including a null path or an unsigned file, is caught and becomes null.
        try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(file!)); }
        catch (Exception) { return null; }
    }

    private static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

        public static bool Verify(string path, SafeHandle file)
        {
            var info = new FileInfo { cbStruct = (uint)Marshal.SizeOf<FileInfo>(), pcwszFilePath = path, hFile = file.DangerousGetHandle() };
            // TrustData refers to the file info by pointer, so the info is marshalled into
            // unmanaged memory that lives until the finally block.
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                var data = new TrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<TrustData>(),
                    dwUIChoice = 2,                 // WTD_UI_NONE
                    fdwRevocationChecks = 1,        // WTD_REVOKE_WHOLECHAIN
                    dwUnionChoice = 1,              // WTD_CHOICE_FILE
                    pFile = infoPtr,
                    dwProvFlags = 0x80,             // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // Only a zero result counts as trusted; any other status returns false.
                return WinVerifyTrust(new nint(-1), GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // Frees the unmanaged copy of the path string made by StructureToPtr before the
                // block itself is released.
                Marshal.DestroyStructure<FileInfo>(infoPtr);
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo { public uint cbStruct; public string pcwszFilePath; public nint hFile; public nint pgKnownSubject; }

        /// <summary>
        /// Field order mirrors the native structure; changing or removing a field shifts every
        /// later offset.
        /// </summary>
        private struct TrustData
        {
            public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData;
            public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
            public nint pFile; public uint dwStateAction; public nint hWVTStateData;
            public nint pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings;
        }
    }
}
