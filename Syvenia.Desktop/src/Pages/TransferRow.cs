/*
 * Turns a TransferView into bindable values for a transfer list row, choosing the text, brush and
 * button visibility from the transfer's state.
 */
using System.Windows;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

public sealed record TransferRow(TransferView T)
{
    public string Icon => Ipc.FileIcon(T.FileName);
    public string Name => $"{T.FileName}  ·  {T.DeviceName}";
    /// <summary>
    /// A Size of zero or less gives 0 and avoids dividing by zero; 512 of 2048 bytes gives 25.
    /// </summary>
    public double Percent => T.Size <= 0 ? 0 : T.Received * 100.0 / T.Size;
    public string StateText => T.State switch
    {
        TransferState.Done => Ipc.Size(T.Received),
        TransferState.Failed => T.Error ?? "실패",
        _ => T.Size > 0 ? $"{Percent:0}%" : Ipc.Size(T.Received),
    };
    public Brush StateBrush => (Brush)Application.Current.FindResource(T.State == TransferState.Failed ? "Red" : "Secondary");
    public Visibility RunningVisibility => T.State == TransferState.Running ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DoneVisibility => T.State == TransferState.Done ? Visibility.Visible : Visibility.Collapsed;
}
