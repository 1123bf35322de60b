using System.Threading.Tasks;

namespace Syvenia.Desktop;

/// 페이지 갱신 공통 모양.
public interface IPage
{
    /// <summary>
    /// Each page reloads its content from the background service here.
    /// </summary>
    Task RefreshAsync();
}
