/*
 * Formats a selectable drive as one line with free and total size.
 */
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

// 고를 수 있는 드라이브 한 줄.
public sealed record DriveRow(DriveChoice D)
{
    public string Text => $"{D.Drive} {D.Label} (남은 공간 {Ipc.Size(D.Free)} / {Ipc.Size(D.Size)})";
}
