using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Syvenia.Core;

/// <summary>
/// 다운로드한 설치파일의 Authenticode 서명을 검증한다 — 공식 빌드(인증서로 서명된 실행 파일)일
/// 때만 의미가 있고, 개발 중(서명되지 않은 exe)에는 검증을 건너뛴다.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// 업데이트(설치파일)를 받아도 되는지. 서명이 맞는지(WinVerifyTrust)는 상대가 임의의 자기
    /// 서명 exe를 노리는 것을 막고, 그 서명자 인증서가 실행 중인 서비스의 인증서와 같은지(증명서
    /// 체인 자체까지 속일 수 있는 상대를 대비) 확인한다. <paramref name="setupPath"/>는
    /// <paramref name="lockedFile"/>과 같은 파일이어야 한다 — 서명 확인과 이후 설치 실행 사이에
    /// 파일이 바뀌지 않도록 잠근 그 핸들로 검증한다.
    /// </summary>
    public static bool UpdateAllowed(string setupPath, SafeHandle lockedFile)
    {
        using var selfSigner = SignerCert(Environment.ProcessPath);
        if (selfSigner is null)
            return true; // 개발/테스트 환경: 서명 비교 대상이 없다

        if (!WinTrust.Verify(setupPath, lockedFile))
            return false;

        using var newSigner = SignerCert(setupPath);
        return newSigner is not null
               && newSigner.SubjectName.Name == selfSigner.SubjectName.Name;
    }

    public static X509Certificate2? SignerCert(string? file)
    {
        try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(file!)); }
        catch (Exception) { return null; }
    }

    /// <summary>WinVerifyTrust — 서명 유효성 + 인증서 증명서 체인까지 확인한다.</summary>
    private static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

        public static bool Verify(string path, SafeHandle file)
        {
            var fileInfo = new FileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<FileInfo>(),
                pcwszFilePath = path,
                hFile = file.DangerousGetHandle(),
            };
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, infoPtr, fDeleteOld: false);
                var trustData = new TrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<TrustData>(),
                    dwUIChoice = 2,              // WTD_UI_NONE
                    fdwRevocationChecks = 1,     // WTD_REVOKE_NONE
                    dwUnionChoice = 1,           // WTD_CHOICE_FILE
                    pFile = infoPtr,
                    dwProvFlags = 0x80,          // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref trustData) == 0; // 0 == ERROR_SUCCESS
            }
            finally
            {
                Marshal.DestroyStructure<FileInfo>(infoPtr);
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>WINTRUST_DATA — 우리가 쓰는 필드만 정확한 위치로 배치한다(나머지는 0으로 둔다).</summary>
        private struct TrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;            // WINTRUST_FILE_INFO (dwUnionChoice == WTD_CHOICE_FILE)
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
