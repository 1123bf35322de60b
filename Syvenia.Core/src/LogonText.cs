/*
 * Maps login event kind codes to Korean screen text and finds bursts of login failures per PC.
 * Bursts keeps only "fail" events, groups them by PC name, sorts each group by time, then walks it
 * with a start index. A run of at least BurstCount failures within BurstWindow of its first
 * failure becomes one alert.
 */
namespace Syvenia.Core;

/// <summary>로그인 이벤트 표시용 텍스트와 이상 감지 분류(순수 로직).</summary>
public static class LogonText
{
    /// <summary>이 구간 안에 <see cref="BurstCount"/>회 이상 로그인 실패가 같은 PC에서 나면 계정 도용 시도로 본다.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(10);

    /// <summary>실패 폭주 판단 횟수.</summary>
    public const int BurstCount = 5;

    /// <summary>이벤트 종류 코드를 사람이 읽는 한글 텍스트로. 모르는 코드는 그대로.</summary>
    public static string KindText(string kind)
    {
        return kind switch
        {
            "logon" => "로그인",
            "logoff" => "로그아웃",
            "fail" => "로그인 실패",
            "lock" => "화면 잠금",
            "unlock" => "잠금 해제",
            _ => kind
        };
    }

    /// <summary>PC별 로그인 실패가 같은 시각대(<see cref="BurstWindow"/>)에 몰리는 구간을 찾는다.</summary>
    /// <param name="events">대상 이벤트(종류는 무관—내부에서 fail만 센다).</param>
    public static List<LogonAlert> Bursts(IEnumerable<LogonEvent> events)
    {
        var alerts = new List<LogonAlert>();

        foreach (var group in events.Where(e => e.Kind == "fail").GroupBy(e => e.PcName))
        {
            var list = group.OrderBy(e => e.At).ToList();
            var i = 0;
            while (i < list.Count)
            {
                var j = i;
                // The window is measured from the first failure, list[i], and is inclusive:
                // failures at minutes 0, 3, 6, 9 and 10 all fit, giving j = i + 4.
                while (j + 1 < list.Count && list[j + 1].At - list[i].At <= BurstWindow)
                {
                    j++;
                }

                // In that example j - i + 1 = 5, which meets BurstCount.
                if (j - i + 1 >= BurstCount)
                {
                    // 폭주가 확인되면 바로 앞 실패와의 간격이 구간 안인 실패까지 이어서 한 구간으로 묶는다.
                    while (j + 1 < list.Count && list[j + 1].At - list[j].At <= BurstWindow)
                    {
                        j++;
                    }

                    var span = list.GetRange(i, j - i + 1);
                    alerts.Add(new LogonAlert(
                        group.Key,
                        string.Join(", ", span.Select(e => e.Account).Distinct()),
                        span[0].At,
                        span[^1].At,
                        span.Count));
                    // Resuming after the alert keeps any failure from being counted in two alerts.
                    i = j + 1;
                }
                else
                {
                    i++;
                }
            }
        }

        // Newest alerts come first, ordered by start time.
        return alerts.OrderByDescending(a => a.From).ToList();
    }
}
