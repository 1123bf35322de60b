/*
 * PeerRow turns a PeerView and the caller's CanRevoke flag into text, brushes and visibilities for
 * one device row. Brushes are looked up by key from the application's resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 기기 목록 한 줄을 화면에 보여 줄 수 있는 모양으로 바꾼 것
/// </summary>
public sealed record PeerRow(PeerView P, bool CanRevoke)
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast requires the resource to be a
    /// Brush.
    /// </summary>
    private static Brush R(string k) => (Brush)Application.Current.FindResource(k);

    public string UserName => P.UserName;
    public string Name => P.Name + (P.Address is { } a && !P.IsSelf ? "  ·  " + a.Split(':')[0] : "");
    public string Tags => (P.IsSelf ? "  이 PC" : "") + (P.IsAdmin ? "  관리자" : "");
    public string StateText => P.Revoked ? "차단됨"
        : P.Online ? "연결됨" : P.LastSeen is { } t ? Ipc.When(t) + " 마지막 연결" : "꺼져 있음";
    /// <summary>
    /// Revoked takes precedence over online.
    /// </summary>
    public System.Windows.Media.Brush DotBrush => P.Revoked ? R("Red") : P.Online ? R("Accent") : R("Tertiary");

    /// <summary>연결되어 있고 차단되지 않은 기기만 아이콘을 진하게 보인다</summary>
    public System.Windows.Media.Brush IconBrush => P.Online && !P.Revoked ? R("Ink") : R("Tertiary");

    /// <summary>
    /// The wake button is offered only for other devices that are offline and not revoked.
    /// </summary>
    public Visibility WakeVisibility => P.IsSelf || P.Revoked || P.Online ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RevokeVisibility => CanRevoke && !P.IsSelf && !P.Revoked ? Visibility.Visible : Visibility.Collapsed;
}
