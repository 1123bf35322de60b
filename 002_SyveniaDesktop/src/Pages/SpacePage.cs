/*
 * The "저장 공간" page that MainWindow opens under the key "space". Its rows (SpaceRow, TrashRow in
 * SharedSpace.xaml.cs) are here, but the page itself is not in the tree yet.
 */
using System.Windows.Controls;

namespace Syvenia.Desktop.Pages;

/// <summary>공용 공간 화면.</summary>
public sealed class SpacePage : UserControl
{
}
