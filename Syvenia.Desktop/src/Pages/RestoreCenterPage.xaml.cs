/*
 * Shows a stored backup by owner, with holder PC, size and update time.
 */
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

// 받을 수 있는 백업본 한 줄.
public sealed record RestoreRow(HeldBackup H)
{
    public string Title => H.OwnerName + "님의 백업";
    public string Detail => $"{H.HolderName}님 PC 에 보관 · {Ipc.Size(H.Size)} · {Ipc.When(H.UpdatedAt)}";
}
