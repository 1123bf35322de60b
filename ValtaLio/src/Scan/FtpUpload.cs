using Syvenia.Core;

namespace ValtaLio.Scan;

/// <summary>스캐너가 FTP 로 보낸 파일 한 건 — 임시 경로, 파일 이름, 크기, 보낸 장치 계정, 보낸 주소.</summary>
public sealed record FtpUpload(string TempPath, string FileName, long Size, ScanDevice Account, System.Net.IPAddress Remote);
