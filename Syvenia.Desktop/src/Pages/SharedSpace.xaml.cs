/*
 * Two records wrap core entries and expose display-ready values for WPF binding. A space row joins
 * its folder and the entry name into a relative path, and that path decides whether the current
 * user is shown as editing it. A trash row turns the original path, who deleted it, when, and the
 * retention day count into display text. Brushes are fetched from application resources on every
 * read.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages
{
    /// <summary>공용 공간의 한 행.</summary>
    public sealed record SpaceRow(SpaceEntry E, string Dir)
    {
        static Brush R(string k) => (Brush)System.Windows.Application.Current.FindResource(k);
        /// <summary>
        /// An empty Dir means the top level, so the path is just the name; otherwise "docs" and
        /// "a.txt" give "docs\a.txt".
        /// </summary>
        public string Path => Dir.Length > 0 ? Dir + "\\" + E.Name : E.Name;
        public string Name => E.Name;
        public string Icon => E.IsFolder ? "\uE8B7" : Ipc.FileIcon(E.Name);
        public Brush IconBrush => E.IsFolder ? R("Accent") : R("Secondary");
        public FontWeight Weight => E.IsFolder ? FontWeights.SemiBold : FontWeights.Normal;
        /// <summary>
        /// The user's own editing wins over LockedBy; when neither applies, LockVisibility hides
        /// this text.
        /// </summary>
        public string LockText => SpaceEdit.IsEditing(Path) ? "내가 수정 중" : E.LockedBy + " 수정 중";
        public Visibility LockVisibility => E.LockedBy != null || SpaceEdit.IsEditing(Path)
            ? Visibility.Visible : Visibility.Collapsed;
        public string SizeText => E.IsFolder ? "" : Ipc.Size(E.Size);
        public string WhenText => Ipc.When(E.Modified);
        public Visibility FileVisibility => E.IsFolder ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>지운 것 한 줄.</summary>
    public sealed record TrashRow(SpaceTrashItem T, bool CanPurge, int Days)
    {
        static Brush R(string k) => (Brush)System.Windows.Application.Current.FindResource(k);
        public string Name => T.Name;
        public string Icon => T.IsFolder ? "\uE8B7" : Ipc.FileIcon(T.Name);
        public Brush IconBrush => T.IsFolder ? R("Accent") : R("Secondary");
        public FontWeight Weight => T.IsFolder ? FontWeights.SemiBold : FontWeights.Normal;
        public string From
        {
            get
            {
                // A top-level item has no directory part, so no separator is added; "a\b\c.txt"
                // yields " › a › b".
                var p = System.IO.Path.GetDirectoryName(T.OriginalPath);
                return "원래 위치: 공용 공간" +
                    (p is { Length: > 0 } ? " › " + p.Replace("\\", " › ") : "") +
                    (T.IsFolder ? $"  ·  파일 {T.FileCount:N0}개" : "");
            }
        }
        public string By => T.DeletedBy is { Length: > 0 } b ? $"{b} 지움" : "";
        /// <summary>
        /// Deletions from today or yesterday, in local time, show only the relative time; older
        /// ones also get the hour and minute.
        /// </summary>
        public string WhenText => T.DeletedAt.ToLocalTime().Date >= DateTime.Today.AddDays(-1)
            ? Ipc.When(T.DeletedAt)
            : Ipc.When(T.DeletedAt) + $" {T.DeletedAt.ToLocalTime():HH:mm}";
        /// <summary>
        /// Elapsed days are truncated and the result is floored at zero: with Days 30 and 2.9 days
        /// passed, 30 − 2 = 28.
        /// </summary>
        public string LeftText => $"{Math.Max(0, Days - (int)(DateTimeOffset.Now - T.DeletedAt).TotalDays)}일 뒤 자동으로 비웁니다";
        public string SizeText => Ipc.Size(T.Size);
        public Visibility PurgeVisibility => CanPurge ? Visibility.Visible : Visibility.Collapsed;
    }
}
