/*
 * Wraps a share for display; its detail text shows the share's error if there is one, otherwise
 * its path with a scanning note or the file count.
 */
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

public sealed record ShareRow(ShareView S)
{
    public string   Id        => S.Id;
    public string   Name      => S.Name;
    public string   Detail    => S.Error ?? $"{S.Path}  ·  {(S.Scanning ? "목록 만드는 중…" : $"파일 {S.FileCount:N0}개")}";
    public bool     IsCompany => S.Visibility == ShareVisibility.Company;
    public bool     IsPrivate => S.Visibility == ShareVisibility.Private;
}
