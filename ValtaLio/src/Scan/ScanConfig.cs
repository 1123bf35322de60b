#nullable enable

using System.Collections.Generic;
using Syvenia.Core;

namespace ValtaLio.Scan;

/// <summary>
///     Service-side mirror of the <c>Scan</c> section of
///     <c>appsettings.json</c>. Owns identity (<see cref="Devices" />),
///     authorisation (<see cref="Enabled" /> / <see cref="AllowAnonymous" />),
///     transport port and the <see cref="Rules" />.
/// </summary>
public sealed class ScanConfig
{
    /// <summary>
    ///     Master toggle.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    ///     Anonymous-fallback fence. Default off.
    /// </summary>
    public bool AllowAnonymous { get; set; }

    /// <summary>
    ///     FTP control-channel port. Default 21 matches scanner expectations;
    ///     <c>appsettings.json</c> can override for non-privileged testing.
    /// </summary>
    public int Port { get; set; } = 21;

    /// <summary>
    ///     Known scanner device Ids.
    /// </summary>
    public List<ScanDevice> Devices { get; set; } = new();

    /// <summary>
    ///     Scan-Mode rule set.
    /// </summary>
    public List<ScanRule> Rules { get; set; } = new();
}
