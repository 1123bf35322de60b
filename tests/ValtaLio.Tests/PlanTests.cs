/*
 * Checks the management plan: Save trims and validates the officer, handlers and effective date,
 * monthly checks roll up into a done quarter, and CheckHtml escapes what checkers wrote.
 */
using Syvenia.Core;
using ValtaLio.Audit;
using Xunit;

namespace ValtaLio.Tests;

// The management plan as plan-save, plan-check and plan-report keep it, behind the licence check.
public sealed class PlanTests
{
    /// <summary>
    /// Three handlers are given: a padded name with a department, the same name again, and a blank
    /// one; Save keeps a single trimmed handler with the first one's department.
    /// </summary>
    static PlanInfo Info(string officer, PlanCycle cycle, string? effective = null) =>
        new(officer, null, null, [new(" 이취급 ", null, "회계"), new("이취급", null, null), new(" ", null, null)],
            cycle, null, null, null, effective);

    [Fact]
    public void PlanSavesCountsChecksByPeriodAndWritesTheReport()
    {
        var plan = new ManagePlan();
        // A blank officer name is refused, and so is an effective date written with slashes
        // instead of dashes.
        Assert.Throws<ArgumentException>(() => plan.Save(Info(" ", PlanCycle.Monthly)));
        Assert.Throws<ArgumentException>(() => plan.Save(Info("김책임", PlanCycle.Monthly, "2026/11/01")));
        plan.Save(Info("김책임", PlanCycle.Monthly));
        var saved = plan.Save(Info(" 김책임 ", PlanCycle.Quarterly, "2026-11-01"));
        // The officer is trimmed and CycleSince becomes today, because the cycle changed from
        // monthly to quarterly.
        Assert.Equal(("김책임", ManagePlan.Today.ToString("yyyy-MM-dd")), (saved.OfficerName, saved.CycleSince));
        Assert.Equal([new PlanHandler("이취급", null, "회계")], saved.Handlers);
        Assert.Null(plan.Due());   // the cycle changed today: no ended period is missing yet

        // Monthly checks that cover every month of a quarter make the quarter done.
        var y = Random.Shared.Next(1000, 9000);
        PlanCheck? check = null;
        foreach (var m in new[] { "01", "02", "03" })
        {
            // The quarter stays not done until all three of its months have a check.
            Assert.False(plan.Find($"{y}-Q1")!.Done);
            check = plan.AddCheck(plan.Find($"{y}-{m}")!, " 박점검 ",
                [new("perm", "권한 변경", "0건", "ok", true, ""), new("usb", "USB 반출", "<i>2건</i>", "look", false, "반출 확인")], " ");
        }
        Assert.True(plan.Find($"{y}-Q1")!.Done);
        // Month 13 is not a period, so Find returns null.
        Assert.Null(plan.Find($"{y}-13"));
        // One of the two items is marked false, giving 1 finding, and a blank note is stored as
        // null.
        Assert.Equal(("박점검", 1, null), (check!.Checker, check.Findings, check.Note));
        Assert.Contains(plan.Checks, c => c.Id == check.Id);

        var html = ManagePlan.CheckHtml("우리회사", plan.Plan, check);
        // Markup in a result is HTML-escaped, and an item marked false renders in the bad span.
        Assert.Contains("&lt;i&gt;2건", html);
        Assert.Contains("<span class=bad>안 함</span>", html);
    }
}
