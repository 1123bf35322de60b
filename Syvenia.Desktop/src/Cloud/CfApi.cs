/*
 * Declares P/Invoke signatures and matching struct layouts for the Cloud Files API, ntdll and
 * kernel32, plus a few helpers built on them. The callback table passed to CfConnectSyncRoot ends
 * with an entry whose Type is CallbackNone. Replies to callbacks go through CfExecute, with the Op
 * and Size constants choosing the operation and how much of OperationParameters counts.
 * Placeholder calls take a SafeFileHandle, which Open produces; InSync is built on Open and
 * CfGetPlaceholderInfo. List walks a directory with the kernel32 find functions, and Str turns
 * native string pointers from callback structs into managed strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Syvenia.Desktop.Cloud;

/// <summary>cldapi.dll 경량 P/Invoke, 콜백/페치/핸들. cfapi.h 상수.</summary>
internal static class CfApi
{
    /// <summary>구조체 필드와 어긋나면 콜백이 트랩 없이 돌아간다. cfapi.h와 동일해야 한다.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CallbackInfo
    {
        public int StructSize;
        public long ConnectionKey;
        public nint CallbackContext;
        public nint VolumeGuidName;
        public nint VolumeDosName;
        public int VolumeSerialNumber;
        public long SyncRootFileId;
        public nint SyncRootIdentity;
        public int SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public nint FileIdentity;
        public int FileIdentityLength;
        public nint NormalizedPath;
        /// <summary>
        /// OperationInfo carries the same ConnectionKey, TransferKey and RequestKey fields, so a
        /// reply to a callback is matched through these values.
        /// </summary>
        public long TransferKey;
        /// <summary>
        /// PriorityHint is one byte, so sequential layout inserts padding after it and
        /// CorrelationVector starts on pointer alignment, as in the native struct.
        /// </summary>
        public byte PriorityHint;
        public nint CorrelationVector;
        public nint ProcessInfo;
        public long RequestKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CallbackRegistration
    {
        public int Type; // -1이면 끝
        public nint Callback;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FsMetadata
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        /// <summary>
        /// FileAttributes is four bytes and FileSize is eight, so sequential layout adds four bytes
        /// of padding between them, which keeps FileSize at the offset the native metadata struct
        /// uses.
        /// </summary>
        public uint FileAttributes;
        public long FileSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PlaceholderCreateInfo
    {
        public nint RelativeFileName;
        public FsMetadata FsMetadata;
        public nint FileIdentity;
        public int FileIdentityLength;
        public int Flags;
        /// <summary>
        /// Result and CreateUsn are outputs that CfCreatePlaceholders fills for each entry, so
        /// callers read them back from the array after the call.
        /// </summary>
        public int Result;
        public long CreateUsn;
    }

    [DllImport("ntdll.dll")]
    public static extern sbyte RtlSetProcessPlaceholderCompatibilityMode(sbyte mode);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe int CfConnectSyncRoot(string syncRootPath, CallbackRegistration* table,
        nint context, int flags, out long connectionKey);

    [DllImport("cldapi.dll")]
    public static extern int CfDisconnectSyncRoot(long connectionKey);

    [StructLayout(LayoutKind.Sequential)]
    public struct OperationInfo
    {
        public int StructSize;
        public int Type;
        public long ConnectionKey;
        public long TransferKey;
        public nint CorrelationVector;
        public nint SyncStatus;
        public long RequestKey;
    }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct OperationParameters
    {
        /// <summary>
        /// ParamSize is followed by four bytes of padding, and offsets from 8 onward are shared by
        /// the operation variants. The 40-byte size equals SizeTransferData, while acknowledgements
        /// pass the smaller SizeAck or SizeAckDehydrate in ParamSize.
        /// </summary>
        [FieldOffset(0)] public int ParamSize;
        [FieldOffset(8)] public int Flags;
        [FieldOffset(12)] public int CompletionStatus;
        [FieldOffset(16)] public nint Buffer;
        [FieldOffset(24)] public long Offset;
        [FieldOffset(32)] public long Length;
    }

    [DllImport("cldapi.dll")]
    public static extern unsafe int CfExecute(OperationInfo* opInfo, OperationParameters* opParams);

    [DllImport("cldapi.dll")]
    public static extern int CfReportProviderProgress(long connectionKey, long transferKey, long total, long completed);

    [DllImport("cldapi.dll")]
    public static extern int CfUpdateSyncProviderStatus(long connectionKey, uint status);

    /// <summary>
    /// processed reports how many array entries were handled. The per-entry Result fields give the
    /// outcome of each one.
    /// </summary>
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern unsafe int CfCreatePlaceholders(string baseDirectoryPath,
        PlaceholderCreateInfo* array, int count, int flags, out int processed);

    [DllImport("cldapi.dll")]
    public static extern unsafe int CfConvertToPlaceholder(SafeFileHandle handle,
        byte* identity, int identityLength, int flags, nint usn, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern unsafe int CfUpdatePlaceholder(SafeFileHandle handle, FsMetadata* metadata,
        byte* identity, int identityLength, nint ranges, int rangeCount, int flags, nint usn, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern int CfSetInSyncState(SafeFileHandle handle, int state, int flags, nint usn);

    [DllImport("cldapi.dll")]
    public static extern int CfHydratePlaceholder(SafeFileHandle handle, long offset, long length, int flags, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern int CfDehydratePlaceholder(SafeFileHandle handle, long offset, long length, int flags, nint overlapped);

    [DllImport("cldapi.dll")]
    public static extern unsafe int CfGetPlaceholderInfo(SafeFileHandle handle, int infoClass, byte* buffer,
        int length, out int returned);

    [DllImport("cldapi.dll")]
    public static extern int CfGetPlaceholderStateFromAttributeTag(uint attributes, uint reparseTag);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    /// <summary>
    /// The callback type values go into CallbackRegistration.Type, and the Op values go into
    /// OperationInfo.Type for CfExecute.
    /// </summary>
    public const int FetchData = 0, CancelFetchData = 2;
    public const int NotifyDehydrate = 7, NotifyDelete = 9, NotifyDeleteCompletion = 10, NotifyRename = 11;
    public const int CallbackNone = -1;
    public const int OpTransferData = 0, OpAckDehydrate = 5, OpAckDelete = 6, OpAckRename = 7;
    /// <summary>
    /// CfExecute accepts these NTSTATUS codes as CompletionStatus. Values with the high bit set
    /// read as negative ints, which is why unchecked casts are used.
    /// </summary>
    public const int StatusSuccess = 0;
    public const int StatusAccessDenied = unchecked((int)0xC0000022);
    public const int StatusNetworkUnavailable = unchecked((int)0xC000CF11);
    /// <summary>클라우드 파일 일반 실패.</summary>
    public const int StatusUnsuccessful = unchecked((int)0xC000CF12);
    /// <summary>
    /// These are bit flags returned by CfGetPlaceholderStateFromAttributeTag, and a state can
    /// combine several of them.
    /// </summary>
    public const int StatePlaceholder = 0x1, StateInSync = 0x8, StatePartial = 0x10;
    public const uint AttrPinned = 0x0008_0000, AttrUnpinned = 0x0010_0000, AttrRecallOnDataAccess = 0x0040_0000;
    public const int DeleteFlagIsUndelete = 0x2;
    public const int RenameFlagSourceInScope = 2, RenameFlagTargetInScope = 4;
    public const uint ProviderIdle = 0x1, ProviderConnectivityLost = 0x40;
    public const int SizeTransferData = 40, SizeAck = 16, SizeAckDehydrate = 32;
    public const int CreateFlagDisableOnDemandPopulation = 0x1, CreateFlagMarkInSync = 0x2;
    public const int ConvertFlagMarkInSync = 0x1;
    public const int UpdateFlagMarkInSync = 0x2, UpdateFlagDehydrate = 0x4;
    /// <summary>
    /// These access rights are passed to Open. Its default of ReadAttributes plus WriteDac lets
    /// placeholder calls run without requesting data access.
    /// </summary>
    public const uint ReadAttributes = 0x0080, WriteAttributes = 0x0100, WriteData = 0x0002, WriteDac = 0x00040000;

    /// <summary>
    /// 열린 핸들로 동기 상태를 확인한다. 플레이스홀더 정보를 읽지 못하면 동기된 것으로 본다.
    /// </summary>
    public static unsafe bool InSync(string path)
    {
        try
        {
            using var h = Open(path, ReadAttributes);
            var buf = stackalloc byte[8192];
            // Info class 0 asks for the basic placeholder info. A negative HRESULT means the file
            // is not a placeholder or its info could not be read, and either case counts as in
            // sync. Otherwise the second 32-bit field holds the in-sync state, where 1 means in
            // sync.
            return CfGetPlaceholderInfo(h, 0, buf, 8192, out _) < 0 || *(int*)(buf + 4) == 1;
        }
        catch (IOException) { return true; } // 열 수 없으면 동기된 것으로 본다
    }

    private const uint ShareAll = 7, OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x02000000, FlagOpenReparsePoint = 0x00200000;

    public static SafeFileHandle Open(string path, uint access = ReadAttributes | WriteDac)
    {
        // The share value 7 allows read, write and delete sharing, so other handles are not
        // blocked. Backup semantics let directories be opened, and the reparse-point flag opens
        // the placeholder itself rather than following its reparse point.
        var h = CreateFileW(path, access, ShareAll, 0, OpenExisting, FlagBackupSemantics | FlagOpenReparsePoint, 0);
        if (h.IsInvalid)
            throw new IOException($"열 수 없습니다 ({Marshal.GetLastWin32Error()}): {path}", Marshal.GetHRForLastWin32Error());
        return h;
    }

    /// <summary>WIN32_FIND_DATAW와 동일해야 한다.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public struct FindData
    {
        public uint FileAttributes;
        /// <summary>
        /// Pack = 4 places the eight-byte times at offset 4 with no padding, matching
        /// WIN32_FIND_DATAW, whose FILETIME fields are only four-byte aligned.
        /// </summary>
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint FileSizeHigh, FileSizeLow, Reserved0, Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AlternateFileName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileExW(string name, int infoLevel, out FindData data, int searchOp, nint filter, int flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFileW(nint h, out FindData data);
    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint h);

    /// <summary>디렉터리 항목을 "."과 ".."을 빼고 나열한다.</summary>
    public static List<FindData> List(string dir)
    {
        var list = new List<FindData>();
        // The basic info level does not fill AlternateFileName. Search op 0 matches by name, and
        // large fetch asks for bigger batches per call.
        var h = FindFirstFileExW(Path.Combine(dir, "*"), 1 /*Basic*/, out var d, 0, 0, 2 /*LARGE_FETCH*/);
        // An invalid handle gives an empty list, whether the directory is empty, missing or
        // inaccessible, so callers cannot tell these cases apart.
        if (h == new IntPtr(-1)) return list;
        try
        {
            // The do-while handles the entry returned by FindFirstFileExW before asking for more.
            // The loop stops when FindNextFileW returns false, either because no entries remain or
            // because of an error.
            do if (d.FileName is not ("." or "..")) list.Add(d);
            while (FindNextFileW(h, out d));
        }
        finally { FindClose(h); }
        return list;
    }

    /// <summary>
    /// A zero pointer gives null. Any other pointer is read as a null-terminated UTF-16 string, as
    /// found in the callback struct path fields.
    /// </summary>
    public static string? Str(nint p) => p == 0 ? null : Marshal.PtrToStringUni(p);
}
