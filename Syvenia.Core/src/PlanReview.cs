/*
 * Immutable positional records holding only data for the plan, with no logic of their own. A
 * PlanCheck carries its PlanCheckItem list, and a PlanDue lists the missed entries as strings.
 * Record equality compares these List fields by reference, not by their contents.
 */
using System;
using System.Collections.Generic;

namespace Syvenia.Core;

/// <summary>
/// From, To and DueBy are plain strings, so the record does no date parsing or validation. Done is
/// a separate flag that nothing here ties to DueBy.
/// </summary>
public sealed record PlanPeriod(string Key, string Label, string From, string To, string DueBy, bool Done);

/// <summary>просроченное обязательство: что в сроке НЕ отмечено.</summary>
public sealed record PlanDue(string Key, string Label, string DueBy, string Level, string Text, List<string> Missed);

/// <summary>проставленная галка: только факт фиксации.</summary>
public sealed record PlanCheckMark(string Key, bool Checked, string Memo);

/// <summary>пункт ведомости обязательного контрольного образца.</summary>
public sealed record PlanCheckItem(
    string Key, string Title, string Summary, string Level,
    bool Checked, string Memo);

/// <summary>запись обязательного контрольного образца за выбранный период.
/// </summary>
public sealed record PlanCheck(
    string Id, string PeriodKey, string Label, string From, string To,
    string Checker, DateTimeOffset At,
    List<PlanCheckItem> Items, int Findings, string Note);
