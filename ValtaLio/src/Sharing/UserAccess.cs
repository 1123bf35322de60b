/*
 * Answers whether a given user (by SID) may read a file or folder, from that item's own security
 * descriptor, the way Windows itself would decide (groups included), through the Authz API. The
 * service runs as SYSTEM and could read anything, so sharing, indexing and backup ask this on
 * behalf of the folder's owner. One resource manager and one client context per SID are kept for
 * the life of the service. Where there is no Windows there are no ACLs to check, so everything is
 * readable.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ValtaLio;

/// <summary>그 사람(SID)이 이 파일·폴더를 읽을 수 있는지 — Windows 권한 그대로.</summary>
public static class UserAccess
{
    private const uint FileGenericRead = 0x120089;
    private const int SeFileObject = 1, OwnerGroupDacl = 1 | 2 | 4;

    private static readonly Lazy<IntPtr> Manager = new(() =>
        AuthzInitializeResourceManager(1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out var rm) ? rm : IntPtr.Zero);
    private static readonly ConcurrentDictionary<string, IntPtr> Contexts = new();

    /// <summary>경로로 — 읽을 수 없거나 권한을 읽지 못하면 false.</summary>
    public static bool CanRead(string sid, string path)
    {
        if (!OperatingSystem.IsWindows()) return true;
        if (GetNamedSecurityInfoW(path, SeFileObject, OwnerGroupDacl, out _, out _, out _, out _, out var sd) != 0) return false;
        try { return Check(sid, sd); }
        finally { LocalFree(sd); }
    }

    /// <summary>이미 연 파일로 — 경로가 그사이 바뀌어도 연 그 파일을 본다.</summary>
    public static bool CanRead(string sid, SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return true;
        if (GetSecurityInfo(handle, SeFileObject, OwnerGroupDacl, out _, out _, out _, out _, out var sd) != 0) return false;
        try { return Check(sid, sd); }
        finally { LocalFree(sd); }
    }

    private static bool Check(string sid, IntPtr sd)
    {
        var ctx = Contexts.GetOrAdd(sid, s =>
        {
            var bin = new byte[SecurityIdentifier.MaxBinaryLength];
            new SecurityIdentifier(s).GetBinaryForm(bin, 0);
            return Manager.Value != IntPtr.Zero
                && AuthzInitializeContextFromSid(0, bin, Manager.Value, IntPtr.Zero, 0, IntPtr.Zero, out var c) ? c : IntPtr.Zero;
        });
        // 이 사람의 문맥을 만들지 못했으면 다음에 다시 만든다.
        if (ctx == IntPtr.Zero) { Contexts.TryRemove(sid, out _); return false; }
        // 결과 두 칸: 허용된 권한, 오류 코드(0 이면 허용).
        var result = Marshal.AllocHGlobal(8);
        try
        {
            var request = new AccessRequest { DesiredAccess = FileGenericRead };
            var reply = new AccessReply { ResultListLength = 1, GrantedAccessMask = result, Error = result + 4 };
            return AuthzAccessCheck(0, ctx, ref request, IntPtr.Zero, sd, IntPtr.Zero, 0, ref reply, IntPtr.Zero)
                && Marshal.ReadInt32(result + 4) == 0;
        }
        finally { Marshal.FreeHGlobal(result); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AccessRequest
    {
        public uint DesiredAccess;
        public IntPtr PrincipalSelfSid, ObjectTypeList;
        public uint ObjectTypeListLength;
        public IntPtr OptionalArguments;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AccessReply
    {
        public uint ResultListLength;
        public IntPtr GrantedAccessMask, SaclEvaluationResults, Error;
    }

    [DllImport("authz.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool AuthzInitializeResourceManager(uint flags, IntPtr access, IntPtr compute, IntPtr free, string? name, out IntPtr manager);

    [DllImport("authz.dll", SetLastError = true)]
    private static extern bool AuthzInitializeContextFromSid(uint flags, byte[] sid, IntPtr manager, IntPtr expiration, long id, IntPtr args, out IntPtr context);

    [DllImport("authz.dll", SetLastError = true)]
    private static extern bool AuthzAccessCheck(uint flags, IntPtr context, ref AccessRequest request, IntPtr audit, IntPtr sd,
        IntPtr optional, uint optionalCount, ref AccessReply reply, IntPtr results);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetNamedSecurityInfoW(string name, int type, int info, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr sd);

    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(SafeFileHandle handle, int type, int info, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr sd);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);
}
