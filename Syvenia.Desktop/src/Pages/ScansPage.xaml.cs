/*
 * Wraps scan devices and rules with extra display values for grid rows.
 */
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

public sealed record ScanDeviceRow(ScanDevice D, string Address, int Port)
{
    /// <summary>
    /// An empty password shows placeholder text instead.
    /// </summary>
    public string Password => D.Password.Length > 0 ? D.Password : "(관리자 계정에서 보입니다)";
}

// Rule rows
public sealed record ScanRuleRow(ScanRule R, string Text);
