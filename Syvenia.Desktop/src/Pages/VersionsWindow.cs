/*
 * Lists the saved versions of one space, each labelled with its save date, local time, size and,
 * when known, who saved over it. Clicking the button puts the chosen version in Picked and closes
 * the window with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>저장 기록을 골라 되살리는 창.</summary>
public sealed class VersionsWindow : Window
{
    public SpaceVersion? Picked { get; private set; }

    public VersionsWindow(string name, List<SpaceVersion> list)
    {
        Title = $"이전 버전 — {name}";
        Width = 460; Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");

        var lb = new ListBox
        {
            Style = (Style)Application.Current.FindResource("List"),
            Margin = new Thickness(12),
            ItemsSource = list.Select(v => new
            {
                V = v,
                Text = $"{Ipc.When(v.SavedAt)} {v.SavedAt.ToLocalTime():HH:mm}  ·  {Ipc.Size(v.Size)}"
                     + (string.IsNullOrEmpty(v.By) ? "" : $"  ·  {v.By} 저장 전")
            }).ToList(),
            DisplayMemberPath = "Text"
        };

        var ok = new Button
        {
            Content = "이 버전으로 되살리기",
            Style = (Style)Application.Current.FindResource("Primary"),
            Margin = new Thickness(12, 0, 12, 12),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ok.Click += (_, _) =>
        {
            // With nothing selected the click does nothing and the window stays open.
            if (lb.SelectedItem is null) return;
            // Rows are anonymous objects, so the version is read back from their V property by
            // reflection. The cast holds because every row was built from a SpaceVersion.
            Picked = (SpaceVersion)lb.SelectedItem.GetType().GetProperty("V")!.GetValue(lb.SelectedItem)!;
            DialogResult = true;
        };

        var dockPanel = new DockPanel();
        // The button is added first and docked to the bottom, so the list, added last, fills the
        // remaining space.
        DockPanel.SetDock(ok, Dock.Bottom);
        dockPanel.Children.Add(ok);
        dockPanel.Children.Add(lb);

        Content = dockPanel;
    }
}
