/*
 * Shows the wipe log fetched over Ipc as a list of DestroyRow wrappers, each turning a
 * DestroyEntry into text, brushes and visibilities for the XAML template. RefreshAsync fills the
 * confirmer name once from company info, then reloads only when the cached view is stale. The day
 * radio buttons and a successful confirm call LoadAsync directly. LoadAsync stamps _loadedAt and
 * passes the reply to Show, which stores _view and rebuilds the rows, notice box, empty message
 * and summary line. OnReport asks the service for an HTML certificate under Documents and opens
 * the path it gets back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>화면에 띄울 한 줄.</summary>
public sealed record DestroyRow(DestroyEntry E)
{
    static System.Windows.Media.Brush R(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);

    /// <summary>
    /// DoneAt is used when set, so a finished wipe shows its completion time rather than its start;
    /// the newline puts date and time on two lines in the 90-wide column.
    /// </summary>
    public string When => (E.DoneAt ?? E.At).ToLocalTime().ToString("yyyy-MM-dd\nHH:mm");
    public string Name => E.Name + (E.IsFolder ? " (폴더)" : "");
    public string Where => E.OriginalPath + " · " + E.Source + (E.PcName is null ? "" : " · " + E.PcName);
    public string Amount => $"{E.FileCount:N0}개\n{Ipc.Size(E.Size)}";
    public string Method => E.Method;

    /// <summary>"지우는 중"인 줄은 숨기지 않고 드러낸다 — 전원이 꺼져 끝나지 않은 건 여기서 본다.</summary>
    public string State => E.State == "완료" ? "" : E.State + (E.Error is null ? "" : " — " + E.Error);
    /// <summary>
    /// Only seen when State is visible, i.e. not "완료": in-progress rows are orange and any other
    /// state is red.
    /// </summary>
    public System.Windows.Media.Brush StateFg => E.State == "지우는 중" ? R("Orange") : R("Red");
    public Visibility StateVisibility => E.State == "완료" ? Visibility.Collapsed : Visibility.Visible;

    public string ConfirmedWhen => E.ConfirmedAt?.ToLocalTime().ToString("M/d HH:mm") ?? "";
    public Visibility ConfirmedVisibility => E.ConfirmedBy is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>아직 확인 전이고 끝난 파기만 확인할 수 있다.</summary>
    public Visibility ConfirmVisibility => E.ConfirmedBy is null && E.State != "지우는 중" ? Visibility.Visible : Visibility.Collapsed;
}

public partial class DestroyPage : UserControl, IPage
{
    DestroyView? _view;
    DateTime _loadedAt;
    /// <summary>
    /// Window in days sent with each query; 0 means all records and is shown as "전체" in the
    /// summary. 90 matches the radio button checked by default.
    /// </summary>
    int _days = 90;

    public DestroyPage()
    {
        InitializeComponent();
        Honest.Text =
            "지울 때 파일 내용을 한 번 0 으로 덮어쓴 뒤 삭제합니다. " +
            "다만 SSD·USB 메모리는 저장 방식 때문에 덮어쓰기로 완전 복구 불가를 보장하지 않습니다" +
            "(디스크 암호화(BitLocker)를 함께 쓰면 더 안전합니다). " +
            "확인서는 법률 자문이 아니며, 회사가 정한 내부 관리계획(파기 절차)에 맞춰 확인하세요.";
    }

    /// <summary>확인자 칸이 비어 있으면 회사 정보의 이름으로 채우고, 받아 온 지 오래된 대장은 다시 받아 온다.</summary>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        if (Confirmer.Text.Length == 0)
        {
            if ((await Ipc.CallAsync("company")).As<CompanyView>()?.UserName is { } name) Confirmer.Text = name;
        }
        // 파기 중인 줄이 있는 대장은 5초마다 받아 온다 — 확인 버튼이 열리는 순간을 놓치지 않게.
        bool running = _view?.Items.Any(i => i.State == "지우는 중") == true;
        // The first call always loads because _view is null. Otherwise, with no running rows a
        // refresh 20 s after the last load returns early and one at 31 s reloads; with a running
        // row the limit drops to 5 s.
        if (_view is not null && DateTime.Now - _loadedAt < TimeSpan.FromSeconds(running ? 5 : 30)) return;
        await LoadAsync();
    }

    async System.Threading.Tasks.Task LoadAsync()
    {
        var resp = await Ipc.CallAsync("destroy-log", new DestroyQueryArgs(_days));
        // Stamped before the Ok check, so a failed load also counts as fresh: RefreshAsync waits
        // out the interval, and _view keeps the earlier data.
        _loadedAt = DateTime.Now;
        if (!resp.Ok) { Notice(resp.Error); return; }
        Show(resp.As<DestroyView>()!);
    }

    void Show(DestroyView v)
    {
        _view = v;
        Rows.ItemsSource = v.Items.Select(x => new DestroyRow(x)).ToList();
        // With a Notice present, the empty message stays hidden so it does not read as a genuinely
        // empty period, and the report button is disabled.
        Empty.Visibility = v.Items.Count == 0 && v.Notice is null ? Visibility.Visible : Visibility.Collapsed;
        ReportButton.IsEnabled = v.Notice is null;

        var notes = new List<string>();
        if (v.Notice is { } n) notes.Add(n);
        if (v.MissingPcs.Count > 0) notes.Add("꺼져 있거나 예전 버전이라 파기 기록을 못 가져온 PC: " + string.Join(", ", v.MissingPcs));
        Notice(notes.Count > 0 ? string.Join("\n", notes) : null);

        // Same test as ConfirmVisibility, so this counts exactly the rows that show a confirm
        // button.
        int unconfirmed = v.Items.Count(i => i.ConfirmedBy is null && i.State != "지우는 중");
        Sub.Text = $"{(_days > 0 ? $"최근 {_days}일" : "전체")} · {v.Items.Count:N0}건"
                   + (unconfirmed > 0 ? $" · 확인 전 {unconfirmed}건" : "")
                   + " · 각 파기는 그 PC 의 접근 기록에도 남아 지울 수 없습니다.";
    }

    void Notice(string? text)
    {
        NoticeBox.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = text ?? "";
    }

    async void OnDays(object sender, RoutedEventArgs e)
    {
        // Tag holds the day count as text ("30", "90", "365", "0"); the IsLoaded check means a
        // change made before the page is shown only updates _days.
        if (sender is RadioButton rb && rb.Tag is string t) _days = int.Parse(t);
        if (IsLoaded) await LoadAsync();
    }

    async void OnConfirm(object sender, RoutedEventArgs e)
    {
        // The template binds the button's Tag to its whole DestroyRow.
        if (sender is not Button { Tag: DestroyRow row }) return;
        string name = Confirmer.Text.Trim();
        // A trimmed, non-empty name is required; otherwise a notice is shown and the service is
        // not called.
        if (name.Length == 0) { Notice("위 ‘확인자’ 칸에 확인한 사람 이름을 적어 주세요."); Confirmer.Focus(); return; }

        if (MessageBox.Show(Window.GetWindow(this),
                $"‘{row.E.Name}’ 파기를 확인했다고 남길까요?\n\n확인자: {name}\n(파기 대장과 접근 기록에 남고 바꿀 수 없습니다)",
                "파기 확인", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        var resp = await Ipc.CallAsync("destroy-confirm", new DestroyConfirmArgs(row.E.Id, name));
        if (!resp.Ok) { Notice(resp.Error); return; }
        // Reloads so the row shows its confirmer and time and the confirm button disappears.
        await LoadAsync();
    }

    async void OnReport(object sender, RoutedEventArgs e)
    {
        // Disabled while the report is built so repeated clicks do not start parallel requests;
        // finally re-enables it on every exit path.
        ReportButton.IsEnabled = false;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 보고서");
            // The file name has minute resolution, so two reports made in the same minute use the
            // same path.
            string path = Path.Combine(dir, $"파기 확인서 {DateTime.Now:yyyy-MM-dd HHmm}.html");

            var resp = await Ipc.CallAsync("destroy-report", new DestroyReportArgs(path, _days, null));
            if (!resp.Ok) { Notice(resp.Error); return; }

            // Opens the path the service returns, or the requested one if it returns none;
            // UseShellExecute lets the associated program open the HTML file.
            Process.Start(new ProcessStartInfo(resp.As<string>() ?? path) { UseShellExecute = true });
        }
        finally
        {
            ReportButton.IsEnabled = true;
        }
    }
}
