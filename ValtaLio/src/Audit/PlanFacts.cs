using System.Collections.Generic;
using Syvenia.Core;

namespace ValtaLio.Audit;

/// <summary>
/// Facts the security audit is evaluated against, gathered from persisted state
/// and the last recorded check.
/// </summary>
public sealed record PlanFacts(
    string CompanyName,
    string PlanName,
    int Pcs,
    int Teams,
    CompanyRules Rules,
    int UsbAllowed,
    bool SpaceOn,
    int TrashDays,
    List<ExternalDisk> Disks,
    int StaleDays,
    string BackupWarning,
    string DrillHint,
    int CheckedPcs,
    int RiskPcs,
    int WarnPcs,
    int BitLockerOn,
    int AvOk,
    int UpdateOk,
    PlanCheck LastCheck);
