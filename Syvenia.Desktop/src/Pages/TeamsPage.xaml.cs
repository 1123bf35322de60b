/*
 * Pairs a team with its member text as one display row.
 */
using System.Text.Json;
using Syvenia.Core;
using static Syvenia.Desktop.App;
using Syvenia.Desktop.Helpers;

namespace Syvenia.Desktop.Pages;

public sealed record TeamRow(PolicyTeam T, string Members)
{
    public string Name => T.Name;
    /// <summary>
    /// Counts T.Members, not the Members string, on every read.
    /// </summary>
    public string Count => $"  {T.Members.Count}명";
}
