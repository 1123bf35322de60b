/*
 * Shared backup constants and the record reporting one restore test.
 */
namespace Syvenia.Core;

/// <summary>공통 백업 규칙</summary>
public static class BackupRules
{
    public const int DrillDays = 90;
    public const int DrillFiles = 5;

    /// <summary>"N일 미백업" 선택지</summary>
    public static readonly int[] StaleChoices = { 3, 7, 14, 30 };
}

/// <summary>
/// Record equality compares the Problems list by reference, not by its contents.
/// </summary>
public sealed record DrillResultView(
    DateTimeOffset At, int Checked, int Matched, List<string> Problems, string Restored, string Summary);
